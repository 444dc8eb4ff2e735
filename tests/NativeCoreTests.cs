/*
 * Checks MeshSolver on a thin strip of eight triangles. Two ways of computing distances must both
 * run from 0 at the sources to 1. A field one vector short must be refused. A relaxed field must
 * come out with unit vectors, while a zero input throws.
 */
using App.Meshing;
using g4;
using Xunit;

namespace Security.Tests;

// What MeshSolver itself decides around the native core (stubs/core/core.c): normalising, retrying, refusing.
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
            // Splits square i along its diagonal from lower left to upper right; for i = 0 the
            // triangles are (0, 1, 6) and (0, 6, 5).
            mesh.AppendTriangle(new Index3i(i, i + 1, i + 6));
            mesh.AppendTriangle(new Index3i(i, i + 6, i + 5));
        }
        return mesh;
    }

    [Fact]
    public void GeodesicDistancesRunFromTheSourcesAtZeroToTheFarthestVertexAtOne()
    {
        var mesh = Strip();
        // Vertices 0 and 5 make up the whole left edge x = 0, so the largest distance, scaled to
        // 1, is expected on the far side of the strip.
        var sources = new List<int> { 0, 5 };
        var direct = MeshSolver.BuildWeightedIndices(mesh, sources);
        var handle = MeshSolver.ExportMeshToNative(mesh);
        var precomputed = MeshSolver.ComputeNormalizedFieldExcept(handle, sources);

        foreach (var distances in new[] { direct, precomputed })
        {
            Assert.Equal(0, distances[0]);
            Assert.Equal(0, distances[5]);
            Assert.Equal(1, distances.Max(), 9);
        }
    }

    [Fact]
    public void AFieldOfTheWrongCountIsRefused()
    {
        var mesh = Strip();
        // One vector short of the eight triangles.
        var field = Enumerable.Repeat(new Vector3d(1, 0, 0), mesh.TriangleCount - 1).ToList();

        Assert.Throws<Exception>(() => MeshSolver.ClassifyMeshRegions(mesh, field, true));
    }

    [Fact]
    public void AlignmentFieldIsNormalisedAndAZeroFieldIsRetriedThenRefused()
    {
        var mesh = Strip();
        // A single vector of length 2 given with index 3; every output vector must have length 1.
        var field = MeshSolver.RelaxVectorField(mesh, [new Vector3d(0, 2, 0)], [3], null);

        Assert.All(field, v => Assert.Equal(1, v.Length, 9));
        // A zero vector cannot be normalised, and the call must end in InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => MeshSolver.RelaxVectorField(mesh, [Vector3d.Zero], [3], null));
    }
}
