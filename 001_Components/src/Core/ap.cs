using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Meshing;
using AttributeStore = App.Meshing.MeshData.AttributeStore;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace Core
{
    /// <summary>
    /// The step of the cell component between <see cref="CellMesher.Subdivide"/> and <see cref="CellMesher.BuildMesh"/>
    /// that the geometry core does not hold.
    /// </summary>
    public static class ap
    {
        // the faces of a cell by its corners, in the order BuildMesh reads them (0..3 one side, 4..7 the other)
        private static readonly int[][] HexFaces =
        {
            new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 3, 2, 6, 7 }, new[] { 1, 2, 6, 5 }, new[] { 0, 3, 7, 4 },
        };

        // the orientation of the sub-cell at corner k: the corner permutation of BuildMeshLayout that reads corner k as
        // corner 0 and the cell's centre as corner 6, so that the sub-cells of a cell are mirror images round its centre
        private static readonly int[] CornerOrientation = { 0, 6, 3, 5, 4, 2, 7, 1 };

        /// <summary>
        /// Builds the geometry of the sub-cells that <see cref="CellMesher.Subdivide"/> made: sub-cell 8c+k fills the
        /// octant of cell c at its corner k (the corners as <see cref="AttributeStore.Blocks"/> lists them).
        /// Fills the nodes (<see cref="TopologyStore.LoopRecords"/>, shared where cells meet), the sub-cells' faces
        /// (<see cref="TopologyStore.LoopPaths"/>, one per distinct set of nodes) and each sub-cell's six faces
        /// (<see cref="TopologyStore.LoopSegments"/>), corner positions and nodes
        /// (<see cref="TopologyStore.VertexRecords"/>, <see cref="AttributeStore.Order"/>) and orientation
        /// (<see cref="TopologyStore.ShellFlags"/>); the faces on the outside (<see cref="TopologyStore.ShellLabels"/>),
        /// and for each face of the input on the outside the sub-faces that cover it (<see cref="TopologyStore.EdgeLookup"/>).
        /// </summary>
        public static TopologyStore a(AttributeStore cells, TopologyStore topology)
        {
            var nodeIds = new Dictionary<string, int>();
            var nodes = new List<Vec3>();
            var nodeVertices = new List<List<int>>();
            var faceIds = new Dictionary<string, int>();
            var faces = new List<List<int>>();
            var cellFaces = new List<List<int>>();
            var corners = new List<Vec3>();
            var cornerNodes = new List<int>();
            var orientations = new List<int>();
            var faceUses = new List<int>();

            for (int cell = 0; cell < cells.Blocks.Length; cell++)
            {
                int[] block = cells.Blocks[cell];
                for (int k = 0; k < 8; k++)
                {
                    var subNodes = new int[8];
                    for (int m = 0; m < 8; m++)
                    {
                        // in half steps along the cell's three directions: 0 and 2 its sides, 1 its middle
                        int[] half = { Bits(k)[0] + Bits(m)[0], Bits(k)[1] + Bits(m)[1], Bits(k)[2] + Bits(m)[2] };
                        List<int> spanned = Enumerable.Range(0, 8).Where(c => Enumerable.Range(0, 3).All(axis => half[axis] == 1 || Bits(c)[axis] * 2 == half[axis])).ToList();
                        List<int> vertices = spanned.Select(c => block[c]).ToList();
                        string key = spanned.Count == 8 ? "c" + cell : string.Join(",", vertices.OrderBy(v => v));
                        if (!nodeIds.TryGetValue(key, out int node))
                        {
                            node = nodes.Count;
                            nodeIds[key] = node;
                            nodeVertices.Add(spanned.Count == 8 ? new List<int>() : vertices);
                            nodes.Add(new Vec3(vertices.Average(v => topology.EdgeSegments[v].X), vertices.Average(v => topology.EdgeSegments[v].Y), vertices.Average(v => topology.EdgeSegments[v].Z)));
                        }
                        subNodes[m] = node;
                        corners.Add(nodes[node]);
                        cornerNodes.Add(node);
                    }

                    var sides = new List<int>();
                    foreach (int[] hexFace in HexFaces)
                    {
                        List<int> faceNodes = hexFace.Select(c => subNodes[c]).ToList();
                        string key = string.Join(",", faceNodes.OrderBy(n => n));
                        if (!faceIds.TryGetValue(key, out int face))
                        {
                            face = faces.Count;
                            faceIds[key] = face;
                            faces.Add(faceNodes);
                            faceUses.Add(0);
                        }
                        faceUses[face]++;
                        sides.Add(face);
                    }
                    cellFaces.Add(sides);
                    orientations.Add(CornerOrientation[k]);
                }
            }

            // a face of the input on the outside (of one cell only) is covered by the four sub-faces on the outside whose
            // nodes span its corners (one of them is its centre)
            var lookup = new Dictionary<int, List<int>>();
            var inputFaces = new Dictionary<string, int>();
            foreach (var group in topology.FaceSegments.SelectMany(f => f).GroupBy(f => f).Where(g => g.Count() == 1))
            {
                inputFaces[string.Join(",", topology.FacePaths[group.Key].OrderBy(v => v))] = group.Key;
                lookup[group.Key] = new List<int>();
            }
            for (int face = 0; face < faces.Count; face++)
            {
                string key = string.Join(",", faces[face].SelectMany(n => nodeVertices[n]).Distinct().OrderBy(v => v));
                if (faceUses[face] == 1 && inputFaces.TryGetValue(key, out int inputFace))
                    lookup[inputFace].Add(face);
            }

            topology.LoopRecords = nodes;
            topology.LoopPaths = faces;
            topology.LoopSegments = cellFaces;
            topology.VertexRecords = corners;
            topology.ShellFlags = orientations.ToArray();
            topology.ShellLabels = Enumerable.Range(0, faces.Count).Where(f => faceUses[f] == 1).ToArray();
            topology.EdgeLookup = lookup;
            cells.Order = cornerNodes;
            return topology;
        }

        // the side (0 or 1) of corner c along the cell's three directions: its two faces of four, left and right, back and front
        private static int[] Bits(int c) => new[] { c / 4, c % 4 == 1 || c % 4 == 2 ? 1 : 0, c % 4 >= 2 ? 1 : 0 };
    }
}
