using Annotations;
using Clipper2Lib;
using g4;
using MathNet.Numerics.LinearAlgebra;
using App.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace App.Meshing;

using System.Runtime.CompilerServices;


public static class GeometryExtensions
{
    /// <summary>
    /// Projects a point onto a plane.
    /// </summary>
    public static Vector3d ProjectOntoPlane(this Plane3d f, Vector3d g)
    {
        var h = (f.Normal.Dot(g) - f.Constant) / f.Normal.LengthSquared;
        return g - h * f.Normal;
    }

    /// <summary>
    /// Projects a point onto a plane.
    /// </summary>
    public static Vector3d ProjectToPlane(this Plane3d f, Vector3d g)
    {
        return f.ProjectOntoPlane(g);
    }

    /// <summary>
    /// Reflects a vector across the plane.
    /// </summary>
    public static Vector3d ReflectAcrossPlane(this Plane3d f, Vector3d g)
    {
        var h = f.Normal.Normalized;
        return g - 2 * Vector3d.Dot(g, h) * h;
    }

    /// <summary>
    /// Calculates the point of the plane closest to the origin.
    /// </summary>
    public static Vector3d GetClosestPointToOrigin(this Plane3d f)
    {
        return f.Normal * (f.Constant / f.Normal.LengthSquared);
    }

    /// <summary>
    /// XY plane at the origin.
    /// </summary>
    public static Plane3d CreateXYPlane()
    {
        return new Plane3d(new Vector3d(0, 0, 1), 0);
    }

    /// <summary>
    /// Calculates the normalized paramter t along the line of the closest point to the given position.
    /// </summary>
    public static double GetProjectionParameter(this Line3d f, Vector3d g)
    {
        var h = f.Direction.LengthSquared;
        if (h < 1e-20)
        {
            return 0;
        }

        return (g - f.Origin).Dot(f.Direction) / h;
    }

    /// <summary>
    /// Calculates the squared distance of a point from the line.
    /// </summary>
    public static double DistanceSquaredToPoint(this Line3d f, Vector3d g)
    {
        var h = f.GetProjectionParameter(g);
        return (f.Origin + h * f.Direction - g).LengthSquared;
    }

    /// <summary>
    /// Find the closest point to the given point on line segment.
    /// </summary>
    public static Vector3d GetClosestPointOnSegment(this Line3d f, Vector3d g)
    {
        var h = f.GetProjectionParameter(g);
        h = Math.Max(0, Math.Min(1, h));
        return f.Origin + h * f.Direction;
    }

    public static List<Vector3d> ToVertexList(this PolyLine3d f)
    {
        return f.Vertices.ToList();
    }

    public static void AppendVertices(this PolyLine3d f, IEnumerable<Vector3d> g, bool h = false)
    {
        foreach (var j in g)
        {
            if (!h && f.VertexCount != 0)
            {
                if (f.End.EpsilonEqual(j, 1e-4))
                {
                    continue;
                }
            }

            f.AppendVertex(j);
        }
    }

    public static void AppendCoordinates(this PolyLine3d f, double g, double h, double i)
    {
        f.AppendVertex(new Vector3d(g, h, i));
    }

    /// <summary>
    /// Tests if the first and last vertex coincide.
    /// </summary>
    public static bool IsClosed(this PolyLine3d f, double g = 1e-4)
    {
        if (f.VertexCount > 1)
        {
            return f.Start.EpsilonEqual(f.End, g);
        }

        return false;
    }

    public static void CloseLoop(this PolyLine3d f)
    {
        if (f.VertexCount > 0 && !f.IsClosed())
        {
            f.AppendVertex(f.Start);
        }
    }

    /// <summary>
    /// Calculates the sum of the segment lengths.
    /// </summary>
    public static double GetLength(this PolyLine3d f)
    {
        var g = 0d;
        for (var h = 0; h < f.VertexCount - 1; h++)
        {
            g += (f[h + 1] - f[h]).Length;
        }

        return g;
    }

