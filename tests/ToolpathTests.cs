/*
 * Exercises the geometry core on a synthetic open tube built by Tube: iso-curve levels, mesh-based
 * and curve-based toolpaths, their G-code text, per-vertex channel encoding, strategy creation and
 * mesh classification. Each builder call gets its own copy through new DMesh3(mesh), so no call
 * sees edits made by another. Expected G-code coordinates are formatted by Coordinate and searched
 * for as text, and AssertOneCommandALine is the shared check on line layout.
 */
using App.Meshing;
using App.Text;
using g4;
using Xunit;

namespace Security.Tests;

// The geometry core's own jobs that no component reaches: iso-curves of a mesh, toolpaths and their G-code
// from a mesh or from curves (IsoCurveBuilder, ToolpathBuilder, CurveToolpathBuilder, GCodeGenerator).
public class ToolpathTests
{
    // An open tube round the z axis (or lying along y): radius 5, length 10, 16 vertices round, 10 rows of quads.
    private static DMesh3 Tube(double x = 0, bool lying = false)
    {
        // Ring j sits at height j (or at y = j when lying), so z runs 0 to 10 and vertex j, i has
        // index j * n + i: 11 rings of 16 make 176 vertices.
        const int n = 16, m = 10;
        var mesh = new DMesh3();
        for (int j = 0; j <= m; j++)
            for (int i = 0; i < n; i++)
            {
                // Vertices lie exactly on radius 5, but chords between neighbours dip inside: a
                // chord's midpoint sits at 5 * cos(pi/16) ≈ 4.904, which is why the tests accept
                // radii down to 4.9.
                double c = 5 * Math.Cos(2 * Math.PI * i / n), s = 5 * Math.Sin(2 * Math.PI * i / n);
                mesh.AppendVertex(lying ? new Vector3d(x + c, j, s) : new Vector3d(x + c, s, j));
            }
        for (int j = 0; j < m; j++)
            for (int i = 0; i < n; i++)
            {
                // (i + 1) % n wraps the last column back to column 0 and closes the ring; adding n
                // gives the same column one ring up.
                int a = j * n + i, b = j * n + (i + 1) % n;
                // Each quad is split into two triangles, 320 in all, and neither end is capped, so
                // the tube stays open.
                mesh.AppendTriangle(new Index3i(a, b, b + n));
                mesh.AppendTriangle(new Index3i(a, b + n, a + n));
            }
        return mesh;
    }

    /// <summary>
    /// Formats with the provider from StringTable.CachedText261, so expected numbers are compared
    /// as the same text that appears in the G-code.
    /// </summary>
    private static string Coordinate(double value) => value.ToString(StringTable.CachedText261());

    [Fact]
    public void IsoCurvesOfATubeAreClosedLoopsOnTheirLevels()
    {
        DMesh3 mesh = Tube();
        List<double> heights = mesh.Vertices().Select(v => v.z).ToList();

        // The asserts fix levels 2.5 apart starting at 1.25; the fifth, 11.25, lies above the
        // tube's top at 10, so only the first four cut it and the last has no groups.
        List<MeshModel.Registry> levels = IsoCurveBuilder.GenerateContourLevels(mesh, heights, 5);

        Assert.Equal(new[] { 1.25, 3.75, 6.25, 8.75, 11.25 }, levels.Select(level => level.Spacing));
        foreach (MeshModel.Registry level in levels.Where(level => level.Spacing < 10))
        {
            MeshModel.Group loop = Assert.Single(level.Groups);
            Assert.Equal(MeshModel.GroupKind.Leaf, loop.Kind);
            // A cut meets vertical edges at radius exactly 5 and diagonal edges inside it, which
            // gives the 4.9 to 5 band.
            Assert.All(loop.Curve.Vertices, v => Assert.Equal(level.Spacing, v.z, 9));
            Assert.All(loop.Curve.Vertices, v => Assert.InRange(Math.Sqrt(v.x * v.x + v.y * v.y), 4.9, 5.0 + 1e-9));
        }
        Assert.Empty(levels.Last().Groups);
    }

