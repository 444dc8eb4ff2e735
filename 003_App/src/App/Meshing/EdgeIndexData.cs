using ElementKind = App.Meshing.MeshData.ElementKind;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace App.Meshing;

/// <summary>
/// The state of <see cref="CellMesher.Traverse"/>: per cell the patch it starts from and the four side faces
/// (by their index among the cell's six faces) that the walk set, read in the order that <see cref="Source"/> gives.
/// </summary>
internal struct EdgeIndexData
{
    public ElementKind Source;
    public TopologyStore Boundary;
    public int[] Starts;
    public int[] Ends;
    public int[] Prev;
    public int[] Next;
    public int[] Parents;
}
