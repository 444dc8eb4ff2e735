using System;
using System.Collections.Generic;
using g4;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// Projects curves onto a mesh as cutting polylines. Each curve is sampled every <paramref name="step"/>
            /// along its segments; each sample moves to the nearest point of the mesh when that point lies within the
            /// curve's search size (one size per curve, the last size serving the curves beyond; no limit when none is
            /// given). A polyline is kept when at least <paramref name="minCount"/> of its samples were projected.
            /// </summary>
            public static List<PolyLine3d> ProjectCurvesOntoMesh(DMesh3 mesh, List<DCurve3> curves, List<double> searchSizes, double step = 0.3, int minCount = 2)
            {
                var result = new List<PolyLine3d>();
                var spatial = new DMeshAABBTree3(mesh);
                for (int i = 0; i < curves.Count; i++)
                {
                    DCurve3 curve = curves[i];
                    if (curve == null || curve.VertexCount == 0 || mesh.TriangleCount == 0)
                    {
                        continue;
                    }

                    double radius = searchSizes.Count == 0 ? double.MaxValue : searchSizes[Math.Min(i, searchSizes.Count - 1)];
                    var samples = new List<Vector3d> { curve.GetVertex(0) };
                    for (int s = 0; s < curve.SegmentCount; s++)
                    {
                        Segment3d segment = curve.GetSegment(s);
                        double length = (segment.P1 - segment.P0).Length;
                        int parts = step > 0 ? Math.Max(1, (int)Math.Ceiling(length / step)) : 1;
                        for (int k = 1; k <= parts; k++)
                        {
                            samples.Add(segment.P0 + (segment.P1 - segment.P0) * ((double)k / parts));
                        }
                    }

                    var projected = new PolyLine3d();
                    foreach (Vector3d sample in samples)
                    {
                        Vector3d nearest = CurveMeshQueries.NearestMeshPoint(mesh, spatial, sample);
                        if (nearest.Distance(sample) <= radius)
                        {
                            projected.AppendVertex(nearest);
                        }
                    }

                    if (projected.VertexCount >= minCount)
                    {
                        result.Add(projected);
                    }
                }

                return result;
            }
        }
    }
}