    /// <summary>
    /// Calculates the Centroid of the vertices.
    /// </summary>
    public static Vector3d GetVertexCentroid(this PolyLine3d f)
    {
        if (f.VertexCount == 0)
        {
            throw new InvalidOperationException(StringTable.CachedText175());
        }

        var g = Vector3d.Zero;
        foreach (var i in f.Vertices)
        {
            g += i;
        }

        return g / f.VertexCount;
    }

    /// <summary>
    /// Splits up the polyline into line segments with two vertices.
    /// </summary>
    public static PolyLine3d[] ToSegments(this PolyLine3d f)
    {
        if (f.VertexCount < 2)
        {
            return Array.Empty<PolyLine3d>();
        }

        var g = new PolyLine3d[f.VertexCount - 1];
        for (var h = 0; h < g.Length; h++)
        {
            g[h] = new PolyLine3d();
            g[h].AppendVertex(f[h]);
            g[h].AppendVertex(f[h + 1]);
        }

        return g;
    }

    /// <summary>
    /// Gets the middle of the line segments.
    /// </summary>
    public static List<Vector3d> GetSegmentMidpoints(this PolyLine3d f)
    {
        var g = new List<Vector3d>();
        for (var h = 0; h < f.VertexCount - 1; h++)
        {
            g.Add((f[h] + f[h + 1]) * .5);
        }

        return g;
    }

    /// <summary>
    /// Calculates the centroid, weighted by the mid-vertex value and segment lenghts.
    /// </summary>
    public static Vector3d GetLengthWeightedCentroid(this PolyLine3d f)
    {
        if (f.VertexCount < 2)
        {
            throw new InvalidOperationException(StringTable.CachedText176());
        }

        var g = Vector3d.Zero;
        double h = 0;
        for (var i = 0; i < f.VertexCount - 1; i++)
        {
            var j = f[i];
            var k = f[i + 1];
            var l = (k - j).Length;
            g += (j + k) * .5 * l;
            h += l;
        }

        if (h == 0)
        {
            throw new InvalidOperationException(StringTable.CachedText177());
        }

        return g / h;
    }

