/*
 * Cuts a mesh along per-group lists of edge crossings, records the new seam edges for each group,
 * welds coincident vertices, and can later split the mesh open along such edge groups.
 * StitchAndWeldSeams retriangulates every triangle that two hits of one group cross, welds the
 * duplicate vertices this creates with a hash grid, and then uses RemapVertices to rebuild the
 * mesh and re-find the group edges. BuildRangeSamples hands each crossing to the node polyline
 * nearest to it, measured by DistanceSqrToPolyline, and sorts each node's share. JoinLabeledLines
 * groups graph nodes into strokes by which mesh grid their first vertex touches.
 * DuplicateSeamVertices takes edge groups of the List<List<int>> shape StitchAndWeldSeams returns,
 * gives their vertices copies, and moves the triangles whose mean value is above a threshold onto
 * those copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools // Class to hold semi-structured mesh process
        {
            /// <summary>
            /// Returns the cut-and-welded mesh and one list of edge ids per entry of crossings;
            /// each list holds the new edges that run between two hits of that entry inside a
            /// triangle. Each EdgeCrossing names an edge by id and gives a position on it. A
            /// triangle hit more than twice by one entry, or crossed along more than two pairs of
            /// its edges, throws.
            /// </summary>
            public static (g4.DMesh3, List<List<int>>) StitchAndWeldSeams(g4.DMesh3 mesh, List<List<EdgeCrossing>> crossings, double tolerance = 1e-9, double weldRadius = 1e-8)
            {
                ContourMeshCutter cutter = new(); // Local persistent state bag
                cutter.Tolerance = tolerance;
                // The input mesh is copied, so the caller's mesh is never changed.
                cutter.Mesh = new g4.DMesh3(mesh);
                cutter.EdgeGroups = [];

                // There is one edge group per crossing list, so that a crossing's list index can
                // be used directly as its group index.
                for (var i = 0; i < crossings.Count; i++)
                {
                    cutter.EdgeGroups.Add([]);
                }

                // Hits are indexed by edge, so each triangle can collect the hits on its three
                // edges without scanning every crossing.
                var hitsByEdge = new Dictionary<int, List<(int index, g4.Vector3d point)>>();
                for (var crossingIdx = 0; crossingIdx < crossings.Count; crossingIdx++)
                {
                    foreach (var crossing in crossings[crossingIdx])
                    {
                        // Crossings that name an edge id that is not live in the copy are dropped.
                        if (cutter.Mesh.IsEdge(crossing.EdgeId))
                        {
                            if (!hitsByEdge.TryGetValue(crossing.EdgeId, out var hits))
                            {
                                hitsByEdge[crossing.EdgeId] = hits = [];
                            }

                            hits.Add((crossingIdx, crossing.Position));
                        }
                    }
                }

                TriangleSnapshot snapshot = new();
                // The id list is copied first because the loop removes and appends triangles.
                // Triangles appended during the loop are not in the copy and are never visited
                // again.
                foreach (var tid in cutter.Mesh.TriangleIndices().ToList())
                {
                    if (!cutter.Mesh.IsTriangle(tid))
                    {
                        continue;
                    }

                    snapshot.Index = cutter.Mesh.GetTriangle(tid);
                    var triEdges = cutter.Mesh.GetTriEdges(tid);
                    // Regroups this triangle's hits by crossing list. A list whose line passes
                    // through the triangle ends up with two hits here, one on each edge it
                    // crosses.
                    var hitsByCrossing = new Dictionary<int, List<(int edge, g4.Vector3d point)>>();
                    for (var k = 0; k < 3; k++)
                    {
                        var edgeId = triEdges[k];
                        if (!hitsByEdge.TryGetValue(edgeId, out var edgeHits))
                        {
                            continue;
                        }

                        foreach (var (crossingIdx, point) in edgeHits)
                        {
                            if (!hitsByCrossing.TryGetValue(crossingIdx, out var edgeList))
                            {
                                hitsByCrossing[crossingIdx] = edgeList = [];
                            }

                            edgeList.Add((edgeId, point));
                        }
                    }

                    if (hitsByCrossing.Count == 0)
                    {
                        continue;
                    }

                    var p0 = cutter.Mesh.GetVertex(snapshot.Index.a);
                    var p1 = cutter.Mesh.GetVertex(snapshot.Index.b);
                    var p2 = cutter.Mesh.GetVertex(snapshot.Index.c);
                    // The cross product of the corners is the original face normal. It is kept in
                    // the snapshot handed to every AddOrientedTriangle call, after the triangle
                    // itself is gone.
                    snapshot.Normal = g4.Vector3d.Cross(p1 - p0, p2 - p0);
                    var e0 = cutter.Mesh.GetEdge(triEdges.a);
                    var e1 = cutter.Mesh.GetEdge(triEdges.b);
                    var e2 = cutter.Mesh.GetEdge(triEdges.c);
                    // Keeps each edge's two endpoints from before removal, so the corners shared
                    // by two edges can still be found once the triangle is deleted.
                    snapshot.VertexMap = new Dictionary<int, (int, int)>
                    {
                                { triEdges.a, (e0.a, e0.b) },
                                { triEdges.b, (e1.a, e1.b) },
                                { triEdges.c, (e2.a, e2.b) }
                    };

                    // The triangle is removed before its replacements are added. Its corner
                    // vertices are kept because the replacement triangles reuse them.
                    cutter.Mesh.RemoveTriangle(tid, false, false);
                    var segments = new Dictionary<(int first, int second), List<(int start, int end, int crossing)>>();
                    var hasSegments = false;
                    foreach (var entry in hitsByCrossing)
                    {
                        var crossingIdx = entry.Key;
                        var hits = entry.Value;
                        // A list that touches only one edge of this triangle adds no segment.
                        if (hits.Count < 2)
                        {
                            continue;
                        }

                        if (hits.Count != 2)
                        {
                            throw new NotSupportedException($"Ray {crossingIdx} hits edge at {hits.Count} points (tri {tid}).");
                        }

                        var firstHit = hits[0];
                        var secondHit = hits[1];
                        // Each triangle appends its own vertices at hit points. A hit on an edge
                        // shared by two triangles therefore gets two coincident vertices, one per
                        // triangle, and the weld below merges them.
                        var firstVertex = cutter.Mesh.AppendVertex(firstHit.point);
                        var secondVertex = cutter.Mesh.AppendVertex(secondHit.point);
                        // Segments are keyed by their edge pair with the lower edge id first, and
                        // start always lies on the lower edge. Example: hits on edges 12 and 5
                        // give the key (5,12), and start is the vertex placed on edge 5.
                        var lowEdge = Math.Min(firstHit.edge, secondHit.edge);
                        var highEdge = Math.Max(firstHit.edge, secondHit.edge);
                        (int start, int end) ordered = firstHit.edge == lowEdge ? (firstVertex, secondVertex) : (secondVertex, firstVertex);
                        if (!segments.TryGetValue((lowEdge, highEdge), out var segmentList))
                        {
                            segments[(lowEdge, highEdge)] = segmentList = [];
                        }

                        segmentList.Add((ordered.start, ordered.end, crossingIdx));
                        hasSegments = true;
                    }

                    // Every list touched at most one edge, so the original triangle goes back
                    // unchanged, under a new triangle id.
                    if (!hasSegments)
                    {
                        cutter.AddOrientedTriangle(snapshot.Index.a, snapshot.Index.b, snapshot.Index.c, ref snapshot);
                        continue;
                    }

                    var segmentCount = segments.Values.Sum(group => group.Count);
                    switch (segmentCount)
                    {
                        // A single segment cuts off the corner where its two edges meet. The code
                        // emits the corner triangle first, then splits the remaining quad
                        // segStart, farA, farB, segEnd into two triangles.
                        case 1:
                            {
                                var only = segments.First();
                                var (firstEdge, secondEdge) = only.Key;
                                var segment = only.Value[0];
                                var (edgeAStart, edgeAEnd) = snapshot.VertexMap[firstEdge];
                                var (edgeBStart, edgeBEnd) = snapshot.VertexMap[secondEdge];
                                // The shared vertex is the corner both edges touch. farA lies at
                                // the other end of the start vertex's edge, and farB at the other
                                // end of the end vertex's edge.
                                var shared = SharedVertex2(edgeAStart, edgeAEnd, edgeBStart, edgeBEnd);
                                if (shared == -1) throw new Exception("cross_tri: Could not determine shared vertex!");
                                var farA = edgeAStart == shared ? edgeAEnd : edgeAStart;
                                var farB = edgeBStart == shared ? edgeBEnd : edgeBStart;
                                var segStart = segment.start;
                                var segEnd = segment.end;
                                cutter.AddOrientedTriangle(shared, segStart, segEnd, ref snapshot);
                                cutter.AddOrientedTriangle(segStart, farA, segEnd, ref snapshot);
                                cutter.AddOrientedTriangle(segEnd, farA, farB, ref snapshot);
                                // The edge between the two new vertices is the seam piece, so it
                                // is filed under the crossing list that produced it.
                                var newEdge = cutter.Mesh.FindEdge(segStart, segEnd);
                                if (newEdge != -1)
                                {
                                    cutter.EdgeGroups[segment.crossing].Add(newEdge);
                                }

                                break;
                            }
                        case >= 2:
                            {
                                var keys = segments.Keys.ToList();
                                // All the segments cross the same pair of edges, so they run side
                                // by side across the same corner.
                                if (keys.Count == 1)
                                {
                                    EdgeChainContext chain = new();
                                    chain.Owner = cutter;
                                    var (firstEdge, secondEdge) = keys[0];
                                    var chainSegments = segments[keys[0]];
                                    var (edgeAStart, edgeAEnd) = snapshot.VertexMap[firstEdge];
                                    var (edgeBStart, edgeBEnd) = snapshot.VertexMap[secondEdge];
                                    var shared = SharedVertex2(edgeAStart, edgeAEnd, edgeBStart, edgeBEnd);
                                    if (shared == -1) throw new Exception("cross_tri: Could not determine shared vertex!");
                                    var farA = edgeAStart == shared ? edgeAEnd : edgeAStart;
                                    var farB = edgeBStart == shared ? edgeBEnd : edgeBStart;
                                    // Origin and Direction run from the shared corner along the
                                    // first edge, which holds every segment's start vertex.
                                    // ProjectKey derives the sort key for each segment from these
                                    // two values.
                                    chain.Origin = chain.Owner.Mesh.GetVertex(shared);
                                    var farPoint = chain.Owner.Mesh.GetVertex(farA);
                                    chain.Direction = (farPoint - chain.Origin).Normalized;
                                    var sorted = chainSegments
                                        .Select(chain.ProjectKey)
                                        .OrderBy(item => item.Item2)
                                        .Select(item => item.Item1)
                                        .ToList();
                                    var startVerts = sorted.Select(s => s.Item1).ToList();
                                    var endVerts = sorted.Select(s => s.Item2).ToList();
                                    var crossingIds = sorted.Select(s => s.Item3).ToList();
                                    // After sorting, the triangles form a fan: one triangle at the
                                    // shared corner, two triangles per strip between consecutive
                                    // segments, and two triangles that close the far side against
                                    // farA and farB.
                                    chain.Owner.AddOrientedTriangle(shared, endVerts[0], startVerts[0], ref snapshot);
                                    for (var k = 0; k < startVerts.Count - 1; k++)
                                    {
                                        chain.Owner.AddOrientedTriangle(startVerts[k], endVerts[k], startVerts[k + 1], ref snapshot);
                                        chain.Owner.AddOrientedTriangle(startVerts[k + 1], endVerts[k], endVerts[k + 1], ref snapshot);
                                    }

                                    chain.Owner.AddOrientedTriangle(startVerts.Last(), endVerts.Last(), farA, ref snapshot);
                                    chain.Owner.AddOrientedTriangle(farA, endVerts.Last(), farB, ref snapshot);
                                    // Every segment's own edge, from its start vertex to its end
                                    // vertex, is filed under its crossing list.
                                    for (var k = 0; k < startVerts.Count; k++)
                                    {
                                        var edgeId = chain.Owner.Mesh.FindEdge(startVerts[k], endVerts[k]);
                                        if (edgeId != -1)
                                        {
                                            chain.Owner.EdgeGroups[crossingIds[k]].Add(edgeId);
                                        }
                                    }
                                }

                                else
                                {
                                    // Segments spread over more than two edge pairs cannot be
                                    // triangulated by this code and throw.
                                    if (keys.Count != 2)
                                    {
                                        throw new NotSupportedException($"Tri {tid} has {segments.Count} shared boundaries w/ {segmentCount} intersections)");
                                    }

                                    var firstSegments = segments[keys[0]];
                                    var secondSegments = segments[keys[1]];
                                    cutter.SplitSegments(firstSegments, keys[0].Item1, out var firstA, out var firstB, out var firstIds, ref snapshot);
                                    cutter.SplitSegments(secondSegments, keys[1].Item1, out var secondA, out var secondB, out var secondIds, ref snapshot);
                                    // Each edge pair has its own shared corner. Two different
                                    // pairs in one triangle must share exactly one edge, so their
                                    // corners differ.
                                    var firstShared = SharedVertex2(snapshot.VertexMap[keys[0].Item1].Item1, snapshot.VertexMap[keys[0].Item1].Item2, snapshot.VertexMap[keys[0].Item2].Item1, snapshot.VertexMap[keys[0].Item2].Item2);
                                    var secondShared = SharedVertex2(snapshot.VertexMap[keys[1].Item1].Item1, snapshot.VertexMap[keys[1].Item1].Item2, snapshot.VertexMap[keys[1].Item2].Item1, snapshot.VertexMap[keys[1].Item2].Item2);
                                    // The third corner is found by subtracting the two shared
                                    // corners from the sum of all three indices. Example: triangle
                                    // (4,7,9) with shared corners 4 and 7 gives 20 − 11 = 9.
                                    var opposite = snapshot.Index.a + snapshot.Index.b + snapshot.Index.c - firstShared - secondShared;
                                    // Picks the edge id that appears in both keys. Example: keys
                                    // (3,8) and (8,11) give 8.
                                    var commonEdge = keys[0].Item1 == keys[1].Item1 || keys[0].Item1 == keys[1].Item2 ? keys[0].Item1 : keys[0].Item2 == keys[1].Item1 || keys[0].Item2 == keys[1].Item2 ? keys[0].Item2 : -1;
                                    if (commonEdge == -1)
                                    {
                                        throw new Exception("Shared boundaries do not share an edge!");
                                    }

                                    // SplitSegments was given each key's first edge. When the
                                    // common edge is a key's second edge, that group's A and B
                                    // lists trade places, which ties both A lists to the common
                                    // edge.
                                    var firstOnCommon = keys[0].Item1 == commonEdge;
                                    var secondOnCommon = keys[1].Item1 == commonEdge;
                                    if (!firstOnCommon)
                                    {
                                        (firstA, firstB) = (firstB, firstA);
                                    }

                                    if (!secondOnCommon)
                                    {
                                        (secondA, secondB) = (secondB, secondA);
                                    }

                                    var firstSharedPoint = cutter.Mesh.GetVertex(firstShared);
                                    var secondSharedPoint = cutter.Mesh.GetVertex(secondShared);
                                    // The distances from each shared corner to the ends of its A
                                    // list set the direction of each chain.
                                    var firstToStart = firstSharedPoint.Distance(cutter.Mesh.GetVertex(firstA.First()));
                                    var firstToEnd = firstSharedPoint.Distance(cutter.Mesh.GetVertex(firstA.Last()));
                                    var secondToStart = secondSharedPoint.Distance(cutter.Mesh.GetVertex(secondA.First()));
                                    var secondToEnd = secondSharedPoint.Distance(cutter.Mesh.GetVertex(secondA.Last()));
                                    // The first chain is turned so it starts at the end nearest
                                    // firstShared. The second chain is turned so it ends at the
                                    // end nearest secondShared.
                                    if (firstToEnd < firstToStart)
                                    {
                                        firstA.Reverse();
                                        firstB.Reverse();
                                        firstIds.Reverse();
                                    }

                                    if (secondToStart < secondToEnd)
                                    {
                                        secondA.Reverse();
                                        secondB.Reverse();
                                        secondIds.Reverse();
                                    }

                                    // The first chain is fanned outward from firstShared.
                                    cutter.AddOrientedTriangle(firstShared, firstB[0], firstA[0], ref snapshot);
                                    for (var k = 0; k < firstA.Count - 1; k++)
                                    {
                                        cutter.AddOrientedTriangle(firstA[k], firstB[k], firstA[k + 1], ref snapshot);
                                        cutter.AddOrientedTriangle(firstA[k + 1], firstB[k], firstB[k + 1], ref snapshot);
                                    }

                                    // The second chain is fanned backward from secondShared.
                                    cutter.AddOrientedTriangle(secondShared, secondA.Last(), secondB.Last(), ref snapshot);
                                    for (var k = secondA.Count - 1; k > 0; k--)
                                    {
                                        cutter.AddOrientedTriangle(secondB[k - 1], secondB[k], secondA[k], ref snapshot);
                                        cutter.AddOrientedTriangle(secondA[k - 1], secondB[k - 1], secondA[k], ref snapshot);
                                    }

                                    // These three triangles fill the space left between the outer
                                    // ends of the two chains and the opposite corner.
                                    cutter.AddOrientedTriangle(firstA.Last(), firstB.Last(), opposite, ref snapshot);
                                    cutter.AddOrientedTriangle(opposite, secondA[0], firstA.Last(), ref snapshot);
                                    cutter.AddOrientedTriangle(secondA[0], opposite, secondB[0], ref snapshot);
                                    // Edge links are made only after all triangles exist, because
                                    // the edge between each A and B vertex has to be present in
                                    // the mesh to be found.
                                    cutter.LinkEdges(firstA, firstB, firstIds);
                                    cutter.LinkEdges(secondA, secondB, secondIds);
                                }

                                break;
                            }
                    }
                }

                // The mesh is compacted before the weld, and the remap table below is sized from
                // MaxVertexID after compaction.
                cutter.Mesh.CompactKeepingEdgeGroups(cutter.EdgeGroups);

                // Perform spatial vertex weld
                var remap = new int[cutter.Mesh.MaxVertexID];
                // Every vertex starts out mapped to itself. Only vertices that land within
                // weldRadius of an earlier vertex are redirected.
                for (var vid = 0; vid < cutter.Mesh.MaxVertexID; vid++)
                {
                    remap[vid] = vid;
                }

                // The grid cells are twice the weld radius wide, and the grid's invalid value of
                // -1 is what the nearest.Key test below checks against.
                var grid = new g4.PointHashGrid3d<int>(weldRadius * 2, -1);
                cutter.Positions = new Dictionary<int, g4.Vector3d>();

                foreach (var vid in cutter.Mesh.VertexIndices())
                {
                    PointDistance probe = new();
                    probe.Owner = cutter;
                    probe.Point = probe.Owner.Mesh.GetVertex(vid);
                    probe.Owner.Positions[vid] = probe.Point;

                    // The first vertex seen at a spot becomes that spot's representative. Example:
                    // the two vertices appended for one hit by neighbouring triangles are 0 apart,
                    // so the second is mapped to the first and is not inserted into the grid.
                    var nearest = grid.FindNearestInRadius(probe.Point, weldRadius, probe.DistanceTo);
                    if (nearest.Key != -1)
                    {
                        remap[vid] = nearest.Key;
                    }
                    else
                    {
                        grid.InsertPoint(vid, probe.Point);
                    }
                }

                // flatten
                for (var idx = 0; idx < remap.Length; idx++)
                {
                    // Each entry is pointed at its target's own entry. Targets come only from the
                    // grid, and every grid vertex was inserted mapped to itself.
                    remap[idx] = remap[remap[idx]];
                }

                var unwelded = cutter.Mesh;
                // The unwelded mesh is kept because the edge groups still hold its edge ids.
                cutter.Mesh = RemapVertices(unwelded, remap);
                var edgeGroups = new List<List<int>>();
                for (var groupIdx = 0; groupIdx < cutter.EdgeGroups.Count; groupIdx++)
                {
                    var oldEdges = cutter.EdgeGroups[groupIdx];
                    var newEdges = new List<int>();
                    foreach (var oldEdge in oldEdges)
                    {
                        // Old edges are turned into welded vertex pairs and looked up again in the
                        // welded mesh. An edge whose ends merged, or that lost all its triangles,
                        // is not found and leaves its group.
                        if (!unwelded.IsEdge(oldEdge))
                        {
                            continue;
                        }

                        var edgeV = unwelded.GetEdgeV(oldEdge);
                        var va = remap[edgeV.a];
                        var vb = remap[edgeV.b];
                        if (va < 0 || vb < 0)
                        {
                            continue;
                        }

                        va = remap[va];
                        vb = remap[vb];
                        var found = cutter.Mesh.FindEdge(va, vb);
                        if (found == -1)
                        {
                            found = cutter.Mesh.FindEdge(vb, va);
                        }

                        if (found != -1)
                        {
                            newEdges.Add(found);
                        }
                    }

                    edgeGroups.Add(newEdges);
                }

                return (cutter.Mesh, edgeGroups);
            }

            /// <summary>
            /// Works on a copy, so the input mesh is left as it was. Surviving triangles keep their
            /// ids and are rewired in place with SetTriangle.
            /// </summary>
            public static g4.DMesh3 RemapVertices(g4.DMesh3 mesh, int[] remap) // Helper to construct new weld, discarding all triangles collapsed by weld process
            {
                var result = new g4.DMesh3(mesh);
                var triangles = result.TriangleIndices().ToList();
                foreach (var tid in triangles)
                {
                    if (!result.IsTriangle(tid)) continue;
                    var tri = result.GetTriangle(tid);
                    int va = remap[tri.a], vb = remap[tri.b], vc = remap[tri.c];
                    // Example: with 5 remapped to 2, triangle (2,5,9) becomes (2,2,9), so it is
                    // removed.
                    if (va == vb || vb == vc || va == vc)
                    {
                        result.RemoveTriangle(tid, false, false);
                    }
                    else
                    {
                        result.SetTriangle(tid, new g4.Index3i(va, vb, vc));
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns one list per node, holding the crossings closest to that node's Shape
            /// polyline, each list sorted by orderer.CompareByPosition. With no nodes, an empty
            /// list is returned and every crossing is dropped.
            /// </summary>
            public static List<List<EdgeCrossing>> BuildRangeSamples(List<TraceData.Node> nodes, List<EdgeCrossing> crossings)
            {
                var assigned = new List<List<EdgeCrossing>>();
                if (nodes == null || nodes.Count == 0)
                {
                    return assigned;
                }

                for (var i = 0; i < nodes.Count; i++)
                {
                    assigned.Add([]);
                }

                foreach (var crossing in crossings)
                {
                    // Strict < means a tie goes to the node with the lower index.
                    var best = -1;
                    var bestDist = double.MaxValue;
                    var point = crossing.Position;
                    for (var n = 0; n < nodes.Count; n++)
                    {
                        var dist = DistanceSqrToPolyline(nodes[n].Shape, point);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            best = n;
                        }
                    }

                    // best stays -1 only when no node has a segment to measure against, for
                    // example when every Shape has fewer than two vertices. Such a crossing is
                    // dropped.
                    if (best != -1)
                    {
                        assigned[best].Add(crossing);
                    }
                }

                for (var n = 0; n < nodes.Count; n++)
                {
                    // A new orderer is bound to each node's polyline, because CompareByPosition
                    // sorts against that polyline.
                    PolylineOrderer orderer = new();
                    orderer.Polyline = nodes[n].Shape;
                    var nodeCrossings = assigned[n];
                    if (nodeCrossings.Count > 1)
                    {
                        nodeCrossings.Sort(orderer.CompareByPosition);
                    }
                }

                return assigned;
            }

            /// <summary>
            /// Returns the squared distance from point to the nearest point on any segment.
            /// Segments shorter than about 1e-10 are skipped. If no segment is left, it returns
            /// double.MaxValue.
            /// </summary>
            public static double DistanceSqrToPolyline(g4.PolyLine3d polyline, g4.Vector3d point)
            {
                var min = double.MaxValue;
                for (var i = 0; i < polyline.VertexCount - 1; i++)
                {
                    var start = polyline[i];
                    var dir = polyline[i + 1] - start;
                    var len2 = dir.LengthSquared;
                    if (len2 < 1e-20)
                    {
                        continue;
                    }

                    // t is the projection clamped to the segment. Example: segment (0,0,0)–(2,0,0)
                    // and point (3,1,0) give t = 6/4 = 1.5, clamped to 1. The closest point is
                    // then (2,0,0), and the squared distance is 2.
                    var t = (point - start).Dot(dir) / len2;
                    t = Math.Clamp(t, 0, 1);
                    var closest = start + t * dir;
                    var dist2 = (point - closest).LengthSquared;
                    if (dist2 < min)
                    {
                        min = dist2;
                    }
                }

                return min;
            }

            /// <summary>
            /// Returns where the closest point lies along the polyline, as a fraction of the total
            /// length from 0 to 1. Example: vertices (0,0,0), (1,0,0), (1,2,0) and point (2,1,0).
            /// The second segment is nearer, at t = 0.5, which gives (1 + 0.5·2) / 3 = 2/3.
            /// </summary>
            public static double ArcParamAtClosestPoint(g4.PolyLine3d polyline, g4.Vector3d point)
            {
                var totalLength = 0.0;
                var bestNormParam = 0.0;
                var minDist2 = double.MaxValue;
                var accumulated = 0.0;
                for (var i = 0; i < polyline.VertexCount - 1; i++)
                {
                    var start = polyline[i];
                    var dir = polyline[i + 1] - start;
                    var segLen = dir.Length;
                    // A degenerate segment adds to neither totalLength nor accumulated, so the
                    // result is measured over real length only.
                    if (segLen < 1e-12)
                    {
                        continue;
                    }

                    totalLength += segLen;
                    var num = (point - start).Dot(dir) / (segLen * segLen);
                    num = Math.Clamp(num, 0, 1);
                    var closest = start + num * dir;
                    var dist2 = (point - closest).LengthSquared;

                    // Keep track of whichever segment has the minimal distance
                    if (dist2 < minDist2)
                    {
                        minDist2 = dist2;
                        // accumulated still holds the length before this segment, so adding
                        // num·segLen gives the arc length at the closest point.
                        bestNormParam = accumulated + num * segLen;
                    }

                    accumulated += segLen;
                }

                // If the polyline total length is near zero (degenerate), avoid division by zero
                return totalLength > 1e-12 ? bestNormParam / totalLength : 0.0;
            }

            /// <summary>
            /// Makes one stroke for each open node, one shared stroke for each run of closed nodes
            /// that sit on the same grid, and one stroke for each closed node that is on no grid.
            /// Each stroke is numbered by its position in the returned list.
            /// </summary>
            public static List<TraceData.Stroke> JoinLabeledLines(List<TraceData.Graph> graphs, List<g4.DMesh3> meshGrids, double tolerance = 1e-3)
            {
                BoundsExpander expander = new();
                expander.Padding = tolerance;

                if (meshGrids == null || meshGrids.Count == 0)
                {
                    throw new ArgumentException("MeshGrids param required to partition into semi-structured!!");
                }

                var strokes = new List<TraceData.Stroke>();
                var strokeByGrid = new Dictionary<int, TraceData.Stroke>();
                // The grid bounds are computed once here and padded by the tolerance, so that
                // points lying just outside a grid still pass the Contains test.
                var gridBounds = meshGrids.Select(expander.ExpandedBounds).ToList();
                // graphs are flattened in order, so strokes follow graph order and then node
                // order.
                var nodes = graphs.SelectMany(graph => graph).ToList();
                var tolerance2 = expander.Padding * expander.Padding;
                foreach (var node in nodes)
                {
                    if (node?.Shape?.Vertices == null || node.Shape.Vertices.Count == 0)
                    {
                        continue;
                    }

                    var vertices = node.Shape.Vertices;
                    var start = vertices[0];
                    // A node is closed when its first and last vertices lie within the tolerance
                    // of each other. Example: a tolerance of 1e-3 compares squared lengths against
                    // 1e-6.
                    var isOpen = (vertices[0] - vertices[^1]).LengthSquared > tolerance2;
                    var bestGrid = -1;
                    var bestDist = double.MaxValue;
                    for (var gridIdx = 0; gridIdx < meshGrids.Count; gridIdx++)
                    {
                        var grid = meshGrids[gridIdx];
                        // The bounds test is a cheap filter run before the linear nearest-triangle
                        // search.
                        if (!gridBounds[gridIdx].Contains(start))
                        {
                            continue;
                        }

                        var nearest = g4.MeshQueries.FindNearestTriangle_LinearSearch(grid, start);
                        if (nearest == -1)
                        {
                            continue;
                        }

                        // Perform distance check

                        var dist = g4.MeshQueries.TriDistanceSqr(grid, nearest, start);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestGrid = gridIdx;
                        }
                    }

                    // A node is on a grid only when its first vertex lies within the tolerance of
                    // that grid's nearest triangle. Distances are compared squared on both sides.
                    var onGrid = bestGrid != -1 && bestDist <= tolerance2;
                    if (isOpen)
                    {
                        // Treat as standalone partition
                        var standalone = new TraceData.Stroke(strokes.Count);
                        standalone.Append(node, false);
                        strokes.Add(standalone);
                        // An open node on a grid ends that grid's current closed stroke. The next
                        // closed node on that grid starts a new stroke.
                        if (onGrid)
                        {
                            strokeByGrid.Remove(bestGrid);
                        }
                    }
                    else if (onGrid)
                    {
                        if (!strokeByGrid.TryGetValue(bestGrid, out var gridStroke))
                        {
                            gridStroke = new TraceData.Stroke(strokes.Count);
                            strokes.Add(gridStroke);
                            strokeByGrid[bestGrid] = gridStroke;
                        }

                        gridStroke.Append(node, false);
                    }
                    else
                    {
                        var single = new TraceData.Stroke(strokes.Count);
                        single.Append(node, false);
                        strokes.Add(single);
                    }
                }

                return strokes;
            }

            /// <summary>
            /// Returns a changed copy of the mesh, its connected components, and the triangle ids
            /// rewired for each boundary. values is read by vertex id and grows by one for each
            /// copied vertex. thresholds needs an entry for every boundary index that has edges.
            /// </summary>
            public static (g4.DMesh3, List<g4.DMesh3>, List<List<int>>) DuplicateSeamVertices(g4.DMesh3 mesh, List<List<int>> boundaries, List<double> values, List<double> thresholds)
            {
                IndexBuffer indexBuffer = new();
                var result = new g4.DMesh3(mesh);
                // Indices maps each vertex of the copy to the vertex of the input mesh it came
                // from. Copies made for earlier boundaries therefore still match later boundaries.
                indexBuffer.Indices = new int[result.MaxVertexID];
                for (var i = 0; i < result.MaxVertexID; i++)
                {
                    indexBuffer.Indices[i] = i;
                }

                var changedTriangles = new List<List<int>>();
                for (var i = 0; i < boundaries.Count; i++)
                {
                    changedTriangles.Add([]);
                }

                for (var cutIdx = 0; cutIdx < boundaries.Count; cutIdx++)
                {
                    var boundary = boundaries[cutIdx];
                    if (boundary == null || boundary.Count == 0)
                    {
                        continue;
                    }

                    var threshold = thresholds[cutIdx];
                    // Boundary edges are stored as sorted vertex pairs of the input mesh, so edge
                    // direction does not matter.
                    var boundarySet = new HashSet<(int, int)>();
                    foreach (var eid in boundary)
                    {
                        var edge = mesh.GetEdge(eid);
                        boundarySet.Add(OrderedPair(edge.a, edge.b));
                    }

                    var affectedVerts = new HashSet<int>();
                    // Every edge whose original endpoints form a boundary pair is marked,
                    // including edges between copies made for earlier boundaries.
                    for (var eid = 0; eid < result.MaxEdgeID; eid++)
                    {
                        if (!result.IsEdge(eid))
                        {
                            continue;
                        }

                        var edge = result.GetEdge(eid);
                        var origA = indexBuffer.Indices[edge.a];
                        var origB = indexBuffer.Indices[edge.b];
                        if (!boundarySet.Contains(OrderedPair(origA, origB)))
                        {
                            continue;
                        }

                        affectedVerts.Add(edge.a);
                        affectedVerts.Add(edge.b);
                    }

                    var oldToNew = new Dictionary<int, int>();
                    foreach (var oldV in affectedVerts)
                    {
                        // Each copy takes the position, original id and value of its source. The
                        // value it appends lines up with newV only while values has one entry per
                        // vertex id.
                        var newV = result.AppendVertex(result.GetVertex(oldV));
                        EnsureCapacity(newV, ref indexBuffer);
                        indexBuffer.Indices[newV] = indexBuffer.Indices[oldV];
                        oldToNew[oldV] = newV;
                        values.Add(values[oldV]);
                    }

                    foreach (var tid in result.TriangleIndices())
                    {
                        var tri = result.GetTriangle(tid);
                        var mean = (values[tri.a] + values[tri.b] + values[tri.c]) / 3.0;
                        // Only triangles above the threshold that touch a boundary vertex move to
                        // the copies. The rest keep the old vertices, so the mesh opens along the
                        // seam. A NaN mean never passes. Example: values 0.2, 0.9, 0.9 with
                        // threshold 0.5 give a mean of about 0.67, so the triangle moves.
                        if (!(mean > threshold) || (!affectedVerts.Contains(tri.a)
                                                 && !affectedVerts.Contains(tri.b)
                                                 && !affectedVerts.Contains(tri.c)))
                        {
                            continue;
                        }

                        var hasA = oldToNew.TryGetValue(tri.a, out var mapA);
                        var hasB = oldToNew.TryGetValue(tri.b, out var mapB);
                        var hasC = oldToNew.TryGetValue(tri.c, out var mapC);
                        var newA = hasA ? mapA : tri.a;
                        var newB = hasB ? mapB : tri.b;
                        var newCIdx = hasC ? mapC : tri.c;
                        // A triangle that no remap changes is not recorded.
                        if (newA == tri.a && newB == tri.b && newCIdx == tri.c)
                        {
                            continue;
                        }

                        changedTriangles[cutIdx].Add(tid);
                        result.SetTriangle(tid, new g4.Index3i(newA, newB, newCIdx));
                    }
                }

                // The components are found after all cuts, so any piece the seams separate is
                // returned as its own mesh.
                var parts = GeometryExtensions.SplitConnectedComponents(result);
                return (result, parts.ToList(), changedTriangles);
            }
        }
    }
}
