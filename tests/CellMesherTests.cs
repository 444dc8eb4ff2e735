/*
 * Tests the cell meshing pipeline on grids of unit cubes. Cubes writes every cube as six separate
 * quads with its own copies of the corners, BuildPatchMesh merges what neighbouring cubes share,
 * and AssignPatches gives each cell its patch, taking one cut-off per cell. Traverse then groups
 * the cells into layers, rows and columns, and BuildAdjacency, GreedyOrder, ReduceGraph,
 * BuildResult and Subdivide work on those groups. Stack prepares a column of two cubes for
 * BuildMesh and BuildMeshLayout, whose struts and diameters are checked against worked geometry.
 */
using Annotations;
using App.Meshing;
using Xunit;
using AttributeStore = App.Meshing.MeshData.AttributeStore;
using ElementKind = App.Meshing.MeshData.ElementKind;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace Security.Tests;

public class CellMesherTests
{
    // nx × ny × nz unit cubes, each given as six quads in opposite pairs (x-, x+, y-, y+, z-, z+)
    // or, with zFirst, (z-, z+, y-, y+, x-, x+); every cube repeats the corners it shares.
    private static (List<List<int>> Quads, List<Vec3> Points) Cubes(int nx, int ny, int nz, bool zFirst = false)
    {
        // Both lists are captured by the local function Quad, so each call appends to the same
        // point list that is returned at the end.
        var quads = new List<List<int>>();
        var points = new List<Vec3>();
        // Quad appends its four corners and returns the indices of just those four points: the
        // first call gives 0..3, the second 4..7, so no point is ever shared between quads.
        List<int> Quad(params Vec3[] corners)
        {
            points.AddRange(corners);
            return Enumerable.Range(points.Count - 4, 4).ToList();
        }
        // i runs fastest, so cube c sits at i = c mod nx, j = (c / nx) mod ny, k = c / (nx * ny);
        // for a 3 × 2 × 2 grid, cubes 0–5 form the bottom layer and 6–11 the top.
        for (int k = 0; k < nz; k++)
        for (int j = 0; j < ny; j++)
        for (int i = 0; i < nx; i++)
        {
            // P offsets a corner (a, b, c), each 0 or 1, by the cube's grid position.
            Vec3 P(int a, int b, int c) => new Vec3(i + a, j + b, k + c);
            var x = new[] { Quad(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1)), Quad(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)) };
            var y = new[] { Quad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)), Quad(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1)) };
            var z = new[] { Quad(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0)), Quad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)) };
            // Each cube adds six quads, so quad f of cube c has index 6c + f. In the default order
            // faces 4 and 5 are z- and z+; with zFirst, faces 0 and 1 are.
            quads.AddRange(zFirst ? z.Concat(y).Concat(x) : x.Concat(y).Concat(z));
        }
        return (quads, points);
    }

    /// <summary>
    /// Every cell gets the same cut-off; the third argument to BuildPatchMesh is passed through
    /// unchanged from these tests.
    /// </summary>
    private static TopologyStore Patched(int nx, int ny, int nz, double cutoff = 30, bool zFirst = false)
    {
        var (quads, points) = Cubes(nx, ny, nz, zFirst);
        var topology = CellMesher.BuildPatchMesh(quads, points, 3);
        // FaceSegments has one entry per cube (12 for 12 cubes in the next test), so this list
        // holds one cut-off per cell.
        return CellMesher.AssignPatches(topology, Enumerable.Repeat(cutoff, topology.FaceSegments.Count).ToList());
    }

    [Fact]
    public void PatchMeshMergesTheCornersAndFacesThatCubesShare()
    {
        // A 3 × 2 × 2 grid gives 12 cubes × 24 corner copies = 288 input points.
        var (quads, points) = Cubes(3, 2, 2);
        var t = CellMesher.BuildPatchMesh(quads, points, 3);

        // The distinct lattice corners number (3+1)(2+1)(2+1) = 36.
        Assert.Equal(4 * 3 * 3, t.EdgeSegments.Count);
        // Distinct faces: 4 planes across x of 2 × 2 faces, 3 across y of 3 × 2 and 3 across z of
        // 3 × 2, so 16 + 18 + 18 = 52.
        Assert.Equal(4 * 2 * 2 + 3 * 3 * 2 + 3 * 2 * 3, t.FacePaths.Count);
        Assert.Equal(12, t.FaceSegments.Count);
        // VertexSegments keeps one entry per input point, not per merged corner.
        Assert.Equal(points.Count, t.VertexSegments.Count);
        // the x+ quad of cube 0 and the x- quad of cube 1 are one face
        Assert.Equal(t.SelectionOrder[1], t.SelectionOrder[6]);
        // The same sharing seen per cell: face slot 1 of cell 0 and face slot 0 of cell 1 hold the
        // same merged face.
        Assert.Equal(t.FaceSegments[0][1], t.FaceSegments[1][0]);
    }

    [Fact]
    public void EachCellGetsOnePatchFromItsUpperToItsLowerFace()
    {
        // Two cells per layer: cells 0 and 1 at z 0..1, cells 2 and 3 at z 1..2.
        var t = Patched(2, 1, 2);

        Assert.All(t.VertexFlags, n => Assert.Equal(1, n));
        Assert.All(t.FaceOrder, n => Assert.Equal(1, n));
        for (int c = 0; c < 4; c++)
        {
            // In the default quad order slot 5 is z+ and slot 4 is z-, so each patch runs from the
            // cell's top face to its bottom face.
            Assert.Equal(t.FaceSegments[c][5], t.TriangleGroups[c].Single());
            Assert.Equal(t.FaceSegments[c][4], t.NeighborGroups[c].Single());
            // The third coordinate is the cell centre's height, 0.5 in the lower layer and 1.5 in
            // the upper, compared to 9 digits.
            Assert.Equal(c < 2 ? 0.5 : 1.5, t.VertexPositions[c, 2], 9);
        }
    }

    [Fact]
    public void ACellWithNoFaceWithinTheCutOffStillGetsAPatchButIsMarkedAlone()
    {
        // A cut-off of 0 leaves no face within range.
        var t = Patched(1, 1, 1, cutoff: 0);

        Assert.Equal(1, t.VertexFlags[0]);
        // FaceOrder drops to 0 here, while VertexFlags and the upward face stay as they are with
        // the default cut-off of 30.
        Assert.Equal(0, t.FaceOrder[0]);
        Assert.Equal(t.FaceSegments[0][5], t.TriangleGroups[0].Single());
    }

    [Fact]
    public void TraverseGroupsEachLayerIntoRowsAndColumnsWithTheCellCorners()
    {
        var t = Patched(3, 2, 2);
        // Traverse starts from cell 0 and groups by edges.
        var (a, top) = CellMesher.Traverse(0, ElementKind.Edge, t);

        Assert.Equal(2, a.Count);
        // Cells 0–5 land in group 0 and cells 6–11 in group 1, one group per z layer.
        Assert.Equal(Enumerable.Range(0, 12).Select(c => c / 6), a.VertexIds);
        // The three ids of each cell form a position that no other cell shares.
        Assert.Equal(12, Enumerable.Range(0, 12).Select(c => (a.VertexIds[c], a.FaceIds[c], a.EdgeIds[c])).Distinct().Count());
        // Every row of every layer holds three cells, matching nx = 3.
        Assert.All(a.VertexLists, layer => Assert.All(layer, row => Assert.Equal(3, row.Count)));
        for (int c = 0; c < 12; c++)
        {
            // The corner set is gathered from the merged faces of the cell, so Blocks must list
            // exactly these corners, in any order.
            var corners = t.FaceSegments[c].SelectMany(f => t.FacePaths[f]).Distinct().OrderBy(v => v);
            Assert.Equal(corners, a.Blocks[c].OrderBy(v => v));
            // EdgeWeights takes the first face of each cell's patch.
            Assert.Equal(t.TriangleGroups[c][0], top.EdgeWeights[c]);
        }
    }

    [Fact]
    public void TraverseRefusesAnUnknownKind()
    {
        // 9 is not a member of ElementKind, and Traverse throws rather than guessing a kind.
        Assert.Throws<ArgumentOutOfRangeException>(() => CellMesher.Traverse(0, (ElementKind)9, Patched(1, 1, 1)));
    }

    [Fact]
    public void AnUpperLayerLiesOverTheLowerAndTheGreedyOrderPutsTheLowerFirst()
    {
        var t = Patched(3, 2, 2);
        // Starting at cell 6, the upper layer becomes group 0, so cell 0 falls in group 1.
        var (a, top) = CellMesher.Traverse(6, ElementKind.Edge, t);
        Assert.Equal(1, a.VertexIds[0]);

        var over = CellMesher.BuildAdjacency(a, top);
        // over[g] lists the groups that group g lies over: the upper group 0 lies over group 1,
        // and nothing is below group 1.
        Assert.Equal(new[] { 1 }, over[0]);
        Assert.Empty(over[1]);

        var ordered = CellMesher.GreedyOrder(a, top, over);
        // GreedyOrder renumbers so that the lower layer comes first again, giving group c / 6 for
        // cell c, as Traverse from cell 0 did.
        Assert.Equal(Enumerable.Range(0, 12).Select(c => c / 6), ordered.VertexIds);
        // The first ordered layer holds cells 0, 1 and 2, the bottom front row.
        Assert.Equal(new[] { 0, 1, 2 }, ordered.VertexLists[0].SelectMany(r => r).OrderBy(c => c).Take(3));
    }

    [Fact]
    public void ReduceGraphJoinsGroupsSideBySideButNotGroupsStacked()
    {
        var t = Patched(2, 1, 2);
        var (_, top) = CellMesher.Traverse(0, ElementKind.Edge, t);
        // Three groups by hand: cell 0 alone, cell 1 alone, and cells 2 and 3 in one row of group
        // 2, which lies over both others.
        var split = new AttributeStore
        {
            Count = 3,
            VertexIds = new[] { 0, 1, 2, 2 },
            FaceIds = new int[4],
            VertexLists = new() { new() { new() { 0 } }, new() { new() { 1 } }, new() { new() { 2, 3 } } },
        };
        var over = new List<HashSet<int>> { new(), new(), new() { 0, 1 } };

        var (merged, graph) = CellMesher.ReduceGraph(split, top, over);

        Assert.Equal(2, merged.Count);
        // Groups 0 and 1 sit side by side and merge into group 0; the stacked group becomes group
        // 1.
        Assert.Equal(new[] { 0, 0, 1, 1 }, merged.VertexIds);
        // Within the merged group, cell 1 takes position 1 after cell 0; cells 2 and 3 keep
        // position 0.
        Assert.Equal(new[] { 0, 1, 0, 0 }, merged.FaceIds);
        // The edge from the stacked group to both old groups collapses into one edge to the merged
        // group.
        Assert.Equal(new[] { 0 }, graph[1]);
        Assert.Empty(graph[0]);
    }

    [Fact]
    public void BuildResultDropsTheWeakerDirectionOfGroupsThatLieOverEachOther()
    {
        var t = Patched(3, 2, 2);
        var (a, top) = CellMesher.Traverse(0, ElementKind.Edge, t);
        // Each group is recorded as lying over the other.
        var both = new List<HashSet<int>> { new() { 1 }, new() { 0 } };

        // With the flag set, only the direction 1 → 0 survives.
        var result = CellMesher.BuildResult(a, top, both, true);

        Assert.Equal(new[] { 0, 1 }, result.FaceIndexLists.Single());
        Assert.Empty(result.EdgeSets[0]);
        Assert.Equal(new[] { 0 }, result.EdgeSets[1]);
        Assert.Empty(result.BlockList);
    }

    [Fact]
    public void SubdivideSplitsEveryCellIntoEightOnADoubledGrid()
    {
        // Four cells from a 2 × 1 × 2 grid, each with three ids.
        var (a, _) = CellMesher.Traverse(0, ElementKind.Edge, Patched(2, 1, 2));
        var (xs, ys, zs) = (a.VertexIds, a.FaceIds, a.EdgeIds);

        var sub = CellMesher.Subdivide(a, 1);

        // Eight sub-cells per cell: 4 × 8 = 32.
        Assert.Equal(32, sub.VertexIds.Length);
        Assert.Equal(4, sub.VertexLists.Count);
        for (int c = 0; c < 4; c++)
        {
            // Sub-cell 8c, the first of cell c, sits at doubled coordinates; a cell with ids (1,
            // 0, 1) puts it at [2][0][2].
            Assert.Equal(8 * c, sub.VertexLists[2 * xs[c]][2 * ys[c]][2 * zs[c]]);
            // The last sub-cell, 8c + 7, lies one step further along the first id, at 2 × id + 1.
            Assert.Equal(2 * xs[c] + 1, sub.VertexIds[8 * c + 7]);
        }
    }

    // a stack of two cubes, their faces ordered so that the first pair points up and down
    private static (AttributeStore, TopologyStore) Stack(params int[] addOn)
    {
        // zFirst puts z- and z+ in face slots 0 and 1, so addOn index 1 picks the upper face of
        // the lower cube.
        var t = Patched(1, 1, 2, zFirst: true);
        var (a, top) = CellMesher.Traverse(0, ElementKind.Edge, t);
        // The loop and record tables reuse the patch tables, so BuildMesh reads the same merged
        // faces and corners.
        top.LoopSegments = top.FaceSegments;
        top.LoopPaths = top.FacePaths;
        top.LoopRecords = top.EdgeSegments;
        top.ShellFlags = new int[2];
        // ShellIndices holds the merged ids of the chosen faces of cell 0; Stack() with no
        // arguments leaves it empty.
        top.ShellIndices = addOn.Select(f => top.FaceSegments[0][f]).ToArray();
        top.VertexRecords = a.Blocks.SelectMany(c => c.Select(v => top.EdgeSegments[v])).ToList();
        // Order lists every cell's corners, cell by cell.
        a.Order = a.Blocks.SelectMany(c => c).ToList();
        return (a, top);
    }

    [Fact]
    public void ACellAddedOnTheUpperFaceTakesTheNextLevelAndLiftsTheCellsAbove()
    {
        var (a, t) = Stack(1);
        Assert.Equal(new[] { 0, 1 }, a.VertexIds);

        // Level 0 and flag false are passed to BuildMesh.
        var (m, mt) = CellMesher.BuildMesh(a, t, 0, false);

        Assert.Equal((2, 1, 3), (mt.VertexCount, mt.EdgeCount, mt.FaceCount));
        Assert.Equal(new[] { 0 }, mt.IndexBuffer);
        // The added cell takes tag 2 and the upper cube moves from level 1 to level 2, so the tags
        // by cell read 0, 2, 1.
        Assert.Equal(new[] { 0, 2, 1 }, m.VertexTags);
        Assert.Equal(new[] { 0, 0, 4 }, mt.ShellOrder);
        // Each level keeps a single cell: level 0 cell 0, level 1 cell 2, level 2 cell 1.
        Assert.Equal(new[] { 0, 2, 1 }, m.VertexLists.Select(level => level.SelectMany(r => r).Single()));
        Assert.Equal(24, mt.FaceRecords.Count);
    }

    [Fact]
    public void LayoutGivesEachCellAStrutAlongItsDiagonalSizedByItsDensity()
    {
        var (a, t) = Stack();
        var (m, mt) = CellMesher.BuildMesh(a, t, 0, false);
        var none = new List<double>();

        // One density of 0.2 per cell and no cap on the diameter.
        var layout = CellMesher.BuildMeshLayout(m, mt, 4, true, 0.1, null, new() { 0.2, 0.2 }, none, none, none, none, none, 0, 1, 10);

        Assert.Equal(2, layout.PolylineCache.Count);
        // Each strut runs along the diagonal of a unit cube, of length √3.
        Assert.All(layout.PolylineCache, axis => Assert.Equal(Math.Sqrt(3), (axis[1] - axis[0]).Length, 9));
        // A circular strut of area πd²/4 over length √3 fills 0.2 of the unit cell when d = 2√(0.2
        // / (π√3)) ≈ 0.383.
        double diameter = 2 * Math.Sqrt(0.2 / (Math.PI * Math.Sqrt(3)));
        Assert.All(layout.UvGroups.SelectMany(d => d), d => Assert.Equal(diameter, d, 9));

        var capped = CellMesher.BuildMeshLayout(m, mt, 4, true, 0.1, 0.3, new() { 0.2, 0.2 }, none, none, none, none, none, 0, 1, 10);
        // A cap of 0.3, below 0.383, replaces every diameter.
        Assert.All(capped.UvGroups.SelectMany(d => d), d => Assert.Equal(0.3, d));

        // offset mode 4 keeps both ends of a lone strut
        var shifted = CellMesher.BuildMeshLayout(m, mt, 4, true, 0.1, null, new() { 0.2, 0.2 }, none, none, none, none, none, 0, 4, 10);
        Assert.All(shifted.Polylines, path => Assert.Equal(2, path.VertexCount));
        // Each lone strut has a single diameter, the uncapped ≈ 0.383.
        Assert.All(shifted.UvGroups, d => Assert.Equal(diameter, Assert.Single(d), 9));
    }

    [Fact]
    public void FilletedLayoutTakesEachDownwardStrutOnce()
    {
        var (a, t) = Stack();
        var (m, mt) = CellMesher.BuildMesh(a, t, 0, false);
        mt.ShellOrder[1] = 3; // the upper strut starts where the lower one ends
        var none = new List<double>();

        // a tolerance of 90 degrees turns both struts downwards
        var layout = CellMesher.BuildMeshLayout(m, mt, 4, true, 0.1, null, new() { 0.2, 0.2 }, none, none, none, none, none, 2, 1, 90);

        // The two struts join into one polyline of three vertices, the shared middle point counted
        // once.
        Assert.Equal(3, Assert.Single(layout.PolylineCache).VertexCount);
        // Two diameters in all, one per strut.
        Assert.Equal(2, layout.UvGroups.Sum(d => d.Count));
    }

    [Fact]
    public void ReflectAcrossPlaneMirrorsAPoint()
    {
        var p = CellMesher.ReflectAcrossPlane(new Vec3(1, 2, 3), new Vec3(0, 0, 1), new Vec3(1, 0, 1), new Vec3(0, 1, 1));

        // The three points span the plane z = 1, so z = 3 mirrors to 2 × 1 − 3 = −1 while x and y
        // stay.
        Assert.Equal((1.0, 2.0, -1.0), (p.X, p.Y, p.Z));
    }
}
