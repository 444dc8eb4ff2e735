// Small working replacement for the g4 geometry library, which no registry serves.
// Only the members that the project calls; written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace g4
{
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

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

    public struct Index3i
    {
        public int a, b, c;

        public Index3i(int a, int b, int c) { this.a = a; this.b = b; this.c = c; }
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
    }

    /// <summary>A triangle mesh; removed elements are not kept, so every ID below the maximum is in use.</summary>
    public class DMesh3
    {
        private readonly List<Vector3d> vertices = new();
        private readonly List<Vector3f> normals = new();
        private readonly List<Index3i> triangles = new();

        public DMesh3(bool wantNormals = true, bool wantColors = false, bool wantUVs = false, bool wantTriGroups = false) => HasVertexNormals = wantNormals;

        public bool HasVertexNormals { get; }

        public int MaxVertexID => vertices.Count;

        public int MaxTriangleID => triangles.Count;

        public int AppendVertex(NewVertexInfo info)
        {
            vertices.Add(info.v);
            normals.Add(info.n);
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

        public Index3i GetTriangle(int id) => triangles[id];
    }
}
