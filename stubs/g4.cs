// Small working replacement for the g4 geometry library, which no registry serves.
// Only the members that the project calls; written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace g4
{
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double this[int i] => i == 0 ? x : i == 1 ? y : z;

        public static readonly Vector3d Zero = new(0, 0, 0);

        public double LengthSquared => x * x + y * y + z * z;

        public double Length => Math.Sqrt(LengthSquared);

        public Vector3d Normalized => Length > 0 ? this / Length : Zero;

        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;

        public Vector3d Cross(Vector3d v) => new(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);

        public double Distance(Vector3d v) => (this - v).Length;

        public static double Dot(Vector3d a, Vector3d b) => a.Dot(b);

        public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => a + t * (b - a);

        public static Vector3d operator *(Vector3d a, double s) => s * a;
        public static Vector3d operator /(Vector3d a, double s) => new(a.x / s, a.y / s, a.z / s);
        public static Vector3d operator -(Vector3d a) => new(-a.x, -a.y, -a.z);

        public static explicit operator Vector3d(Vector3f v) => new(v.x, v.y, v.z);

        public static implicit operator Vector3f(Vector3d v) => new((float)v.x, (float)v.y, (float)v.z);

        public override string ToString() => $"{x:F8} {y:F8} {z:F8}";

        public bool EpsilonEqual(Vector3d v, double epsilon) =>
            Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon && Math.Abs(z - v.z) <= epsilon;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator *(double s, Vector3d a) => new(s * a.x, s * a.y, s * a.z);
    }

    public struct Vector3f
    {
        public float x, y, z;

        public Vector3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public Vector3f(double x, double y, double z) : this((float)x, (float)y, (float)z) { }

        public static Vector3f operator -(Vector3f a) => new(-a.x, -a.y, -a.z);
    }

    public struct Vector2d
    {
        public double x, y;

        public Vector2d(double x, double y) { this.x = x; this.y = y; }
    }

    public struct Index2i
    {
        public int a, b;

        public Index2i(int a, int b) { this.a = a; this.b = b; }
    }

    public struct Vector2f
    {
        public float x, y;

        public Vector2f(float x, float y) { this.x = x; this.y = y; }

        public float this[int i]
        {
            get => i == 0 ? x : y;
            set { if (i == 0) x = value; else y = value; }
        }

        public static explicit operator Vector2f(Vector2d v) => new((float)v.x, (float)v.y);
    }

    public struct Index3i
    {
        public int a, b, c;

        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }

        public Index3i(int[] values) : this(values[0], values[1], values[2]) { }

        public int this[int i]
        {
            get => i == 0 ? a : i == 1 ? b : c;
            set { if (i == 0) a = value; else if (i == 1) b = value; else c = value; }
        }
    }

    /// <summary>A segment from P0 to P1; its parameter t runs from -Extent to Extent about the Center.</summary>
    public struct Segment3d
    {
        public Vector3d P0, P1;

        public Segment3d(Vector3d p0, Vector3d p1) { P0 = p0; P1 = p1; }

        public Vector3d Center => 0.5 * (P0 + P1);

        public Vector3d Direction => (P1 - P0).Normalized;

        public double Extent => 0.5 * (P1 - P0).Length;

        public double Length => (P1 - P0).Length;

        public Vector3d PointAt(double t) => Center + t * Direction;

        public double Project(Vector3d p) => Math.Clamp((p - Center).Dot(Direction), -Extent, Extent);

        public double DistanceSquared(Vector3d p) => (PointAt(Project(p)) - p).LengthSquared;
    }

    public struct Plane3d
    {
        public Vector3d Normal;
        public double Constant;

        public Plane3d(Vector3d normal, double constant) { Normal = normal; Constant = constant; }

        public Plane3d(Vector3d normal, Vector3d point) { Normal = normal; Constant = normal.Dot(point); }

        public double DistanceTo(Vector3d p) => Normal.Dot(p) - Constant;
    }

    public struct Frame3f
    {
        public Vector3f Origin, Z;

        public Frame3f(Vector3d origin, Vector3d normal) { Origin = origin; Z = normal.Normalized; }
    }

    public struct Circle3d
    {
        public Frame3f Frame;
        public double Radius;
        public int NormalAxis;

        public Circle3d(Frame3f frame, double radius, int normalAxis) { Frame = frame; Radius = radius; NormalAxis = normalAxis; }
    }

    /// <summary>A series of point transforms applied in order.</summary>
    public class TransformSequence
    {
        private readonly List<Func<Vector3d, Vector3d>> steps = new();

        public TransformSequence Append(Func<Vector3d, Vector3d> step)
        {
            steps.Add(step);
            return this;
        }

        public Vector3d TransformP(Vector3d p)
        {
            foreach (var step in steps) p = step(p);
            return p;
        }
    }

    /// <summary>A polyline curve, open or closed.</summary>
    public class DCurve3
    {
        private readonly List<Vector3d> vertices = new();

        public bool Closed { get; set; }

        public int VertexCount => vertices.Count;

        public int SegmentCount => Closed ? vertices.Count : Math.Max(0, vertices.Count - 1);

        public void AppendVertex(Vector3d v) => vertices.Add(v);

        public Vector3d GetVertex(int i) => vertices[i];

        public Segment3d GetSegment(int i) => new(vertices[i], vertices[(i + 1) % vertices.Count]);

        /// <summary>The squared distance to the nearest segment, its index and the parameter on it (-1 when there is none).</summary>
        public double DistanceSquared(Vector3d p, out int segment, out double t)
        {
            segment = -1;
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = GetSegment(i);
                double ti = s.Project(p), d = (s.PointAt(ti) - p).LengthSquared;
                if (d < best) { best = d; segment = i; t = ti; }
            }
            return best;
        }
    }

    public static class BufferUtil
    {
        private static double[] Flatten<T>(IEnumerable<T> values) => values.SelectMany(v => v switch
        {
            Vector3d d => new[] { d.x, d.y, d.z },
            Vector3f f => new double[] { f.x, f.y, f.z },
            Index3i i => new double[] { i.a, i.b, i.c },
            _ => new[] { Convert.ToDouble(v) },
        }).ToArray();

        public static Vector3d[] ToVector3d<T>(IEnumerable<T> values)
        {
            var flat = Flatten(values);
            return Enumerable.Range(0, flat.Length / 3).Select(i => new Vector3d(flat[3 * i], flat[3 * i + 1], flat[3 * i + 2])).ToArray();
        }

        public static Vector3f[] ToVector3f<T>(IEnumerable<T> values) => ToVector3d(values).Select(v => (Vector3f)v).ToArray();

        public static Index3i[] ToIndex3i<T>(IEnumerable<T> values)
        {
            var flat = Flatten(values);
            return Enumerable.Range(0, flat.Length / 3).Select(i => new Index3i((int)flat[3 * i], (int)flat[3 * i + 1], (int)flat[3 * i + 2])).ToArray();
        }
    }

    public class DistPoint3Triangle3
    {
        public Vector3d TriangleClosest;
        public double DistanceSquared;
    }

    public static class MeshQueries
    {
        /// <summary>The point of triangle <paramref name="tid"/> nearest to <paramref name="p"/>.</summary>
        public static DistPoint3Triangle3 TriangleDistance(DMesh3 mesh, int tid, Vector3d p)
        {
            var t = mesh.GetTriangle(tid);
            Vector3d a = mesh.GetVertex(t.a), b = mesh.GetVertex(t.b), c = mesh.GetVertex(t.c);
            var closest = ClosestOnTriangle(p, a, b, c);
            return new DistPoint3Triangle3 { TriangleClosest = closest, DistanceSquared = (closest - p).LengthSquared };
        }

        private static Vector3d ClosestOnTriangle(Vector3d p, Vector3d a, Vector3d b, Vector3d c)
        {
            Vector3d n = (b - a).Cross(c - a);
            if (n.LengthSquared > 0)
            {
                Vector3d q = p - ((p - a).Dot(n) / n.LengthSquared) * n;
                bool inside = (b - a).Cross(q - a).Dot(n) >= 0 && (c - b).Cross(q - b).Dot(n) >= 0 && (a - c).Cross(q - c).Dot(n) >= 0;
                if (inside) return q;
            }
            var edges = new[] { new Segment3d(a, b), new Segment3d(b, c), new Segment3d(c, a) };
            var best = edges.OrderBy(e => e.DistanceSquared(p)).First();
            return best.PointAt(best.Project(p));
        }
    }

    /// <summary>Finds the triangle nearest to a point (by checking each triangle).</summary>
    public class DMeshAABBTree3
    {
        private readonly DMesh3 mesh;

        public DMeshAABBTree3(DMesh3 mesh, bool autoBuild = false) => this.mesh = mesh;

        public int FindNearestTriangle(Vector3d p)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            foreach (int tid in mesh.TriangleIndices())
            {
                double d = MeshQueries.TriangleDistance(mesh, tid, p).DistanceSquared;
                if (d < bestDistance) { bestDistance = d; best = tid; }
            }
            return best;
        }
    }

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
                    foreach (int next in mesh.TriNeighbours(tid).Where(n => n >= 0 && !seen[n]))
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

    /// <summary>A new mesh made of some triangles of another.</summary>
    public class DSubmesh3
    {
        private readonly DMesh3 source;
        private readonly int[] triangles;
        private DMesh3 submesh;

        public DSubmesh3(DMesh3 source, IEnumerable<int> triangles)
        {
            this.source = source;
            this.triangles = triangles.ToArray();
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



    public struct Line3d
    {
        public Vector3d Origin, Direction;

        public Line3d(Vector3d origin, Vector3d direction) { Origin = origin; Direction = direction; }

        public Vector3d PointAt(double t) => Origin + t * Direction;
    }

    public struct AxisAlignedBox3d
    {
        public Vector3d Min, Max;

        public static readonly AxisAlignedBox3d Empty =
            new(new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue), new Vector3d(double.MinValue, double.MinValue, double.MinValue));

        public AxisAlignedBox3d(Vector3d min, Vector3d max) { Min = min; Max = max; }

        public void Contain(Vector3d v)
        {
            Min = new Vector3d(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y), Math.Min(Min.z, v.z));
            Max = new Vector3d(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y), Math.Max(Max.z, v.z));
        }
    }

    public class PolyLine3d : IEnumerable<Vector3d>
    {
        private readonly List<Vector3d> vertices = new();

        public PolyLine3d() { }

        public PolyLine3d(IEnumerable<Vector3d> vertices) => this.vertices.AddRange(vertices);

        public int VertexCount => vertices.Count;

        public Vector3d this[int i] { get => vertices[i]; set => vertices[i] = value; }

        public IReadOnlyList<Vector3d> Vertices => vertices;

        public Vector3d Start => vertices[0];

        public Vector3d End => vertices[vertices.Count - 1];

        public void AppendVertex(Vector3d v) => vertices.Add(v);

        public IEnumerable<Segment3d> SegmentItr()
        {
            for (int i = 0; i + 1 < vertices.Count; i++)
                yield return new Segment3d(vertices[i], vertices[i + 1]);
        }

        public IEnumerator<Vector3d> GetEnumerator() => vertices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NewVertexInfo
    {
        public Vector3d v;
        public Vector3f n;
        public Vector3f c;
        public Vector2f uv;
        public bool bHaveN, bHaveC, bHaveUV;
    }

    public enum MeshHints { None = 0, IsCompact = 1 }

    /// <summary>A growable array, as the mesh keeps its buffers.</summary>
    public class DVector<T> : IEnumerable<T>
    {
        private readonly List<T> items = new();

        public DVector() { }

        public DVector(IEnumerable<T> values) => items.AddRange(values);

        public int Length => items.Count;

        public T this[int i] { get => items[i]; set => items[i] = value; }

        public void Add(T value) => items.Add(value);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IMesh
    {
        int VertexCount { get; }
        int TriangleCount { get; }
        int MaxVertexID { get; }
        int MaxTriangleID { get; }
        bool HasVertexColors { get; }
        bool HasVertexNormals { get; }
        bool HasVertexUVs { get; }
        bool IsVertex(int id);
        bool IsTriangle(int id);
        Vector3d GetVertex(int id);
        Vector3f GetVertexNormal(int id);
        Vector3f GetVertexColor(int id);
        Vector2f GetVertexUV(int id);
        Index3i GetTriangle(int id);
        IEnumerable<int> VertexIndices();
        IEnumerable<int> TriangleIndices();
    }

    /// <summary>A triangle mesh; removed elements are not kept, so every ID below the maximum is in use.</summary>
    public class DMesh3 : IMesh
    {
        private readonly List<Vector3d> vertices = new();
        private readonly List<Vector3f> normals = new();
        private readonly List<Vector3f> colors = new();
        private readonly List<Vector2f> uvs = new();
        private readonly List<Index3i> triangles = new();
        private readonly List<int> groups = new();
        private readonly Dictionary<string, object> metadata = new();
        private List<Index2i> edges;
        private Dictionary<(int, int), List<int>> edgeTriangles;

        public DMesh3(bool wantNormals = true, bool wantColors = false, bool wantUVs = false, bool wantTriGroups = false)
        {
            HasVertexNormals = wantNormals;
            HasVertexColors = wantColors;
            HasVertexUVs = wantUVs;
        }

        /// <summary>A compact copy of another mesh, with the vertex data it has.</summary>
        public DMesh3(IMesh mesh, MeshHints hints = MeshHints.None) : this(mesh.HasVertexNormals, mesh.HasVertexColors, mesh.HasVertexUVs)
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

        public DMesh3(DMesh3 mesh, bool compact) : this((IMesh)mesh) { }

        public bool HasVertexNormals { get; }

        public bool HasVertexColors { get; }

        public bool HasVertexUVs { get; }

        public bool IsCompact => true;

        public int VertexCount => vertices.Count;

        public int TriangleCount => triangles.Count;

        public int MaxVertexID => vertices.Count;

        public int MaxTriangleID => triangles.Count;

        // The flat buffers are made once after each change, not on every read: callers index them in loops.
        private DVector<double> verticesBuffer;
        private DVector<float> normalsBuffer, colorsBuffer;
        private DVector<int> trianglesBuffer;

        /// <summary>Drops what is worked out from the elements, after one of them changed.</summary>
        private void Changed()
        {
            edges = null;
            verticesBuffer = null;
            normalsBuffer = colorsBuffer = null;
            trianglesBuffer = null;
        }

        public DVector<double> VerticesBuffer => verticesBuffer ??= new(vertices.SelectMany(v => new[] { v.x, v.y, v.z }));

        public DVector<float> NormalsBuffer => HasVertexNormals ? normalsBuffer ??= new(normals.SelectMany(n => new[] { n.x, n.y, n.z })) : null;

        public DVector<float> ColorsBuffer => HasVertexColors ? colorsBuffer ??= new(colors.SelectMany(c => new[] { c.x, c.y, c.z })) : null;

        public DVector<int> TrianglesBuffer => trianglesBuffer ??= new(triangles.SelectMany(t => new[] { t.a, t.b, t.c }));

        public int AppendVertex(NewVertexInfo info)
        {
            Changed();
            vertices.Add(info.v);
            normals.Add(info.n);
            colors.Add(info.c);
            uvs.Add(info.uv);
            return vertices.Count - 1;
        }

        public int AppendVertex(Vector3d v) => AppendVertex(new NewVertexInfo { v = v });

        public int AppendTriangle(int a, int b, int c) => AppendTriangle(new Index3i(a, b, c), -1);

        public int AppendTriangle(Index3i t, int groupID)
        {
            if (!IsVertex(t.a) || !IsVertex(t.b) || !IsVertex(t.c) || t.a == t.b || t.b == t.c || t.a == t.c)
                return -1;
            triangles.Add(t);
            groups.Add(groupID);
            Changed();
            return triangles.Count - 1;
        }

        public void SetTriangle(int tid, Index3i t, bool updateNormals = false)
        {
            triangles[tid] = t;
            Changed();
        }

        public int GetTriangleGroup(int tid) => groups[tid];

        public void SetTriangleGroup(int tid, int groupID) => groups[tid] = groupID;

        public void SetVertexNormal(int vid, Vector3f n) { normals[vid] = n; Changed(); }

        public void SetVertexColor(int vid, Vector3f c) { colors[vid] = c; Changed(); }

        public void SetVertexUV(int vid, Vector2f uv) { uvs[vid] = uv; Changed(); }

        public double GetTriArea(int tid)
        {
            var t = triangles[tid];
            return 0.5 * (vertices[t.b] - vertices[t.a]).Cross(vertices[t.c] - vertices[t.a]).Length;
        }

        public IEnumerable<int> VtxTrianglesItr(int vid) => TriangleIndices().Where(tid => triangles[tid].a == vid || triangles[tid].b == vid || triangles[tid].c == vid);

        /// <summary>The edges, each pair of vertices that a triangle joins, numbered in the order they are first met.</summary>
        private void BuildEdges()
        {
            if (edges != null) return;
            edges = new List<Index2i>();
            edgeTriangles = new Dictionary<(int, int), List<int>>();
            for (int tid = 0; tid < triangles.Count; tid++)
            {
                var t = triangles[tid];
                foreach (var (u, v) in new[] { (t.a, t.b), (t.b, t.c), (t.c, t.a) })
                {
                    var key = (Math.Min(u, v), Math.Max(u, v));
                    if (!edgeTriangles.TryGetValue(key, out var list))
                    {
                        list = new List<int>();
                        edgeTriangles[key] = list;
                        edges.Add(new Index2i(key.Item1, key.Item2));
                    }
                    list.Add(tid);
                }
            }
        }

        public int EdgeCount { get { BuildEdges(); return edges.Count; } }

        public IEnumerable<int> EdgeIndices() => Enumerable.Range(0, EdgeCount);

        public Index2i GetEdgeV(int eid) { BuildEdges(); return edges[eid]; }

        /// <summary>The triangles sharing an edge with triangle <paramref name="tid"/>.</summary>
        public IEnumerable<int> TriNeighbours(int tid)
        {
            BuildEdges();
            var t = triangles[tid];
            foreach (var (u, v) in new[] { (t.a, t.b), (t.b, t.c), (t.c, t.a) })
                foreach (int other in edgeTriangles[(Math.Min(u, v), Math.Max(u, v))])
                    if (other != tid) yield return other;
        }

        public bool IsVertex(int id) => id >= 0 && id < vertices.Count;

        public bool IsTriangle(int id) => id >= 0 && id < triangles.Count;

        public Vector3d GetVertex(int id) => vertices[id];

        public Vector3f GetVertexNormal(int id) => normals[id];

        public Vector3f GetVertexColor(int id) => colors[id];

        public Vector2f GetVertexUV(int id) => uvs[id];

        public Index3i GetTriangle(int id) => triangles[id];

        public IEnumerable<int> VertexIndices() => Enumerable.Range(0, vertices.Count);

        public IEnumerable<int> TriangleIndices() => Enumerable.Range(0, triangles.Count);

        public void AttachMetadata(string key, object value) => metadata[key] = value;

        public object FindMetadata(string key) => metadata.TryGetValue(key, out var value) ? value : null;
    }

    public enum IOCode { Ok, FileAccessError, UnknownFormatError, FormatNotSupportedError, FileParsingError, GenericReaderError, GarbageDataError }

    public struct IOWriteResult
    {
        public IOCode code;
        public string message;

        public IOWriteResult(IOCode code, string message) { this.code = code; this.message = message; }
    }

    public struct IOReadResult
    {
        public IOCode code;
        public string message;

        public IOReadResult(IOCode code, string message) { this.code = code; this.message = message; }
    }

    public delegate void ParsingMessagesHandler(string message, object extraData);

    public class ReadOptions
    {
        public static readonly ReadOptions Defaults = new();
    }

    /// <summary>Where a reader puts what it reads: one or more meshes, their vertices, triangles and metadata.</summary>
    public interface IMeshBuilder
    {
        int AppendNewMesh(bool normals, bool colors, bool uvs, bool groups);
        int AppendNewMesh(DMesh3 mesh);
        int AppendVertex(NewVertexInfo info);
        int AppendTriangle(int a, int b, int c);
        void AppendMetaData(string key, object data);
    }

    public class DMesh3Builder : IMeshBuilder
    {
        public List<DMesh3> Meshes { get; } = new();

        private DMesh3 Current => Meshes[Meshes.Count - 1];

        public int AppendNewMesh(bool normals, bool colors, bool uvs, bool groups)
        {
            Meshes.Add(new DMesh3(normals, colors, uvs, groups));
            return Meshes.Count - 1;
        }

        public int AppendNewMesh(DMesh3 mesh)
        {
            Meshes.Add(mesh);
            return Meshes.Count - 1;
        }

        public int AppendVertex(NewVertexInfo info) => Current.AppendVertex(info);

        public int AppendTriangle(int a, int b, int c) => Current.AppendTriangle(a, b, c);

        public void AppendMetaData(string key, object data) => Current.AttachMetadata(key, data);
    }

    public interface IMeshReader
    {
        IOReadResult Read(BinaryReader reader, ReadOptions options, IMeshBuilder builder);

        IOReadResult Read(TextReader reader, ReadOptions options, IMeshBuilder builder);
    }

    public interface MeshFormatReader
    {
        List<string> SupportedExtensions { get; }

        IOReadResult ReadFile(string filename, IMeshBuilder builder, ReadOptions options, ParsingMessagesHandler messages);

        IOReadResult ReadFile(Stream stream, IMeshBuilder builder, ReadOptions options, ParsingMessagesHandler messages);
    }

    public class WriteOptions
    {
        public bool bPerVertexNormals;
        public bool bPerVertexColors;
        public bool bPerVertexUVs;
        public Action<int, int> ProgressFunc;
    }

    public struct WriteMesh
    {
        public IMesh Mesh;
        public string Name;
        public object UVs;

        public WriteMesh(IMesh mesh, string name = "") { Mesh = mesh; Name = name; UVs = null; }
    }

    public interface IMeshWriter
    {
        IOWriteResult Write(BinaryWriter writer, List<WriteMesh> meshes, WriteOptions options);

        IOWriteResult Write(TextWriter writer, List<WriteMesh> meshes, WriteOptions options);
    }
}