    /// <summary>
    /// Tests if there are no zero length segments.
    /// </summary>
    public static bool HasNoRepeatedVertices(this PolyLine3d f)
    {
        if (f.VertexCount <= 1)
        {
            return false;
        }

        for (var g = 0; g < f.VertexCount - 1; g++)
        {
            if (f[g].Equals(f[g + 1]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reverses the Polyline.
    /// </summary>
    public static void Reverse(this PolyLine3d f)
    {
        var g = f.VertexCount - 1;
        for (var h = 0; h < f.VertexCount / 2; h++)
        {
            var i = f[h];
            f[h] = f[g - h];
            f[g - h] = i;
        }
    }

    /// <summary>
    /// Makes sure no segment is longer than the given.
    /// </summary>
    public static PolyLine3d SubdivideBySegmentLength(this PolyLine3d f, double g)
    {
        var h = new List<Vector3d>();
        for (var i = 0; i < f.VertexCount - 1; i++)
        {
            var j = f[i];
            var k = f[i + 1];
            h.Add(j);
            SubdivideSegment(j, k, g, h);
        }

        if (f.VertexCount > 0)
        {
            h.Add(f.End);
        }

        return FromVertexSources(h);
    }

    /// <summary>
    /// Recursively adds midpoints between the given points until no part is longer than the given length.
    /// </summary>
    private static void SubdivideSegment(Vector3d f, Vector3d g, double h, List<Vector3d> i)
    {
        if ((g - f).Length <= h)
        {
            return;
        }

        var j = (f + g) * .5;
        SubdivideSegment(f, j, h, i);
        i.Add(j);
        SubdivideSegment(j, g, h, i);
    }

    /// <summary>
    /// Creates a polyline from the given points.
    /// </summary>
    public static PolyLine3d FromVertexSources(IEnumerable<Vector3d> f)
    {
        var g = new PolyLine3d();
        g.AppendVertices(f);
        return g;
    }

    /// <summary>
    /// Creates a polyline from the given points.
    /// </summary>
    public static PolyLine3d FromVertexSources(IEnumerable<Vec3> f)
    {
        var g = new PolyLine3d();
        g.AppendVertices(f.Select(v => v.ToVector3d()));
        return g;
    }

    /// <summary>
    /// Makes a copy.
    /// </summary>
    public static PolyLine3d Clone(this PolyLine3d f)
    {
        var g = new PolyLine3d();
        g.AppendVertices(f.Vertices, true);
        return g;
    }

    /// <summary>
    /// Transforms the points in the polyline with the given transformation.
    /// </summary>
    public static PolyLine3d Transform(this PolyLine3d f, TransformSequence g)
    {
        for (var h = 0; h < f.VertexCount; h++)
        {
            f[h] = g.TransformP(f[h]);
        }

        return f;
    }

    /// <summary>
    /// Puts the given points at the beginning of the polyline.
    /// </summary>
    public static void PrependVertices(this PolyLine3d f, IEnumerable<Vector3d> g, bool h = false)
    {
        var i = new List<Vector3d>();
        foreach (var m in g)
        {
            if (!h && i.Count != 0)
            {
                if (i.Last().EpsilonEqual(m, 1e-4))
                {
                    continue;
                }
            }

            i.Add(m);
        }

        if (i.Count == 0)
        {
            return;
        }

        var j = f.Vertices.ToList();
        var k = i.Count;
        for (var o = 0; o < k; o++)
        {
            f.AppendVertex(Vector3d.Zero);
        }

        for (var p = j.Count - 1; p >= 0; p--)
        {
            f[p + k] = j[p];
        }

        for (var q = 0; q < k; q++)
        {
            f[q] = i[q];
        }
    }

    /// <summary>
    /// Inserts the given point at the given index and moves all later sequentially. The index can be one bigger than the last index to add at the end. If the vertex to add is found on the beginning and end, it isn't added. And if it's found just on the beginning or end, the index has to fit.
    /// </summary>
    public static void InsertVertex(this PolyLine3d f, int g, Vector3d h)
    {
        if (g < 0 || g > f.VertexCount)
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedText178(), StringTable.CachedText179());
        }

        var i = g > 0 && f[g - 1].Equals(h) || (g < f.VertexCount && f[g].Equals(h));
        if (!i && f.IsClosed() && f.VertexCount > 0)
        {
            if (f.Start.Equals(h) || f.End.Equals(h))
            {
                i = true;
            }
        }

        if (i)
        {
            return;
        }

        f.AppendVertex(Vector3d.Zero);
        for (var k = f.VertexCount - 1; k > g; k--)
        {
            f[k] = f[k - 1];
        }

        f[g] = h;
    }

    /// <summary>
    /// Switches the beginning and end to a predetermined index, then puts the old beginning at the end.
    /// </summary>
    public static void RotateToStartAt(this PolyLine3d f, int g)
    {
        if (!f.IsClosed())
        {
            throw new InvalidOperationException(StringTable.CachedText180());
        }

        if (g < 0 || g >= f.VertexCount - 1)
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedText181(), StringTable.CachedText182());
        }

        var h = f.Vertices.ToList();
        var i = new List<Vector3d>();
        for (var j = g; j < h.Count - 1; j++)
        {
            i.Add(h[j]);
        }

        for (var k = 0; k < g; k++)
        {
            i.Add(h[k]);
        }

        i.Add(i[0]);
        for (var l = 0; l < i.Count; l++)
        {
            f[l] = i[l];
        }
    }

