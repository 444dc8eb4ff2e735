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

        public static explicit operator Vector3d(Vector3f v) => new(v.x, v.y, v.z);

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
    }

    public struct Vector2f
    {
        public float x, y;

        public Vector2f(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Index3i
    {
        public int a, b, c;

        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }

        public int this[int i] => i == 0 ? a : i == 1 ? b : c;
    }

    public struct Segment3d
    {
        public Vector3d P0, P1;

        public Segment3d(Vector3d p0, Vector3d p1) { P0 = p0; P1 = p1; }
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
        private readonly Dictionary<string, object> metadata = new();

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
                AppendTriangle(map[t.a], map[t.b], map[t.c]);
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

        public DVector<double> VerticesBuffer => new(vertices.SelectMany(v => new[] { v.x, v.y, v.z }));

        public DVector<float> NormalsBuffer => HasVertexNormals ? new(normals.SelectMany(n => new[] { n.x, n.y, n.z })) : null;

        public DVector<float> ColorsBuffer => HasVertexColors ? new(colors.SelectMany(c => new[] { c.x, c.y, c.z })) : null;

        public DVector<int> TrianglesBuffer => new(triangles.SelectMany(t => new[] { t.a, t.b, t.c }));

        public int AppendVertex(NewVertexInfo info)
        {
            vertices.Add(info.v);
            normals.Add(info.n);
            colors.Add(info.c);
            uvs.Add(info.uv);
            return vertices.Count - 1;
        }

        public int AppendTriangle(int a, int b, int c)
        {
            if (!IsVertex(a) || !IsVertex(b) || !IsVertex(c) || a == b || b == c || a == c)
                return -1;
            triangles.Add(new Index3i(a, b, c));
            return triangles.Count - 1;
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
