/*
 * Geometry and graph helpers for the cell mesher. The measures and the plane reflection turn Vec3
 * differences into g4 vectors and use cross and dot products. The index helpers read or fill the
 * per-cell arrays of an EdgeIndexData; which of the four boundary tables they use depends on its
 * Source. The graph helpers find components, reachability and a condensed component graph over
 * integer nodes. FindOverlapRecords runs the XY-projected overlap test over every cell pair of two
 * stacks and keeps each hit as a CountersB record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Text;
using g4;
using ElementKind = App.Meshing.MeshData.ElementKind;
using CountersB = App.Meshing.MeshData.CountersB;

namespace App.Meshing;

public static partial class CellMesher
{
    /// <summary>
    /// The absolute scalar triple product divided by six gives an unsigned volume, so vertex order
    /// does not matter. For example, (0,0,0), (1,0,0), (0,1,0), (0,0,1) gives cross (0,0,1), dot 1,
    /// volume 1/6.
    /// </summary>
    public static double TetrahedronVolume(Vec3 p0, Vec3 p1, Vec3 p2, Vec3 p3)
    {
        Vector3d e1 = p1 - p0;
        Vector3d e2 = p2 - p0;
        Vector3d e3 = p3 - p0;
        double volume = Math.Abs(e1.Cross(e2).Dot(e3)) / 6.0;
        return volume;
    }

    /// <summary>
    /// Half the length of the cross product of two edge vectors. For example, (0,0,0), (1,0,0),
    /// (0,1,0) gives cross (0,0,1) and area 0.5.
    /// </summary>
    public static double TriangleArea(Vec3 p0, Vec3 p1, Vec3 p2)
    {
        Vector3d e1 = p1 - p0;
        Vector3d e2 = p2 - p0;
        double area = e1.Cross(e2).Length / 2.0;
        return area;
    }

    /// <summary>
    /// Mirrors point through the plane of p0, p1, p2, using the unnormalized normal u×v. Dividing
    /// by lengthSquared cancels its scale, so t·n is the offset from the plane and subtracting it
    /// twice mirrors the point. For example, (0,0,1) across z=0 gives normal (0,0,1), d 0, t 1 and
    /// result (0,0,-1). Collinear p0, p1, p2 give a zero normal, 0/0 for t and a NaN result.
    /// </summary>
    public static Vec3 ReflectAcrossPlane(Vec3 point, Vec3 p0, Vec3 p1, Vec3 p2)
    {
        Vector3d u = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
        Vector3d v = new Vector3d(p2.X - p0.X, p2.Y - p0.Y, p2.Z - p0.Z);
        Vector3d normal = u.Cross(v);
        double nx = normal.x;
        double ny = normal.y;
        double nz = normal.z;
        double d = -(nx * p0.X + ny * p0.Y + nz * p0.Z);
        double lengthSquared = nx * nx + ny * ny + nz * nz;
        double t = (nx * point.X + ny * point.Y + nz * point.Z + d) / lengthSquared;
        double rx = point.X - 2.0 * t * nx;
        double ry = point.Y - 2.0 * t * ny;
        double rz = point.Z - 2.0 * t * nz;
        Vec3 reflected = new Vec3(rx, ry, rz);
        return reflected;
    }
    /// <summary>
    /// Each of the three getters reads one of the four Boundary tables at row index, column
    /// Starts[index]. For a given Source the three getters read three different tables. An unlisted
    /// Source throws ArgumentOutOfRangeException.
    /// </summary>
    private static int GetEdgeVertex(int index, ref EdgeIndexData data)
    {
        return data.Source switch
        {
            ElementKind.Edge => data.Boundary.VertexFaces[index][data.Starts[index]],
            ElementKind.Face => data.Boundary.FaceEdges[index][data.Starts[index]],
            ElementKind.None => data.Boundary.FaceVertices[index][data.Starts[index]],
            ElementKind.Vertex => data.Boundary.EdgeVertices[index][data.Starts[index]],
            _ => throw new ArgumentOutOfRangeException(StringTable.CachedText204())
        };
    }
    /// <summary>
    /// Same lookup as GetEdgeVertex, but it reads a different table for each Source. For example,
    /// Vertex reads FaceEdges here and EdgeVertices there.
    /// </summary>
    private static int GetEdgeVertexSwapped(int index, ref EdgeIndexData data)
    {
        return data.Source switch
        {
            ElementKind.Vertex => data.Boundary.FaceEdges[index][data.Starts[index]],
            ElementKind.None => data.Boundary.VertexFaces[index][data.Starts[index]],
            ElementKind.Face => data.Boundary.FaceVertices[index][data.Starts[index]],
            ElementKind.Edge => data.Boundary.EdgeVertices[index][data.Starts[index]],
            _ => throw new ArgumentOutOfRangeException(StringTable.CachedText204())
        };
    }
    /// <summary>
    /// The third lookup. Together with the other two it covers three of the four tables for each
    /// Source: for Vertex, only FaceVertices is left unread.
    /// </summary>
    private static int GetEdgeVertexRotated(int index, ref EdgeIndexData data)
    {
        return data.Source switch
        {
            ElementKind.Vertex => data.Boundary.VertexFaces[index][data.Starts[index]],
            ElementKind.None => data.Boundary.FaceEdges[index][data.Starts[index]],
            ElementKind.Face => data.Boundary.EdgeVertices[index][data.Starts[index]],
            ElementKind.Edge => data.Boundary.FaceVertices[index][data.Starts[index]],
            _ => throw new ArgumentOutOfRangeException(StringTable.CachedText204())
        };
    }
    /// <summary>
    /// Writes two of the four fields for cell index directly, as Source decides, and derives the
    /// other two. The derivation treats the four table entries at Starts[index] as a cycle
    /// VertexFaces → FaceVertices → FaceEdges → EdgeVertices and places Parents, Prev, Next and
    /// Ends on consecutive entries of it.
    /// </summary>
    private static void SetEdgeVertices(int index, int first, int second, ref EdgeIndexData data)
    {
        switch (data.Source)
        {
            // Vertex writes Ends and Prev. Next becomes the cycle entry after Prev and Parents the
            // one before. For example, with tables holding VF=0, FV=3, FE=1, EV=2 and Prev=1, this
            // gives Next=2 and Parents=3.
            case ElementKind.Vertex:
                data.Ends[index] = first;
                data.Prev[index] = second;
                if (data.Prev[index] == data.Boundary.VertexFaces[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                }
                else if (data.Prev[index] == data.Boundary.FaceEdges[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                }
                else if (data.Prev[index] == data.Boundary.EdgeVertices[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                }
                else
                {
                    data.Next[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                }
                return;
            // Same derivation as Vertex, but here first goes to Prev and second to Ends.
            case ElementKind.None:
                data.Prev[index] = first;
                data.Ends[index] = second;
                if (data.Prev[index] == data.Boundary.VertexFaces[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                }
                else if (data.Prev[index] == data.Boundary.FaceEdges[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                }
                else if (data.Prev[index] == data.Boundary.EdgeVertices[index][data.Starts[index]])
                {
                    data.Next[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                }
                else
                {
                    data.Next[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                    data.Parents[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                }
                return;
            // Face writes Next and Parents. The cascade then works from Next: Prev becomes the
            // cycle entry before Next and Ends the one after. This inverts the Prev-based cascade
            // above, so both fill the same pairs.
            case ElementKind.Face:
                data.Next[index] = first;
                data.Parents[index] = second;
                if (data.Next[index] == data.Boundary.FaceVertices[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                }
                else if (data.Next[index] == data.Boundary.EdgeVertices[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                }
                else if (data.Next[index] == data.Boundary.VertexFaces[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                }
                else
                {
                    data.Prev[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                }
                return;
            // Edge writes Parents and Next, in the reverse order of Face, and derives Prev and
            // Ends the same way.
            case ElementKind.Edge:
                data.Parents[index] = first;
                data.Next[index] = second;
                if (data.Next[index] == data.Boundary.FaceVertices[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                }
                else if (data.Next[index] == data.Boundary.EdgeVertices[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.FaceEdges[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.VertexFaces[index][data.Starts[index]];
                }
                else if (data.Next[index] == data.Boundary.VertexFaces[index][data.Starts[index]])
                {
                    data.Prev[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                }
                else
                {
                    data.Prev[index] = data.Boundary.FaceVertices[index][data.Starts[index]];
                    data.Ends[index] = data.Boundary.EdgeVertices[index][data.Starts[index]];
                }
                return;
            default:
                throw new ArgumentOutOfRangeException(StringTable.CachedText204());
        }
    }
    /// <summary>
    /// Groups the keys of graph into sets that can reach each other along out-edges. Each group is
    /// sorted ascending, and groups appear in the order of their first key met in dictionary
    /// enumeration. Every neighbour must itself be a key, or the indexer in CollectComponent
    /// throws. For example, {1:{2}, 2:{1}, 3:{}} gives [[1,2],[3]].
    /// </summary>
    internal static List<List<int>> FindConnectedComponents(Dictionary<int, HashSet<int>> graph)
    {
        HashSet<int> visited = new HashSet<int>();
        List<List<int>> components = new List<List<int>>();
        // visited is shared across the whole loop, so a node taken into one component is never
        // started again or placed in a second one.
        foreach (int start in graph.Keys)
        {
            if (!visited.Contains(start))
            {
                List<int> component = new List<int>();
                CollectComponent(start, visited, component, graph);
                components.Add((from node in component
                                orderby node
                                select node).ToList());
            }
        }
        return components;
    }
    /// <summary>
    /// An iterative depth-first walk with an explicit stack, so deep graphs do not use up the call
    /// stack. It adds every newly reached node to component and marks it in the caller's visited
    /// set.
    /// </summary>
    internal static void CollectComponent(int start, HashSet<int> visited, List<int> component, Dictionary<int, HashSet<int>> graph)
    {
        Stack<int> stack = new Stack<int>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            int current = stack.Pop();
            // A node can be pushed several times before it is popped. This check keeps it from
            // being added to the component twice.
            if (!visited.Contains(current))
            {
                visited.Add(current);
                component.Add(current);
                foreach (int neighbor in graph[current])
                {
                    if (!visited.Contains(neighbor))
                    {
                        stack.Push(neighbor);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Keeps, in input order and as the same array instances, each pair whose first element reaches
    /// its second. Every pair needs at least two elements, and each pair runs its own breadth-first
    /// search, so the cost grows with pairs times graph size.
    /// </summary>
    internal static List<int[]> FilterReachablePairs(List<int[]> pairs, Dictionary<int, HashSet<int>> graph)
    {
        List<int[]> result = new List<int[]>();
        foreach (int[] pair in pairs)
        {
            int source = pair[0];
            int target = pair[1];
            if (IsReachable(source, target, graph))
            {
                result.Add(pair);
            }
        }

        return result;
    }

    /// <summary>
    /// A breadth-first search along out-edges. A source equal to target returns true if it is a
    /// key. Marking nodes when they are enqueued means each node enters the queue at most once. A
    /// neighbour missing from the keys makes the indexer throw.
    /// </summary>
    internal static bool IsReachable(int source, int target, Dictionary<int, HashSet<int>> graph)
    {
        if (!graph.ContainsKey(source) || !graph.ContainsKey(target))
        {
            return false;
        }

        HashSet<int> visited = new HashSet<int>();
        Queue<int> queue = new Queue<int>();
        queue.Enqueue(source);
        visited.Add(source);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            if (current == target)
            {
                return true;
            }

            foreach (int neighbor in graph[current])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        return false;
    }
    /// <summary>
    /// Condenses a graph into one node per component, with an edge from component a to b whenever
    /// some node of a has a neighbour in b. Edges inside a component are dropped, and repeated
    /// edges fold into one through the sets. For example, components [[0,1],[2]] with edges 0→1 and
    /// 1→2 give graph[0]={1} and graph[1]={}.
    /// </summary>
    internal static List<HashSet<int>> BuildComponentGraph(List<HashSet<int>> adjacency, List<List<int>> components)
    {
        Dictionary<int, int> componentOf = new Dictionary<int, int>();
        List<HashSet<int>> graph;
        for (int c = 0; c < components.Count; c++)
        {
            // A node listed in more than one component is kept under the last one. Every node
            // 0..adjacency.Count-1 and every neighbour must appear somewhere, or the lookups below
            // throw KeyNotFoundException.
            foreach (int node in components[c])
            {
                componentOf[node] = c;
            }
        }

        graph = new List<HashSet<int>>();
        for (int c = 0; c < components.Count; c++)
        {
            graph.Add(new HashSet<int>());
        }

        for (int node = 0; node < adjacency.Count; node++)
        {
            int from = componentOf[node];
            foreach (int neighbor in adjacency[node])
            {
                int to = componentOf[neighbor];
                if (from != to)
                {
                    graph[from].Add(to);
                }
            }
        }

        return graph;
    }
    /// <summary>
    /// Tests the lanes the anchor tables give for cellIndex against every other lane in the ring at
    /// ringIndex. The test looks for a probe point of the first quad that sits, in XY projection,
    /// inside the other quad and higher in Z. It returns true with the first pair found; otherwise
    /// it returns false with both outputs at -1.
    /// </summary>
    private static bool FindOverlappingTrianglePair(int cellIndex, int ringIndex, out int first, out int second, ref CellMeshData mesh)
    {
        first = -1;
        second = -1;
        // Distinct stops a lane that several anchor tables name from being tested more than once.
        foreach (int lane in new int[5]
        {
            mesh.Anchor.VertexOrder[cellIndex],
            mesh.Anchor.VertexWeights[cellIndex],
            mesh.Anchor.FaceWeights[cellIndex],
            mesh.Anchor.EdgeLabels[cellIndex],
            mesh.Anchor.FaceLabels[cellIndex]
        }.Distinct())
        {
            List<int> corners = mesh.Lanes[lane];
            Vec3 c0 = mesh.Cells[corners[0]];
            Vec3 c1 = mesh.Cells[corners[1]];
            Vec3 c2 = mesh.Cells[corners[2]];
            Vec3 c3 = mesh.Cells[corners[3]];
            // The centroid, plus one point per corner pulled 2% toward the mean of the other three
            // corners. For example, c0=(0,0,0) with the others averaging (3,3,0) gives
            // (0.06,0.06,0). This keeps each probe just inside the quad rather than on a shared
            // corner.
            Vec3[] probes = new Vec3[5]
            {
                new Vec3((c0.X + c1.X + c2.X + c3.X) / 4.0, (c0.Y + c1.Y + c2.Y + c3.Y) / 4.0, (c0.Z + c1.Z + c2.Z + c3.Z) / 4.0),
                new Vec3(c0.X * 0.98 + (c1.X + c2.X + c3.X) / 3.0 * 0.02, c0.Y * 0.98 + (c1.Y + c2.Y + c3.Y) / 3.0 * 0.02, c0.Z * 0.98 + (c1.Z + c2.Z + c3.Z) / 3.0 * 0.02),
                new Vec3(c1.X * 0.98 + (c0.X + c2.X + c3.X) / 3.0 * 0.02, c1.Y * 0.98 + (c0.Y + c2.Y + c3.Y) / 3.0 * 0.02, c1.Z * 0.98 + (c0.Z + c2.Z + c3.Z) / 3.0 * 0.02),
                new Vec3(c2.X * 0.98 + (c0.X + c1.X + c3.X) / 3.0 * 0.02, c2.Y * 0.98 + (c0.Y + c1.Y + c3.Y) / 3.0 * 0.02, c2.Z * 0.98 + (c0.Z + c1.Z + c3.Z) / 3.0 * 0.02),
                new Vec3(c3.X * 0.98 + (c0.X + c1.X + c2.X) / 3.0 * 0.02, c3.Y * 0.98 + (c0.Y + c1.Y + c2.Y) / 3.0 * 0.02, c3.Z * 0.98 + (c0.Z + c1.Z + c2.Z) / 3.0 * 0.02)
            };
            foreach (int otherLane in mesh.Rings[ringIndex])
            {
                if (otherLane == lane)
                {
                    continue;
                }

                List<int> otherCorners = mesh.Lanes[otherLane];
                Vec3 o0 = mesh.Cells[otherCorners[0]];
                Vec3 o1 = mesh.Cells[otherCorners[1]];
                Vec3 o2 = mesh.Cells[otherCorners[2]];
                Vec3 o3 = mesh.Cells[otherCorners[3]];
                (Vec3, Vec3, Vec3)[] triangles = new (Vec3, Vec3, Vec3)[2]
                {
                    (o0, o1, o2),
                    (o0, o2, o3)
                };
                foreach (Vec3 probe in probes)
                {
                    for (int t = 0; t < triangles.Length; t++)
                    {
                        var (ta, tb, tc) = triangles[t];
                        double px = probe.X;
                        double py = probe.Y;
                        double ax = ta.X;
                        double ay = ta.Y;
                        double bx = tb.X;
                        double by = tb.Y;
                        double cx = tc.X;
                        double cy = tc.Y;
                        // Twice the signed area of the triangle projected onto XY. mesh.Weight
                        // serves as the tolerance both here and below, so near-degenerate
                        // projections are skipped rather than divided by.
                        double denominator = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                        if (Math.Abs(denominator) < mesh.Weight)
                        {
                            continue;
                        }

                        double wa = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / denominator;
                        double wb = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / denominator;
                        double wc = 1.0 - wa - wb;
                        // A probe counts as inside when all three barycentric weights are at least
                        // -Weight, which lets points slightly outside an edge pass.
                        if (wa < 0.0 - mesh.Weight || wb < 0.0 - mesh.Weight || wc < 0.0 - mesh.Weight)
                        {
                            continue;
                        }

                        double surfaceZ = wa * ta.Z + wb * tb.Z + wc * tc.Z;
                        // Only a probe above the interpolated surface by more than Weight counts.
                        // A probe below the other quad is not reported for this lane order.
                        if (probe.Z > surfaceZ + mesh.Weight)
                        {
                            first = lane;
                            second = otherLane;
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
    /// <summary>
    /// Compares every cell of every group in firstStack with every cell of every group in
    /// secondStack. The second cell is passed as the ring index, and each hit is stored with its
    /// stack, group and cell indices and the two lanes found. The work grows with the product of
    /// the two stacks' cell counts.
    /// </summary>
    private static List<CountersB> FindOverlapRecords(int firstStack, int secondStack, ref CellMeshData mesh)
    {
        List<CountersB> records = new List<CountersB>();
        for (int i = 0; i < mesh.Stacks[firstStack].Count; i++)
        {
            foreach (int firstCell in mesh.Stacks[firstStack][i])
            {
                for (int j = 0; j < mesh.Stacks[secondStack].Count; j++)
                {
                    foreach (int secondCell in mesh.Stacks[secondStack][j])
                    {
                        if (FindOverlappingTrianglePair(firstCell, secondCell, out var firstLane, out var secondLane, ref mesh))
                        {
                            records.Add(new CountersB
                            {
                                ReadVertices = firstStack,
                                ReadEdges = secondStack,
                                ReadFaces = i,
                                ReadShells = j,
                                ReadLoops = firstCell,
                                ReadGroups = secondCell,
                                ReadLabels = firstLane,
                                ReadWeights = secondLane
                            });
                        }
                    }
                }
            }
        }

        return records;
    }
    /// <summary>
    /// Returns the four values in ascending order, duplicates kept. For example, (7,2,9,2) gives
    /// (2,2,7,9), so equal sets of four indices produce equal tuples.
    /// </summary>
    internal static (int, int, int, int) SortFourIndices(int first, int second, int third, int fourth)
    {
        int[] sorted = new int[4] { first, second, third, fourth };
        Array.Sort(sorted);
        return (sorted[0], sorted[1], sorted[2], sorted[3]);
    }
}
