using System.Collections.Generic;

namespace Core.aG
{
    /// <summary>A chain of points, open or closed: A() its points, a() whether it is closed.</summary>
    public class PointChain
    {
        private readonly List<ChainPoint> points;
        private readonly bool closed;

        public List<ChainPoint> A() => points;

        public bool a() => closed;
    }

    /// <summary>A point of a <see cref="PointChain"/>: A(), a(), B() its x, y and z.</summary>
    public readonly struct ChainPoint
    {
        private readonly double x, y, z;

        public double A() => x;

        public double a() => y;

        public double B() => z;
    }
}
