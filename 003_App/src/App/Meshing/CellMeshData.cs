using System.Collections.Generic;
using Annotations;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace App.Meshing;

/// <summary>
/// What <see cref="CellMesher.BuildResult"/> reads while it looks for cells of two groups that lie over one another:
/// the topology, the groups (group, row, cells), the faces of each cell, the vertices of each face, the vertices and
/// the tolerance.
/// </summary>
internal struct CellMeshData
{
    public TopologyStore Anchor;
    public List<List<List<int>>> Stacks;
    public List<List<int>> Rings;
    public List<List<int>> Lanes;
    public List<Vec3> Cells;
    public double Weight;
}
