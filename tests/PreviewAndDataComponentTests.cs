/*
 * Tests Grasshopper components and goo types through Solve, which takes a component and its inputs
 * in input order and gives back Outputs by index, with messages read through Errors and Warnings.
 * Fixtures include the unit square as a DMesh3 and as a Rhino mesh, a three-point path with four
 * per-segment channels, and a 24-vertex cube. There is also a square model with four per-vertex
 * series. Expected messages are assembled from StringTable entries, so the tests check where the
 * numbers go, not the wording.
 */
using System.Drawing;
using System.Globalization;
using App.Meshing;
using Components;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using g4;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Text;
using Xunit;
using static Security.Tests.ComponentRunner;
using Rg = Rhino.Geometry;

namespace Security.Tests;

// The preview, mesh-data, polyline and parameter components of 001_Components, their goo types and menus.
public class PreviewAndDataComponentTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("preview-components").FullName;

    // a user with no licence: the host refuses the components' solves, so the tests call their SolveCore themselves
    public PreviewAndDataComponentTests() => Licensing.AppHost.SetCurrent(new Licensing.AppHost(folder, string.Empty));

    public void Dispose() => Directory.Delete(folder, true);

    // The unit square in z = 0 as two triangles.
    private static DMesh3 Square()
    {
        var mesh = new DMesh3();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) }) mesh.AppendVertex(new Vector3d(x, y, 0));
        mesh.AppendTriangle(0, 1, 2);
        mesh.AppendTriangle(0, 2, 3);
        return mesh;
    }

    private static IList<string> Errors(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);

    private static IList<string> Warnings(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

    /// <summary>
    /// Uses the invariant culture so that the expected text does not depend on the machine's
    /// decimal separator.
    /// </summary>
    private static string Weights(double a, double b, double c, double d) =>
        string.Format(CultureInfo.InvariantCulture, StringTable.GetString617(), a, b, c, d);

    // A polyline (0,0,0) (2,0,0) (2,1,0) with the four channels (F, f, G, g) given per segment.
    private static PolylineData Path(bool channels = true)
    {
        var data = new PolylineData();
        data.Outline = new PolyLine3d([new Vector3d(0, 0, 0), new Vector3d(2, 0, 0), new Vector3d(2, 1, 0)]);
        if (channels)
        {
            // Two segments, so two values per channel: segment 0 is set only in the first channel,
            // segment 1 in the other three.
            data.Values8 = new List<double> { 1, 0 };
            data.Values9 = new List<double> { 0, 1 };
            data.Values10 = new List<double> { 0, 1 };
            data.Values11 = new List<double> { 0, 1 };
        }
        return data;
    }

    private static Rg.Mesh RhinoSquare()
    {
        var mesh = new Rg.Mesh();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) }) mesh.Vertices.Add(x, y, 0);
        mesh.Faces.AddFace(0, 1, 2);
        mesh.Faces.AddFace(0, 2, 3);
        return mesh;
    }

    [Fact]
    public void MeshGooWritesItsModelAndReadsItBack()
    {
        var model = new MeshModel.MeshSession { Mesh = Square() };
        // Every field is set away from its default, so each one must survive the chunk round trip.
        model.Weights = [1, 2, 3, 4];
        model.VertexColors = [Color.Red, Color.Green, Color.Blue, Color.White];
        model.Loops = [[0, 1, 2, 3]];
        model.Mode = 3;
        model.VentNormals = [new Vector3d(0, 0, 1)];
        model.Series3 = [0.5];
        model.Reversed = true;
        model.Tiles = [[new Vector3d(1, 2, 3)]];
        model.TileVerticesPlanar = [true, false];
        model.Factor = 2.5;

        var chunk = new GH_Chunk();
        Assert.True(new MeshGoo(model).Write(chunk));
        var goo = new MeshGoo();
        Assert.True(goo.Read(chunk));

        MeshModel.MeshSession read = goo.Value;
        Assert.Equal(4, read.Mesh.VertexCount);
        Assert.Equal(new Vector3d(1, 1, 0), read.Mesh.GetVertex(2));
        Assert.Equal(2, read.Mesh.TriangleCount);
        Assert.Equal([1.0, 2, 3, 4], read.Weights);
        // Colours are compared as ARGB integers, because System.Drawing's Color equality also
        // compares whether a colour is named.
        Assert.Equal(Color.Blue.ToArgb(), read.VertexColors[2].ToArgb());
        Assert.Equal([0, 1, 2, 3], read.Loops.Single());
        Assert.Equal(3, read.Mode);
        Assert.Equal(new Vector3d(0, 0, 1), read.VentNormals.Single());
        Assert.Equal([0.5], read.Series3);
        Assert.True(read.Reversed);
        Assert.Equal(new Vector3d(1, 2, 3), read.Tiles.Single().Single());
        Assert.Equal([true, false], read.TileVerticesPlanar);
        Assert.Equal(2.5, read.Factor);
    }

    [Fact]
    public void MeshGooCastsToItsModelAndToARhinoMesh()
    {
        var model = new MeshModel.MeshSession { Mesh = Square() };
        var goo = new MeshGoo(model);
        // The goo holds its own copy, not the given instance, and CastTo to the model hands back
        // that copy itself.
        Assert.NotSame(model, goo.Value);
        Assert.True(goo.IsValid);

        Assert.True(goo.CastTo(out MeshModel.MeshSession value));
        Assert.Same(goo.Value, value);
        Assert.True(goo.CastTo(out GH_Mesh rhino));
        Assert.Equal(4, rhino.Value.Vertices.Count);
        Assert.Equal(2, rhino.Value.Faces.Count);
        Assert.False(goo.CastTo(out GH_Curve _));

        var other = new MeshGoo();
        Assert.True(other.CastFrom(model));
        Assert.Equal(4, other.Value.Mesh.VertexCount);
        Assert.False(other.CastFrom("text"));
    }

    [Fact]
    public void ModelGooCastsToItsRegistryAndCountsItsGroups()
    {
        // The expected text tail pairs the spacing of 2 and the three groups, one Leaf and two
        // None, with the counts shown.
        var registry = new MeshModel.Registry { Spacing = 2 };
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.Leaf));
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.None));
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.None));
        IGH_Goo goo = new ModelGoo(registry);

        Assert.True(goo.CastTo(out MeshModel.Registry value));
        // Unlike MeshGoo, this goo casts out the very registry it was given.
        Assert.Same(registry, value);
        Assert.False(goo.CastTo(out string _));
        Assert.EndsWith("Area: 2, Edges: 3, Corners: 1, Walls: 2", goo.ToString(), StringComparison.Ordinal);

        var other = new MeshModel.Registry();
        Assert.True(goo.CastFrom(other));
        Assert.Same(other, ((ModelGoo)goo).Value);
        Assert.False(goo.CastFrom(1.0));
    }

    [Fact]
    public void RatioFormatterSharesTheTwoPercentagesAndTheirRests()
    {
        var component = new RatioFormatterComponent();
        // The four weights sum to 1. A percentage of 120 then produces an error that quotes the
        // value.
        Assert.Equal(Weights(0.4, 0.3, 0.1, 0.2), Solve(component, 20.0, 40.0).Outputs[0]);

        Solve(component, 120.0, 40.0);
        Assert.Contains(StringTable.GetString614() + 120 + StringTable.GetString054(), Errors(component));
    }

    [Fact]
    public void ParameterBuilderFillsTheProcessTuning()
    {
        // Secondary comes out as 100 - 70 = 30, and the first input, 55, ends up in Offset. The
        // third input, 3, appears in none of the checked fields.
        var tuning = (MeshModel.Tuning)Solve(new ParameterBuilderComponent(), 55.0, 70.0, 3.0, 2.0, 5.0, 6.0, 7.0, 8.0).Outputs[0];

        Assert.Equal((70.0, 30.0, 2.0, 5.0, 6.0, 7.0, 8.0, 55.0),
            (tuning.Primary, tuning.Secondary, tuning.FactorA, tuning.FactorB, tuning.FactorC, tuning.FactorD, tuning.Limit, tuning.Offset));
    }

    [Fact]
    public void RangeWeightBlenderNormalisesTheCoefficientsAtItsValue()
    {
        var component = new RangeWeightBlender();
        // The expected text comes from the same interpolation at 20, with each coefficient divided
        // by their sum, so this checks the normalising rather than the coefficient values.
        IsoCurveBuilder.TryGetInterpolatedCoefficients(20, out double a, out double b, out double c, out double d, out _);
        double sum = a + b + c + d;
        Assert.Equal(Weights(a / sum, b / sum, c / sum, d / sum), Solve(component, 20.0).Outputs[0]);

        // 5 lies outside the range from 10 to 50 quoted in the error, so there are no outputs.
        Assert.Empty(Solve(component, 5.0).Outputs);
        Assert.Contains($"{StringTable.GetString626()}10{StringTable.GetString301()}50{StringTable.GetString627()}5{StringTable.GetString054()}", Errors(component));
    }

    [Fact]
    public void SeriesBuilderParsesTheSharesBesideTheValues()
    {
        var component = new SeriesBuilder();
        // "1:1:2:4" sums to 8, so the shares are 1/8, 1/8, 2/8 and 4/8, that is 0.125, 0.125, 0.25
        // and 0.5.
        var set = (MeshModel.WeightSet)Solve(component, new List<double> { 1, 2 }, new List<string> { "1:1:2:4" }, 1).Outputs[0];

        Assert.Equal([1.0, 2], set.Ratios);
        Assert.Equal([0.125, 0.125, 0.25, 0.5], new[] { set.FirstShares, set.SecondShares, set.ThirdShares, set.FourthShares }.Select(x => x.Single()));
        Assert.True(set.UseAlpha);
        Assert.False(set.UseBeta);

        // A share string with only two parts is rejected, and the single error quotes it.
        Assert.Empty(Solve(component, null, new List<string> { "1:2" }).Outputs);
        Assert.Single(Errors(component), e => e.Contains("1:2"));
    }

    [Fact]
    public void PointSetBuilderCollectsTheMeshingOptions()
    {
        var options = (MeshModel.Options)Solve(new PointSetBuilder(), true, new List<Rg.Point3d> { new(1, 2, 3) }, 2.5, 3, 4, true, 0.02).Outputs[0];

        Assert.True(options.FlagA && options.FlagC && !options.FlagB);
        Assert.Equal((1.0, 2.0, 3.0), (options.Points[0].X, options.Points[0].Y, options.Points[0].Z));
        // Epsilon 0.0001 and Interval 1000 are not among the inputs, so they come from the
        // component itself.
        Assert.Equal((2.5, 3, 4, 0.02, 0.0001, 1000), (options.Scale, options.Iterations, options.Passes, options.Tolerance, options.Epsilon, options.Interval));
    }

    [Fact]
    public void PolylineComponentTakesThePolylineApart()
    {
        var component = new PolylineComponent();
        var data = Path();
        data.Values2 = new List<double> { 10, 20 };
        var outputs = Solve(component, data).Outputs;

        // The path keeps its three points in order, and output 4 lists Values2.
        Assert.Equal([new Rg.Point3d(0, 0, 0), new Rg.Point3d(2, 0, 0), new Rg.Point3d(2, 1, 0)], ((Rg.PolylineCurve)outputs[0]).Points);
        Assert.Equal(false, outputs[1]);
        Assert.Equal([10.0, 20], ((List<object>)outputs[4]).Cast<double>());

        // Solving with no input must report an error.
        Solve(component);
        Assert.Contains(StringTable.GetString405(), Errors(component));
    }

    [Fact]
    public void CurveArrayCopiesTheCurvesOnAGrid()
    {
        var component = new CurveArrayComponent();
        var tree = new GH_Structure<IGH_Goo>();
        tree.Append(new PolylineGoo(Path()), new GH_Path(3));
        var copies = (GH_Structure<IGH_Goo>)Solve(component, tree, 2, 1, 1, 5.0).Outputs[0];

        // Each copy's index is put in front of the source path, so copies 0 and 1 of branch {3}
        // become {0;3} and {1;3}.
        Assert.Equal([new GH_Path(0, 3), new GH_Path(1, 3)], copies.Paths);
        var moved = ((PolylineGoo)copies.get_Branch(new GH_Path(1, 3)).Single()).Value;
        // Copy 1 ends at (9, 1, 0), 7 further along x than the original end (2, 1, 0), and its
        // channels are unchanged.
        Assert.Equal(new Vector3d(9, 1, 0), moved.Outline.End);
        Assert.Equal([1.0, 0], moved.Values8);

        // branches that differ only in a later index stay apart
        var nested = new GH_Structure<IGH_Goo>();
        nested.Append(new PolylineGoo(Path()), new GH_Path(0, 0));
        nested.Append(new PolylineGoo(Path()), new GH_Path(0, 1));
        Assert.Equal([new GH_Path(0, 0, 0), new GH_Path(0, 0, 1)], ((GH_Structure<IGH_Goo>)Solve(component, nested, 1, 1, 1, 5.0).Outputs[0]).Paths);

        // A count of 0 gives no outputs and an error.
        Assert.Empty(Solve(component, tree, 0).Outputs);
        Assert.Contains(StringTable.GetString081(), Errors(component));
    }

    // A unit cube lying on z = bottom, as six quads of their own corners (24 vertices).
    private static Rg.Mesh Cube(double bottom)
    {
        var mesh = new Rg.Mesh();
        int[][] faces = [[0, 1, 2, 3], [4, 5, 6, 7], [0, 1, 5, 4], [3, 2, 6, 7], [1, 2, 6, 5], [0, 3, 7, 4]];
        var corners = new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) };
        foreach (var face in faces)
        {
            // Each face adds its own four corners, so faces share no vertex ids; the face is then
            // built from the last four vertices added.
            foreach (int c in face) mesh.Vertices.Add(corners[c].Item1, corners[c].Item2, corners[c].Item3 + bottom);
            mesh.Faces.AddFace(mesh.Vertices.Count - 4, mesh.Vertices.Count - 3, mesh.Vertices.Count - 2, mesh.Vertices.Count - 1);
        }
        return mesh;
    }

    [Fact]
    public void CuboidMeshSortsTheCuboidsUpwardsAndNamesTheOthers()
    {
        var component = new CuboidMeshComponent();
        // Two cubes, with the higher one first, and a flat square that is not a cuboid.
        var outputs = Solve(component, new List<Rg.Mesh> { Cube(1), Cube(0), RhinoSquare() }).Outputs;

        var joined = (Rg.Mesh)outputs[0];
        // 16 vertices and 12 faces match 8 welded corners and 6 faces per cube, with the square
        // left out.
        Assert.Equal((16, 12), (joined.Vertices.Count, joined.Faces.Count));
        Assert.Equal(2, ((List<object>)outputs[1]).Count);
        // each cuboid is wound one way: every edge is met once in each direction
        foreach (Rg.Mesh cuboid in (List<object>)outputs[1])
        {
            var edges = cuboid.Faces.SelectMany(f => new[] { (f.A, f.B), (f.B, f.C), (f.C, f.D), (f.D, f.A) }).ToList();
            // For every directed edge, its reverse must appear exactly once among the cuboid's
            // edges.
            Assert.All(edges, e => Assert.Single(edges, o => o == (e.Item2, e.Item1)));
        }
        // Input 2, the square, is the index reported here and quoted in the warning.
        Assert.Equal([2], ((List<object>)outputs[2]).Cast<int>());
        Assert.Equal([2, 1, 0], ((List<object>)outputs[3]).Cast<int>());
        Assert.Equal(10, ((List<object>)outputs[4]).Count);
        Assert.Single(Warnings(component), w => w.StartsWith(StringTable.GetString178() + 2 + StringTable.GetString180(), StringComparison.Ordinal));
    }

    [Fact]
    public void MeshValueTransferInterpolatesTheValuesOntoTheOtherMesh()
    {
        var component = new MeshValueTransferComponent();
        var target = new Rg.Mesh();
        target.Vertices.Add(0.5, 0, 0);
        target.Vertices.Add(0, 0.5, 0);
        target.Vertices.Add(0.5, 0.5, 0);
        target.Faces.AddFace(0, 1, 2);
        // Corner values of the square are 0, 1, 2, 3 at (0,0), (1,0), (1,1), (0,1). So (0.5, 0)
        // lies halfway between 0 and 1 and gets 0.5, and (0, 0.5) lies halfway between 0 and 3 and
        // gets 1.5. (0.5, 0.5) lies on the diagonal between 0 and 2 and gets 1.0.
        var mapped = (List<object>)Solve(component, RhinoSquare(), new List<double> { 0, 1, 2, 3 }, target).Outputs[0];

        Assert.Equal([0.5, 1.5, 1.0], mapped.Cast<double>().Select(v => Math.Round(v, 9)));

        // Three values for four vertices give no outputs and an error.
        Assert.Empty(Solve(component, RhinoSquare(), new List<double> { 0, 1, 2 }, target).Outputs);
        Assert.Contains(StringTable.GetString543(), Errors(component));
    }

    [Fact]
    public void PlaneFrameGivesTheRegistryAndThePlaneOfItsGroups()
    {
        var component = new PlaneFrameComponent();
        var registry = new MeshModel.Registry { Spacing = 1.5 };
        // The group's four corners lie in z = 2, so its plane is expected at height 2 with its
        // normal along z, either sign being accepted.
        registry.Add(new MeshModel.Group(new[] { new Vector3d(0, 0, 2), new Vector3d(3, 0, 2), new Vector3d(3, 3, 2), new Vector3d(0, 3, 2) }, MeshModel.GroupKind.Leaf, 1));
        var outputs = Solve(component, registry).Outputs;

        Assert.Equal(1.5, outputs[0]);
        Assert.Same(registry.Groups[0], ((List<object>)outputs[1]).Single());
        var plane = (Rg.Plane)outputs[7];
        Assert.Equal(2, plane.Origin.Z, 9);
        Assert.Equal(1, Math.Abs(plane.ZAxis.Z), 9);

        Solve(component);
        Assert.Contains(StringTable.GetString434(), Errors(component));
    }

    [Fact]
    public void ColoredLinesModeChosenInTheMenuIsSavedAndReadBack()
    {
        var component = new ColoredLinesComponent();
        var menu = new System.Windows.Forms.ToolStripDropDown();
        // The menu is built off-screen and the item clicked in code; the click must set the
        // message and expire the component exactly once.
        component.AppendAdditionalMenuItems(menu);
        menu.Items.Single(item => item.Text == StringTable.GetString725()).PerformClick();
        Assert.Equal(StringTable.GetString715().ToUpper(), component.Message);
        Assert.Equal(1, component.ExpireCount);

        var chunk = new GH_Chunk();
        // The chosen mode goes through Write and Read, so the reading component shows the same
        // message.
        Assert.True(component.Write(chunk));
        var read = new ColoredLinesComponent();
        Assert.True(read.Read(chunk));
        Assert.Equal(StringTable.GetString715().ToUpper(), read.Message);
    }

    [Fact]
    public void ColoredLinesPreviewsTheSegmentsThatHaveTheirChannels()
    {
        var component = new ColoredLinesComponent();
        var chunk = new GH_Chunk();
        // Sets the mode directly in a chunk, under the key the component reads, instead of going
        // through the menu.
        chunk.SetString(StringTable.GetString726(), StringTable.GetString715());
        component.Read(chunk);

        Solve(component, new List<PolylineData> { Path() });
        // The clipping box equals the path's bounds, (0,0,0) to (2,1,0).
        Assert.Equal(new Rg.BoundingBox(0, 0, 0, 2, 1, 0), component.ClippingBox);

        // Without channels no segment is drawn, the box stays invalid and a warning is issued.
        Solve(component, new List<PolylineData> { Path(channels: false) });
        Assert.False(component.ClippingBox.IsValid);
        Assert.Contains(StringTable.GetString095() + StringTable.GetString741(), Warnings(component));

        Solve(component, new List<PolylineData>());
        Assert.Contains(StringTable.GetString735(), Errors(component));
    }

    // The unit square's model with the four per-vertex channels that the resolution preview blends from blue to red.
    private static MeshModel.MeshSession SquareModel()
    {
        var model = new MeshModel.MeshSession { Mesh = Square() };
        model.Weights = [1, 2, 3, 4];
        model.Series3 = [1, 1, 0, 0];
        model.Series4 = [0, 0, 0, 0];
        model.Series5 = [0, 1, 1, 1];
        model.Series6 = [0, 0, 1, 0];
        model.DisjointSetPolylines = [[0], [1, 2]];
        return model;
    }

    [Fact]
    public void ColoredMeshPreviewsTheResolutionOfEveryCorner()
    {
        var component = new ColoredMeshComponent();
        var menu = new System.Windows.Forms.ToolStripDropDown();
        component.AppendAdditionalMenuItems(menu);
        menu.Items.Single(item => item.Text == StringTable.GetString725()).PerformClick();

        Solve(component, new List<MeshModel.MeshSession> { SquareModel() });
        var mesh = component.OutputMesh;
        // Six vertices for a square with four, so the two triangles are drawn with their own
        // corners.
        Assert.Equal(6, mesh.Vertices.Count);
        // The first triangle's three corners come out blue, an even mix (127, 0, 127), and red.
        Assert.Equal([Color.Blue.ToArgb(), Color.FromArgb(127, 0, 127).ToArgb(), Color.Red.ToArgb()], mesh.VertexColors.Take(3).Select(c => c.ToArgb()));

        Solve(component, new List<MeshModel.MeshSession>());
        Assert.Null(component.OutputMesh);
        Assert.Contains(StringTable.GetString712(), Warnings(component));
    }

    [Fact]
    public void ColoredMeshMapsTheWeightsOntoTheGradientInItsFirstMode()
    {
        var component = new ColoredMeshComponent();
        var model = SquareModel();
        // Distances 0..3 give four different colours, one per vertex, and no warning.
        model.Distances = [0, 1, 2, 3];
        Solve(component, new List<MeshModel.MeshSession> { model });
        Assert.Empty(Warnings(component));
        Assert.Equal(4, component.OutputMesh.VertexColors.Select(c => c.ToArgb()).Distinct().Count());
    }

    [Fact]
    public void MeshDataGivesTheModelsMeshAndValuesByItem()
    {
        var component = new MeshDataComponent();
        var outputs = Solve(component, new List<MeshModel.MeshSession> { SquareModel() }).Outputs;

        Assert.Equal(4, ((Rg.Mesh)((List<object>)outputs[0]).Single()).Vertices.Count);
        Assert.Equal([1.0, 2, 3, 4], ((GH_Structure<GH_Number>)outputs[1]).AllData(true).Select(n => n.Value));
        string F(double v) => v.ToString(StringTable.GetString446());
        string sep = StringTable.GetString447();
        // The third string joins the values of Series3 to Series6 at vertex 2, which are 0, 0, 1
        // and 1.
        Assert.Equal(F(0) + sep + F(0) + sep + F(1) + sep + F(1), ((GH_Structure<GH_String>)outputs[3]).AllData(true).ElementAt(2).Value);
        // Two branches, one for each list in DisjointSetPolylines.
        Assert.Equal([new GH_Path(0, 0), new GH_Path(0, 1)], ((GH_Structure<GH_Integer>)outputs[9]).Paths);

        Solve(component, new List<MeshModel.MeshSession>());
        Assert.Contains(StringTable.GetString353(), Errors(component));
    }

    [Fact]
    public void CurveProfileSplicesTheTrajectoryIntoTheNearestPolyline()
    {
        var component = new CurveProfileComponent();
        var data = new PolylineData();
        data.Outline = new PolyLine3d([new Vector3d(0, 0, 0), new Vector3d(10, 0, 0)]);
        data.Values5 = new List<double> { 1, 3 };
        data.Values1 = new List<double> { 2 };
        var polylines = new GH_Structure<IGH_Goo>();
        polylines.Append(new PolylineGoo(data), new GH_Path(0));
        var trajectories = new GH_Structure<GH_Curve>();
        trajectories.Append(new GH_Curve(new Rg.PolylineCurve([new Rg.Point3d(4, 0, 0), new Rg.Point3d(4, 5, 0)])), new GH_Path(0));

        var result = ((PolylineGoo)((GH_Structure<IGH_Goo>)Solve(component, polylines, trajectories).Outputs[0]).AllData(true).Single()).Value;
        // The trajectory at x = 4 is spliced in as a detour up to y = 5 and back, between the
        // outline's ends at x = 0 and x = 10.
        Assert.Equal([0.0, 4, 4, 4, 4, 4, 10], result.Outline.Vertices.Select(v => v.x));
        Assert.Equal([0.0, 0, 0, 5, 0, 0, 0], result.Outline.Vertices.Select(v => v.y));
        double dot = Math.PI * 0.25 * 0.5;
        // 1.8 is Values5 interpolated at x = 4 between 1 and 3, since 1 + 0.4 * 2 = 1.8.
        Assert.Equal([1, 1.8, dot, dot, dot, 1.8, 3], result.Values5.Select(v => Math.Round(v, 9)), new RoundedEquality());
        Assert.Equal(CurveLib.RescaleLinear(-90, 90, 0, 1, NormalAngleMetrics.ScorePolyline(result.Outline).Item1), result.Values16);
        // one segment factor for each of the six segments
        Assert.Equal([2.0, 0, 0, 0, 0, 2], result.Values1);

        // One Values5 entry for two outline vertices is a count mismatch and must give an error
        // quoting polyline 0.
        data.Values5 = new List<double> { 1 };
        polylines.Clear();
        polylines.Append(new PolylineGoo(data), new GH_Path(0));
        Solve(component, polylines, trajectories);
        Assert.Contains(StringTable.GetString489() + 0 + StringTable.GetString490(), Errors(component));
    }

    private class RoundedEquality : IEqualityComparer<double>
    {
        /// <summary>
        /// Treats doubles within 1e-9 of each other as equal.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;

        /// <summary>
        /// Every value hashes to 0, so values within tolerance never fall into different hash
        /// buckets.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }

    [Fact]
    public void MeshColorizerMakesTheMidSurfaceOfAWallWithItsThickness()
    {
        var component = new MeshColorizer();
        var wall = RhinoSquare();
        var other = RhinoSquare();
        // The copy is raised to z = 2 and appended, making two parallel squares 2 apart. The
        // expected result is a mid-surface at z = 1, a thickness of 2 at each vertex, and
        // rotations of 0.5, the single ratio given.
        foreach (var i in Enumerable.Range(0, 4)) other.Vertices[i] = new Rg.Point3f(other.Vertices[i].X, other.Vertices[i].Y, 2);
        wall.Append(other);
        var channels = new MeshModel.WeightSet { Ratios = [0.5] };
        var model = ((MeshGoo)((List<object>)Solve(component, new List<Rg.Mesh> { wall }, new List<MeshModel.WeightSet> { channels }).Outputs[0]).Single()).Value;

        Assert.Equal([2.0, 2, 2, 2], model.Weights);
        Assert.All(model.Mesh.Vertices(), v => Assert.Equal(1, v.z, 9));
        Assert.Equal([0.5, 0.5, 0.5, 0.5], model.Rotations);

        // An empty mesh gives a warning.
        Solve(component, new List<Rg.Mesh> { new() });
        Assert.Contains(StringTable.GetString205(), Warnings(component));
    }

    [Fact]
    public void VertexColorKeepsTheValuesOfTheWeldedVertices()
    {
        var component = new VertexColorComponent();
        var values = new GH_Structure<GH_Number>();
        foreach (var v in Enumerable.Range(0, 8)) values.Append(new GH_Number(v / 10.0), new GH_Path(0));
        var model = ((MeshGoo)((List<object>)Solve(component, new List<Rg.Mesh> { Cube(0) }, values).Outputs[0]).Single()).Value;

        // The cube's 24 face corners weld to 8 vertices, one for each of the eight values.
        Assert.Equal(8, model.Mesh.VertexCount);
        // Values pass through float, so the expected ones are v / 10 rounded to float and widened
        // back; 0.1, for example, does not stay exactly 0.1.
        Assert.Equal(Enumerable.Range(0, 8).Select(v => (double)(float)(v / 10.0)), model.Weights);

        values = new GH_Structure<GH_Number>();
        // Two values for 8 welded vertices give an error that quotes both counts.
        values.AppendRange([new GH_Number(1), new GH_Number(2)], new GH_Path(0));
        Solve(component, new List<Rg.Mesh> { Cube(0) }, values);
        Assert.Contains(StringTable.GetString113() + 2 + StringTable.GetString114() + 8 + StringTable.GetString115(), Errors(component));
    }
}
