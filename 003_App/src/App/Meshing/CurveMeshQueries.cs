/*
 * Answers nearest-point queries against point lists, curves and triangle meshes. Curve work uses
 * g4 segments in center-extent form, where a parameter from minus to plus Extent runs from P0 to
 * P1. Mesh queries build an AABB tree once, then take the exact closest point on the triangle it
 * finds.
 */
using g4;
using System;
using System.Collections.Generic;

namespace App.Meshing;

public class CurveMeshQueries
{
  public static DCurve3 PolylineToCurve(PolyLine3d polyline) {
    DCurve3 curve = new DCurve3();
    for (int i = 0; i < polyline.VertexCount; i++)
    {
      curve.AppendVertex(polyline[i]);
    }
    return curve;
  }

  public static int NearestSegmentIndex(List<Vector3d> points, bool closed, Vector3d point) {
    int bestIndex = -1;
    double bestDistanceSquared = double.MaxValue;
    // A closed list adds a wrap segment from the last point to the first; an empty list or a
    // single open point runs no loop and returns -1.
    int segmentCount = (closed ? points.Count : (points.Count - 1));
    for (int i = 0; i < segmentCount; i++)
    {
      Vector3d start = points[i];
      Vector3d end = points[(i + 1) % points.Count];
      Segment3d segment = new Segment3d(start, end);
      // Signed distance along the direction from the segment center; beyond ±Extent it snaps to
      // the nearer endpoint, so Extent 2 and t 3 give P1.
      double t = (point - segment.Center).Dot(segment.Direction);
      Vector3d closest = ((t >= segment.Extent) ? segment.P1 : ((t <= 0.0 - segment.Extent) ? segment.P0 : segment.PointAt(t)));
      double lengthSquared = (closest - point).LengthSquared;
      // Strict comparison keeps the earlier segment on ties.
      if (lengthSquared < bestDistanceSquared)
      {
        bestDistanceSquared = lengthSquared;
        bestIndex = i;
      }
    }
    return bestIndex;
  }

  public static Vector3d ClosestPointOnCurve(DCurve3 curve, Vector3d point) {
    curve.DistanceSquared(point, out var segIndex, out var seg_t);
    return curve.GetSegment(segIndex).PointAt(seg_t);
  }

  internal static Vector3d[] NearestMeshPoints(DMesh3 mesh, Vector3d[] points) {
    Vector3d[] result = new Vector3d[points.Length];
    // One tree serves every point.
    DMeshAABBTree3 tree = new DMeshAABBTree3(mesh, true);
    for (int i = 0; i < points.Length; i++)
    {
      result[i] = NearestMeshPoint(mesh, tree, points[i]);
    }
    return result;
  }

  internal static Vector3d NearestMeshPoint(DMesh3 mesh, DMeshAABBTree3 tree, Vector3d point) {
    int triangleId = tree.FindNearestTriangle(point);
    return MeshQueries.TriangleDistance(mesh, triangleId, point).TriangleClosest;
  }

  internal static bool TryClosestCurvePoint(DCurve3 curve, Vector3d point, out Vector3d closest, out int segmentIndex, out double segmentParam, out double distance) {
    closest = Vector3d.Zero;
    segmentIndex = -1;
    segmentParam = 0.0;
    distance = double.MaxValue;
    curve.DistanceSquared(point, out var segIndex, out var seg_t);
    if (segIndex > -1)
    {
      segmentIndex = segIndex;
      Segment3d segment = curve.GetSegment(segmentIndex);
      // Clamping keeps the returned point between the segment endpoints.
      segmentParam = Math.Clamp(seg_t, 0.0 - segment.Extent, segment.Extent);
      closest = segment.PointAt(segmentParam);
      distance = point.Distance(closest);
    }
    // On false the outs keep their defaults: zero point, index -1, distance MaxValue.
    return segmentIndex > -1;
  }
}