    [Fact]
    public void ToolpathAndGCodeFromAMesh()
    {
        DMesh3 mesh = Tube();
        Quaterniond rotation = Quaterniond.Identity;
        TraceData.Transform plan = ToolpathBuilder.ComputeBrimPlan(new DMesh3(mesh), rotation);
        // Every vertex gets the value 1.0 and the layer count argument is 1.
        List<TraceData.Layer> layers = ToolpathBuilder.SliceRaftLayers(new DMesh3(mesh), plan, Enumerable.Repeat(1.0, mesh.VertexCount).ToList(), 1, rotation);
        TraceData.Reading path = ToolpathBuilder.BuildExtrusionPaths(new DMesh3(mesh), plan, layers, new List<double> { 1.0 }, rotation);
        PolyLine3d toolpath = CurveLib.PolylineTools.ToPolyline(path.Source);

        // the slices run round the tube, from its bottom (the brim's source) upwards
        Assert.True(layers.Count > 1);
        Assert.All(toolpath.Vertices, v => Assert.InRange(Math.Sqrt(v.x * v.x + v.y * v.y), 4.9, 5.01));
        // The path must climb more than half of the tube's height of 10, not stay on one slice.
        Assert.True(toolpath.Vertices.Max(v => v.z) - toolpath.Vertices.Min(v => v.z) > 5);

        List<double> ones = Enumerable.Repeat(1.0, mesh.VertexCount).ToList();
        var (gcode, summary) = ToolpathBuilder.GenerateGcode(new DMesh3(mesh), rotation, ones, ones, ones, path, null, null,
            GCodeGenerator.Create(GCodeGenerator.StrategyKind.Standard), 10, 20, 80, 100, 2.5, 1.5, 4, 2);

        // the program moves along the toolpath, shifted so that its lowest x and y and its highest z sit at (0, 0, -10)
        AxisAlignedBox3d box = toolpath.GetBounds();
        foreach (Vector3d v in toolpath.Vertices.Take(10))
        {
            // The expected x is measured from the path's lowest x, and the expected z is shifted
            // so the highest vertex lands at -10. For example, a vertex 3 below the top becomes
            // -13.
            Assert.Contains(Coordinate(v.x - box.Min.x), gcode);
            Assert.Contains(Coordinate(v.z - box.Max.z - 10), gcode);
        }
        // The summary holds four amounts, and the first two must be positive.
        Assert.Equal(4, summary.Values.Count);
        Assert.True(summary.Values.Take(2).All(amount => amount > 0));
        AssertOneCommandALine(gcode);

        // a layer's field runs from the bottom loop, the sink, up to the top of the tube
        TraceData.Mapping setup = ToolpathBuilder.ComputeSliceSetup(new DMesh3(mesh), rotation);
        TraceData.Transform layer = ToolpathBuilder.ComputeToolpathLayer(new DMesh3(mesh), rotation, ones, setup, null, null);
        // Yaw equals the tube's length of 10, from the bottom loop to the top ring.
        Assert.Equal(10, layer.Yaw, 6);
    }

    // each move stands on its own line, also where the header ends and where the moves end
    private static void AssertOneCommandALine(string gcode) =>
        Assert.All(gcode.Split(Environment.NewLine).Where(line => line.Contains(StringTable.CachedText260())), line => Assert.StartsWith(StringTable.CachedText260(), line));

