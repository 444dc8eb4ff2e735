using System;
using System.Collections.Generic;
using System.Linq;
using g4;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// The angle between a vector and a plane (0 when the vector lies in the plane), in radians or degrees.
            /// </summary>
            public static double AngleToPlane(Vector3d vector, Plane3d plane, bool radians = true)
            {
                double length = vector.Length * plane.Normal.Length;
                double angle = length > 0 ? Math.Asin(Math.Clamp(Math.Abs(vector.Dot(plane.Normal)) / length, 0.0, 1.0)) : 0.0;
                return radians ? angle : angle * 180.0 / Math.PI;
            }

            /// <summary>
            /// A copy of the polyline without the vertices that lie within the tolerance of the vertex kept before them.
            /// </summary>
            public static PolyLine3d RemoveNearDuplicates(PolyLine3d polyline, double tolerance)
            {
                var result = new PolyLine3d();
                foreach (var vertex in polyline.Vertices)
                {
                    if (result.VertexCount == 0 || (vertex - result.End).Length > tolerance)
                    {
                        result.AppendVertex(vertex);
                    }
                }
                return result;
            }

            /// <summary>
            /// Whether the second polyline starts off in the same direction as the first.
            /// </summary>
            public static bool AreTangentsAligned(PolyLine3d first, PolyLine3d second)
            {
                return (first[1] - first[0]).Dot(second[1] - second[0]) >= 0;
            }

            /// <summary>
            /// The part of each curve between two parameters, as fractions of its length.
            /// </summary>
            public static List<PolyLine3d> ClipCurves(List<PolyLine3d> curves, double start, double end)
            {
                var result = new List<PolyLine3d>();
                foreach (var curve in curves)
                {
                    var lengths = PolyLineExtensions.CumulativeLengths(curve);
                    double total = lengths[lengths.Count - 1];
                    double from = start * total, to = end * total;
                    var clipped = new PolyLine3d();
                    clipped.AppendVertex(PointAtLength(curve, lengths, from));
                    for (int i = 0; i < curve.VertexCount; i++)
                    {
                        if (lengths[i] > from && lengths[i] < to)
                        {
                            clipped.AppendVertex(curve[i]);
                        }
                    }
                    clipped.AppendVertex(PointAtLength(curve, lengths, to));
                    result.Add(clipped);
                }
                return result;
            }

            private static Vector3d PointAtLength(PolyLine3d curve, List<double> lengths, double length)
            {
                for (int i = 1; i < curve.VertexCount; i++)
                {
                    if (length <= lengths[i])
                    {
                        double span = lengths[i] - lengths[i - 1];
                        double t = span > 0 ? (length - lengths[i - 1]) / span : 0.0;
                        return Vector3d.Lerp(curve[i - 1], curve[i], Math.Clamp(t, 0.0, 1.0));
                    }
                }
                return curve.End;
            }
        }
    }
}
