// Small working replacement for the g4 geometry library, which no registry serves (see g4.cs).
// This file: the triangle mesh DMesh3, which keeps its edges (two vertices, one or two triangles) up to date through every edit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    public struct NewVertexInfo
    {
        public Vector3d v;
        public Vector3f n;
        public Vector3f c;
        public Vector2f uv;
        public bool bHaveN, bHaveC, bHaveUV;

        public NewVertexInfo(Vector3d v, Vector3f n, Vector3f c)
        {
            this.v = v; this.n = n; this.c = c; uv = default;
            bHaveN = bHaveC = true; bHaveUV = false;
        }
    }

    public struct CompactInfo
    {
        public int[] MapV;
    }

    public enum MeshHints { None = 0, IsCompact = 1 }

    /// <summary>The optional parts of a mesh.</summary>
    [Flags]
    public enum MeshComponents { VertexNormals = 1, VertexColors = 2, VertexUVs = 4, FaceGroups = 8 }

    /// <summary>The outcome of a mesh edit.</summary>
    public enum MeshResult
    {
        Ok,
        Failed_NotATriangle,
        Failed_NotAnEdge,
        Failed_BrokenTopology,
        Failed_WouldCreateBowtie,
        Failed_WouldCreateNonManifoldEdge,
    }

    /// <summary>What a failed validity check does.</summary>
    public enum FailMode { Throw }

    /// <summary>A growable array, as the mesh keeps its buffers.</summary>
    public class DVector<T> : IEnumerable<T>
    {
        private readonly List<T> items = new();

        public DVector() { }

        public DVector(IEnumerable<T> values) => items.AddRange(values);

        public int Length => items.Count;

        public T this[int i] { get => items[i]; set => items[i] = value; }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IMesh
    {
        int MaxVertexID { get; }
        bool HasVertexColors { get; }
        bool HasVertexNormals { get; }
        bool HasVertexUVs { get; }
        Vector3d GetVertex(int id);
        Vector3f GetVertexNormal(int id);
        Vector3f GetVertexColor(int id);
        Vector2f GetVertexUV(int id);
        Index3i GetTriangle(int id);
        IEnumerable<int> VertexIndices();
        IEnumerable<int> TriangleIndices();
    }

    /// <summary>
    /// A triangle mesh. Vertices, triangles and edges have IDs that stay the same while the mesh is edited: a removed
    /// element leaves a gap (the mesh is then no longer compact) until <see cref="CompactInPlace"/> renumbers them.
    /// An edge joins two vertices (a &lt; b) and has one triangle (c, with d = -1: a boundary edge) or two (c and d).
    /// </summary>
    public class DMesh3 : IMesh
    {
        public const int InvalidID = -1;
        private const int NonManifoldID = -2;

        private readonly List<Vector3d> vertices = new();
        private readonly List<Vector3f> normals = new();
        private readonly List<Vector3f> colors = new();
        private readonly List<Vector2f> uvs = new();
        private readonly List<bool> vertexAlive = new();
        private readonly List<List<int>> vertexEdges = new();
        private readonly List<Index3i> triangles = new();
        private readonly List<Index3i> triangleEdges = new();
        private readonly List<int> groups = new();
        private readonly List<bool> triangleAlive = new();
        private readonly List<Index4i> edges = new();
        private readonly List<bool> edgeAlive = new();
        private readonly Dictionary<string, object> metadata = new();
        private int vertexCount, triangleCount, edgeCount;
        private int nextGroupID;

        public DMesh3(bool wantNormals = true, bool wantColors = false, bool wantUVs = false, bool wantTriGroups = false)
        {
            HasVertexNormals = wantNormals;
            HasVertexColors = wantColors;
            HasVertexUVs = wantUVs;
            HasTriangleGroups = wantTriGroups;
        }

        public DMesh3(MeshComponents components)
            : this(components.HasFlag(MeshComponents.VertexNormals), components.HasFlag(MeshComponents.VertexColors),
                   components.HasFlag(MeshComponents.VertexUVs), components.HasFlag(MeshComponents.FaceGroups)) { }

        /// <summary>A compact copy of another mesh, with the vertex data it has.</summary>
        public DMesh3(IMesh mesh, MeshHints hints = MeshHints.None)
            : this(mesh.HasVertexNormals, mesh.HasVertexColors, mesh.HasVertexUVs, (mesh as DMesh3)?.HasTriangleGroups ?? false)
        {
            AppendCompactCopy(mesh);
        }

        /// <summary>
        /// A copy of another mesh with those of its normals, colours and UVs that are wanted. A compact copy numbers its
        /// elements anew from 0; otherwise every vertex, triangle and edge keeps its ID.
        /// </summary>
        public DMesh3(DMesh3 copy, bool bCompact, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
            : this(bWantNormals && copy.HasVertexNormals, bWantColors && copy.HasVertexColors, bWantUVs && copy.HasVertexUVs, copy.HasTriangleGroups)
        {
            if (bCompact)
            {
                AppendCompactCopy(copy);
                return;
            }
            vertices.AddRange(copy.vertices);
            normals.AddRange(copy.normals);
            colors.AddRange(copy.colors);
            uvs.AddRange(copy.uvs);
            vertexAlive.AddRange(copy.vertexAlive);
            vertexEdges.AddRange(copy.vertexEdges.Select(l => new List<int>(l)));
            triangles.AddRange(copy.triangles);
            triangleEdges.AddRange(copy.triangleEdges);
            groups.AddRange(copy.groups);
            triangleAlive.AddRange(copy.triangleAlive);
            edges.AddRange(copy.edges);
            edgeAlive.AddRange(copy.edgeAlive);
            foreach (var (key, value) in copy.metadata) metadata[key] = value;
            vertexCount = copy.vertexCount;
            triangleCount = copy.triangleCount;
            edgeCount = copy.edgeCount;
            nextGroupID = copy.nextGroupID;
        }

        private void AppendCompactCopy(IMesh mesh)
        {
            var map = new Dictionary<int, int>();
            foreach (int vid in mesh.VertexIndices())
            {
                map[vid] = AppendVertex(new NewVertexInfo
                {
                    v = mesh.GetVertex(vid),
                    n = mesh.HasVertexNormals ? mesh.GetVertexNormal(vid) : default,
                    c = mesh.HasVertexColors ? mesh.GetVertexColor(vid) : default,
                    uv = mesh.HasVertexUVs ? mesh.GetVertexUV(vid) : default,
                });
            }
            foreach (int tid in mesh.TriangleIndices())
            {
                var t = mesh.GetTriangle(tid);
                AppendTriangle(new Index3i(map[t.a], map[t.b], map[t.c]), mesh is DMesh3 d ? d.GetTriangleGroup(tid) : -1);
            }
            if (mesh is DMesh3 other)
            {
                foreach (var (key, value) in other.metadata) metadata[key] = value;
            }
        }

        public bool HasVertexNormals { get; private set; }

        public bool HasVertexColors { get; private set; }

        public bool HasVertexUVs { get; private set; }

        private bool HasTriangleGroups { get; set; }

        public MeshComponents Components =>
            (HasVertexNormals ? MeshComponents.VertexNormals : 0) | (HasVertexColors ? MeshComponents.VertexColors : 0) |
            (HasVertexUVs ? MeshComponents.VertexUVs : 0) | (HasTriangleGroups ? MeshComponents.FaceGroups : 0);

        public bool IsCompact => vertexCount == vertices.Count && triangleCount == triangles.Count && edgeCount == edges.Count;

        public int VertexCount => vertexCount;

        public int TriangleCount => triangleCount;

        public int EdgeCount => edgeCount;

        public int MaxVertexID => vertices.Count;

        public int MaxTriangleID => triangles.Count;

        public int MaxEdgeID => edges.Count;

        public void EnableVertexNormals(Vector3f initial)
        {
            if (HasVertexNormals) return;
            for (int i = 0; i < normals.Count; i++) normals[i] = initial;
            HasVertexNormals = true;
            Changed();
        }

        public void EnableVertexColors(Vector3f initial)
        {
            if (HasVertexColors) return;
            for (int i = 0; i < colors.Count; i++) colors[i] = initial;
            HasVertexColors = true;
            Changed();
        }

        public void EnableVertexUVs(Vector2f initial)
        {
            if (HasVertexUVs) return;
            for (int i = 0; i < uvs.Count; i++) uvs[i] = initial;
            HasVertexUVs = true;
        }

        public void EnableTriangleGroups(int initial)
        {
            if (HasTriangleGroups) return;
            for (int i = 0; i < groups.Count; i++) groups[i] = initial;
            nextGroupID = initial + 1;
            HasTriangleGroups = true;
        }

        // The flat buffers are made once after each change, not on every read: callers index them in loops.
        // They hold a slot for every ID, removed ones included (a compact mesh has none of these).
        private DVector<double> verticesBuffer;
        private DVector<float> normalsBuffer, colorsBuffer;
        private DVector<int> trianglesBuffer;

        /// <summary>Drops the buffers worked out from the elements, after one of them changed.</summary>
        private void Changed()
        {
            verticesBuffer = null;
            normalsBuffer = colorsBuffer = null;
            trianglesBuffer = null;
        }

        public DVector<double> VerticesBuffer => verticesBuffer ??= new(vertices.SelectMany(v => new[] { v.x, v.y, v.z }));

        public DVector<float> NormalsBuffer => HasVertexNormals ? normalsBuffer ??= new(normals.SelectMany(n => new[] { n.x, n.y, n.z })) : null;

        public DVector<float> ColorsBuffer => HasVertexColors ? colorsBuffer ??= new(colors.SelectMany(c => new[] { c.x, c.y, c.z })) : null;

        public DVector<int> TrianglesBuffer => trianglesBuffer ??= new(triangles.SelectMany(t => new[] { t.a, t.b, t.c }));

        // ---- vertices

        public int AppendVertex(NewVertexInfo info)
        {
            vertices.Add(info.v);
            normals.Add(info.n);
            colors.Add(info.c);
            uvs.Add(info.uv);
            vertexAlive.Add(true);
            vertexEdges.Add(new List<int>());
            vertexCount++;
            Changed();
            return vertices.Count - 1;
        }

        public int AppendVertex(Vector3d v) => AppendVertex(new NewVertexInfo { v = v });

        public bool IsVertex(int id) => id >= 0 && id < vertices.Count && vertexAlive[id];

        public Vector3d GetVertex(int id) => vertices[id];

        public void SetVertex(int vid, Vector3d v) { vertices[vid] = v; Changed(); }

        public Vector3f GetVertexNormal(int id) => normals[id];

        public Vector3f GetVertexColor(int id) => colors[id];

        public Vector2f GetVertexUV(int id) => uvs[id];

        public void SetVertexNormal(int vid, Vector3f n) { normals[vid] = n; Changed(); }

        public void SetVertexColor(int vid, Vector3f c) { colors[vid] = c; Changed(); }

        public void SetVertexUV(int vid, Vector2f uv) { uvs[vid] = uv; Changed(); }

        public IEnumerable<int> VertexIndices()
        {
            for (int i = 0; i < vertices.Count; i++)
                if (vertexAlive[i]) yield return i;
        }

        public IEnumerable<Vector3d> Vertices() => VertexIndices().Select(i => vertices[i]);

        /// <summary>Removes a vertex that no edge uses any more.</summary>
        internal void RemoveIsolatedVertex(int vid)
        {
            if (IsVertex(vid) && vertexEdges[vid].Count == 0) RemoveVertex(vid);
        }

        private void RemoveVertex(int vid)
        {
            vertexAlive[vid] = false;
            vertexEdges[vid].Clear();
            vertexCount--;
        }

        // ---- triangles

        public int AppendTriangle(int a, int b, int c, int groupID = -1) => AppendTriangle(new Index3i(a, b, c), groupID);

        /// <summary>Adds a triangle; -1 when a vertex is missing or repeated, -2 when one of its edges has two triangles already.</summary>
        public int AppendTriangle(Index3i t, int groupID = -1)
        {
            if (!IsVertex(t.a) || !IsVertex(t.b) || !IsVertex(t.c) || t.a == t.b || t.b == t.c || t.a == t.c)
                return InvalidID;
            if (WouldBeNonManifold(t, -1))
                return NonManifoldID;
            triangles.Add(t);
            triangleEdges.Add(new Index3i(-1, -1, -1));
            groups.Add(groupID);
            triangleAlive.Add(true);
            triangleCount++;
            nextGroupID = Math.Max(nextGroupID, groupID + 1);
            int tid = triangles.Count - 1;
            AttachTriangle(tid);
            Changed();
            return tid;
        }

        public bool IsTriangle(int id) => id >= 0 && id < triangles.Count && triangleAlive[id];

        public Index3i GetTriangle(int id) => triangles[id];

        public Index3i GetTriEdges(int tid) => triangleEdges[tid];

        public IEnumerable<int> TriangleIndices()
        {
            for (int i = 0; i < triangles.Count; i++)
                if (triangleAlive[i]) yield return i;
        }

        public IEnumerable<Index3i> Triangles() => TriangleIndices().Select(i => triangles[i]);

        public int GetTriangleGroup(int tid) => groups[tid];

        public void SetTriangleGroup(int tid, int groupID)
        {
            groups[tid] = groupID;
            nextGroupID = Math.Max(nextGroupID, groupID + 1);
        }

        /// <summary>A triangle group ID that no triangle uses yet.</summary>
        public int AllocateTriangleGroup() => nextGroupID++;

        /// <summary>Gives triangle <paramref name="tid"/> new vertices, keeping the edges in step.</summary>
        public MeshResult SetTriangle(int tid, Index3i t, bool updateNormals = false)
        {
            if (!IsTriangle(tid))
                return MeshResult.Failed_NotATriangle;
            if (WouldBeNonManifold(t, tid))
                return MeshResult.Failed_WouldCreateNonManifoldEdge;
            var emptied = DetachTriangle(tid);
            triangles[tid] = t;
            AttachTriangle(tid);
            DropEmptyEdges(emptied);
            Changed();
            return MeshResult.Ok;
        }

        /// <summary>
        /// Removes a triangle, and the edges no other triangle holds; with <paramref name="bRemoveIsolatedVertices"/> the
        /// vertices it leaves without a triangle too. With <paramref name="bPreserveManifold"/> it refuses a removal that
        /// would leave a vertex where two separate fans of triangles meet.
        /// </summary>
        public MeshResult RemoveTriangle(int tID, bool bRemoveIsolatedVertices = true, bool bPreserveManifold = false)
        {
            if (!IsTriangle(tID))
                return MeshResult.Failed_NotATriangle;
            var t = triangles[tID];
            if (bPreserveManifold)
            {
                for (int j = 0; j < 3; j++)
                {
                    int boundary = 0;
                    foreach (int eid in vertexEdges[t[j]])
                    {
                        var e = edges[eid];
                        int count = (e.c >= 0 ? 1 : 0) + (e.d >= 0 ? 1 : 0) - (e.c == tID || e.d == tID ? 1 : 0);
                        if (count == 1) boundary++;
                    }
                    if (boundary > 2)
                        return MeshResult.Failed_WouldCreateBowtie;
                }
            }
            var emptied = DetachTriangle(tID);
            DropEmptyEdges(emptied);
            triangleAlive[tID] = false;
            triangleCount--;
            if (bRemoveIsolatedVertices)
            {
                for (int j = 0; j < 3; j++)
                    if (vertexEdges[t[j]].Count == 0) RemoveVertex(t[j]);
            }
            Changed();
            return MeshResult.Ok;
        }

        public Vector3d GetTriNormal(int tid)
        {
            var t = triangles[tid];
            return (vertices[t.b] - vertices[t.a]).Cross(vertices[t.c] - vertices[t.a]).Normalized;
        }

        public Vector3d GetTriCentroid(int tid)
        {
            var t = triangles[tid];
            return (vertices[t.a] + vertices[t.b] + vertices[t.c]) / 3.0;
        }

        public double GetTriArea(int tid)
        {
            var t = triangles[tid];
            return 0.5 * (vertices[t.b] - vertices[t.a]).Cross(vertices[t.c] - vertices[t.a]).Length;
        }

        public void GetTriVertices(int tid, ref Vector3d v0, ref Vector3d v1, ref Vector3d v2)
        {
            var t = triangles[tid];
            v0 = vertices[t.a];
            v1 = vertices[t.b];
            v2 = vertices[t.c];
        }

        public bool IsBoundaryTriangle(int tid)
        {
            var te = triangleEdges[tid];
            return IsBoundaryEdge(te.a) || IsBoundaryEdge(te.b) || IsBoundaryEdge(te.c);
        }

        /// <summary>The triangles sharing an edge with triangle <paramref name="tid"/>.</summary>
        internal IEnumerable<int> TriNeighbours(int tid)
        {
            var te = triangleEdges[tid];
            for (int j = 0; j < 3; j++)
            {
                var e = edges[te[j]];
                int other = e.c == tid ? e.d : e.c;
                if (other >= 0) yield return other;
            }
        }

        // ---- edges

        public bool IsEdge(int eid) => eid >= 0 && eid < edges.Count && edgeAlive[eid];

        public Index4i GetEdge(int eid) => edges[eid];

        public Index2i GetEdgeV(int eid) => new(edges[eid].a, edges[eid].b);

        public Index2i GetEdgeT(int eid) => new(edges[eid].c, edges[eid].d);

        public IEnumerable<int> EdgeIndices()
        {
            for (int i = 0; i < edges.Count; i++)
                if (edgeAlive[i]) yield return i;
        }

        public IEnumerable<Index4i> Edges() => EdgeIndices().Select(i => edges[i]);

        /// <summary>The edge joining two vertices, or -1.</summary>
        public int FindEdge(int a, int b)
        {
            if (!IsVertex(a) || !IsVertex(b)) return InvalidID;
            foreach (int eid in vertexEdges[a])
            {
                var e = edges[eid];
                if (e.a == b || e.b == b) return eid;
            }
            return InvalidID;
        }

        public bool IsBoundaryEdge(int eid) => edges[eid].d == InvalidID;

        public IEnumerable<int> BoundaryEdgeIndices() => EdgeIndices().Where(IsBoundaryEdge);

        public bool IsBoundaryVertex(int vid) => vertexEdges[vid].Any(IsBoundaryEdge);

        public IEnumerable<int> VtxEdgesItr(int vid) => vertexEdges[vid].ToList();

        /// <summary>The vertices joined to <paramref name="vid"/> by an edge, in order round the vertex where its triangles make a fan.</summary>
        public IEnumerable<int> VtxVerticesItr(int vid) => OrderedVertexEdges(vid).Select(eid => OtherVertex(eid, vid));

        /// <summary>The triangles at vertex <paramref name="vid"/>, in order round it.</summary>
        public IEnumerable<int> VtxTrianglesItr(int vid)
        {
            var seen = new HashSet<int>();
            foreach (int eid in OrderedVertexEdges(vid))
            {
                var e = edges[eid];
                if (e.c >= 0 && seen.Add(e.c)) yield return e.c;
                if (e.d >= 0 && seen.Add(e.d)) yield return e.d;
            }
        }

        private int OtherVertex(int eid, int vid) => edges[eid].a == vid ? edges[eid].b : edges[eid].a;

        /// <summary>
        /// The edges at a vertex, walking from triangle to neighbouring triangle round it: from a boundary edge where
        /// there is one, so that an open fan is walked from one end.
        /// </summary>
        private List<int> OrderedVertexEdges(int vid)
        {
            var remaining = new List<int>(vertexEdges[vid]);
            var ordered = new List<int>();
            var visitedTris = new HashSet<int>();
            while (remaining.Count > 0)
            {
                int current = remaining.FirstOrDefault(IsBoundaryEdge, remaining[0]);
                while (current >= 0 && remaining.Remove(current))
                {
                    ordered.Add(current);
                    var e = edges[current];
                    int tid = e.c >= 0 && !visitedTris.Contains(e.c) ? e.c : e.d >= 0 && !visitedTris.Contains(e.d) ? e.d : -1;
                    if (tid < 0) break;
                    visitedTris.Add(tid);
                    var te = triangleEdges[tid];
                    current = -1;
                    for (int j = 0; j < 3; j++)
                    {
                        int next = te[j];
                        if (next != ordered[^1] && (edges[next].a == vid || edges[next].b == vid)) current = next;
                    }
                }
            }
            return ordered;
        }

        /// <summary>
        /// Splits an edge at parameter <paramref name="t"/> (0 at its vertex a, 1 at b) with a new vertex, and each of its
        /// triangles in two, keeping their orientation.
        /// </summary>
        public MeshResult SplitEdge(int eid, out EdgeSplitInfo split, double t = 0.5)
        {
            split = new EdgeSplitInfo();
            if (!IsEdge(eid))
                return MeshResult.Failed_NotAnEdge;
            var e = edges[eid];
            int a = e.a, b = e.b;
            Vector3f Mix(Vector3f p, Vector3f q) => new((1 - t) * p.x + t * q.x, (1 - t) * p.y + t * q.y, (1 - t) * p.z + t * q.z);
            int m = AppendVertex(new NewVertexInfo
            {
                v = Vector3d.Lerp(vertices[a], vertices[b], t),
                n = Mix(normals[a], normals[b]),
                c = Mix(colors[a], colors[b]),
                uv = new Vector2f((float)((1 - t) * uvs[a].x + t * uvs[b].x), (float)((1 - t) * uvs[a].y + t * uvs[b].y)),
            });
            var emptied = new List<int>();
            foreach (int tid in new[] { e.c, e.d })
            {
                if (tid < 0) continue;
                var tri = triangles[tid];
                Index3i aSide = tri, bSide = tri;
                for (int j = 0; j < 3; j++)
                {
                    if (tri[j] == b) aSide[j] = m;
                    if (tri[j] == a) bSide[j] = m;
                }
                emptied.AddRange(DetachTriangle(tid));
                triangles[tid] = aSide;
                AttachTriangle(tid);
                triangles.Add(bSide);
                triangleEdges.Add(new Index3i(-1, -1, -1));
                groups.Add(groups[tid]);
                triangleAlive.Add(true);
                triangleCount++;
                AttachTriangle(triangles.Count - 1);
            }
            DropEmptyEdges(emptied);
            Changed();
            return MeshResult.Ok;
        }

        /// <summary>What <see cref="SplitEdge"/> reports.</summary>
        public struct EdgeSplitInfo { }

        private static (int, int) Key(int u, int v) => u < v ? (u, v) : (v, u);

        /// <summary>Whether giving triangle <paramref name="tid"/> (or a new one, -1) these vertices would put a third triangle on an edge.</summary>
        private bool WouldBeNonManifold(Index3i t, int tid)
        {
            for (int j = 0; j < 3; j++)
            {
                int eid = FindEdge(t[j], t[(j + 1) % 3]);
                if (eid < 0) continue;
                var e = edges[eid];
                int others = (e.c >= 0 && e.c != tid ? 1 : 0) + (e.d >= 0 && e.d != tid ? 1 : 0);
                if (others >= 2) return true;
            }
            return false;
        }

        /// <summary>Enters triangle <paramref name="tid"/> on its three edges (edge j joins its vertices j and j+1), making the edges it lacks.</summary>
        private void AttachTriangle(int tid)
        {
            var t = triangles[tid];
            var te = new Index3i();
            for (int j = 0; j < 3; j++)
            {
                var (u, v) = Key(t[j], t[(j + 1) % 3]);
                int eid = FindEdge(u, v);
                if (eid < 0)
                {
                    edges.Add(new Index4i(u, v, tid, InvalidID));
                    edgeAlive.Add(true);
                    edgeCount++;
                    eid = edges.Count - 1;
                    vertexEdges[u].Add(eid);
                    vertexEdges[v].Add(eid);
                }
                else
                {
                    var e = edges[eid];
                    if (e.c < 0) e.c = tid; else e.d = tid;
                    edges[eid] = e;
                }
                te[j] = eid;
            }
            triangleEdges[tid] = te;
        }

        /// <summary>Takes triangle <paramref name="tid"/> off its edges; returns the edges left without a triangle.</summary>
        private List<int> DetachTriangle(int tid)
        {
            var emptied = new List<int>();
            var te = triangleEdges[tid];
            for (int j = 0; j < 3; j++)
            {
                var e = edges[te[j]];
                if (e.c == tid) { e.c = e.d; e.d = InvalidID; }
                else if (e.d == tid) e.d = InvalidID;
                edges[te[j]] = e;
                if (e.c < 0) emptied.Add(te[j]);
            }
            return emptied;
        }

        private void DropEmptyEdges(IEnumerable<int> candidates)
        {
            foreach (int eid in candidates.Distinct())
            {
                var e = edges[eid];
                if (!edgeAlive[eid] || e.c >= 0) continue;
                edgeAlive[eid] = false;
                edgeCount--;
                vertexEdges[e.a].Remove(eid);
                vertexEdges[e.b].Remove(eid);
            }
        }

        // ---- whole mesh

        /// <summary>Numbers the vertices, triangles and edges anew from 0, dropping the gaps that removals left; MapV gives each old vertex id its new one (-1 where removed).</summary>
        public CompactInfo CompactInPlace(bool bComputeCompactInfo = false)
        {
            var info = new CompactInfo { MapV = new int[vertices.Count] };
            for (int vid = 0, next = 0; vid < vertices.Count; vid++) info.MapV[vid] = vertexAlive[vid] ? next++ : -1;
            if (IsCompact) return info;
            var compact = new DMesh3(this, true);
            vertices.Clear(); vertices.AddRange(compact.vertices);
            normals.Clear(); normals.AddRange(compact.normals);
            colors.Clear(); colors.AddRange(compact.colors);
            uvs.Clear(); uvs.AddRange(compact.uvs);
            vertexAlive.Clear(); vertexAlive.AddRange(compact.vertexAlive);
            vertexEdges.Clear(); vertexEdges.AddRange(compact.vertexEdges);
            triangles.Clear(); triangles.AddRange(compact.triangles);
            triangleEdges.Clear(); triangleEdges.AddRange(compact.triangleEdges);
            groups.Clear(); groups.AddRange(compact.groups);
            triangleAlive.Clear(); triangleAlive.AddRange(compact.triangleAlive);
            edges.Clear(); edges.AddRange(compact.edges);
            edgeAlive.Clear(); edgeAlive.AddRange(compact.edgeAlive);
            vertexCount = compact.vertexCount;
            triangleCount = compact.triangleCount;
            edgeCount = compact.edgeCount;
            Changed();
            return info;
        }

        public AxisAlignedBox3d GetBounds()
        {
            var box = AxisAlignedBox3d.Empty;
            foreach (var v in Vertices()) box.Contain(v);
            return box;
        }

        public AxisAlignedBox3d CachedBounds => GetBounds();

        /// <summary>Whether every edge has two triangles.</summary>
        public bool IsClosed() => !BoundaryEdgeIndices().Any();

        public bool CachedIsClosed => IsClosed();

        /// <summary>The sum of the solid angles of the triangles seen from <paramref name="p"/>, over 4π: about 1 inside a closed mesh, 0 outside.</summary>
        public double WindingNumber(Vector3d p)
        {
            double sum = 0;
            foreach (var t in Triangles())
            {
                Vector3d a = vertices[t.a] - p, b = vertices[t.b] - p, c = vertices[t.c] - p;
                double la = a.Length, lb = b.Length, lc = c.Length;
                double numerator = a.Dot(b.Cross(c));
                double denominator = la * lb * lc + a.Dot(b) * lc + a.Dot(c) * lb + b.Dot(c) * la;
                sum += 2 * Math.Atan2(numerator, denominator);
            }
            return sum / (4 * Math.PI);
        }

        /// <summary>
        /// Checks that triangles, edges and vertices refer to each other consistently, and (unless allowed) that no vertex
        /// joins two separate fans of triangles. An invalid mesh throws.
        /// </summary>
        public bool CheckValidity(bool bAllowNonManifoldVertices = false, FailMode eFailMode = FailMode.Throw)
        {
            void Check(bool ok, string what)
            {
                if (!ok) throw new Exception("DMesh3.CheckValidity: " + what);
            }
            foreach (int tid in TriangleIndices())
            {
                var t = triangles[tid];
                var te = triangleEdges[tid];
                for (int j = 0; j < 3; j++)
                {
                    Check(IsVertex(t[j]), "triangle " + tid + " has a missing vertex");
                    Check(IsEdge(te[j]), "triangle " + tid + " has a missing edge");
                    var e = edges[te[j]];
                    Check(Key(t[j], t[(j + 1) % 3]) == (e.a, e.b), "triangle " + tid + " and its edge " + te[j] + " disagree");
                    Check(e.c == tid || e.d == tid, "edge " + te[j] + " lacks its triangle " + tid);
                }
            }
            foreach (int eid in EdgeIndices())
            {
                var e = edges[eid];
                Check(IsTriangle(e.c) && (e.d == InvalidID || IsTriangle(e.d)), "edge " + eid + " has a missing triangle");
                Check(vertexEdges[e.a].Contains(eid) && vertexEdges[e.b].Contains(eid), "edge " + eid + " is missing at its vertices");
            }
            foreach (int vid in VertexIndices())
            {
                Check(vertexEdges[vid].All(IsEdge), "vertex " + vid + " lists a missing edge");
                if (!bAllowNonManifoldVertices)
                    Check(vertexEdges[vid].Count(IsBoundaryEdge) <= 2, "vertex " + vid + " joins separate fans");
            }
            return true;
        }

        public void AttachMetadata(string key, object value) => metadata[key] = value;

        public object FindMetadata(string key) => metadata.TryGetValue(key, out var value) ? value : null;

        public bool RemoveMetadata(string key) => metadata.Remove(key);
    }
}