    [Fact]
    public void ToolpathAndGCodeFromCurves()
    {
        var curve = new DCurve3();
        // 21 points on a radius-10 circle centred at (3, 4), stepping 0.3 rad (6 rad in all, just
        // short of a full turn) and rising 0.1 each, from z 2 to 4.
        for (int i = 0; i <= 20; i++) curve.AppendVertex(new Vector3d(3 + 10 * Math.Cos(i * 0.3), 4 + 10 * Math.Sin(i * 0.3), 2 + 0.1 * i));
        DMesh3 mesh = Tube();

        var (_, toolpaths) = new CurveToolpathBuilder().BuildToolpaths(new List<DCurve3> { curve }, null, false, new List<double>(), mesh);

        PolyLine3d toolpath = Assert.Single(toolpaths);
        // The builder passes the curve through unchanged.
        Assert.Equal(curve.Vertices, toolpath.Vertices);
        int count = toolpath.VertexCount;
        // Gives one list per toolpath, with one value per vertex.
        var perVertex = (double value) => new List<List<double>> { Enumerable.Repeat(value, count).ToList() };
        List<TraceData.Contour> paths = GCodeGenerator.BuildPaths(toolpaths, perVertex(1), perVertex(1), perVertex(0), perVertex(0), perVertex(20));
        TraceData.Report report = GCodeGenerator.BuildGCode(GCodeGenerator.Create(GCodeGenerator.StrategyKind.Support), paths);

        // one extruding move per segment, to the curve's own points shifted to (0, 0, -10) at their lowest x and y and highest z
        Vector3d shift = new Vector3d(-curve.Vertices.Min(v => v.x), -curve.Vertices.Min(v => v.y), -curve.Vertices.Max(v => v.z) - 10);
        // Index 1 marks extruding moves: 21 points give 20 segments, and move i - 1 ends at
        // curve[i].
        List<Vector3d> moves = report.Vertices.Where((_, i) => report.Indices[i] == 1).ToList();
        Assert.Equal(count - 1, moves.Count);
        for (int i = 1; i < count; i++)
        {
            Assert.True(moves[i - 1].EpsilonEqual(curve[i] + shift, 1e-9));
            // Each extruded y also appears in the warnings, which are joined by newlines for the
            // search.
            Assert.Contains(Coordinate(moves[i - 1].y), string.Join("\n", report.Warnings));
        }
        Assert.Equal(3, report.Histogram.Count);
        Assert.True(report.Histogram[0] > 0 && report.Histogram[2] == 0);

        var layer = new MeshModel.PolyLineSet { Outline = toolpath, Values5 = perVertex(1)[0], Values8 = perVertex(1)[0], Values9 = perVertex(1)[0], Values10 = perVertex(0)[0], Values11 = perVertex(0)[0], Values12 = perVertex(20)[0] };
        var (layerGcode, _) = ToolpathBuilder.GenerateLayerGcode(new List<MeshModel.PolyLineSet> { layer }, GCodeGenerator.Create(GCodeGenerator.StrategyKind.Standard), new MeshModel.Tuning());
        AssertOneCommandALine(layerGcode);
    }

    [Fact]
    public void ChannelsGoOnePerVertexAlsoWhereVertexIdsHaveGaps()
    {
        var mesh = new DMesh3();
        // A lone triangle claims the first three vertex ids before the tube is appended. Removing
        // it is meant to leave gaps in the ids, so id order and live-vertex order differ.
        mesh.AppendTriangle(new Index3i(mesh.AppendVertex(new Vector3d(20, 0, 0)), mesh.AppendVertex(new Vector3d(21, 0, 0)), mesh.AppendVertex(new Vector3d(20, 1, 0))));
        new MeshEditor(mesh).AppendMesh(Tube());
        mesh.RemoveTriangle(0);
        // The channel has one value per live vertex, and i/256 makes each value distinct, so
        // misplaced values would fail the equality.
        List<double> channel = Enumerable.Range(0, mesh.VertexCount).Select(i => i / 256.0).ToList();

        var (channels, _) = ToolpathBuilder.EncodeChannelsAsColors(mesh, channel);

        Assert.Equal(channel, Assert.Single(channels));
    }

    [Fact]
    public void AStrategyRefusesAnExtruderItDoesNotHave()
    {
        Assert.Throws<Exception>(() => GCodeGenerator.Create(GCodeGenerator.StrategyKind.Perimeter, 1));
        // Asking Perimeter for extruder 1 throws, and the default picks extruder index 2.
        Assert.Equal(2, GCodeGenerator.Create(GCodeGenerator.StrategyKind.Perimeter).ExtruderIndex);
    }

    [Fact]
    public void AMeshIsClassedOpenOrInSeveralParts()
    {
        DMesh3 two = Tube();
        // The second tube is centred at x = 20, 20 away from the first with radius 5 each, so the
        // two never touch.
        new MeshEditor(two).AppendMesh(Tube(20));

        Assert.Equal(ToolpathBuilder.MeshState.Open, ToolpathBuilder.ClassifyMesh(Tube()));
        Assert.Equal(ToolpathBuilder.MeshState.MultipleComponents, ToolpathBuilder.ClassifyMesh(two));
    }

    [Fact]
    public void AMeshWithoutABottomLoopHasNoBrimPlan()
    {
        // The lying tube runs along y, so its ends are not at the bottom; the test expects a
        // throw.
        Assert.Throws<Exception>(() => ToolpathBuilder.ComputeBrimPlan(Tube(0, true), Quaterniond.Identity));
    }
}
