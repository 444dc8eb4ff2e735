using System.Collections.Generic;
using g4;

namespace Core
{
    /// <summary>Polyline helpers of the goo types.</summary>
    public static class PlaneUtilities
    {
        /// <summary>A polyline through the vertices, in their order.</summary>
        public static PolyLine3d A(List<Vector3d> vertices) => new PolyLine3d(vertices);

        /// <summary>Whether the polyline's first and last vertex coincide within the tolerance (the geometry core's IsClosed).</summary>
        public static bool A(PolyLine3d polyline, double tolerance) =>
            polyline != null && App.Meshing.GeometryExtensions.IsClosed(polyline, tolerance);
    }
}
