// Small working replacement for the g4 geometry library, which no registry serves (see g4.cs).
// This file: what works on a whole DMesh3: connected parts, submeshes, boundary loops and hole filling, edits that
// join or separate triangles, normals, rotation, triangle groups, and the cylinder and sphere generators.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    /// <summary>The sets of triangles connected through shared edges.</summary>
    public class MeshConnectedComponents
    {
        public class Component
        {
            public int[] Indices;
        }

        private readonly DMesh3 mesh;

        public MeshConnectedComponents(DMesh3 mesh) => this.mesh = mesh;

        public List<Component> Components { get; } = new();

        public void FindConnectedT()
        {
            Components.Clear();
            var seen = new bool[mesh.MaxTriangleID];
            foreach (int start in mesh.TriangleIndices())
            {
                if (seen[start]) continue;
                var found = new List<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                seen[start] = true;
                while (stack.Count > 0)
                {
                    int tid = stack.Pop();
                    found.Add(tid);
                    foreach (int next in mesh.TriNeighbours(tid).Where(n => !seen[n]))
                    {
                        seen[next] = true;
                        stack.Push(next);
                    }
                }
                Components.Add(new Component { Indices = found.ToArray() });
            }
        }

        public void SortByCount(bool increasing = true)
        {
            Components.Sort((a, b) => increasing ? a.Indices.Length.CompareTo(b.Indices.Length) : b.Indices.Length.CompareTo(a.Indices.Length));
        }
    }

    /// <summary>A new mesh made of some triangles of another, grown by <c>ringSize</c> rings of neighbouring triangles.</summary>
    public class DSubmesh3
    {
        private readonly DMesh3 source;
        private readonly int[] triangles;
        private DMesh3 submesh;

        public DSubmesh3(DMesh3 source, IEnumerable<int> triangles, int ringSize = 0)
        {
            this.source = source;
            var set = new HashSet<int>(triangles);
            var order = new List<int>(set);
            for (int ring = 0; ring < ringSize; ring++)
            {
                foreach (int tid in order.ToList())
                    foreach (int next in source.TriNeighbours(tid))
                        if (set.Add(next)) order.Add(next);
            }
            this.triangles = order.ToArray();
        }

        public int OverrideGroupID { get; set; } = -1;

        public DMesh3 SubMesh => submesh ??= Build();

        private DMesh3 Build()
        {
            var mesh = new DMesh3(source.HasVertexNormals, source.HasVertexColors, source.HasVertexUVs, true);
            var map = new Dictionary<int, int>();
            int Map(int vid)
            {
                if (!map.TryGetValue(vid, out int id))
                {
                    id = mesh.AppendVertex(new NewVertexInfo { v = source.GetVertex(vid), n = source.GetVertexNormal(vid), c = source.GetVertexColor(vid), uv = source.GetVertexUV(vid) });
                    map[vid] = id;
                }
                return id;
            }
            foreach (int tid in triangles)
            {
                var t = source.GetTriangle(tid);
                mesh.AppendTriangle(new Index3i(Map(t.a), Map(t.b), Map(t.c)), OverrideGroupID >= 0 ? OverrideGroupID : source.GetTriangleGroup(tid));
            }
            return mesh;
        }
    }

    /// <summary>Edits that add to a mesh or cut it apart.</summary>
    public class MeshEditor
    {
        private readonly DMesh3 mesh;

        public MeshEditor(DMesh3 mesh) => this.mesh = mesh;

        /// <summary>Copies the vertices and triangles of another mesh into this one, its triangles in group <paramref name="groupID"/>.</summary>
        public void AppendMesh(IMesh appendMesh, int groupID = -1)
        {
            var map = new Dictionary<int, int>();
            foreach (int vid in appendMesh.VertexIndices())
            {
                map[vid] = mesh.AppendVertex(new NewVertexInfo
                {
                    v = appendMesh.GetVertex(vid),
                    n = appendMesh.HasVertexNormals ? appendMesh.GetVertexNormal(vid) : default,
                    c = appendMesh.HasVertexColors ? appendMesh.GetVertexColor(vid) : default,
                    uv = appendMesh.HasVertexUVs ? appendMesh.GetVertexUV(vid) : default,
                });
            }
            foreach (int tid in appendMesh.TriangleIndices())
            {
                var t = appendMesh.GetTriangle(tid);
                mesh.AppendTriangle(new Index3i(map[t.a], map[t.b], map[t.c]), groupID);
            }
        }

        /// <summary>
        /// Cuts the given triangles loose from the rest of the mesh: each vertex they share with other triangles gets a
        /// copy, which the given triangles take. With <paramref name="bComputeVertexPairs"/> the (original, copy) pairs are returned.
        /// </summary>
        public bool SeparateTriangles(IEnumerable<int> triangles, bool bComputeVertexPairs, out List<Index2i> vertexPairs)
        {
            vertexPairs = bComputeVertexPairs ? new List<Index2i>() : null;
            var set = new HashSet<int>(triangles.Where(mesh.IsTriangle));
            var copies = new Dictionary<int, int>();
            foreach (int tid in set)
            {
                var t = mesh.GetTriangle(tid);
                for (int j = 0; j < 3; j++)
                {
                    int vid = t[j];
                    if (copies.ContainsKey(vid) || mesh.VtxTrianglesItr(vid).All(set.Contains)) continue;
                    copies[vid] = mesh.AppendVertex(new NewVertexInfo
                    {
                        v = mesh.GetVertex(vid), n = mesh.GetVertexNormal(vid), c = mesh.GetVertexColor(vid), uv = mesh.GetVertexUV(vid),
                    });
                    vertexPairs?.Add(new Index2i(vid, copies[vid]));
                }
            }
            foreach (int tid in set)
            {
                var t = mesh.GetTriangle(tid);
                var moved = t;
                for (int j = 0; j < 3; j++)
                    if (copies.TryGetValue(t[j], out int copy)) moved[j] = copy;
                mesh.SetTriangle(tid, moved);
            }
            return true;
        }
    }

    /// <summary>A closed chain of boundary edges of a mesh and the vertices along it.</summary>
    public class EdgeLoop
    {
        public int[] Vertices;
        public int[] Edges;

        /// <summary>The loop made of these edges, in order; its vertices are the ones each edge shares with the next.</summary>
        public static EdgeLoop FromEdges(DMesh3 mesh, IList<int> edges)
        {
            var vertices = new int[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                Index2i e = mesh.GetEdgeV(edges[i]), next = mesh.GetEdgeV(edges[(i + 1) % edges.Count]);
                // the vertex this edge leaves from: the one it does not share with the next edge
                vertices[i] = e.a == next.a || e.a == next.b ? e.b : e.a;
            }
            return new EdgeLoop { Vertices = vertices, Edges = edges.ToArray() };
        }

        public DCurve3 ToCurve(DMesh3 mesh)
        {
            var curve = new DCurve3 { Closed = true };
            foreach (int vid in Vertices) curve.AppendVertex(mesh.GetVertex(vid));
            return curve;
        }
    }

    /// <summary>The loops of boundary edges of a mesh, each walked in the direction its triangles give the edges.</summary>
    public class MeshBoundaryLoops
    {
        private readonly DMesh3 mesh;

        public List<EdgeLoop> Loops { get; } = new();

        public MeshBoundaryLoops(DMesh3 mesh, bool bAutoCompute = true)
        {
            this.mesh = mesh;
            if (bAutoCompute) Compute();
        }

        /// <summary>Edge <paramref name="eid"/>'s vertices in the order its triangle goes round them.</summary>
        private Index2i Oriented(int eid)
        {
            var e = mesh.GetEdge(eid);
            var t = mesh.GetTriangle(e.c);
            for (int j = 0; j < 3; j++)
                if (t[j] == e.a && t[(j + 1) % 3] == e.b) return new Index2i(e.a, e.b);
            return new Index2i(e.b, e.a);
        }

        private void Compute()
        {
            Loops.Clear();
            var outgoing = new Dictionary<int, List<int>>();
            var boundary = mesh.BoundaryEdgeIndices().ToList();
            foreach (int eid in boundary)
            {
                int from = Oriented(eid).a;
                if (!outgoing.TryGetValue(from, out var list)) outgoing[from] = list = new List<int>();
                list.Add(eid);
            }
            var used = new HashSet<int>();
            foreach (int start in boundary)
            {
                if (used.Contains(start)) continue;
                var loopEdges = new List<int>();
                var loopVertices = new List<int>();
                int current = start;
                while (current >= 0 && used.Add(current))
                {
                    var e = Oriented(current);
                    loopEdges.Add(current);
                    loopVertices.Add(e.a);
                    current = outgoing.TryGetValue(e.b, out var next) ? next.FirstOrDefault(n => !used.Contains(n), -1) : -1;
                }
                Loops.Add(new EdgeLoop { Vertices = loopVertices.ToArray(), Edges = loopEdges.ToArray() });
            }
        }
    }

    /// <summary>Closes a hole with a fan of triangles round a new vertex at the middle of its boundary loop.</summary>
    public class SimpleHoleFiller
    {
        private readonly DMesh3 mesh;
        private readonly EdgeLoop loop;

        public SimpleHoleFiller(DMesh3 mesh, EdgeLoop loop)
        {
            this.mesh = mesh;
            this.loop = loop;
        }

        public bool Fill(int groupID = -1)
        {
            if (loop.Vertices.Length < 3) return false;
            var center = Vector3d.Zero;
            foreach (int vid in loop.Vertices) center += mesh.GetVertex(vid);
            int middle = mesh.AppendVertex(center / loop.Vertices.Length);
            bool ok = true;
            foreach (int eid in loop.Edges)
            {
                if (!mesh.IsEdge(eid) || !mesh.IsBoundaryEdge(eid)) { ok = false; continue; }
                // go along the edge against its triangle's direction, so the new triangle faces the same way
                var e = mesh.GetEdge(eid);
                var t = mesh.GetTriangle(e.c);
                int u = e.a, v = e.b;
                for (int j = 0; j < 3; j++)
                    if (t[j] == e.b && t[(j + 1) % 3] == e.a) (u, v) = (e.b, e.a);
                ok &= mesh.AppendTriangle(v, u, middle, groupID) >= 0;
            }
            return ok;
        }
    }

    /// <summary>A set of vertices of a mesh.</summary>
    public class MeshVertexSelection : IEnumerable<int>
    {
        private readonly DMesh3 mesh;
        private readonly HashSet<int> selected = new();

        public MeshVertexSelection(DMesh3 mesh) => this.mesh = mesh;

        public int Count => selected.Count;

        public void Select(int vid)
        {
            if (mesh.IsVertex(vid)) selected.Add(vid);
        }

        public IEnumerator<int> GetEnumerator() => selected.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Removes the triangles that repeat another one's three vertices.</summary>
    public class RemoveDuplicateTriangles
    {
        private readonly DMesh3 mesh;

        public RemoveDuplicateTriangles(DMesh3 mesh) => this.mesh = mesh;

        public bool Apply()
        {
            var seen = new HashSet<(int, int, int)>();
            foreach (int tid in mesh.TriangleIndices().ToList())
            {
                var t = mesh.GetTriangle(tid);
                var sorted = new[] { t.a, t.b, t.c }.OrderBy(v => v).ToArray();
                if (!seen.Add((sorted[0], sorted[1], sorted[2])))
                    mesh.RemoveTriangle(tid, true, false);
            }
            return true;
        }
    }

    /// <summary>
    /// Joins boundary edges that lie on each other (their ends within a small distance): the second edge's vertices are
    /// replaced by the first's. With <see cref="OnlyUniquePairs"/> an edge is joined only when it has a single such partner.
    /// </summary>
    public class MergeCoincidentEdges
    {
        private const double MergeDistance = 1e-6;
        private readonly DMesh3 mesh;

        public MergeCoincidentEdges(DMesh3 mesh) => this.mesh = mesh;

        public bool OnlyUniquePairs { get; set; }

        public bool Apply()
        {
            bool Near(int u, int v) => mesh.GetVertex(u).Distance(mesh.GetVertex(v)) <= MergeDistance;
            var boundary = mesh.BoundaryEdgeIndices().ToList();
            var partners = boundary.ToDictionary(e => e, e => new List<int>());
            // coincident edges have midpoints within the merge distance: bucket the midpoints in cells of that size
            (long, long, long) Cell(Vector3d p) => ((long)Math.Floor(p.x / MergeDistance), (long)Math.Floor(p.y / MergeDistance), (long)Math.Floor(p.z / MergeDistance));
            Vector3d Middle(int eid) => 0.5 * (mesh.GetVertex(mesh.GetEdgeV(eid).a) + mesh.GetVertex(mesh.GetEdgeV(eid).b));
            var cells = new Dictionary<(long, long, long), List<int>>();
            foreach (int eid in boundary)
            {
                var (x, y, z) = Cell(Middle(eid));
                for (long i = x - 1; i <= x + 1; i++)
                    for (long j = y - 1; j <= y + 1; j++)
                        for (long k = z - 1; k <= z + 1; k++)
                        {
                            if (!cells.TryGetValue((i, j, k), out var others)) continue;
                            foreach (int other in others)
                            {
                                Index2i p = mesh.GetEdgeV(eid), q = mesh.GetEdgeV(other);
                                if ((Near(p.a, q.a) && Near(p.b, q.b)) || (Near(p.a, q.b) && Near(p.b, q.a)))
                                {
                                    partners[eid].Add(other);
                                    partners[other].Add(eid);
                                }
                            }
                        }
                if (!cells.TryGetValue((x, y, z), out var list)) cells[(x, y, z)] = list = new List<int>();
                list.Add(eid);
            }
            // pick the pairs first, then join their vertices: the kept edge's vertices stay, its partner's go
            var paired = new HashSet<int>();
            var parent = new Dictionary<int, int>();
            int Find(int v) => parent.TryGetValue(v, out int p) && p != v ? Find(p) : v;
            foreach (int keep in boundary)
            {
                if (paired.Contains(keep)) continue;
                var candidates = partners[keep].Where(e => !paired.Contains(e)).ToList();
                if (candidates.Count == 0 || (OnlyUniquePairs && (partners[keep].Count != 1 || partners[candidates[0]].Count != 1))) continue;
                paired.Add(keep);
                paired.Add(candidates[0]);
                Index2i k = mesh.GetEdgeV(keep), other = mesh.GetEdgeV(candidates[0]);
                var joins = Near(k.a, other.a) ? new[] { (other.a, k.a), (other.b, k.b) } : new[] { (other.a, k.b), (other.b, k.a) };
                foreach (var (from, to) in joins)
                {
                    int rf = Find(from), rt = Find(to);
                    if (rf != rt) parent[rf] = rt;
                }
            }
            foreach (int from in parent.Keys.ToList())
            {
                int to = Find(from);
                if (to == from) continue;
                // every triangle at the dropped vertex moves to the kept one
                foreach (int tid in mesh.VtxTrianglesItr(from).ToList())
                {
                    var t = mesh.GetTriangle(tid);
                    for (int j = 0; j < 3; j++)
                        if (t[j] == from) t[j] = to;
                    mesh.SetTriangle(tid, t);
                }
                mesh.RemoveIsolatedVertex(from);
            }
            return true;
        }
    }

    public static class MeshNormals
    {
        /// <summary>Sets each vertex normal to the area-weighted mean of its triangles' normals.</summary>
        public static void QuickCompute(DMesh3 mesh)
        {
            mesh.EnableVertexNormals(Vector3f.AxisY);
            var sums = new Vector3d[mesh.MaxVertexID];
            foreach (int tid in mesh.TriangleIndices())
            {
                var t = mesh.GetTriangle(tid);
                Vector3d a = mesh.GetVertex(t.a), b = mesh.GetVertex(t.b), c = mesh.GetVertex(t.c);
                Vector3d weighted = (b - a).Cross(c - a); // its length is twice the area
                sums[t.a] += weighted;
                sums[t.b] += weighted;
                sums[t.c] += weighted;
            }
            foreach (int vid in mesh.VertexIndices())
                mesh.SetVertexNormal(vid, sums[vid].Normalized);
        }
    }

    public static class MeshTransforms
    {
        /// <summary>Rotates the vertices (and normals) of the mesh about <paramref name="origin"/>.</summary>
        public static void Rotate(DMesh3 mesh, Vector3d origin, Quaterniond rotation)
        {
            foreach (int vid in mesh.VertexIndices().ToList())
            {
                mesh.SetVertex(vid, origin + rotation.Rotate(mesh.GetVertex(vid) - origin));
                if (mesh.HasVertexNormals)
                    mesh.SetVertexNormal(vid, rotation.Rotate((Vector3d)mesh.GetVertexNormal(vid)));
            }
        }
    }

    public static class FaceGroupUtil
    {
        /// <summary>The distinct triangle group IDs of the mesh, in increasing order.</summary>
        public static int[] FindAllGroups(DMesh3 mesh) =>
            mesh.TriangleIndices().Select(mesh.GetTriangleGroup).Distinct().OrderBy(g => g).ToArray();
    }

    /// <summary>A cylinder of radius 1 and height 1 about the Y axis, its base at the origin, round it 16 slices.</summary>
    public class OpenCylinderGenerator
    {
        protected const int Slices = 16;
        protected readonly List<Vector3d> vertices = new();
        protected readonly List<Index3i> triangles = new();

        public virtual OpenCylinderGenerator Generate()
        {
            vertices.Clear();
            triangles.Clear();
            for (int i = 0; i < Slices; i++)
            {
                double angle = 2 * Math.PI * i / Slices;
                vertices.Add(new Vector3d(Math.Cos(angle), 0, Math.Sin(angle)));
                vertices.Add(new Vector3d(Math.Cos(angle), 1, Math.Sin(angle)));
            }
            for (int i = 0; i < Slices; i++)
            {
                int b0 = 2 * i, t0 = 2 * i + 1, b1 = 2 * ((i + 1) % Slices), t1 = b1 + 1;
                // facing outwards
                triangles.Add(new Index3i(b0, t0, b1));
                triangles.Add(new Index3i(b1, t0, t1));
            }
            return this;
        }

        public DMesh3 MakeDMesh()
        {
            var mesh = new DMesh3(true);
            foreach (var v in vertices) mesh.AppendVertex(v);
            foreach (var t in triangles) mesh.AppendTriangle(t);
            MeshNormals.QuickCompute(mesh);
            return mesh;
        }
    }

    /// <summary>The cylinder of <see cref="OpenCylinderGenerator"/>, closed at both ends by a fan round a centre vertex.</summary>
    public class CappedCylinderGenerator : OpenCylinderGenerator
    {
        public override OpenCylinderGenerator Generate()
        {
            base.Generate();
            int bottom = vertices.Count, top = bottom + 1;
            vertices.Add(Vector3d.Zero);
            vertices.Add(new Vector3d(0, 1, 0));
            for (int i = 0; i < Slices; i++)
            {
                int b0 = 2 * i, t0 = 2 * i + 1, b1 = 2 * ((i + 1) % Slices), t1 = b1 + 1;
                triangles.Add(new Index3i(bottom, b0, b1));
                triangles.Add(new Index3i(top, t1, t0));
            }
            return this;
        }
    }

    /// <summary>A sphere of radius 1 about the origin: a cube's faces cut in an 8 by 8 grid, each point pushed out onto the sphere.</summary>
    public class Sphere3Generator_NormalizedCube
    {
        private const int EdgeVertices = 9;
        private DMesh3 mesh;

        public Sphere3Generator_NormalizedCube Generate()
        {
            mesh = new DMesh3(true);
            var ids = new Dictionary<(int, int, int), int>();
            int n = EdgeVertices - 1;
            // grid points on the cube [-n, n]^3 in steps of 2, keyed so the faces share their edge points
            int Vertex(int x, int y, int z)
            {
                if (!ids.TryGetValue((x, y, z), out int id))
                    ids[(x, y, z)] = id = mesh.AppendVertex(new Vector3d(x, y, z).Normalized);
                return id;
            }
            // each face: the axis it faces along, its sign, and two axes in it ordered so that u x v points outwards
            var faces = new[] { (0, 1, 1, 2), (0, -1, 2, 1), (1, 1, 2, 0), (1, -1, 0, 2), (2, 1, 0, 1), (2, -1, 1, 0) };
            foreach (var (axis, sign, uAxis, vAxis) in faces)
            {
                int Point(int i, int j)
                {
                    var p = new int[3];
                    p[axis] = sign * n;
                    p[uAxis] = -n + 2 * i;
                    p[vAxis] = -n + 2 * j;
                    return Vertex(p[0], p[1], p[2]);
                }
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        mesh.AppendTriangle(Point(i, j), Point(i + 1, j), Point(i + 1, j + 1));
                        mesh.AppendTriangle(Point(i, j), Point(i + 1, j + 1), Point(i, j + 1));
                    }
            }
            MeshNormals.QuickCompute(mesh);
            return this;
        }

        public DMesh3 MakeDMesh() => new DMesh3(mesh, true);
    }
}
