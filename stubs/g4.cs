// Small working replacement for the g4 geometry library, which no registry serves.
// Only the members that the project calls; written from those callers.
// This file: vectors, indices, segments, lines, planes, circles, triangles, boxes, intervals, quaternions, curves and polylines.
// The mesh is in g4.Mesh.cs, the mesh operations in g4.MeshOps.cs, the spatial queries in g4.Spatial.cs, file input/output in g4.IO.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace g4
{
    public static class MathUtil
    {
        public const double Rad2Deg = 180.0 / Math.PI;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public Vector3d(Vector3d v) : this(v.x, v.y, v.z) { }

        public double this[int i] => i == 0 ? x : i == 1 ? y : z;

        public static readonly Vector3d Zero = new(0, 0, 0);
        public static readonly Vector3d AxisX = new(1, 0, 0);
        public static readonly Vector3d AxisZ = new(0, 0, 1);

        public double LengthSquared => x * x + y * y + z * z;

        public double Length => Math.Sqrt(LengthSquared);

        public Vector3d Normalized => Length > 0 ? this / Length : Zero;

        /// <summary>Makes this vector unit length and returns the length it had; a vector not longer than <paramref name="epsilon"/> becomes zero.</summary>
        public double Normalize(double epsilon = 1e-8)
        {
            double length = Length;
            if (length > epsilon)
            {
                x /= length; y /= length; z /= length;
            }
            else
            {
                length = 0;
                x = y = z = 0;
            }
            return length;
        }

        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;

        public Vector3d Cross(Vector3d v) => new(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);

        public static Vector3d Cross(Vector3d a, Vector3d b) => a.Cross(b);

        public double Distance(Vector3d v) => (this - v).Length;

        public static double Dot(Vector3d a, Vector3d b) => a.Dot(b);

        /// <summary>The angle between this vector and <paramref name="v"/>, in radians (both taken as unit vectors).</summary>
        public double AngleR(Vector3d v) => Math.Acos(MathUtil.Clamp(Dot(v), -1, 1));

        /// <summary>The angle between two unit vectors, in degrees.</summary>
        public static double AngleD(Vector3d a, Vector3d b) => a.AngleR(b) * MathUtil.Rad2Deg;

        public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => a + t * (b - a);

        public static Vector3d operator *(Vector3d a, double s) => s * a;
        public static Vector3d operator /(Vector3d a, double s) => new(a.x / s, a.y / s, a.z / s);
        public static Vector3d operator -(Vector3d a) => new(-a.x, -a.y, -a.z);

        public static explicit operator Vector3d(Vector3f v) => new(v.x, v.y, v.z);

        public static implicit operator Vector3f(Vector3d v) => new((float)v.x, (float)v.y, (float)v.z);

        public override string ToString() => $"{x:F8} {y:F8} {z:F8}";

        public bool EpsilonEqual(Vector3d v, double epsilon) =>
            Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon && Math.Abs(z - v.z) <= epsilon;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator *(double s, Vector3d a) => new(s * a.x, s * a.y, s * a.z);

        // Callers key dictionaries by position: equal coordinates, equal keys.
        public bool Equals(Vector3d v) => x == v.x && y == v.y && z == v.z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Vector3f
    {
        public float x, y, z;

        public Vector3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public Vector3f(double x, double y, double z) : this((float)x, (float)y, (float)z) { }

        public static readonly Vector3f Zero = new(0f, 0f, 0f);
        public static readonly Vector3f AxisY = new(0f, 1f, 0f);

        public static Vector3f operator -(Vector3f a) => new(-a.x, -a.y, -a.z);
        public static Vector3f operator +(Vector3f a, Vector3f b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3f operator *(Vector3f a, float s) => new(a.x * s, a.y * s, a.z * s);
        public static Vector3f operator /(Vector3f a, float s) => new(a.x / s, a.y / s, a.z / s);
    }

    public struct Vector2d
    {
        public double x, y;
    }

    public struct Index2i
    {
        public int a, b;

        public Index2i(int a, int b) { this.a = a; this.b = b; }
    }

    public struct Vector2f
    {
        public float x, y;

        public Vector2f(float x, float y) { this.x = x; this.y = y; }

        public static readonly Vector2f Zero = new(0, 0);

        public float this[int i]
        {
            get => i == 0 ? x : y;
            set { if (i == 0) x = value; else y = value; }
        }

        public static explicit operator Vector2f(Vector2d v) => new((float)v.x, (float)v.y);
    }

    public struct Index3i
    {
        public int a, b, c;

        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }

        public Index3i(int[] values) : this(values[0], values[1], values[2]) { }

        public int this[int i]
        {
            get => i == 0 ? a : i == 1 ? b : c;
            set { if (i == 0) a = value; else if (i == 1) b = value; else c = value; }
        }
    }

    /// <summary>An edge of a mesh: its vertices a, b and its triangles c, d (d is -1 on a boundary edge).</summary>
    public struct Index4i
    {
        public int a, b, c, d;

        public Index4i(int a, int b, int c, int d) { this.a = a; this.b = b; this.c = c; this.d = d; }
    }

    /// <summary>A segment from P0 to P1; its parameter t runs from -Extent to Extent about the Center.</summary>
    public struct Segment3d
    {
        public Vector3d P0, P1;

        public Segment3d(Vector3d p0, Vector3d p1) { P0 = p0; P1 = p1; }

        public Vector3d Center => 0.5 * (P0 + P1);

        public Vector3d Direction => (P1 - P0).Normalized;

        public double Extent => 0.5 * (P1 - P0).Length;

        public double Length => (P1 - P0).Length;

        public Vector3d PointAt(double t) => Center + t * Direction;

        public double Project(Vector3d p) => Math.Clamp((p - Center).Dot(Direction), -Extent, Extent);

        public double DistanceSquared(Vector3d p) => (PointAt(Project(p)) - p).LengthSquared;
    }

    /// <summary>The plane of the points p with Normal·p = Constant.</summary>
    public struct Plane3d
    {
        public Vector3d Normal;
        public double Constant;

        public Plane3d(Vector3d normal, double constant) { Normal = normal; Constant = constant; }

        public Plane3d(Vector3d normal, Vector3d point) { Normal = normal; Constant = normal.Dot(point); }

        public double DistanceTo(Vector3d p) => Normal.Dot(p) - Constant;

        /// <summary>1 on the side the normal points to, -1 on the other, 0 on the plane.</summary>
        public int WhichSide(Vector3d p)
        {
            double d = DistanceTo(p);
            return d > 0 ? 1 : d < 0 ? -1 : 0;
        }
    }

    public struct Frame3f
    {
        public Vector3f Origin, Z;

        public Frame3f(Vector3d origin, Vector3d normal) { Origin = origin; Z = normal.Normalized; }
    }

    /// <summary>A circle about the origin of its frame, in the plane normal to the frame's Z axis.</summary>
    public struct Circle3d
    {
        public Frame3f Frame;
        public double Radius;
        public int NormalAxis;

        public Circle3d(Frame3f frame, double radius, int normalAxis) { Frame = frame; Radius = radius; NormalAxis = normalAxis; }

        public Vector3d Center => (Vector3d)Frame.Origin;

        /// <summary>The point of the circle at angle <paramref name="theta"/> (radians), measured from a fixed axis in its plane.</summary>
        public Vector3d SampleRad(double theta)
        {
            Vector3d normal = ((Vector3d)Frame.Z).Normalized;
            // an axis in the plane: the world axis least aligned with the normal, made perpendicular to it
            Vector3d seed = Math.Abs(normal.x) < 0.9 ? Vector3d.AxisX : new Vector3d(0, 1, 0);
            Vector3d u = (seed - seed.Dot(normal) * normal).Normalized;
            Vector3d v = normal.Cross(u);
            return Center + Radius * (Math.Cos(theta) * u + Math.Sin(theta) * v);
        }
    }

    public struct Triangle3d
    {
        public Vector3d V0, V1, V2;

        public Triangle3d(Vector3d v0, Vector3d v1, Vector3d v2) { V0 = v0; V1 = v1; V2 = v2; }

        /// <summary>The weights of V0, V1, V2 of the point of the triangle's plane nearest to <paramref name="p"/>; they sum to one.</summary>
        public Vector3d BarycentricCoords(Vector3d p)
        {
            Vector3d e0 = V1 - V0, e1 = V2 - V0, d = p - V0;
            double d00 = e0.Dot(e0), d01 = e0.Dot(e1), d11 = e1.Dot(e1), d20 = d.Dot(e0), d21 = d.Dot(e1);
            double denom = d00 * d11 - d01 * d01;
            if (Math.Abs(denom) < 1e-30)
                return new Vector3d(1, 0, 0);
            double v = (d11 * d20 - d01 * d21) / denom;
            double w = (d00 * d21 - d01 * d20) / denom;
            return new Vector3d(1 - v - w, v, w);
        }
    }

    /// <summary>The values from A to B, reached by a parameter from 0 to 1.</summary>
    public struct Interval1d
    {
        private readonly double a, b;

        public Interval1d(double a, double b) { this.a = a; this.b = b; }

        public double Interpolate(double t) => (1 - t) * a + t * b;
    }

    /// <summary>A rotation, as the unit quaternion x i + y j + z k + w.</summary>
    public struct Quaterniond
    {
        private readonly double x, y, z, w;

        private Quaterniond(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static readonly Quaterniond Identity = new(0, 0, 0, 1);

        /// <summary>The vector rotated: q v q*, worked out as v + 2 w (u × v) + 2 u × (u × v) with u = (x, y, z).</summary>
        internal Vector3d Rotate(Vector3d v)
        {
            double n = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (n == 0) return v;
            var u = new Vector3d(x / n, y / n, z / n);
            double s = w / n;
            Vector3d t = 2 * u.Cross(v);
            return v + s * t + u.Cross(t);
        }
    }

    public struct Line3d
    {
        public Vector3d Origin, Direction;

        public Line3d(Vector3d origin, Vector3d direction) { Origin = origin; Direction = direction; }

        public Vector3d PointAt(double t) => Origin + t * Direction;
    }

    public struct AxisAlignedBox3d
    {
        public Vector3d Min, Max;

        public static readonly AxisAlignedBox3d Empty =
            new(new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue), new Vector3d(double.MinValue, double.MinValue, double.MinValue));

        public AxisAlignedBox3d(Vector3d min, Vector3d max) { Min = min; Max = max; }

        // the box's extent along each axis (zero for an empty box)
        private Vector3d Size => new(Math.Max(Max.x - Min.x, 0), Math.Max(Max.y - Min.y, 0), Math.Max(Max.z - Min.z, 0));

        public double MaxDim => Math.Max(Size.x, Math.Max(Size.y, Size.z));

        public double DiagonalLength => Size.Length;

        public void Contain(Vector3d v)
        {
            Min = new Vector3d(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y), Math.Min(Min.z, v.z));
            Max = new Vector3d(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y), Math.Max(Max.z, v.z));
        }

        public bool Contains(Vector3d v) =>
            v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && v.y <= Max.y && v.z >= Min.z && v.z <= Max.z;

        /// <summary>The box grown by <paramref name="radius"/> on every side.</summary>
        public AxisAlignedBox3d Expanded(double radius) =>
            new(Min - new Vector3d(radius, radius, radius), Max + new Vector3d(radius, radius, radius));
    }

    /// <summary>A series of point transforms applied in order.</summary>
    public class TransformSequence
    {
        private readonly List<Func<Vector3d, Vector3d>> steps = new();

        public TransformSequence Append(Func<Vector3d, Vector3d> step)
        {
            steps.Add(step);
            return this;
        }

        public void AppendTranslation(double dx, double dy, double dz) => Append(p => p + new Vector3d(dx, dy, dz));

        public Vector3d TransformP(Vector3d p)
        {
            foreach (var step in steps) p = step(p);
            return p;
        }
    }

    /// <summary>A polyline curve, open or closed.</summary>
    public class DCurve3
    {
        private readonly List<Vector3d> vertices = new();

        public bool Closed { get; set; }

        public int VertexCount => vertices.Count;

        public int SegmentCount => Closed ? vertices.Count : Math.Max(0, vertices.Count - 1);

        public IEnumerable<Vector3d> Vertices => vertices;

        public Vector3d this[int i] => vertices[i];

        public double ArcLength
        {
            get
            {
                double length = 0;
                for (int i = 0; i < SegmentCount; i++) length += GetSegment(i).Length;
                return length;
            }
        }

        public void AppendVertex(Vector3d v) => vertices.Add(v);

        public Vector3d GetVertex(int i) => vertices[i];

        public Segment3d GetSegment(int i) => new(vertices[i], vertices[(i + 1) % vertices.Count]);

        /// <summary>The unit tangent at vertex <paramref name="i"/>: along its neighbours (wrapping round on a closed curve).</summary>
        public Vector3d Tangent(int i)
        {
            int n = vertices.Count;
            if (n < 2) return Vector3d.Zero;
            int prev = i - 1, next = i + 1;
            if (Closed) { prev = (prev + n) % n; next %= n; }
            else { prev = Math.Max(prev, 0); next = Math.Min(next, n - 1); }
            return (vertices[next] - vertices[prev]).Normalized;
        }

        /// <summary>The squared distance to the nearest segment, its index and the parameter on it (-1 when there is none).</summary>
        public double DistanceSquared(Vector3d p, out int segment, out double t)
        {
            segment = -1;
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = GetSegment(i);
                double ti = s.Project(p), d = (s.PointAt(ti) - p).LengthSquared;
                if (d < best) { best = d; segment = i; t = ti; }
            }
            return best;
        }
    }

    public static class BufferUtil
    {
        private static double[] Flatten<T>(IEnumerable<T> values) => values.SelectMany(v => v switch
        {
            Vector3d d => new[] { d.x, d.y, d.z },
            Vector3f f => new double[] { f.x, f.y, f.z },
            Index3i i => new double[] { i.a, i.b, i.c },
            _ => new[] { Convert.ToDouble(v) },
        }).ToArray();

        public static Vector3d[] ToVector3d<T>(IEnumerable<T> values)
        {
            var flat = Flatten(values);
            return Enumerable.Range(0, flat.Length / 3).Select(i => new Vector3d(flat[3 * i], flat[3 * i + 1], flat[3 * i + 2])).ToArray();
        }

        public static Vector3f[] ToVector3f<T>(IEnumerable<T> values) => ToVector3d(values).Select(v => (Vector3f)v).ToArray();

        public static Index3i[] ToIndex3i<T>(IEnumerable<T> values)
        {
            var flat = Flatten(values);
            return Enumerable.Range(0, flat.Length / 3).Select(i => new Index3i((int)flat[3 * i], (int)flat[3 * i + 1], (int)flat[3 * i + 2])).ToArray();
        }
    }

    public class PolyLine3d : IEnumerable<Vector3d>
    {
        private readonly List<Vector3d> vertices = new();

        public PolyLine3d() { }

        public PolyLine3d(IEnumerable<Vector3d> vertices) => this.vertices.AddRange(vertices);

        public int VertexCount => vertices.Count;

        public Vector3d this[int i] { get => vertices[i]; set => vertices[i] = value; }

        public ReadOnlyCollection<Vector3d> Vertices => vertices.AsReadOnly();

        public Vector3d Start => vertices[0];

        public Vector3d End => vertices[vertices.Count - 1];

        public void AppendVertex(Vector3d v) => vertices.Add(v);

        /// <summary>The unit tangent at vertex <paramref name="i"/>: along its neighbours, or its one segment at an end.</summary>
        public Vector3d GetTangent(int i)
        {
            int n = vertices.Count;
            if (n < 2) return Vector3d.Zero;
            int prev = Math.Max(i - 1, 0), next = Math.Min(i + 1, n - 1);
            return (vertices[next] - vertices[prev]).Normalized;
        }

        public AxisAlignedBox3d GetBounds()
        {
            var box = AxisAlignedBox3d.Empty;
            foreach (var v in vertices) box.Contain(v);
            return box;
        }

        public IEnumerable<Segment3d> SegmentItr()
        {
            for (int i = 0; i + 1 < vertices.Count; i++)
                yield return new Segment3d(vertices[i], vertices[i + 1]);
        }

        public IEnumerator<Vector3d> GetEnumerator() => vertices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// The gs G-code library's namespace, which MeshSplitter.cs imports; the project calls none of its members.
namespace gs { public static class GCodeUtil { } }
