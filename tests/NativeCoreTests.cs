using App.Meshing;
using g4;
using Xunit;

namespace Security.Tests;

// MeshSolver's jobs, as the program calls them, on the native core (stubs/core/core.c).
public class NativeCoreTests
{
    // A strip over [0,1] x [0,0.25]: two rows of five vertices (0..4 at y = 0, 5..9 at y = 0.25), two triangles per square.
    private static DMesh3 Strip()
    {
        var mesh = new DMesh3();
        for (int j = 0; j <= 1; j++)
            for (int i = 0; i <= 4; i++) mesh.AppendVertex(new Vector3d(i / 4.0, 0.25 * j, 0));
        for (int i = 0; i < 4; i++)
        {
            mesh.AppendTriangle(new Index3i(i, i + 1, i + 6));
            mesh.AppendTriangle(new Index3i(i, i + 6, i + 5));
        }
        return mesh;
    }

    // A hexagon fanned round its centre, vertex 0.
    private static DMesh3 Fan()
    {
        var mesh = new DMesh3();
        mesh.AppendVertex(Vector3d.Zero);
        for (int k = 0; k < 6; k++) mesh.AppendVertex(new Vector3d(Math.Cos(k * Math.PI / 3), Math.Sin(k * Math.PI / 3), 0));
        for (int k = 0; k < 6; k++) mesh.AppendTriangle(new Index3i(0, 1 + k, 1 + (k + 1) % 6));
        return mesh;
    }

    private static List<double> Xs(DMesh3 mesh) => mesh.Vertices().Select(v => v.x).ToList();

    [Fact]
    public void GeodesicDistancesRunFromTheSourcesAtZeroToTheFarthestVertexAtOne()
    {
        var mesh = Strip();
        var sources = new List<int> { 0, 5 };
        var direct = MeshSolver.BuildWeightedIndices(mesh, sources);
        var handle = MeshSolver.ExportMeshToNative(mesh);
        var precomputed = MeshSolver.ComputeNormalizedFieldExcept(handle, sources);

        foreach (var distances in new[] { direct, precomputed })
        {
            Assert.Equal(0, distances[0]);
            Assert.Equal(0, distances[5]);
            Assert.Equal(1, distances.Max(), 9);
            Assert.Equal(Xs(mesh), distances, (a, b) => Math.Abs(a - b) < 1e-9);
        }
    }

    [Fact]
    public void GradientPointsAlongTheRiseOfTheFunctionAndItsCrossAlongTheLevelLine()
    {
        var mesh = Strip();
        var values = mesh.Vertices().Select(v => 2 * v.x + v.y).ToList();
        var (gradients, along) = MeshSolver.ClassifyMeshRegions(mesh, values, true);
        var rise = new Vector3d(2, 1, 0).Normalized;

        Assert.Equal(mesh.TriangleCount, gradients.Count);
        Assert.All(gradients, g => Assert.Equal(1, g.Dot(rise), 9));
        Assert.All(along, a => Assert.Equal(0, a.Dot(rise), 9));
    }

    [Fact]
    public void AdjacencyMatchesTheTriangles()
    {
        var mesh = Strip();
        var (neighbours, vertexTriangles, corners, triangleNeighbours, acrossEdges) = MeshSolver.ExtractAdjacencyLists(mesh);
        var triangles = mesh.Triangles().ToList();

        for (int v = 0; v < mesh.VertexCount; v++)
        {
            var expected = triangles.SelectMany(t => t.a == v || t.b == v || t.c == v ? new[] { t.a, t.b, t.c } : [])
                .Where(u => u != v).Distinct().OrderBy(u => u);
            Assert.Equal(expected, neighbours[v]);
            Assert.Equal(Enumerable.Range(0, triangles.Count).Where(t => triangles[t][0] == v || triangles[t][1] == v || triangles[t][2] == v), vertexTriangles[v]);
            for (int i = 0; i < corners[v].Count; i++) Assert.Equal(v, triangles[vertexTriangles[v][i]][corners[v][i]]);
        }
        Assert.Equal(new[] { -1, 5, 3 }, triangleNeighbours[2]);
        for (int t = 0; t < triangles.Count; t++)
            for (int e = 0; e < 3; e++)
                if (triangleNeighbours[t][e] >= 0)
                {
                    var other = triangles[triangleNeighbours[t][e]];
                    int f = acrossEdges[t][e];
                    Assert.Equal((triangles[t][e], triangles[t][(e + 1) % 3]), (other[(f + 1) % 3], other[f]));
                }
    }

    [Fact]
    public void VertexAreasAreAThirdOfTheirTrianglesAreas()
    {
        var areas = MeshSolver.ComputeVertexValues(Strip());

        Assert.Equal(0.25, areas.Sum(), 12);
        Assert.Equal(2 * 0.03125 / 3, areas[0], 12);
        Assert.Equal(3 * 0.03125 / 3, areas[1], 12);
    }

