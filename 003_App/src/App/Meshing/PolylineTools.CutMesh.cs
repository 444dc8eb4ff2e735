/*
 * Samples a per-vertex scalar field on a triangle mesh, traces where it crosses a given level into
 * oriented polyline graphs, and rebuilds the mesh so that given crossing curves become real mesh
 * edges. ExtractIsoPolylines finds the edges across which the field changes sign, chains and joins
 * those points into polylines, orients and filters them, and packs them into a single graph.
 * BuildCutMeshFromEdges stores the scalar in the red vertex-color channel. It deletes each crossed
 * triangle and re-triangulates it around new cut vertices, then compacts the mesh, welds
 * near-coincident vertices and carries the per-curve edge groups over to the final mesh.
 * BuildCutMeshWithValues hands the cut to StitchAndWeldSeams instead and fills in values for new
 * vertices with SampleScalarAtPoint.
 */
using g4;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// Interpolates the field at any point. It finds the nearest triangle by a linear scan
            /// over all triangles and blends that triangle's three vertex values by barycentric
            /// weights; values is indexed by vertex id. For weights (0.2, 0.3, 0.5) and corner
            /// values 1, 2 and 4, the result is 0.2 + 0.6 + 2.0 = 2.8.
            /// </summary>
            public static double SampleScalarAtPoint(DMesh3 mesh, List<double> values, Vector3d point)
            {
                int triangleId = MeshQueries.FindNearestTriangle_LinearSearch(mesh, point);
                // When no triangle is found, for example on an empty mesh, the field reads as 0
                // instead of throwing.
                if (triangleId == -1)
                {
                    return 0.0;
                }
                Triangle3d triangle = default(Triangle3d);
                mesh.GetTriVertices(triangleId, ref triangle.V0, ref triangle.V1, ref triangle.V2);
                // bary.x, bary.y and bary.z pair with V0, V1 and V2, which GetTriVertices fills in
                // the triangle's a, b, c order, so they match tri.a, tri.b and tri.c below.
                Vector3d bary = triangle.BarycentricCoords(point);
                Index3i tri = mesh.GetTriangle(triangleId);
                double valueA = values[tri.a];
                double valueB = values[tri.b];
                double valueC = values[tri.c];
                return valueA * bary.x + valueB * bary.y + valueC * bary.z;
            }

            /// <summary>
            /// Traces the contour of values at isoValue and returns a list that holds exactly one
            /// graph. Each edge whose endpoint values straddle isoValue yields one interpolated
            /// crossing. The crossings are chained and joined into polylines with a 0.001 join
            /// tolerance, and short polylines are dropped through CutSettings.IsLongEnough. Each
            /// remaining polyline is oriented against the per-triangle direction field from
            /// MeshSolver.ClassifyMeshRegions, and only closed ones are kept unless closedOnly is
            /// false.
            /// </summary>
            public static List<TraceData.Graph> ExtractIsoPolylines(DMesh3 mesh, List<double> values, double isoValue, bool closedOnly = true, double minLength = 0.05, Vector3d? center = null, double tolerance = 0.0)
            {
                CutSettings settings = new CutSettings();
                settings.MinLength = minLength;
                settings.Tolerance = tolerance;
                List<TraceData.Graph> graphs = new List<TraceData.Graph>();
                // The AABB tree is built once here, so the nearest-triangle lookup for each
                // polyline below does not rescan the mesh.
                DMeshAABBTree3 spatial = new DMeshAABBTree3(mesh);
                spatial.Build();
                var (directions, _) = MeshSolver.ClassifyMeshRegions(mesh, values, true);
                List<EdgeCrossing> crossings = new List<EdgeCrossing>();
                foreach (int edgeId in mesh.EdgeIndices())
                {
                    Index4i edge = mesh.GetEdge(edgeId);
                    int vertexA = edge.a;
                    int vertexB = edge.b;
                    int triangleA = edge.c;
                    int triangleB = edge.d;
                    double offsetA = values[vertexA] - isoValue;
                    double offsetB = values[vertexB] - isoValue;
                    // Only strict sign changes count. An edge with an endpoint exactly at isoValue
                    // (offset 0), or with both endpoints on the same side, yields no crossing.
                    if (!(offsetA > 0.0 && offsetB < 0.0) && !(offsetA < 0.0 && offsetB > 0.0))
                    {
                        continue;
                    }
                    Vector3d positionA = mesh.GetVertex(vertexA);
                    Vector3d positionB = mesh.GetVertex(vertexB);
                    // t is where linear interpolation of the offsets reaches zero. Offsets +0.3 at
                    // A and -0.1 at B give t = 0.3 / 0.4 = 0.75, three quarters of the way from A
                    // to B. The opposite signs checked above keep the denominator nonzero, and the
                    // clamp only guards against rounding.
                    double t = Math.Clamp(offsetA / (offsetA - offsetB), 0.0, 1.0);
                    Vector3d p = positionA + t * (positionB - positionA);
                    // Each crossing records its edge id and the triangles on both sides (edge.c,
                    // and edge.d, which is -1 on a boundary edge). graph.SetRegions receives all
                    // of this at the end.
                    crossings.Add(new EdgeCrossing
                    {
                        Value = isoValue,
                        Parameter = t,
                        Position = p,
                        EdgeId = edgeId,
                        StartId = triangleA,
                        EndId = triangleB,
                        VertexA = vertexA,
                        VertexB = vertexB
                    });
                }
                List<PolyLine3d> polylines = JoinIntoPolylines(ChainCrossings(crossings), 0.001).Where(settings.IsLongEnough).ToList();
                List<TraceData.Node> nodes = new List<TraceData.Node>();
                foreach (PolyLine3d polyline in polylines)
                {
                    // The midpoint of the first segment selects the triangle whose direction field
                    // orients the whole polyline, so a polyline needs at least two vertices here.
                    int triangleId = spatial.FindNearestTriangle((polyline[0] + polyline[1]) * 0.5, double.MaxValue);
                    Vector3d direction = directions[triangleId];
                    Vector3d triNormal = mesh.GetTriNormal(triangleId);
                    // side lies in the triangle's plane, perpendicular to the field direction. The
                    // polyline is reversed when its start tangent points against side, so each
                    // contour starts out on side's half-space.
                    Vector3d side = Vector3d.Cross(direction, triNormal);
                    Vector3d tangent = polyline.GetTangent(0);
                    if (Vector3d.Dot(side, tangent) < 0.0)
                    {
                        GeometryExtensions.Reverse(polyline);
                    }
                    // Closed loops, whose ends lie within 0.0001, become Root nodes. Open ones get
                    // None and survive only when closedOnly is false.
                    TraceData.NodeKind kind = GeometryExtensions.IsClosed(polyline, 0.0001) ? TraceData.NodeKind.Root : TraceData.NodeKind.None;
                    if (kind != TraceData.NodeKind.None || !closedOnly)
                    {
                        nodes.Add(new TraceData.Node(GeometryExtensions.ToVertexList(polyline), kind, isoValue));
                    }
                }
                // The proximity filter runs only when a center and a positive tolerance are both
                // given; otherwise every node and every crossing is kept.
                if (center.HasValue && settings.Tolerance > 0.0)
                {
                    PolylineFilter filter = new PolylineFilter();
                    filter.Filter = settings;
                    filter.Center = center.Value;
                    // Nodes are first reduced to those that PolylineFilter.HasNearPoint accepts.
                    // Their positions then become the point set that each crossing must touch to
                    // stay, so the crossings follow the surviving nodes.
                    List<TraceData.Node> kept = nodes.Where(filter.HasNearPoint).ToList();
                    filter.Points = kept.SelectMany(node => node.GetPositions()).ToList();
                    crossings = crossings.Where(filter.TouchesAnyPoint).ToList();
                    nodes = kept;
                }
                TraceData.Graph graph = new TraceData.Graph();
                graph.SetLevel(isoValue);
                foreach (TraceData.Node node in nodes)
                {
                    graph.AddNode(node);
                }
                graph.SetRegions(crossings);
                graphs.Add(graph);
                return graphs;
            }

            /// <summary>
            /// Cuts the mesh along the crossing curves through StitchAndWeldSeams and returns the
            /// new mesh, one value per vertex id, and the edge groups that call reports. Vertex ids
            /// below the source mesh's MaxVertexID read their value from values at the same id.
            /// Every higher id is a new vertex whose value is sampled from the source mesh at its
            /// position.
            /// </summary>
            public static (DMesh3, List<double>, List<List<int>>) BuildCutMeshWithValues(DMesh3 mesh, List<double> values, List<List<EdgeCrossing>> crossings, double tolerance = 1E-09, double weldRadius = 1E-08)
            {
                var (result, edgeGroups) = StitchAndWeldSeams(mesh, crossings, tolerance, weldRadius);
                int resultCount = result.MaxVertexID;
                int sourceCount = mesh.MaxVertexID;
                List<double> resultValues = new List<double>(resultCount);
                // The list is pre-filled with zeros up to MaxVertexID so it can be indexed by
                // vertex id. Gaps left by unused ids stay 0.
                resultValues.AddRange(Enumerable.Repeat(0.0, resultCount));
                foreach (int vertexId in result.VertexIndices())
                {
                    if (vertexId < sourceCount)
                    {
                        resultValues[vertexId] = values[vertexId];
                        continue;
                    }
                    Vector3d position = result.GetVertex(vertexId);
                    // Sampling searches the original mesh, not the cut one, so new vertices take
                    // the field values the surface had before the cut.
                    double value = SampleScalarAtPoint(mesh, values, position);
                    resultValues[vertexId] = value;
                }
                return (result, resultValues, edgeGroups);
            }

            /// <summary>
            /// Re-triangulates every triangle crossed by the given curves so that each curve
            /// becomes a chain of mesh edges, then welds coincident vertices. crossings holds one
            /// list per curve, and the returned edge groups use the same indexing; the returned
            /// values are per vertex id. Within a triangle, each curve may touch two edges; a curve
            /// with more than two cuts throws. Three layouts are handled: one segment, several
            /// segments across the same two edges, or segment groups on two edge pairs that share
            /// an edge. Any other layout throws.
            /// </summary>
            public static (DMesh3, List<double>, List<List<int>>) BuildCutMeshFromEdges(DMesh3 mesh, List<List<EdgeCrossing>> crossings, List<double> values, List<double> heights, double tolerance = 1E-09, double weldRadius = 1E-08)
            {
                MeshSegmentBuilder builder = new MeshSegmentBuilder();
                builder.Heights = heights;
                builder.Tolerance = tolerance;
                // The copy is not compacted, so its vertex ids equal the source ids and values[i]
                // below lands on the right vertex.
                builder.Mesh = new DMesh3(mesh, false, true, true, true);
                if (!builder.Mesh.HasVertexColors)
                {
                    builder.Mesh.EnableVertexColors(Vector3f.Zero);
                }
                for (int i = 0; i < mesh.MaxVertexID; i++)
                {
                    if (builder.Mesh.IsVertex(i) && i < values.Count)
                    {
                        float value = (float)values[i];
                        builder.Mesh.SetVertexColor(i, new Vector3f(value, 0.0f, 0.0f));
                    }
                }
                // One edge group per curve, filled with the mesh edges that each new cut segment
                // produces.
                builder.EdgeGroups = new List<List<int>>();
                for (int i = 0; i < crossings.Count; i++)
                {
                    builder.EdgeGroups.Add(new List<int>());
                }
                // Maps each mesh edge id to every (curve index, crossing position) on it, so each
                // triangle can gather its cuts from its three edges. Crossings on edges the copy
                // does not have are ignored.
                Dictionary<int, List<(int, Vector3d)>> cutsByEdge = new Dictionary<int, List<(int, Vector3d)>>();
                for (int curve = 0; curve < crossings.Count; curve++)
                {
                    foreach (EdgeCrossing crossing in crossings[curve])
                    {
                        if (!builder.Mesh.IsEdge(crossing.EdgeId))
                        {
                            continue;
                        }
                        if (!cutsByEdge.TryGetValue(crossing.EdgeId, out var edgeCuts))
                        {
                            edgeCuts = new List<(int, Vector3d)>();
                            cutsByEdge[crossing.EdgeId] = edgeCuts;
                        }
                        edgeCuts.Add((curve, crossing.Position));
                    }
                }
                SegmentWork work = default(SegmentWork);
                // The triangle ids are copied into a list first because the loop removes and
                // appends triangles. The IsTriangle check skips ids that are no longer live.
                foreach (int triangleId in builder.Mesh.TriangleIndices().ToList())
                {
                    if (!builder.Mesh.IsTriangle(triangleId))
                    {
                        continue;
                    }
                    work.Triangle = builder.Mesh.GetTriangle(triangleId);
                    Index3i triEdges = builder.Mesh.GetTriEdges(triangleId);
                    // Groups this triangle's crossings by curve, each as (edge id, position). A
                    // curve that passes through the triangle contributes one entry on each of two
                    // edges.
                    Dictionary<int, List<(int, Vector3d)>> cutsByCurve = new Dictionary<int, List<(int, Vector3d)>>();
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int edgeId = triEdges[corner];
                        if (!cutsByEdge.TryGetValue(edgeId, out var edgeCuts))
                        {
                            continue;
                        }
                        foreach (var (curveIndex, position) in edgeCuts)
                        {
                            if (!cutsByCurve.TryGetValue(curveIndex, out var curveCuts))
                            {
                                curveCuts = new List<(int, Vector3d)>();
                                cutsByCurve[curveIndex] = curveCuts;
                            }
                            curveCuts.Add((edgeId, position));
                        }
                    }
                    if (cutsByCurve.Count == 0)
                    {
                        continue;
                    }
                    Vector3d vertexA = builder.Mesh.GetVertex(work.Triangle.a);
                    Vector3d vertexB = builder.Mesh.GetVertex(work.Triangle.b);
                    Vector3d vertexC = builder.Mesh.GetVertex(work.Triangle.c);
                    // The unnormalized face normal of the original winding is kept in work,
                    // together with the triangle and its edge endpoint table, for every
                    // AddOrientedTriangle call that replaces this triangle.
                    work.Normal = Vector3d.Cross(vertexB - vertexA, vertexC - vertexA);
                    Index4i edgeA = builder.Mesh.GetEdge(triEdges.a);
                    Index4i edgeB = builder.Mesh.GetEdge(triEdges.b);
                    Index4i edgeC = builder.Mesh.GetEdge(triEdges.c);
                    work.Edges = new Dictionary<int, (int, int)>
                    {
                        [triEdges.a] = (edgeA.a, edgeA.b),
                        [triEdges.b] = (edgeB.a, edgeB.b),
                        [triEdges.c] = (edgeC.a, edgeC.b)
                    };
                    // The triangle is removed before its pieces are added. Its corner vertices are
                    // kept even if they become isolated, so the replacement triangles can reuse
                    // them.
                    builder.Mesh.RemoveTriangle(triangleId, false, false);
                    Dictionary<(int, int), List<(int, int, int)>> segmentsByPair = new Dictionary<(int, int), List<(int, int, int)>>();
                    bool hasSegments = false;
                    foreach (KeyValuePair<int, List<(int, Vector3d)>> entry in cutsByCurve)
                    {
                        int key = entry.Key;
                        List<(int, Vector3d)> cuts = entry.Value;
                        // A curve that touches only one edge of this triangle adds no segment
                        // here; any count other than 1 or 2 is rejected.
                        if (cuts.Count < 2)
                        {
                            continue;
                        }
                        if (cuts.Count != 2)
                        {
                            throw new NotSupportedException($"Edge {key} has {cuts.Count} cut verts, must be either 0 or 2 - triangle {triangleId} is not cut in valid way");
                        }
                        var (firstEdge, firstPosition) = cuts[0];
                        var (secondEdge, secondPosition) = cuts[1];
                        // Each crossing becomes a vertex through builder.AddVertex, tagged with
                        // the curve index.
                        int firstVertex = builder.AddVertex(firstPosition, key);
                        int secondVertex = builder.AddVertex(secondPosition, key);
                        int lowEdge = Math.Min(firstEdge, secondEdge);
                        int highEdge = Math.Max(firstEdge, secondEdge);
                        (int, int) ordered = ((firstEdge == lowEdge) ? (firstVertex, secondVertex) : (secondVertex, firstVertex));
                        if (!segmentsByPair.TryGetValue((lowEdge, highEdge), out var segments))
                        {
                            segments = new List<(int, int, int)>();
                            segmentsByPair[(lowEdge, highEdge)] = segments;
                        }
                        segments.Add((ordered.Item1, ordered.Item2, key));
                        hasSegments = true;
                    }
                    // When no curve crossed two edges, the original corners are added back as one
                    // triangle.
                    if (!hasSegments)
                    {
                        builder.AddOrientedTriangle(work.Triangle.a, work.Triangle.b, work.Triangle.c, ref work);
                        continue;
                    }
                    int segmentCount = segmentsByPair.Values.Sum(list => list.Count);
                    // A single segment cuts off the corner where its two edges meet (the apex).
                    // For example, apex 5 with low edge (5,8) and high edge (5,9) gives the
                    // triangle apex–start–end plus the quad start–8–9–end, which is split along
                    // end–8 into two triangles. The segment's edge is then recorded for its curve.
                    if (segmentCount == 1)
                    {
                        var (edgePair, pairSegments) = segmentsByPair.First();
                        var (lowEdgeId, highEdgeId) = edgePair;
                        var (startVertex, endVertex, curveId) = pairSegments[0];
                        var (lowA, lowB) = work.Edges[lowEdgeId];
                        var (highA, highB) = work.Edges[highEdgeId];
                        int apex = SharedVertex(lowA, lowB, highA, highB);
                        if (apex == -1)
                        {
                            throw new Exception("Tri verts not matching up with edge verts, this should not happen!");
                        }
                        int lowOther = ((lowA == apex) ? lowB : lowA);
                        int highOther = ((highA == apex) ? highB : highA);
                        builder.AddOrientedTriangle(apex, startVertex, endVertex, ref work);
                        builder.AddOrientedTriangle(startVertex, lowOther, endVertex, ref work);
                        builder.AddOrientedTriangle(endVertex, lowOther, highOther, ref work);
                        // FindEdge returns -1 when no such edge exists, so only an edge that is
                        // actually present gets recorded.
                        int cutEdge = builder.Mesh.FindEdge(startVertex, endVertex);
                        if (cutEdge != -1)
                        {
                            builder.EdgeGroups[curveId].Add(cutEdge);
                        }
                        continue;
                    }
                    if (segmentCount < 2)
                    {
                        continue;
                    }
                    List<(int, int)> edgePairs = segmentsByPair.Keys.ToList();
                    // Several segments across the same two edges are parallel cuts of one corner.
                    // They are ordered by the key that AxisSorter computes along the direction
                    // from the apex toward firstOther. The region is then filled with a triangle
                    // at the apex, a strip of two triangles between each pair of neighboring
                    // segments, and a final quad on the far side.
                    if (edgePairs.Count == 1)
                    {
                        AxisSorter sorter = new AxisSorter();
                        sorter.Owner = builder;
                        var (firstEdgeId, secondEdgeId) = edgePairs[0];
                        List<(int, int, int)> pairSegments = segmentsByPair[edgePairs[0]];
                        var (firstA, firstB) = work.Edges[firstEdgeId];
                        var (secondA, secondB) = work.Edges[secondEdgeId];
                        int apex = SharedVertex(firstA, firstB, secondA, secondB);
                        if (apex == -1)
                        {
                            throw new Exception("Tri verts not matching up with edge verts, this should not happen!");
                        }
                        int firstOther = ((firstA == apex) ? firstB : firstA);
                        int secondOther = ((secondA == apex) ? secondB : secondA);
                        sorter.Origin = sorter.Owner.Mesh.GetVertex(apex);
                        Vector3d otherPosition = sorter.Owner.Mesh.GetVertex(firstOther);
                        sorter.Direction = (otherPosition - sorter.Origin).Normalized;
                        // ProjectKey pairs each segment with its key, and only the segments are
                        // kept after ordering by that key. starts (on the lower edge) and ends (on
                        // the higher edge) then run in this order.
                        List<(int, int, int)> sorted = pairSegments.Select(sorter.ProjectKey).OrderBy(keyed => keyed.Item2).Select(keyed => keyed.Item1).ToList();
                        List<int> starts = sorted.Select(segment => segment.Item1).ToList();
                        List<int> ends = sorted.Select(segment => segment.Item2).ToList();
                        List<int> curveIds = sorted.Select(segment => segment.Item3).ToList();
                        sorter.Owner.AddOrientedTriangle(apex, ends[0], starts[0], ref work);
                        for (int s = 0; s < starts.Count - 1; s++)
                        {
                            sorter.Owner.AddOrientedTriangle(starts[s], ends[s], starts[s + 1], ref work);
                            sorter.Owner.AddOrientedTriangle(starts[s + 1], ends[s], ends[s + 1], ref work);
                        }
                        sorter.Owner.AddOrientedTriangle(starts.Last(), ends.Last(), firstOther, ref work);
                        sorter.Owner.AddOrientedTriangle(firstOther, ends.Last(), secondOther, ref work);
                        // Each segment's edge is recorded under its own curve id, because parallel
                        // segments may belong to different curves.
                        for (int s = 0; s < starts.Count; s++)
                        {
                            int cutEdge = sorter.Owner.Mesh.FindEdge(starts[s], ends[s]);
                            if (cutEdge != -1)
                            {
                                sorter.Owner.EdgeGroups[curveIds[s]].Add(cutEdge);
                            }
                        }
                        continue;
                    }
                    // Two segment groups on two edge pairs that share one edge. Each group cuts
                    // its own corner (firstApex, secondApex), both corners lie on the shared edge,
                    // and the third vertex is remaining. With triangle vertices 4, 7 and 9 and
                    // apexes 4 and 9, remaining is 4 + 7 + 9 - 4 - 9 = 7.
                    if (edgePairs.Count == 2)
                    {
                        List<(int, int, int)> firstSegments = segmentsByPair[edgePairs[0]];
                        List<(int, int, int)> secondSegments = segmentsByPair[edgePairs[1]];
                        builder.SplitSegments(firstSegments, edgePairs[0].Item1, out var firstStarts, out var firstEnds, out var firstCurves, ref work);
                        builder.SplitSegments(secondSegments, edgePairs[1].Item1, out var secondStarts, out var secondEnds, out var secondCurves, ref work);
                        int firstApex = SharedVertex(work.Edges[edgePairs[0].Item1].Item1, work.Edges[edgePairs[0].Item1].Item2, work.Edges[edgePairs[0].Item2].Item1, work.Edges[edgePairs[0].Item2].Item2);
                        int secondApex = SharedVertex(work.Edges[edgePairs[1].Item1].Item1, work.Edges[edgePairs[1].Item1].Item2, work.Edges[edgePairs[1].Item2].Item1, work.Edges[edgePairs[1].Item2].Item2);
                        int remaining = work.Triangle.a + work.Triangle.b + work.Triangle.c - firstApex - secondApex;
                        // commonEdge is the edge id that appears in both pairs; if neither
                        // candidate matches, the method throws.
                        int commonEdge = ((edgePairs[0].Item1 == edgePairs[1].Item1 || edgePairs[0].Item1 == edgePairs[1].Item2) ? edgePairs[0].Item1 : ((edgePairs[0].Item2 == edgePairs[1].Item1 || edgePairs[0].Item2 == edgePairs[1].Item2) ? edgePairs[0].Item2 : (-1)));
                        if (commonEdge == -1)
                        {
                            throw new Exception("Couldn't find common vert of the two triangle edges, that broke");
                        }
                        // starts and ends are swapped for a group whose first edge, the one passed
                        // to SplitSegments, is not the common edge. After this, starts describe
                        // the common-edge side in both groups.
                        bool firstLeads = edgePairs[0].Item1 == commonEdge;
                        bool secondLeads = edgePairs[1].Item1 == commonEdge;
                        if (!firstLeads)
                        {
                            List<int> swap = firstEnds;
                            firstEnds = firstStarts;
                            firstStarts = swap;
                        }
                        if (!secondLeads)
                        {
                            List<int> swap = secondEnds;
                            secondEnds = secondStarts;
                            secondStarts = swap;
                        }
                        Vector3d firstApexPosition = builder.Mesh.GetVertex(firstApex);
                        Vector3d secondApexPosition = builder.Mesh.GetVertex(secondApex);
                        double firstToHead = firstApexPosition.Distance(builder.Mesh.GetVertex(firstStarts.First()));
                        double firstToTail = firstApexPosition.Distance(builder.Mesh.GetVertex(firstStarts.Last()));
                        double secondToHead = secondApexPosition.Distance(builder.Mesh.GetVertex(secondStarts.First()));
                        double secondToTail = secondApexPosition.Distance(builder.Mesh.GetVertex(secondStarts.Last()));
                        // Sets the order along the common edge. The first group is reversed if
                        // needed so its head is nearest firstApex, and the second so its tail is
                        // nearest secondApex. This gives firstApex, first group, second group,
                        // secondApex along that edge, with the gap between firstStarts.Last() and
                        // secondStarts[0] facing remaining.
                        if (firstToTail < firstToHead)
                        {
                            firstStarts.Reverse();
                            firstEnds.Reverse();
                            firstCurves.Reverse();
                        }
                        if (secondToHead < secondToTail)
                        {
                            secondStarts.Reverse();
                            secondEnds.Reverse();
                            secondCurves.Reverse();
                        }
                        // First corner: one triangle at firstApex, then two triangles per
                        // neighboring segment pair, moving away from the apex.
                        builder.AddOrientedTriangle(firstApex, firstEnds[0], firstStarts[0], ref work);
                        for (int s = 0; s < firstStarts.Count - 1; s++)
                        {
                            builder.AddOrientedTriangle(firstStarts[s], firstEnds[s], firstStarts[s + 1], ref work);
                            builder.AddOrientedTriangle(firstStarts[s + 1], firstEnds[s], firstEnds[s + 1], ref work);
                        }
                        // Second corner, built from secondApex back toward the middle with the
                        // same strip pattern in reverse index order.
                        builder.AddOrientedTriangle(secondApex, secondStarts.Last(), secondEnds.Last(), ref work);
                        for (int s = secondStarts.Count - 1; s > 0; s--)
                        {
                            builder.AddOrientedTriangle(secondEnds[s - 1], secondEnds[s], secondStarts[s], ref work);
                            builder.AddOrientedTriangle(secondStarts[s - 1], secondEnds[s - 1], secondStarts[s], ref work);
                        }
                        // The middle region between the two groups and remaining is the pentagon
                        // firstStarts.Last, firstEnds.Last, remaining, secondEnds[0],
                        // secondStarts[0], covered by these three triangles.
                        builder.AddOrientedTriangle(firstStarts.Last(), firstEnds.Last(), remaining, ref work);
                        builder.AddOrientedTriangle(remaining, secondStarts[0], firstStarts.Last(), ref work);
                        builder.AddOrientedTriangle(secondStarts[0], remaining, secondEnds[0], ref work);
                        // LinkEdges records each group's cut edges under their curves.
                        builder.LinkEdges(firstStarts, firstEnds, firstCurves);
                        builder.LinkEdges(secondStarts, secondEnds, secondCurves);
                        continue;
                    }
                    throw new NotSupportedException($"Triangle {triangleId} was cut {segmentsByPair.Count} times with {segmentCount} doubles, can't handle this");
                }
                // The mesh is compacted, with the edge groups passed along, before welding.
                builder.Mesh.CompactKeepingEdgeGroups(builder.EdgeGroups);
                // Starts as the identity map from vertex id to welded id.
                int[] remap = new int[builder.Mesh.MaxVertexID];
                for (int i = 0; i < builder.Mesh.MaxVertexID; i++)
                {
                    remap[i] = i;
                }
                // The grid cell size is twice the weld radius. Each vertex either snaps to the
                // nearest vertex already in the grid within weldRadius or becomes a grid entry
                // itself, so the first vertex seen in a cluster is the one kept. Positions
                // collects each visited vertex's location alongside, for the DistanceEvaluator
                // that scores grid candidates.
                PointHashGrid3d<int> grid = new PointHashGrid3d<int>(weldRadius * 2.0, -1);
                builder.Positions = new Dictionary<int, Vector3d>();
                foreach (int vertexId in builder.Mesh.VertexIndices())
                {
                    DistanceEvaluator evaluator = new DistanceEvaluator();
                    evaluator.Owner = builder;
                    evaluator.Point = evaluator.Owner.Mesh.GetVertex(vertexId);
                    evaluator.Owner.Positions[vertexId] = evaluator.Point;
                    KeyValuePair<int, double> nearest = grid.FindNearestInRadius(evaluator.Point, weldRadius, evaluator.DistanceTo);
                    if (nearest.Key != -1)
                    {
                        remap[vertexId] = nearest.Key;
                    }
                    else
                    {
                        grid.InsertPoint(vertexId, evaluator.Point);
                    }
                }
                // Only grid entries are remap targets, and each entry maps to itself, so this pass
                // leaves every vertex pointing at its kept representative.
                for (int i = 0; i < remap.Length; i++)
                {
                    remap[i] = remap[remap[i]];
                }
                DMesh3 compacted = builder.Mesh;
                // RemapVertices builds the welded mesh. compacted is kept so the old edge ids can
                // still be read below.
                builder.Mesh = RemapVertices(compacted, remap);
                List<List<int>> edgeGroups = new List<List<int>>();
                // Each recorded edge is carried over by looking up its remapped endpoints in the
                // welded mesh, trying both orders. An edge that is gone from the compacted mesh,
                // or whose endpoints no longer share an edge (for example after welding merged
                // them), is dropped.
                for (int group = 0; group < builder.EdgeGroups.Count; group++)
                {
                    List<int> groupEdges = new List<int>();
                    foreach (int edgeId in builder.EdgeGroups[group])
                    {
                        if (compacted.IsEdge(edgeId))
                        {
                            Index2i edgeV = compacted.GetEdgeV(edgeId);
                            int newA = remap[edgeV.a];
                            int newB = remap[edgeV.b];
                            if (newA >= 0 && newB >= 0)
                            {
                                int newEdge = builder.Mesh.FindEdge(newA, newB);
                                if (newEdge == -1)
                                {
                                    newEdge = builder.Mesh.FindEdge(newB, newA);
                                }
                                if (newEdge != -1)
                                {
                                    groupEdges.Add(newEdge);
                                }
                            }
                        }
                    }
                    edgeGroups.Add(groupEdges);
                }
                // Values are read back from the red color channel into a list indexed by vertex
                // id, with 0 at ids that are not vertices.
                List<double> vertexValues = new List<double>(builder.Mesh.MaxVertexID);
                for (int i = 0; i < builder.Mesh.MaxVertexID; i++)
                {
                    if (!builder.Mesh.IsVertex(i))
                    {
                        vertexValues.Add(0.0);
                        continue;
                    }
                    Vector3f vertexColor = builder.Mesh.GetVertexColor(i);
                    vertexValues.Add(vertexColor.x);
                }
                return (builder.Mesh, vertexValues, edgeGroups);
            }
        }
    }
}