    /// <summary>
    /// Removes the vertex at the given index.
    /// </summary>
    public static PolyLine3d WithoutVertexAt(this PolyLine3d f, int g)
    {
        if (g < 0 || g >= f.VertexCount)
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedText178());
        }

        return FromVertexSources(f.Vertices.Where((h, j) => j != g));
    }

    /// <summary>
    /// Parameter domains that were assigned to polylines.
    /// </summary>
    private static readonly ConditionalWeakTable<PolyLine3d, ParameterRange> ParameterRanges = new();

    /// <summary>
    /// Sets the bounds of the polyline from the given to the given values.
    /// </summary>
    public static void SetParameterDomain(this PolyLine3d f, double g, double h)
    {
        if (g >= h)
        {
            throw new ArgumentException(StringTable.CachedText183());
        }

        ParameterRanges.Remove(f);
        ParameterRanges.Add(f, new ParameterRange
        {
            Min = g,
            Max = h
        });
    }

    private class ParameterRange
    {
        public double Min;
        public double Max;
    }

    /// <summary>
    /// Gets the bounds of the spline. if there are no bounds, then the first vertex index is the beginning, and the last index is the end.
    /// </summary>
    public static (double, double) GetParameterDomain(this PolyLine3d polyline)
    {
        if (ParameterRanges.TryGetValue(polyline, out var f))
        {
            return (f.Min, f.Max);
        }

        return (0, polyline.VertexCount - 1);
    }

    /// <summary>
    /// Creates a circle from the given point, normal and radius.
    /// </summary>
    public static Circle3d CreateCircle(Vector3d f, Vector3d g, double h)
    {
        return new Circle3d(new Frame3f(f, g), h, 2);
    }

    public static DMesh3 BuildMesh<VType, TType, NType, CType, UVType>(IEnumerable<VType> f, IEnumerable<TType> g, IEnumerable<NType> h = null, IEnumerable<CType> i = null, IEnumerable<UVType> j = null, IEnumerable<int> k = null)
    {
        var l = new DMesh3(h != null, i != null, j != null, k != null);
        var m = BufferUtil.ToVector3d(f);
        for (var o = 0; o < m.Length; o++)
        {
            l.AppendVertex(m[o]);
        }

        if (h != null)
        {
            var p = BufferUtil.ToVector3f(h);
            if (p.Length != m.Length)
            {
                throw new Exception(StringTable.CachedText184());
            }

            for (var q = 0; q < p.Length; q++)
            {
                l.SetVertexNormal(q, p[q]);
            }
        }

        if (i != null)
        {
            var r = BufferUtil.ToVector3f(i);
            if (r.Length != m.Length)
            {
                throw new Exception(StringTable.CachedText185());
            }

            for (var s = 0; s < r.Length; s++)
            {
                l.SetVertexColor(s, r[s]);
            }
        }

        if (j != null)
        {
            var t = ToVector2fArray(j);
            if (t.Length != m.Length)
            {
                throw new Exception(StringTable.CachedText186());
            }

            for (var u = 0; u < t.Length; u++)
            {
                l.SetVertexUV(u, t[u]);
            }
        }

        var n = BufferUtil.ToIndex3i(g);
        for (var v = 0; v < n.Length; v++)
        {
            l.AppendTriangle(n[v], -1);
        }

        if (k != null)
        {
            var w = new List<int>(k);
            if (w.Count != n.Length)
            {
                throw new Exception(StringTable.CachedText187());
            }

            for (var x = 0; x < n.Length; x++)
            {
                l.SetTriangleGroup(x, w[x]);
            }
        }

        return l;
    }

    public static Vector2f[] ToVector2fArray<T>(IEnumerable<T> f)
    {
        Vector2f[] g = null;
        var h = f.Count();
        var i = 0;
        var j = 0;
        var k = typeof(T);
        if (k == typeof(float))
        {
            h /= 2;
            g = new Vector2f[h];
            foreach (float m in f as IEnumerable<float>)
            {
                ref var t = ref g[i];
                t[j++] = m;
                if (j == 2)
                {
                    j = 0;
                    i++;
                }
            }
        }
        else if (k == typeof(double))
        {
            h /= 2;
            g = new Vector2f[h];
            foreach (double o in f as IEnumerable<double>)
            {
                ref var v = ref g[i];
                v[j++] = (float)o;
                if (j == 2)
                {
                    j = 0;
                    i++;
                }
            }
        }
        else if (k == typeof(Vector2f))
        {
            g = new Vector2f[h];
            foreach (Vector2f q in f as IEnumerable<Vector2f>)
            {
                g[i++] = q;
            }
        }
        else if (k == typeof(Vector2d))
        {
            g = new Vector2f[h];
            foreach (Vector2d s in f as IEnumerable<Vector2d>)
            {
                g[i++] = (Vector2f)s;
            }
        }
        else
        {
            throw new NotSupportedException(StringTable.CachedText188() + k);
        }

        return g;
    }

    /// <summary>
    /// Calculates the euler characteristic of the mesh.
    /// </summary>
    public static int GetEulerCharacteristic(this DMesh3 f)
    {
        return f.VertexCount - f.EdgeCount + f.TriangleCount;
    }

    /// <summary>
    /// Gets the summed up area of the triangles.
    /// </summary>
    public static double GetTotalArea(this DMesh3 f)
    {
        var g = 0d;
        foreach (var h in f.TriangleIndices())
        {
            g += f.GetTriArea(h);
        }

        return g;
    }

    /// <summary>
    /// Gets the vertex area by averaging the area of the surrounding triangles.
    /// </summary>
    public static double GetVertexArea(this DMesh3 f, int g)
    {
        var h = 0d;
        foreach (var j in f.VtxTrianglesItr(g))
        {
            h += f.GetTriArea(j);
        }

        return h / 3;
    }

    /// <summary>
    /// Calculates the vertex area for all vertices.
    /// </summary>
    public static List<double> GetVertexAreas(this DMesh3 f)
    {
        var g = new List<double>();
        foreach (var i in f.VertexIndices())
        {
            g.Add(f.GetVertexArea(i));
        }

        return g;
    }

    public static void SetTriangleGroups(this DMesh3 f, IEnumerable<int> g, int h)
    {
        foreach (var j in g)
        {
            f.SetTriangleGroup(j, h);
        }
    }

    /// <summary>
    /// Gets the area of every face in the mesh.
    /// </summary>
    public static List<double> GetTriangleAreas(this DMesh3 f)
    {
        var g = new List<double>();
        foreach (var i in f.TriangleIndices())
        {
            g.Add(f.GetTriArea(i));
        }

        return g;
    }

    /// <summary>
    /// Gets the length of the edge.
    /// </summary>
    public static double GetEdgeLength(this DMesh3 f, int g)
    {
        var h = f.GetEdgeV(g);
        return (f.GetVertex(h.a) - f.GetVertex(h.b)).Length;
    }

    /// <summary>
    /// Gets the length of all edges in the mesh.
    /// </summary>
    public static List<double> GetEdgeLengths(this DMesh3 f)
    {
        var g = new List<double>();
        foreach (var i in f.EdgeIndices())
        {
            g.Add(f.GetEdgeLength(i));
        }

        return g;
    }

    public static bool HasMetadata(this DMesh3 f, string g)
    {
        return f.FindMetadata(g) != null;
    }

    /// <summary>
    /// Flips the normals by reversing the triangles and inverting any defined vertex normals.
    /// </summary>
    public static void FlipOrientation(this DMesh3 f)
    {
        foreach (var h in f.TriangleIndices())
        {
            var i = f.GetTriangle(h);
            f.SetTriangle(h, new Index3i(i.a, i.c, i.b), true);
        }

        if (f.HasVertexNormals)
        {
            foreach (var j in f.VertexIndices())
            {
                f.SetVertexNormal(j, -f.GetVertexNormal(j));
            }
        }
    }

    /// <summary>
    /// Compacts the mesh in place and renumbers the edge ids held in each group to match, dropping edges that are gone.
    /// </summary>
    public static void CompactKeepingEdgeGroups(this DMesh3 f, List<List<int>> g)
    {
        var h = g.Select(j => j.Where(f.IsEdge).Select(f.GetEdgeV).ToList()).ToList();
        var k = f.CompactInPlace(true);
        for (var j = 0; j < h.Count; j++)
        {
            g[j] = h[j].Select(l => f.FindEdge(k.MapV[l.a], k.MapV[l.b])).Where(l => l != -1).ToList();
        }
    }

    /// <summary>
    /// Separates the mesh into multiple meshes, by looking at the connectivity.
    /// </summary>
    public static DMesh3[] SplitConnectedComponents(this DMesh3 f)
    {
        var l = new MeshConnectedComponents(f);
        l.FindConnectedT();
        l.SortByCount(false); // descending
        var g = new DMesh3[l.Components.Count];
        var h = 0;
        foreach (var j in l.Components)
        {
            var k = new DSubmesh3(f, j.Indices)
            {
                OverrideGroupID = h,
            };
            g[h++] = k.SubMesh;
        }

        return g;
    }
}
