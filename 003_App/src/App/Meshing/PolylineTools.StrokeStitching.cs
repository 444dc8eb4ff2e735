/*
 * Gathers point and index helpers used when stitching strokes and cutting meshes. Points are
 * snapped to a lattice and keyed by grid position. Edges are normalised into undirected keys, and
 * index lists are padded with -1 so any vertex id can be looked up. Two FindSeedTriangle overloads
 * map each mesh edge's endpoints through an id list, keep edges whose id pair is in a contour set,
 * and choose a triangle next to them. GroupConnectedEdges splits edges into groups that share
 * vertices, and StitchGraphs feeds every root of a list of graphs to a Stitcher and returns its
 * sorted groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Text;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// Rounds each coordinate to the nearest multiple of x*w, then shifts it by y*w.
            /// Example: X = 0.7, w = 0.5, x = 2, y = 0 gives round(0.7) = 1, then (1*2 + 0)*0.5 =
            /// 1.0. Math.Round sends .5 ties to the even integer, so 2.5 rounds to 2.
            /// </summary>
            public static Vec3 SnapToGrid(Vec3 v, double w, int x = 2, int y = 0) {
                var xi = (Math.Round(v.X / (x * w)) * x + y) * w;
                var yi = (Math.Round(v.Y / (x * w)) * x + y) * w;
                var zi = (Math.Round(v.Z / (x * w)) * x + y) * w;
                return new Vec3(xi, yi, zi);
            }
            public static string GridKey(Vec3 v, double w) {
                // Offset 1 makes every snapped coordinate an odd multiple of w. Example: X = 0.7,
                // w = 0.5 gives 1.5. Only X and Y enter the key, so points that differ only in Z
                // share it.
                var t = SnapToGrid(v, w, 2, 1);
                return $"{t.X.ToString(StringTable.CachedText35())}{StringTable.CachedText196()}{t.Y.ToString(StringTable.CachedText35())}";
            }
            public static bool AreApart(Vec3 v, Vec3 w, double x = 0.0001) {
                // Strict comparison: a distance exactly equal to the tolerance counts as not
                // apart.
                return v.DistanceTo(w) > x;
            }

            static string[] LabelTexts = new string[] { StringTable.CachedText145(), StringTable.CachedText146(), StringTable.CachedText147(), StringTable.CachedText134(), StringTable.CachedText135() };
            /// <summary>
            /// Returns an id the edge (v, w) shares with the edge (x, y), checking v first, or -1
            /// when they share none. Example: (3, 5) and (5, 8) give 5.
            /// </summary>
            internal static int SharedVertex(int v, int w, int x, int y) {
                if (v == x || v == y) return v;
                if (w == x || w == y) return w;
                return -1;
            }
            internal static int SharedVertex2(int v, int w, int x, int y) {
                if (v == x || v == y) return v;
                if (w == x || w == y) return w;
                return -1;
            }
            /// <summary>
            /// Grows the array to exactly v + 1 slots so index v is valid. New slots hold the
            /// element type's default value, not -1 as the list overloads use.
            /// </summary>
            static void EnsureCapacity(int v, ref IndexBuffer w) { if (v >= w.Indices.Length) Array.Resize(ref w.Indices, v + 1); }
            internal static (int, int) OrderedPair(int v, int w) {
                // Swapping so the smaller id comes first makes (7, 2) and (2, 7) the same key.
                // EdgeKey and UndirectedEdgeKey do the same, and contour sets must hold pairs in
                // this order or lookups miss.
                if (v > w) (v, w) = (w, v);
                return (v, w);
            }
            internal static (int, int) EdgeKey(int v, int w) {
                if (v > w) (v, w) = (w, v);
                return (v, w);
            }
            static void EnsureCapacity(int v, ref CutterState w) {
                if (v < w.Indices.Count) return;
                // Pads with -1, meaning unmapped, up to index v. Example: Count 3 and v = 5 add
                // three entries, giving Count 6.
                w.Indices.AddRange(Enumerable.Repeat(-1, v - w.Indices.Count + 1));
            }
            /// <summary>
            /// Scans every live edge whose mapped endpoint pair is a contour pair, and compares
            /// each live adjacent triangle's mean value with v. Means below v set x, means above v
            /// set y, and equal means are ignored. Later edges overwrite earlier ones, so the
            /// result is the last below-v triangle found, else the last above-v one, else -1.
            /// </summary>
            static int FindSeedTriangle(HashSet<(int, int)> contourPairsOrig, double v, ref CutterState w) {
                var x = -1; var y = -1;
                for (int z = 0; z < w.Mesh.MaxEdgeID; z++) if (w.Mesh.IsEdge(z)) {
                        var at = w.Mesh.GetEdge(z);
                        // Endpoints beyond Indices have no mapping. Skipping them also avoids an
                        // index out of range.
                        if (at.a >= w.Indices.Count || at.b >= w.Indices.Count) continue;
                        var au = w.Indices[at.a];
                        var av = w.Indices[at.b];

                        if (au < 0 || av < 0) continue;
                        if (!contourPairsOrig.Contains(EdgeKey(au, av)))
                            continue;

                        var aw = at.c;
                        var ax = at.d;

                        // c and d are the triangles on either side of the edge, -1 on a boundary.
                        // A triangle id that is no longer live is treated as absent.
                        if (aw != -1 && !w.Mesh.IsTriangle(aw))
                            aw = -1;
                        if (ax != -1 && !w.Mesh.IsTriangle(ax))
                            ax = -1;

                        if (aw != -1) {
                            var ay = TriangleMeanValue(aw, ref w);
                            if (ay < v) x = aw;
                            if (ay > v) y = aw;
                        }
                        if (ax != -1) {
                            var az = TriangleMeanValue(ax, ref w);
                            if (az < v) x = ax;
                            if (az > v) y = ax;
                        }
                    }
                if (x != -1) return x;
                if (y != -1) return y;
                return -1;
            }
            /// <summary>
            /// Averages Values at the three corners' mapped ids. Every corner needs a non-negative
            /// entry in Indices. Example: values 1, 2 and 6 give 3.
            /// </summary>
            static double TriangleMeanValue(int v, ref CutterState w) { var r = w.Mesh.GetTriangle(v); return (w.Values[w.Indices[r.a]] + w.Values[w.Indices[r.b]] + w.Values[w.Indices[r.c]]) / 3; }

            static void EnsureCapacity(int v, ref DuplicateState w) {
                if (v < w.Ids.Count) return;
                // Same -1 padding as the CutterState overload, applied to Ids.
                w.Ids.AddRange(Enumerable.Repeat(-1, v - w.Ids.Count + 1));
            }
            internal static (int, int) UndirectedEdgeKey(int v, int w) {
                if (v > w) (v, w) = (w, v);
                return (v, w);
            }

            /// <summary>
            /// Returns how many of the 3 triangle vertices were merged.
            /// </summary>
            static int CountMergedVertices(g4.Index3i v, ref DuplicateState w) {
                // A corner counts when its Ids entry is non-negative, IdMap holds that id, and the
                // mapped vertex differs from the corner itself. Corners outside Ids are not
                // counted.
                int x = 0;

                var i3 = new[] { v.a, v.b, v.c };
                for (int z = 0; z < 3; z++) {
                    var at = i3[z];
                    if (at >= 0 && at < w.Ids.Count) {
                        var au = w.Ids[at];
                        if (au >= 0 && w.IdMap.TryGetValue(au, out var av) && at != av) {
                            x++;
                        }
                    }
                }
                return x;
            }

            /// <summary>
            /// Unlike the CutterState overload, this returns at the first qualifying edge. A
            /// boundary edge returns its one live triangle. An interior edge returns the triangle
            /// with more merged corners, and a tie returns the higher triangle id.
            /// </summary>
            static int FindSeedTriangle(HashSet<(int, int)> contourPairsOrig, ref DuplicateState v) {
                for (int w = 0; w < v.Mesh.MaxEdgeID; ++w) {
                    if (v.Mesh.IsEdge(w) == false) continue;

                    g4.Index4i x = v.Mesh.GetEdge(w);
                    if (x.a >= v.Ids.Count || x.b >= v.Ids.Count)
                        continue;

                    int y = v.Ids[x.a];
                    int z = v.Ids[x.b];

                    if (y < 0 || z < 0) continue;

                    if (false == contourPairsOrig.Contains(UndirectedEdgeKey(y, z)))
                        continue;

                    int at = x.c;
                    int au = x.d;

                    // Edges with no triangle on either side cannot seed anything.
                    if (at == -1 && au == -1) continue;
                    if (at != -1 && !v.Mesh.IsTriangle(at))
                        at = -1;

                    if (au != -1 && !v.Mesh.IsTriangle(au))
                        au = -1;

                    if (at != -1 && au == -1) {
                        return at;
                    }
                    else if (au != -1 && at == -1) {
                        return au;
                    }

                    g4.Index3i av = v.Mesh.GetTriangle(at);
                    g4.Index3i aw = v.Mesh.GetTriangle(au);
                    int ax = CountMergedVertices(av, ref v);
                    int ay = CountMergedVertices(aw, ref v);

                    if (ax > ay) {
                        // triangle 0 had more merged vertices than triangle 1
                        return at;
                    }
                    else if (ay > ax) {
                        return au;
                    }
                    else {
                        // equal number of merged nodes, so just return the triangle with the higher id
                        return Math.Max(at, au);
                    }
                }

                return -1;
            }
            /// <summary>
            /// Builds edge-to-endpoints and vertex-to-incident-edges maps for the listed edges that
            /// still exist, then collects groups with a stack-based walk: edges sharing a vertex
            /// join one group. Groups follow the order in which their first edge appears in w.
            /// Example: 10:(1,2), 11:(2,3), 12:(7,8) give [[10, 11], [12]].
            /// </summary>
            internal static List<List<int>> GroupConnectedEdges(g4.DMesh3 v, List<int> w) {
                var x = new List<List<int>>();
                var y = new Dictionary<int, (int, int)>();
                var z = new Dictionary<int, List<int>>();
                foreach (var at in w) {
                    if (!v.IsEdge(at)) continue;
                    var au = v.GetEdge(at);
                    y[at] = (au.a, au.b);
                    if (!z.TryGetValue(au.a, out var av))
                        z[au.a] = av = new List<int>();
                    if (!z.TryGetValue(au.b, out var aw))
                        z[au.b] = aw = new List<int>();
                    av.Add(at);
                    aw.Add(at);
                }
                // Edges are marked when pushed rather than when popped, so each edge enters the
                // stack once, even if it is listed twice in w.
                var ax = new HashSet<int>();
                foreach (var ay in w) {
                    if (!y.ContainsKey(ay) || ax.Contains(ay)) continue;
                    var az = new List<int>();
                    var ba = new Stack<int>();
                    ba.Push(ay);
                    ax.Add(ay);
                    while (ba.Count > 0) {
                        var bb = ba.Pop();
                        az.Add(bb);
                        var (bc, bd) = y[bb];
                        if (z.TryGetValue(bc, out var be)) {
                            foreach (var bf in be)
                                if (!ax.Contains(bf)) {
                                    ax.Add(bf);
                                    ba.Push(bf);
                                }
                        }
                        if (z.TryGetValue(bd, out var bg)) {
                            foreach (var bh in bg)
                                if (!ax.Contains(bh)) {
                                    ax.Add(bh);
                                    ba.Push(bh);
                                }
                        }
                    }
                    x.Add(az);
                }
                return x;
            }
            /// <summary>
            /// Floor, not truncation, so negative coordinates fall into the lower cell. Example: x
            /// = -0.1 with Value 1 gives cell -1, not 0.
            /// </summary>
            static GridCell GridCellOf(g4.Vector3d v, ref GridTolerance w) { return new GridCell((int)Math.Floor(v.x / w.Value), (int)Math.Floor(v.y / w.Value), (int)Math.Floor(v.z / w.Value)); }
            public class BoundaryEdge
            {
                public g4.Vector3d StartPoint, EndPoint;
                public int StartVertex, EndVertex;
            }
            public class EdgeCrossing
            {
                public double Value, Parameter;
                public g4.Vector3d Position;
                public int EdgeId, StartId, EndId, VertexA, VertexB;
            }
            public static class GraphStitching
            {
                /// <summary>
                /// v must be non-empty, because First and Last throw on an empty list. The step
                /// passed to Stitcher is (last level - first level) / count. Example: levels 0 and
                /// 10 over 5 graphs give 2. Roots are placed graph by graph in list order before
                /// the groups are sorted.
                /// </summary>
                public static List<TraceData.Stroke> StitchGraphs(List<TraceData.Graph> v, double w = 25, int? x = null) {
                    Console.WriteLine(StringTable.CachedText423());
                    var y = new TraceData.Stitcher((v.Last().GetLevel() - v.First().GetLevel()) / v.Count, x, null);
                    foreach (var az in v) foreach (var av in az.GetRoots()) y.Place(av);
                    Console.WriteLine($"{StringTable.CachedText424()}{y.GetGroups().Count}");
                    y.SortGroups();
                    return y.GetGroups();
                }
            }
            public struct GridCell : IEquatable<GridCell>
            {
                public int X, Y, Z;
                public GridCell(int v, int w, int x) { X = v; Y = w; Z = x; }
                /// <summary>
                /// Combines the components with 17/31 multipliers. unchecked lets overflow wrap
                /// instead of throwing.
                /// </summary>
                public override int GetHashCode() { return unchecked(((17 * 31 + X) * 31 + Y) * 31 + Z); }
                public override bool Equals(object v) { if (v is GridCell w) return Equals(w); return false; }
                public bool Equals(GridCell v) { return X == v.X && Y == v.Y && Z == v.Z; }
            }
            /// <summary>
            /// Lazily yields 27 cells, the 3x3x3 block around v including v itself, with dx varying
            /// slowest.
            /// </summary>
            internal static IEnumerable<GridCell> NeighborCells(GridCell v) {
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                            yield return new GridCell(v.X + dx, v.Y + dy, v.Z + dz);
            }
        }
    }
}
