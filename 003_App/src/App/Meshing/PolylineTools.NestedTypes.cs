/*
 * Holds small worker objects for PolylineTools. The caller sets their fields, then uses their
 * methods as predicates, selectors, comparers or per-index work. The slicing methods and
 * BuildContours scan every triangle or edge of a DMesh3 at one level. They linearly interpolate
 * where a scalar crosses that level, using either UV y or a per-vertex value, and store the result
 * as segments in Slices[index] or as a graph in a ConcurrentBag. The mesh builders append oriented
 * triangles, order segments along an edge by projection and record the matching edge ids in
 * EdgeGroups. The remaining types capture a tolerance, a shared set or a reference value for
 * filtering and sorting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using g4;

namespace App.Meshing {
    public partial class CurveLib {
        public partial class PolylineTools {
            private sealed partial class HeightSlicer {
                /// <summary>
                /// Finds where the level Heights[index] cuts the mesh, using each vertex's UV y as
                /// the scalar; each call writes only Slices[index], so calls for different indices
                /// touch different slots.
                /// </summary>
                internal void SliceAt(int index) {
                    double height = Heights[index];
                    List<Line3d> segments = new List<Line3d>();
                    foreach (int tid in Mesh.TriangleIndices()) {
                        Index3i tri = Mesh.GetTriangle(tid);
                        int ia = tri.a;
                        int ib = tri.b;
                        int ic = tri.c;
                        // Signed offsets from the level; an offset of exactly zero counts as not
                        // below, so that vertex sits on the non-negative side.
                        double da = Mesh.GetVertexUV(ia).y - height;
                        double db = Mesh.GetVertexUV(ib).y - height;
                        double dc = Mesh.GetVertexUV(ic).y - height;
                        Vector3d pa = Mesh.GetVertex(ia);
                        Vector3d pb = Mesh.GetVertex(ib);
                        Vector3d pc = Mesh.GetVertex(ic);
                        List<Vector3d> hits = new List<Vector3d>();
                        // An edge is cut when its ends lie on different sides; t weights pa so
                        // that t*da+(1-t)*db is zero, e.g. da=-1, db=3 gives t=0.75 and the point
                        // 0.75*pa+0.25*pb.
                        if (da < 0 != db < 0) {
                            double t = db / (db - da);
                            hits.Add(t * pa + (1 - t) * pb);
                        }
                        if (da < 0 != dc < 0) {
                            double t = dc / (dc - da);
                            hits.Add(t * pa + (1 - t) * pc);
                        }
                        // Same weighting for edge b–c with t on pb, so t*db+(1-t)*dc is zero.
                        if (dc < 0 != db < 0) {
                            double t = dc / (dc - db);
                            hits.Add(t * pb + (1 - t) * pc);
                        }
                        // With a two-way side test a triangle has either zero or two cut edges, so
                        // this keeps exactly the cut triangles; the segment starts at the first
                        // hit and its direction holds the full offset to the second.
                        if (hits.Count == 2) {
                            Vector3d direction = hits[1] - hits[0];
                            segments.Add(new Line3d(hits[0], direction));
                        }
                    }
                    Slices[index] = segments;
                }
            }

            /// <summary>
            /// Same triangle slicing as HeightSlicer, but the scalar is VertexValues indexed by
            /// vertex id and the level is Values[index].
            /// </summary>
            private sealed class IsoContourBuilder {
                public List<double> Values;
                public DMesh3 Mesh;
                public List<double> VertexValues;
                public List<Line3d>[] Slices;

                internal void SliceAt(int index) {
                    double level = Values[index];
                    List<Line3d> segments = new List<Line3d>();
                    foreach (int tid in Mesh.TriangleIndices()) {
                        Index3i tri = Mesh.GetTriangle(tid);
                        int ia = tri.a;
                        int ib = tri.b;
                        int ic = tri.c;
                        // VertexValues is indexed by vertex id, so it must reach the largest id in
                        // Mesh, not just the live vertex count.
                        double da = VertexValues[ia] - level;
                        double db = VertexValues[ib] - level;
                        double dc = VertexValues[ic] - level;
                        Vector3d pa = Mesh.GetVertex(ia);
                        Vector3d pb = Mesh.GetVertex(ib);
                        Vector3d pc = Mesh.GetVertex(ic);
                        List<Vector3d> hits = new List<Vector3d>();
                        if (da < 0 != db < 0) {
                            double t = db / (db - da);
                            hits.Add(t * pa + (1 - t) * pb);
                        }
                        if (da < 0 != dc < 0) {
                            double t = dc / (dc - da);
                            hits.Add(t * pa + (1 - t) * pc);
                        }
                        if (dc < 0 != db < 0) {
                            double t = dc / (dc - db);
                            hits.Add(t * pb + (1 - t) * pc);
                        }
                        if (hits.Count == 2) {
                            Vector3d direction = hits[1] - hits[0];
                            segments.Add(new Line3d(hits[0], direction));
                        }
                    }
                    Slices[index] = segments;
                }
            }

            /// <summary>
            /// Edge filter for boundary walks: rejects the single Excluded edge, compared by
            /// reference, and any edge already in Visited, which uses the set's own equality.
            /// </summary>
            private sealed class ContourWalker {
                public BoundaryEdge Excluded;
                public HashSet<BoundaryEdge> Visited;

                internal bool Accepts(BoundaryEdge edge) {
                    return !ReferenceEquals(edge, Excluded) && !Visited.Contains(edge);
                }
            }

            private sealed class RangeSplitter {
                public double Low;
                public double High;

                /// <summary>
                /// Open interval test that rejects the bounds themselves; e.g. with Low 1 and High
                /// 2, 1 and 2 fail while 1.5 passes.
                /// </summary>
                internal bool Contains2(double value) {
                    return value > Low && value < High;
                }
            }

            /// <summary>
            /// Turns one level of a per-vertex scalar field into a TraceData.Graph of oriented
            /// contour polylines, using an AABB tree and a per-triangle reference normal list to
            /// choose each polyline's direction.
            /// </summary>
            private sealed class ContourBuilder {
                public double Origin;
                public double Spacing;
                public List<double> Heights;
                public DMesh3 Mesh;
                public List<double> VertexValues;
                public double MinLength;
                public DMeshAABBTree3 Tree;
                public List<Vector3d> Normals;
                public bool OpenOnly;
                public ConcurrentBag<TraceData.Graph> Results;

                /// <summary>
                /// Evenly spaced level for an index, e.g. Origin 2, Spacing 0.5, index 3 gives 3.5;
                /// BuildContours reads its level from Heights instead.
                /// </summary>
                internal double LevelValue(int index) {
                    return Origin + index * Spacing;
                }

                /// <summary>
                /// Collects edge crossings, chains and joins them into polylines, drops short ones,
                /// orients each and tags it open or closed; Results is a ConcurrentBag, so calls
                /// for several indices can add concurrently, and since the bag keeps no order, each
                /// graph carries its level.
                /// </summary>
                internal void BuildContours(int index) {
                    double level = Heights[index];
                    List<EdgeCrossing> crossings = new List<EdgeCrossing>();
                    foreach (int edgeId in Mesh.EdgeIndices()) {
                        // In a g4 edge, a and b are the end vertices and c and d the adjacent
                        // triangles, with d set to -1 on a boundary edge.
                        Index4i edge = Mesh.GetEdge(edgeId);
                        int va = edge.a;
                        int vb = edge.b;
                        int ta = edge.c;
                        int tb = edge.d;
                        double da = VertexValues[va] - level;
                        double db = VertexValues[vb] - level;
                        // Only a strict sign change counts, so an edge with an end exactly at the
                        // level adds no crossing.
                        if (da > 0 && db < 0 || da < 0 && db > 0) {
                            // t weights pa so the interpolated value is zero; the clamp keeps the
                            // point on the edge despite rounding.
                            double t = Math.Clamp(db / (db - da), 0, 1);
                            Vector3d pa = Mesh.GetVertex(va);
                            Vector3d pb = Mesh.GetVertex(vb);
                            // StartId and EndId hold the two triangles beside the edge, which lets
                            // crossings be chained through the triangles they share.
                            crossings.Add(new EdgeCrossing {
                                Value = level,
                                Parameter = t,
                                Position = t * pa + (1 - t) * pb,
                                EdgeId = edgeId,
                                StartId = ta,
                                EndId = tb
                            });
                        }
                    }
                    // Crossings are chained and then joined with a 0.001 tolerance before any
                    // length filtering.
                    List<PolyLine3d> polylines = PolylineTools.JoinIntoPolylines(PolylineTools.ChainCrossings(crossings), 0.001);
                    // IsLongEnough keeps polylines with more than three points, which also keeps
                    // the polyline[1] access below in range.
                    polylines = polylines.Where(IsLongEnough).ToList();
                    List<TraceData.Node> nodes = new List<TraceData.Node>();
                    for (int i = 0; i < polylines.Count; i++) {
                        PolyLine3d polyline = polylines[i];
                        Vector3d first = polyline[0];
                        Vector3d second = polyline[1];
                        // The midpoint of the first segment picks the triangle whose normals
                        // orient the whole polyline.
                        Vector3d mid = (first + second) * 0.5;
                        int tri = Tree.FindNearestTriangle(mid, double.MaxValue);
                        // Normals is indexed by the triangle id from the tree; crossing it with
                        // the mesh's own triangle normal gives a side direction, and a polyline
                        // whose start tangent points against that side is reversed.
                        Vector3d reference = Normals[tri];
                        Vector3d normal = Mesh.GetTriNormal(tri);
                        Vector3d side = Vector3d.Cross(reference, normal);
                        Vector3d tangent = polyline.GetTangent(0);
                        if (Vector3d.Dot(side, tangent) < 0) {
                            GeometryExtensions.Reverse(polyline);
                        }
                        // Closed within 0.0001 gives NodeKind.None, otherwise Open; with OpenOnly
                        // set, closed polylines are dropped and open ones kept.
                        TraceData.NodeKind kind = GeometryExtensions.IsClosed(polyline, 0.0001) ? TraceData.NodeKind.None : TraceData.NodeKind.Open;
                        if (!(kind == TraceData.NodeKind.None & OpenOnly)) {
                            TraceData.Node node = new TraceData.Node(GeometryExtensions.ToVertexList(polyline), kind, level);
                            nodes.Add(node);
                        }
                    }
                    // The graph is added even when no node survives, so each call yields exactly
                    // one graph.
                    TraceData.Graph graph = new TraceData.Graph();
                    graph.SetLevel(level);
                    foreach (TraceData.Node node in nodes) {
                        graph.AddNode(node);
                    }
                    Results.Add(graph);
                }

                /// <summary>
                /// Needs more than three points and a total length of at least MinLength; e.g. with
                /// MinLength 5, a four-point polyline of length 5 passes but one of length 4.9
                /// fails.
                /// </summary>
                internal bool IsLongEnough(PolyLine3d polyline) {
                    return polyline.Count() > 3 && GeometryExtensions.GetLength(polyline) >= MinLength;
                }
            }

            /// <summary>
            /// Holds a minimum length and a distance tolerance; IsLongEnough applies the same
            /// point-count and length rule as ContourBuilder.
            /// </summary>
            private sealed class CutSettings {
                public double MinLength;
                public double Tolerance;

                internal bool IsLongEnough(PolyLine3d polyline) {
                    return polyline.Count() > 3 && GeometryExtensions.GetLength(polyline) >= MinLength;
                }
            }

            /// <summary>
            /// Distance filters built around a center point, a list of points and the shared
            /// CutSettings tolerance.
            /// </summary>
            private sealed class PolylineFilter {
                public Vector3d Center;
                public List<Vector3d> Points;
                public CutSettings Filter;

                /// <summary>
                /// True when any vertex of the node's shape lies strictly within Filter.Tolerance
                /// of Center.
                /// </summary>
                internal bool HasNearPoint(TraceData.Node node) {
                    return node.Shape.Vertices.Any(IsNearCenter);
                }

                internal bool IsNearCenter(Vector3d point) {
                    return (point - Center).Length < Filter.Tolerance;
                }

                /// <summary>
                /// A fresh EndpointFilter holds the crossing so that its method can serve as the
                /// Any predicate; the result is true when any of Points lies near the crossing
                /// position.
                /// </summary>
                internal bool TouchesAnyPoint(EdgeCrossing crossing) {
                    EndpointFilter endpoint = new EndpointFilter();
                    endpoint.Crossing = crossing;
                    return Points.Any(endpoint.IsNearCrossing);
                }
            }

            private sealed class EndpointFilter {
                public EdgeCrossing Crossing;

                /// <summary>
                /// Fixed radius of 0.05 with a strict test, so a point exactly 0.05 away fails.
                /// </summary>
                internal bool IsNearCrossing(Vector3d point) {
                    return (point - Crossing.Position).Length < 0.05;
                }
            }

            /// <summary>
            /// Appends vertices and oriented triangles to Mesh during a cut, then records which
            /// mesh edges belong to which group in EdgeGroups; SegmentWork carries the current
            /// triangle, its normal and an edge map.
            /// </summary>
            private sealed class MeshSegmentBuilder {
                public DMesh3 Mesh;
                public List<double> Heights;
                public double Tolerance;
                public List<List<int>> EdgeGroups;
                public Dictionary<int, Vector3d> Positions;

                /// <summary>
                /// Appends the vertex and stores its level Heights[heightIndex], narrowed to float,
                /// in the red channel of its color so the level stays with the vertex.
                /// </summary>
                internal int AddVertex(Vector3d position, int heightIndex) {
                    int vid = Mesh.AppendVertex(position);
                    float value = (float)Heights[heightIndex];
                    Mesh.SetVertexColor(vid, new Vector3f(value, 0f, 0f));
                    return vid;
                }

                /// <summary>
                /// Tests whether the winding a,b,c gives a face normal opposite to work.Normal; a
                /// zero-area triangle gives a dot of zero and counts as not facing away.
                /// </summary>
                internal bool IsFacingAway(int a, int b, int c, ref SegmentWork work) {
                    Vector3d pa = Mesh.GetVertex(a);
                    Vector3d pb = Mesh.GetVertex(b);
                    Vector3d pc = Mesh.GetVertex(c);
                    return Vector3d.Cross(pb - pa, pc - pa).Dot(work.Normal) < 0;
                }

                /// <summary>
                /// Skips the triangle when any id is the -1 marker that FindNearVertex returns or
                /// is not a live vertex; otherwise swaps b and c if needed so the face agrees with
                /// work.Normal, e.g. a normal of (0,0,1) with a,b,c clockwise seen from +z gives
                /// a,c,b.
                /// </summary>
                internal void AddOrientedTriangle(int a, int b, int c, ref SegmentWork work) {
                    if (a == -1 || b == -1 || c == -1) {
                        return;
                    }
                    if (!Mesh.IsVertex(a) || !Mesh.IsVertex(b) || !Mesh.IsVertex(c)) {
                        return;
                    }
                    if (IsFacingAway(a, b, c, ref work)) {
                        Mesh.AppendTriangle(a, c, b, -1);
                        return;
                    }
                    Mesh.AppendTriangle(a, b, c, -1);
                }

                /// <summary>
                /// Checks only the three corners of work.Triangle, in the order a, b, c, and
                /// returns the first strictly within Tolerance of position, else -1.
                /// </summary>
                internal int FindNearVertex(Vector3d position, ref SegmentWork work) {
                    foreach (int vid in new int[] { work.Triangle.a, work.Triangle.b, work.Triangle.c }) {
                        if ((Mesh.GetVertex(vid) - position).Length < Tolerance) {
                            return vid;
                        }
                    }
                    return -1;
                }

                /// <summary>
                /// Sorts (start, end, group) segments along the edge that edgeKey names in
                /// work.Edges by projecting each start vertex onto the unit direction from the
                /// edge's first vertex; e.g. for an edge from (0,0,0) to (2,0,0), starts at x 1.5
                /// and 0.5 come out 0.5 first, and the stable OrderBy keeps input order on ties.
                /// </summary>
                internal void SplitSegments(List<(int, int, int)> segs, int edgeKey, out List<int> starts, out List<int> ends, out List<int> groups, ref SegmentWork work) {
                    ProjectionSorter sorter = new ProjectionSorter();
                    sorter.Owner = this;
                    (int, int) edge = work.Edges[edgeKey];
                    int from = edge.Item1;
                    int to = edge.Item2;
                    sorter.Origin = Mesh.GetVertex(from);
                    Vector3d end = Mesh.GetVertex(to);
                    sorter.Direction = (end - sorter.Origin).Normalized;
                    List<(int, int, int)> ordered = segs.Select(sorter.ProjectKey).OrderBy(p => p.Item2).Select(p => p.Item1).ToList();
                    starts = ordered.Select(s => s.Item1).ToList();
                    ends = ordered.Select(s => s.Item2).ToList();
                    groups = ordered.Select(s => s.Item3).ToList();
                }

                /// <summary>
                /// Finds the mesh edge for each start/end pair and adds its id to that pair's
                /// group, skipping pairs with no edge; each group value must index an existing list
                /// in EdgeGroups.
                /// </summary>
                internal void LinkEdges(List<int> starts, List<int> ends, List<int> groups) {
                    for (int i = 0; i < starts.Count; i++) {
                        int eid = Mesh.FindEdge(starts[i], ends[i]);
                        if (eid != -1) {
                            EdgeGroups[groups[i]].Add(eid);
                        }
                    }
                }
            }

            /// <summary>
            /// Projection key over a MeshSegmentBuilder's mesh: the start vertex's offset from
            /// Origin dotted with Direction, returned together with the segment so it can be
            /// sorted.
            /// </summary>
            private sealed class AxisSorter {
                public Vector3d Origin;
                public Vector3d Direction;
                public MeshSegmentBuilder Owner;

                internal ((int, int, int), double) ProjectKey((int, int, int) s) {
                    double key = (Owner.Mesh.GetVertex(s.Item1) - Origin).Dot(Direction);
                    return (s, key);
                }
            }

            /// <summary>
            /// Key for MeshSegmentBuilder.SplitSegments, which sets a unit Direction; e.g. a start
            /// at (3,1,0) with Origin (1,0,0) and Direction (1,0,0) gives 2.
            /// </summary>
            private sealed class ProjectionSorter {
                public Vector3d Origin;
                public Vector3d Direction;
                public MeshSegmentBuilder Owner;

                internal ((int, int, int), double) ProjectKey((int, int, int) s) {
                    double key = (Owner.Mesh.GetVertex(s.Item1) - Origin).Dot(Direction);
                    return (s, key);
                }
            }

            /// <summary>
            /// Distance from Point to a vertex position stored in Owner.Positions; a vid missing
            /// from the dictionary throws KeyNotFoundException.
            /// </summary>
            private sealed class DistanceEvaluator {
                public Vector3d Point;
                public MeshSegmentBuilder Owner;

                internal double DistanceTo(int vid) {
                    return Point.Distance(Owner.Positions[vid]);
                }
            }

            /// <summary>
            /// Applies the same cutting steps as MeshSegmentBuilder, but reads the normal, triangle
            /// corners and edge map from a TriangleSnapshot as Normal, Index and VertexMap.
            /// </summary>
            private sealed class ContourMeshCutter {
                public DMesh3 Mesh;
                public double Tolerance;
                public List<List<int>> EdgeGroups;
                public Dictionary<int, Vector3d> Positions;

                internal bool IsFacingAway(int a, int b, int c, ref TriangleSnapshot snapshot) {
                    Vector3d pa = Mesh.GetVertex(a);
                    Vector3d pb = Mesh.GetVertex(b);
                    Vector3d pc = Mesh.GetVertex(c);
                    return Vector3d.Cross(pb - pa, pc - pa).Dot(snapshot.Normal) < 0;
                }

                /// <summary>
                /// Drops triangles that have a -1 or dead vertex id; otherwise appends them wound
                /// to agree with snapshot.Normal.
                /// </summary>
                internal void AddOrientedTriangle(int a, int b, int c, ref TriangleSnapshot snapshot) {
                    if (a == -1 || b == -1 || c == -1) {
                        return;
                    }
                    if (!Mesh.IsVertex(a) || !Mesh.IsVertex(b) || !Mesh.IsVertex(c)) {
                        return;
                    }
                    if (IsFacingAway(a, b, c, ref snapshot)) {
                        Mesh.AppendTriangle(a, c, b, -1);
                        return;
                    }
                    Mesh.AppendTriangle(a, b, c, -1);
                }

                /// <summary>
                /// Returns the first of the snapshot's three corners, taken in the order a, b, c,
                /// that lies strictly within Tolerance of position, or -1.
                /// </summary>
                internal int FindNearVertex(Vector3d position, ref TriangleSnapshot snapshot) {
                    foreach (int vid in new int[] { snapshot.Index.a, snapshot.Index.b, snapshot.Index.c }) {
                        if ((Mesh.GetVertex(vid) - position).Length < Tolerance) {
                            return vid;
                        }
                    }
                    return -1;
                }

                /// <summary>
                /// Uses PlaneSorter along the edge that edgeKey names in snapshot.VertexMap;
                /// segments are ordered by start-vertex projection and stay stable on ties.
                /// </summary>
                internal void SplitSegments(List<(int, int, int)> segs, int edgeKey, out List<int> starts, out List<int> ends, out List<int> groups, ref TriangleSnapshot snapshot) {
                    PlaneSorter sorter = new PlaneSorter();
                    sorter.Owner = this;
                    (int, int) edge = snapshot.VertexMap[edgeKey];
                    int from = edge.Item1;
                    int to = edge.Item2;
                    sorter.Origin = Mesh.GetVertex(from);
                    Vector3d end = Mesh.GetVertex(to);
                    sorter.Direction = (end - sorter.Origin).Normalized;
                    List<(int, int, int)> ordered = segs.Select(sorter.ProjectKey).OrderBy(p => p.Item2).Select(p => p.Item1).ToList();
                    starts = ordered.Select(s => s.Item1).ToList();
                    ends = ordered.Select(s => s.Item2).ToList();
                    groups = ordered.Select(s => s.Item3).ToList();
                }

                /// <summary>
                /// Each pair's edge id goes to the list for its group, and pairs with no mesh edge
                /// are skipped.
                /// </summary>
                internal void LinkEdges(List<int> starts, List<int> ends, List<int> groups) {
                    for (int i = 0; i < starts.Count; i++) {
                        int eid = Mesh.FindEdge(starts[i], ends[i]);
                        if (eid != -1) {
                            EdgeGroups[groups[i]].Add(eid);
                        }
                    }
                }
            }

            /// <summary>
            /// Projection key over a ContourMeshCutter's mesh: the start vertex's offset from
            /// Origin dotted with Direction.
            /// </summary>
            private sealed class EdgeChainContext {
                public Vector3d Origin;
                public Vector3d Direction;
                public ContourMeshCutter Owner;

                internal ((int, int, int), double) ProjectKey((int, int, int) s) {
                    double key = (Owner.Mesh.GetVertex(s.Item1) - Origin).Dot(Direction);
                    return (s, key);
                }
            }

            /// <summary>
            /// Key for ContourMeshCutter.SplitSegments; because Direction is normalized there, the
            /// key is a signed distance along the edge.
            /// </summary>
            private sealed class PlaneSorter {
                public Vector3d Origin;
                public Vector3d Direction;
                public ContourMeshCutter Owner;

                internal ((int, int, int), double) ProjectKey((int, int, int) s) {
                    double key = (Owner.Mesh.GetVertex(s.Item1) - Origin).Dot(Direction);
                    return (s, key);
                }
            }

            /// <summary>
            /// Distance from Point to Owner.Positions[vid]; the vid must be present in the
            /// dictionary.
            /// </summary>
            private sealed class PointDistance {
                public Vector3d Point;
                public ContourMeshCutter Owner;

                internal double DistanceTo(int vid) {
                    return Point.Distance(Owner.Positions[vid]);
                }
            }

            private sealed class PolylineOrderer {
                public PolyLine3d Polyline;

                /// <summary>
                /// Orders crossings by the parameter ArcParamAtClosestPoint returns for each
                /// position on Polyline; both values are recomputed on every comparison.
                /// </summary>
                internal int CompareByPosition(EdgeCrossing first, EdgeCrossing second) {
                    double firstParam = PolylineTools.ArcParamAtClosestPoint(Polyline, first.Position);
                    double secondParam = PolylineTools.ArcParamAtClosestPoint(Polyline, second.Position);
                    return firstParam.CompareTo(secondParam);
                }
            }

            private sealed class BoundsExpander {
                public double Padding;

                /// <summary>
                /// Grows the mesh bounds by Padding on every side, e.g. a box spanning 0 to 10 with
                /// Padding 1 spans -1 to 11.
                /// </summary>
                internal AxisAlignedBox3d ExpandedBounds(DMesh3 mesh) {
                    return mesh.GetBounds().Expanded(Padding);
                }
            }

            private sealed class HeightFilter {
                public List<double> Values;
                public double Threshold;

                /// <summary>
                /// Only Values[index] is tested and the value argument is not read, so the method
                /// fits the indexed Where overload while the decision comes from a parallel list
                /// with an entry for every index.
                /// </summary>
                internal bool IsAtOrBelow(double value, int index) {
                    return Values[index] <= Threshold;
                }
            }

            /// <summary>
            /// Lets several ChainWalker instances share one Visited set of crossings by reference.
            /// </summary>
            private sealed class SegmentSet {
                public HashSet<EdgeCrossing> Visited;
            }

            private sealed class ChainWalker {
                public int Level;
                public SegmentSet VisitedSet;

                /// <summary>
                /// Accepts a crossing whose StartId or EndId equals Level and that is not yet in
                /// the shared Visited set.
                /// </summary>
                internal bool IsIncident(EdgeCrossing crossing) {
                    return (crossing.StartId == Level || crossing.EndId == Level) && !VisitedSet.Visited.Contains(crossing);
                }
            }

            private sealed class ProfileSorter {
                public double Tolerance;

                /// <summary>
                /// NaN keys sort after all numbers; two NaNs, or two keys within Tolerance, fall
                /// back to Third, and otherwise the smaller key comes first, e.g. with Tolerance
                /// 0.01, 1.000 against 1.005 compares Third while 1.0 against 1.2 gives -1.
                /// </summary>
                internal int CompareKeys(Triple<TraceData.Stroke, double, int> first, Triple<TraceData.Stroke, double, int> second) {
                    double x = first.Second();
                    double y = second.Second();
                    if (double.IsNaN(x) && double.IsNaN(y)) {
                        return first.Third().CompareTo(second.Third());
                    }
                    if (double.IsNaN(x)) {
                        return 1;
                    }
                    if (double.IsNaN(y)) {
                        return -1;
                    }
                    double diff = x - y;
                    if (Math.Abs(diff) <= Tolerance) {
                        return first.Third().CompareTo(second.Third());
                    }
                    if (!(diff < 0)) {
                        return 1;
                    }
                    return -1;
                }
            }

            /// <summary>
            /// Same UV-y triangle slicing as HeightSlicer, writing the segments for Heights[index]
            /// into Slices[index].
            /// </summary>
            private sealed class ContourSliceState {
                public List<double> Heights;
                public DMesh3 Mesh;
                public List<Line3d>[] Slices;

                internal void SliceAt(int index) {
                    double height = Heights[index];
                    List<Line3d> segments = new List<Line3d>();
                    foreach (int tid in Mesh.TriangleIndices()) {
                        Index3i tri = Mesh.GetTriangle(tid);
                        int ia = tri.a;
                        int ib = tri.b;
                        int ic = tri.c;
                        // Offsets of exactly zero count as not below the level.
                        double da = Mesh.GetVertexUV(ia).y - height;
                        double db = Mesh.GetVertexUV(ib).y - height;
                        double dc = Mesh.GetVertexUV(ic).y - height;
                        Vector3d pa = Mesh.GetVertex(ia);
                        Vector3d pb = Mesh.GetVertex(ib);
                        Vector3d pc = Mesh.GetVertex(ic);
                        List<Vector3d> hits = new List<Vector3d>();
                        if (da < 0 != db < 0) {
                            double t = db / (db - da);
                            hits.Add(t * pa + (1 - t) * pb);
                        }
                        if (da < 0 != dc < 0) {
                            double t = dc / (dc - da);
                            hits.Add(t * pa + (1 - t) * pc);
                        }
                        if (dc < 0 != db < 0) {
                            double t = dc / (dc - db);
                            hits.Add(t * pb + (1 - t) * pc);
                        }
                        if (hits.Count == 2) {
                            Vector3d direction = hits[1] - hits[0];
                            segments.Add(new Line3d(hits[0], direction));
                        }
                    }
                    Slices[index] = segments;
                }
            }

            /// <summary>
            /// Same UV-y triangle slicing as HeightSlicer, with one slot of Slices written per
            /// index.
            /// </summary>
            private sealed class ContourBandState {
                public List<double> Heights;
                public DMesh3 Mesh;
                public List<Line3d>[] Slices;

                internal void SliceAt(int index) {
                    double height = Heights[index];
                    List<Line3d> segments = new List<Line3d>();
                    foreach (int tid in Mesh.TriangleIndices()) {
                        Index3i tri = Mesh.GetTriangle(tid);
                        int ia = tri.a;
                        int ib = tri.b;
                        int ic = tri.c;
                        double da = Mesh.GetVertexUV(ia).y - height;
                        double db = Mesh.GetVertexUV(ib).y - height;
                        double dc = Mesh.GetVertexUV(ic).y - height;
                        Vector3d pa = Mesh.GetVertex(ia);
                        Vector3d pb = Mesh.GetVertex(ib);
                        Vector3d pc = Mesh.GetVertex(ic);
                        List<Vector3d> hits = new List<Vector3d>();
                        if (da < 0 != db < 0) {
                            double t = db / (db - da);
                            hits.Add(t * pa + (1 - t) * pb);
                        }
                        if (da < 0 != dc < 0) {
                            double t = dc / (dc - da);
                            hits.Add(t * pa + (1 - t) * pc);
                        }
                        if (dc < 0 != db < 0) {
                            double t = dc / (dc - db);
                            hits.Add(t * pb + (1 - t) * pc);
                        }
                        // Only triangles with two cut edges add a segment.
                        if (hits.Count == 2) {
                            Vector3d direction = hits[1] - hits[0];
                            segments.Add(new Line3d(hits[0], direction));
                        }
                    }
                    Slices[index] = segments;
                }
            }

            /// <summary>
            /// Index-based threshold test like HeightFilter; the decision depends only on
            /// Values[index].
            /// </summary>
            private sealed class FlatRegion {
                public List<double> Values;
                public double Threshold;

                internal bool IsAtOrBelow(double value, int index) {
                    return Values[index] <= Threshold;
                }
            }

            /// <summary>
            /// Index-based threshold test like HeightFilter: true when Values[index] is at most
            /// Threshold.
            /// </summary>
            private sealed class ConvexRegion {
                public List<double> Values;
                public double Threshold;

                internal bool IsAtOrBelow(double value, int index) {
                    return Values[index] <= Threshold;
                }
            }

            private struct GridTolerance {
                public double Value;
            }

            /// <summary>
            /// Per-triangle inputs for MeshSegmentBuilder: Normal fixes the winding, Triangle gives
            /// the corners FindNearVertex tries, and Edges maps an edge key to the vertex pair that
            /// SplitSegments sorts along; its methods take it by ref.
            /// </summary>
            private struct SegmentWork {
                public Vector3d Normal;
                public Index3i Triangle;
                public Dictionary<int, (int, int)> Edges;
            }

            private struct CutterState {
                public List<int> Indices;
                public DMesh3 Mesh;
                public List<double> Values;
            }
        }
    }
}
