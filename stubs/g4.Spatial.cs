// Small working replacement for the g4 geometry library, which no registry serves (see g4.cs).
// This file: nearest-point queries on meshes (a bounding-box tree over the triangles) and a hash grid of points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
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

        public static double TriDistanceSqr(DMesh3 mesh, int tid, Vector3d p) => TriangleDistance(mesh, tid, p).DistanceSquared;

        /// <summary>The triangle nearest to <paramref name="p"/>, found by checking each one; -1 for a mesh without triangles.</summary>
        public static int FindNearestTriangle_LinearSearch(DMesh3 mesh, Vector3d p)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            foreach (int tid in mesh.TriangleIndices())
            {
                double d = TriDistanceSqr(mesh, tid, p);
                if (d < bestDistance) { bestDistance = d; best = tid; }
            }
            return best;
        }

        internal static Vector3d ClosestOnTriangle(Vector3d p, Vector3d a, Vector3d b, Vector3d c)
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

    /// <summary>
    /// Finds the triangle nearest to a point through a tree of bounding boxes over the triangles (split at the middle of
    /// the longest side), skipping every box farther away than the best triangle found so far.
    /// </summary>
    public class DMeshAABBTree3
    {
        public enum BuildStrategy { TopDownMidpoint }

        public enum ClusterPolicy { Default }

        private sealed class Node
        {
            public AxisAlignedBox3d Box = AxisAlignedBox3d.Empty;
            public Node Left, Right;
            public int[] Triangles;
        }

        private const int LeafSize = 8;
        private readonly DMesh3 mesh;
        private Node root;

        public DMeshAABBTree3(DMesh3 mesh, bool autoBuild = false)
        {
            this.mesh = mesh;
            if (autoBuild) Build();
        }

        public void Build(BuildStrategy strategy = BuildStrategy.TopDownMidpoint, ClusterPolicy policy = ClusterPolicy.Default)
        {
            var tris = mesh.TriangleIndices().ToArray();
            var centroids = new Dictionary<int, Vector3d>();
            foreach (int tid in tris) centroids[tid] = mesh.GetTriCentroid(tid);
            root = BuildNode(tris, centroids);
        }

        private Node BuildNode(int[] tris, Dictionary<int, Vector3d> centroids)
        {
            var node = new Node();
            foreach (int tid in tris)
            {
                var t = mesh.GetTriangle(tid);
                node.Box.Contain(mesh.GetVertex(t.a));
                node.Box.Contain(mesh.GetVertex(t.b));
                node.Box.Contain(mesh.GetVertex(t.c));
            }
            if (tris.Length <= LeafSize)
            {
                node.Triangles = tris;
                return node;
            }
            var size = node.Box.Max - node.Box.Min;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            double middle = 0.5 * (node.Box.Min[axis] + node.Box.Max[axis]);
            var left = tris.Where(t => centroids[t][axis] < middle).ToArray();
            var right = tris.Where(t => centroids[t][axis] >= middle).ToArray();
            if (left.Length == 0 || right.Length == 0)
            {
                // all centroids on one side: split the list in half along the axis instead
                var sorted = tris.OrderBy(t => centroids[t][axis]).ToArray();
                left = sorted.Take(sorted.Length / 2).ToArray();
                right = sorted.Skip(sorted.Length / 2).ToArray();
            }
            node.Left = BuildNode(left, centroids);
            node.Right = BuildNode(right, centroids);
            return node;
        }

        private static double BoxDistanceSquared(AxisAlignedBox3d box, Vector3d p)
        {
            double dx = Math.Max(Math.Max(box.Min.x - p.x, 0), p.x - box.Max.x);
            double dy = Math.Max(Math.Max(box.Min.y - p.y, 0), p.y - box.Max.y);
            double dz = Math.Max(Math.Max(box.Min.z - p.z, 0), p.z - box.Max.z);
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>The triangle nearest to <paramref name="p"/> within <paramref name="fMaxDist"/>, or -1.</summary>
        public int FindNearestTriangle(Vector3d p, double fMaxDist = double.MaxValue)
        {
            if (root == null) Build();
            int best = -1;
            double bestDistance = fMaxDist < Math.Sqrt(double.MaxValue) ? fMaxDist * fMaxDist : double.MaxValue;
            var stack = new Stack<Node>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (BoxDistanceSquared(node.Box, p) > bestDistance) continue;
                if (node.Triangles != null)
                {
                    foreach (int tid in node.Triangles)
                    {
                        double d = MeshQueries.TriDistanceSqr(mesh, tid, p);
                        if (d <= bestDistance) { bestDistance = d; best = tid; }
                    }
                    continue;
                }
                // visit the nearer child first
                bool leftFirst = BoxDistanceSquared(node.Left.Box, p) <= BoxDistanceSquared(node.Right.Box, p);
                stack.Push(leftFirst ? node.Right : node.Left);
                stack.Push(leftFirst ? node.Left : node.Right);
            }
            return best;
        }
    }

    /// <summary>Values kept at points, bucketed in a grid of cubic cells so that the ones near a point are found fast.</summary>
    public class PointHashGrid3d<T>
    {
        private readonly Dictionary<(long, long, long), List<(T, Vector3d)>> cells = new();
        private readonly double cellSize;
        private readonly T invalidValue;

        public PointHashGrid3d(double cellSize, T invalidValue)
        {
            // a grid over a single point has no extent: fall back to unit cells
            this.cellSize = cellSize > 0 ? cellSize : 1;
            this.invalidValue = invalidValue;
        }

        private (long, long, long) Cell(Vector3d p) =>
            ((long)Math.Floor(p.x / cellSize), (long)Math.Floor(p.y / cellSize), (long)Math.Floor(p.z / cellSize));

        public void InsertPoint(T value, Vector3d pos)
        {
            var key = Cell(pos);
            if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<(T, Vector3d)>();
            list.Add((value, pos));
        }

        /// <summary>
        /// The value nearest to <paramref name="pt"/> by <paramref name="distanceF"/> within <paramref name="radius"/>
        /// (skipping those <paramref name="ignoreF"/> accepts) and its distance; the invalid value when there is none.
        /// </summary>
        public KeyValuePair<T, double> FindNearestInRadius(Vector3d pt, double radius, Func<T, double> distanceF, Func<T, bool> ignoreF = null)
        {
            var lo = Cell(pt - new Vector3d(radius, radius, radius));
            var hi = Cell(pt + new Vector3d(radius, radius, radius));
            double span = (double)(hi.Item1 - lo.Item1 + 1) * (hi.Item2 - lo.Item2 + 1) * (hi.Item3 - lo.Item3 + 1);
            // a radius of many cells: going through the filled cells is quicker than through every cell in range
            IEnumerable<List<(T, Vector3d)>> candidates = span > cells.Count
                ? cells.Where(c => InRange(c.Key, lo, hi)).Select(c => c.Value)
                : CellsIn(lo, hi);
            T best = invalidValue;
            double bestDistance = double.MaxValue;
            foreach (var list in candidates)
            {
                foreach (var (value, _) in list)
                {
                    if (ignoreF != null && ignoreF(value)) continue;
                    double d = distanceF(value);
                    if (d <= radius && d < bestDistance) { bestDistance = d; best = value; }
                }
            }
            return new KeyValuePair<T, double>(best, bestDistance);
        }

        private static bool InRange((long, long, long) key, (long, long, long) lo, (long, long, long) hi) =>
            key.Item1 >= lo.Item1 && key.Item1 <= hi.Item1 && key.Item2 >= lo.Item2 && key.Item2 <= hi.Item2 && key.Item3 >= lo.Item3 && key.Item3 <= hi.Item3;

        private IEnumerable<List<(T, Vector3d)>> CellsIn((long, long, long) lo, (long, long, long) hi)
        {
            for (long i = lo.Item1; i <= hi.Item1; i++)
                for (long j = lo.Item2; j <= hi.Item2; j++)
                    for (long k = lo.Item3; k <= hi.Item3; k++)
                        if (cells.TryGetValue((i, j, k), out var list)) yield return list;
        }
    }
}