    [Fact]
    public void NearestPointIsTheFootOnTheMeshWithinTheSearchDistance()
    {
        var mesh = Strip();
        var (point, triangle, normal) = MeshSolver.FindNearestPoint(mesh, new Vector3d(0.3, 0.1, 2));

        Assert.True(point.EpsilonEqual(new Vector3d(0.3, 0.1, 0), 1e-12));
        Assert.Equal(3, triangle);
        Assert.Equal(1, normal.z, 12);
        Assert.Equal(-1, MeshSolver.FindNearestPoint(mesh, new Vector3d(0.3, 0.1, 2), 1).Item2);
    }

    [Fact]
    public void ScalarsFittedToAFieldRiseAlongIt()
    {
        var mesh = Strip();
        var field = Enumerable.Repeat(new Vector3d(1, 0, 0), mesh.TriangleCount).ToList();

        Assert.Equal(Xs(mesh), MeshSolver.ClassifyMeshRegions(mesh, field, true).Item1, (a, b) => Math.Abs(a - b) < 1e-6);
        var start = Enumerable.Repeat(0.5, mesh.VertexCount).ToList();
        var (fitted, misfit) = MeshSolver.ComputeWeightedField(mesh, field, start, [0], null, 1000, 1e-9);
        Assert.Equal(Xs(mesh).Select(x => x + 0.5), fitted, (a, b) => Math.Abs(a - b) < 1e-6);
        Assert.All(misfit, m => Assert.Equal(0, m, 6));
        Assert.Throws<Exception>(() => MeshSolver.ClassifyMeshRegions(mesh, field.Skip(1).ToList(), true));
    }

    [Fact]
    public void AFieldFlowingOutOfAVertexHasDivergenceAndIndexOneThere()
    {
        var mesh = Fan();
        var outward = mesh.Triangles().Select(t => (mesh.GetVertex(t.a) + mesh.GetVertex(t.b) + mesh.GetVertex(t.c)) / 3).ToList();
        var (divergence, index) = MeshSolver.BuildWeightedIndices(mesh, outward);

        Assert.True(divergence[0] > 0);
        Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0 }, index);
        var saddle = outward.Select(v => new Vector3d(v.x, -v.y, 0)).ToList();
        Assert.Equal(-1, MeshSolver.BuildWeightedIndices(mesh, saddle).Item2[0]);
    }

    [Fact]
    public void MorsePointsFindTheSaddleOfASaddleSurface()
    {
        var mesh = Fan();
        var markers = MeshSolver.BuildWeightedIndices(mesh, mesh.Vertices().Select(v => v.x * v.x - v.y * v.y).ToList());

        var centre = Assert.Single(markers, m => m.Vertex == 0);
        Assert.Equal(1, centre.Kind);
        Assert.Contains(markers, m => m.Vertex == 1 && m.Kind == 2);
    }

    [Fact]
    public void AlignmentFieldSpreadsTheGivenDirection()
    {
        var mesh = Strip();
        var field = MeshSolver.RelaxVectorField(mesh, [new Vector3d(0, 2, 0)], [3], null);

        Assert.Equal(mesh.TriangleCount, field.Count);
        Assert.All(field, v => Assert.True(v.EpsilonEqual(new Vector3d(0, 1, 0), 1e-9)));
    }

    [Fact]
    public void BorderLabelsGiveSourcesSinksAndAFieldThatIsCombedFromThem()
    {
        var mesh = Strip();
        var labels = new List<int> { 4, 4, 0, 0, 0, 0, 3, 3 };
        var (field, sinks, sources, others) = MeshSolver.ClassifyMeshRegions(mesh, labels, false);

        Assert.Equal(new[] { 3, 4, 8, 9 }, sinks);
        Assert.Equal(new[] { 0, 1, 5, 6 }, sources);
        Assert.Empty(others);
        Assert.All(field.Skip(2), v => Assert.True(v.EpsilonEqual(new Vector3d(1, 0, 0), 1e-9)));
        var mixed = Enumerable.Range(0, mesh.TriangleCount).Select(i => new Vector3d(i % 2 == 0 ? 1 : -1, 0, 0)).ToList();
        var (combed, _, _, flipped) = MeshSolver.ComputeWeightedSolution(mesh, mixed, sinks, sources, others);
        Assert.All(combed, v => Assert.True(v.x > 0.99));
        Assert.Equal(0.5, flipped, 12);
    }

    [Fact]
    public void CountsAreSumsAndTheLastCountedListReadsBack()
    {
        Assert.Equal(6, MeshSolver.CountSolutionsFromList([1, 2, 3]));
        Assert.Equal(new[] { 1, 2, 3 }, MeshSolver.ReadLastIndexResult());
        Assert.Equal(9, MeshSolver.CountHoles([4, 5]));
        Assert.Equal(new[] { 4, 5 }, MeshSolver.ReadLastIndexResultAlt());
    }
}
