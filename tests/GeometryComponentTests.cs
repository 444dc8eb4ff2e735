/*
 * Tests the geometry components by calling each one's non-public SolveCore through reflection,
 * with inputs set by the indices the component registers; PreSolve is not called here. Each test
 * sets a fresh AppHost on its own temporary folder. The helpers build the inputs: Cubes a Rhino
 * mesh of stacked side-10 cubes, Square a two-triangle unit square, and Tube an open cylinder
 * whose weights are one and whose distances give each ring's height. Error reads the newest error,
 * so each refusal test can compare it with the StringTable text plus the counts it reports.
 */
using System.Reflection;
using Components;
using Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Licensing;
using Rhino.Geometry;
using Xunit;
using G = g4;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using Session = App.Meshing.MeshModel.MeshSession;
using ST = Text.StringTable;

namespace Security.Tests;

// The components on the geometry core, each solved behind the licence check: its own SolveCore through the stand-in's
// data access, the inputs by the indices it registers.
public class GeometryComponentTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("geometry-components").FullName;

    public GeometryComponentTests() => AppHost.SetCurrent(new AppHost(folder, string.Empty));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Inputs not listed stay unset, which the refusal tests use to leave out a required model.
    /// </summary>
    private static GH_DataAccess Solve(LicensedComponent component, params (int Index, object Value)[] inputs)
    {
        component.CreateParameters();
        var access = new GH_DataAccess(component);
        foreach (var (index, value) in inputs)
            access.Inputs[index] = value;
        typeof(LicensedComponent).GetMethod("SolveCore", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(component, [access]);
        return access;
    }

    // the component's own error (the first is the licence check's, from its creation)
    private static string Error(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error).Last();

    /// <summary>
    /// All items go on the single path {0}.
    /// </summary>
    private static GH_Structure<T> Tree<T>(params T[] items) where T : IGH_Goo
    {
        var tree = new GH_Structure<T>();
        tree.AppendRange(items, new GH_Path(0));
        return tree;
    }

    // cubes of side 10 stacked along z, six quads each
    private static Mesh Cubes(int count)
    {
        var mesh = new Mesh();
        // Corners 0–3 are the bottom square and 4–7 the top, so these six quads are the x, y and z
        // side pairs.
        int[][] quads = [[0, 3, 7, 4], [1, 2, 6, 5], [0, 1, 5, 4], [3, 2, 6, 7], [0, 1, 2, 3], [4, 5, 6, 7]];
        for (int k = 0; k < count; k++)
        {
            // Each cube appends its own eight vertices, so stacked cubes do not share the corners
            // at their common face.
            int first = mesh.Vertices.Count;
            for (int z = 0; z < 2; z++)
                foreach (var (x, y) in new[] { (0, 0), (10, 0), (10, 10), (0, 10) })
                    mesh.Vertices.Add(x, y, 10 * (k + z));
            foreach (int[] q in quads)
                mesh.Faces.AddFace(first + q[0], first + q[1], first + q[2], first + q[3]);
        }
        return mesh;
    }

    private static Session Square()
    {
        var mesh = new G.DMesh3();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
            mesh.AppendVertex(new G.Vector3d(x, y, 0));
        mesh.AppendTriangle(0, 1, 2);
        mesh.AppendTriangle(0, 2, 3);
        return new Session { Mesh = mesh };
    }

    // an open tube of radius 1 round the z axis, rings of eight vertices at z = 0 .. 3: its weights one, its field the height
    private static Session Tube()
    {
        var mesh = new G.DMesh3();
        // Vertex v lies on ring v / 8 at angle (v mod 8) × 45°.
        for (int z = 0; z < 4; z++)
            for (int i = 0; i < 8; i++)
                mesh.AppendVertex(new G.Vector3d(Math.Cos(i * Math.PI / 4), Math.Sin(i * Math.PI / 4), z));
        for (int z = 0; z < 3; z++)
            for (int i = 0; i < 8; i++)
            {
                // The modulo closes each ring, so vertex 7 links back to vertex 0; 3 bands × 8 × 2
                // give 48 triangles.
                int a = 8 * z + i, b = 8 * z + (i + 1) % 8;
                mesh.AppendTriangle(a, b, b + 8);
                mesh.AppendTriangle(a, b + 8, a + 8);
            }
        // Integer division gives the ring index, which equals the height: 0 for vertices 0–7, up
        // to 3.
        return new Session { Mesh = mesh, Weights = Enumerable.Repeat(1.0, 32).ToList(), Distances = Enumerable.Range(0, 32).Select(v => (double)(v / 8)).ToList() };
    }

    [Fact]
    public void CellSplitsEachCubeIntoEightStrutsFromItsCornersToItsCentre()
    {
        var access = Solve(new CellComponent(), (0, Cubes(2)));

        var struts = ((List<object>)access.Outputs[0]).Cast<PolylineCurve>().ToList();
        // Two cubes of eight corners each: 16 struts.
        Assert.Equal(16, struts.Count);
        Assert.All(struts, s => Assert.Contains(s.Points.Last(), new[] { new Point3d(5, 5, 5), new Point3d(5, 5, 15) }));
        // Half a cube diagonal, 10√3 / 2 = 5√3.
        Assert.All(struts, s => Assert.Equal(5 * Math.Sqrt(3), s.Points.First().DistanceTo(s.Points.Last()), 9));
        var cells = (GH_Structure<PolylineGoo>)access.Outputs[1];
        Assert.Equal(16, cells.DataCount);
    }

    [Fact]
    public void CellRefusesAnUnknownFillingAlgorithm()
    {
        var component = new CellComponent();
        // Input 8 takes the filling algorithm, and 9 is not one of its options.
        var access = Solve(component, (0, Cubes(1)), (8, 9));

        Assert.Equal(ST.GetString298(), Error(component));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void SectionTakesAreasFromDiametersAndMapsTheSegmentAngles()
    {
        var bend = new PolylineCurve([new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 0, 1)]);
        // A bend of two unit segments, with diameter 2 at input 3.
        var access = Solve(new SectionBuilder(), (0, Tree(new GH_Curve(bend))), (3, Tree(new GH_Number(2))));

        PolylineData data = ((GH_Structure<PolylineGoo>)access.Outputs[0]).AllData(true).Single().Value;
        Assert.Equal(Core.am.LineMode.velocity, data.Kind);
        // The single diameter is repeated for each of the three vertices.
        Assert.Equal([2.0, 2.0, 2.0], data.Values3);
        // A diameter of 2 gives area π × 1² = π.
        Assert.All(data.Values5, area => Assert.Equal(Math.PI, area, 12));
        // The two segments get 0.5 and 1.0.
        Assert.Equal([0.5, 1.0], data.Values16);
    }

    [Fact]
    public void SectionRefusesDiametersThatDoNotMatchTheVertices()
    {
        var component = new SectionBuilder();
        var line = new PolylineCurve([new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(2, 0, 0)]);
        var access = Solve(component, (0, Tree(new GH_Curve(line))), (3, Tree(new GH_Number(1), new GH_Number(2))));

        // Two diameters for three vertices: the message sets both counts between the table
        // strings.
        Assert.Equal(ST.GetString158() + 2 + ST.GetString151() + 3 + ST.GetString115(), Error(component));
        Assert.Empty(access.Outputs);

        // Input 4 with two values hits the same check and its own message.
        access = Solve(component, (0, Tree(new GH_Curve(line))), (3, Tree(new GH_Number(2))), (4, Tree(new GH_Number(1), new GH_Number(2))));
        Assert.Equal(ST.GetString118() + 2 + ST.GetString151() + 3 + ST.GetString115(), Error(component));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void MeshAttributeCarriesTheFieldValuesIntoTheMeshModel()
    {
        var mesh = new Mesh();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
            mesh.Vertices.Add(x, y, 0);
        mesh.Faces.AddFace(0, 1, 2, 3);
        var access = Solve(new MeshAttributeComponent(), (0, new List<Mesh> { mesh }),
            (1, Tree(new GH_Number(0.25), new GH_Number(0.5), new GH_Number(0.75), new GH_Number(1))));

        // The four field values become the model's weights in vertex order.
        Session model = ((MeshGoo)((List<object>)access.Outputs[0]).Single()).Value;
        Assert.Equal([0.25, 0.5, 0.75, 1.0], model.Weights);
        Assert.Equal(4, model.Mesh.VertexCount);
    }

    [Fact]
    public void MeshAttributeRefusesFieldValuesThatDoNotMatchTheVertices()
    {
        var component = new MeshAttributeComponent();
        // Cubes(1) has 8 vertices but only two values are given.
        var access = Solve(component, (0, new List<Mesh> { Cubes(1) }), (1, Tree(new GH_Number(1), new GH_Number(2))));

        Assert.Equal(ST.GetString113() + 2 + ST.GetString114() + 8 + ST.GetString115(), Error(component));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void MeshLoopsSortsTheGroupsByKindAndClosesABoundaryLoop()
    {
        var model = Square();
        // Two groups, the second a single vertex, with kinds 0 and 1 given in DisjointSetData.
        model.TileVertexVertices = [[0, 1, 2, 3], [2]];
        model.DisjointSetData = [0, 1];
        var access = Solve(new MeshLoopsComponent(), (0, model));

        var loop = (PolylineCurve)((List<object>)access.Outputs[0]).Single();
        // The four-vertex boundary loop is closed by repeating its first point: 5 points.
        Assert.Equal(5, loop.Points.Count);
        Assert.Equal(loop.Points[0], loop.Points[4]);
        // The single-vertex group comes out as a point at vertex 2, (1, 1, 0).
        Assert.Equal(new Point3d(1, 1, 0), (Point3d)((List<object>)access.Outputs[1]).Single());
    }

    [Fact]
    public void MeshLoopsAsksForAMeshModel()
    {
        var component = new MeshLoopsComponent();
        Solve(component);

        Assert.Equal(ST.GetString523(), Error(component));
    }

    [Fact]
    public void MeshBuilderGivesEveryTriangleADirection()
    {
        var tube = Tube();
        var access = Solve(new MeshBuilder(), (0, tube));

        Session built = ((MeshGoo)access.Outputs[0]).Value;
        // One direction per triangle, 48 for the tube.
        Assert.Equal(tube.Mesh.TriangleCount, built.VentNormals.Count);
        Assert.All(built.VentNormals, v => Assert.True(v.Length > 0));
        double edge = tube.Mesh.CachedBounds.DiagonalLength / Math.Sqrt(tube.Mesh.TriangleCount);
        // The tube's bounds are 2 × 2 × 3, diagonal √17 ≈ 4.123; divided by √48 ≈ 6.928 and scaled
        // by 0.1 this gives ≈ 0.0595.
        Assert.Equal(edge * 0.1, built.Spacing, 12);
    }

    [Fact]
    public void MeshBuilderRefusesInfluencesThatDoNotMatchThePoints()
    {
        var component = new MeshBuilder();
        // One point at input 1 but two values at input 7.
        var access = Solve(component, (0, Tube()), (1, new List<object> { new Point3d(1, 0, 1) }), (7, new List<double> { 1, 2 }));

        Assert.Equal(ST.GetString701() + 1 + ST.GetString702() + 2 + ST.GetString054(), Error(component));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void PolylineMeshWindsOnePathUpTheFieldsLevels()
    {
        var access = Solve(new PolylineMeshComponent(), (0, new List<Session> { Tube() }));

        Assert.Single((List<object>)access.Outputs[0]);
        var layers = ((GH_Structure<PolylineGoo>)access.Outputs[1]).AllData(true).Select(goo => goo.Value.Outline).ToList();
        var path = layers.Single().Vertices.ToList();
        // one path on the tube, from the level half way up its first ring to the level half way down its last, rising all along
        Assert.All(path, v => Assert.Equal(1, Math.Sqrt(v.x * v.x + v.y * v.y), 6));
        Assert.Equal(0.5, path.First().z, 9);
        Assert.Equal(2.5, path.Last().z, 9);
        // Heights never fall by more than 1e-9 along the path.
        Assert.True(path.Zip(path.Skip(1)).All(p => p.Second.z >= p.First.z - 1e-9));

        // two tubes side by side: their tops are two highest points of the same value
        Session two = Tube();
        var second = Tube();
        // The second tube is moved 5 along x before it is appended.
        foreach (int v in second.Mesh.VertexIndices()) second.Mesh.SetVertex(v, second.Mesh.GetVertex(v) + new G.Vector3d(5, 0, 0));
        new G.MeshEditor(two.Mesh).AppendMesh(second.Mesh);
        // Weights and distances are appended as well, so both lists still match the 64 vertices.
        two.Weights.AddRange(second.Weights);
        two.Distances.AddRange(second.Distances);
        access = Solve(new PolylineMeshComponent(), (0, new List<Session> { two }));
        // one path round each tube, whose leftmost points lie at x = -1 and x = 4
        Assert.Equal(new[] { -1.0, 4.0 }, ((GH_Structure<PolylineGoo>)access.Outputs[1]).AllData(true).Select(goo => Math.Round(goo.Value.Outline.Vertices.Min(v => v.x), 6)).Order());
    }

    [Fact]
    public void PolylineMeshAsksForMeshModels()
    {
        var component = new PolylineMeshComponent();
        // No model is given at input 0.
        Solve(component);

        Assert.Equal(ST.GetString353(), Error(component));
    }

    [Fact]
    public void MachineSelectorNeedsASelfHostedLicence()
    {
        var component = new MachineSelectorComponent();
        // The AppHost set for the test is built with an empty string, and solving reports this
        // error with no outputs.
        var access = Solve(component);

        Assert.Equal(ST.GetString565(), Error(component));
        Assert.Empty(access.Outputs);
    }
}
