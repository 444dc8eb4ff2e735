/*
 * Tests the CurveLib helpers on small exact inputs. Grid builds a flat triangulated grid, Xs uses
 * each vertex's x as a scalar field, and Line makes polylines on z = 0 from x, y pairs. The tests
 * cover statistics and bounds, interval intersection, duplicates, averaging over triangles, value
 * comparisons, sanitising, polyline simplifying, joining and closing, boundaries, iso slicing,
 * chaining and cutting along crossings, splitting a mesh, plane fitting, Clipper offsets and
 * interpolation.
 */
using App.Meshing;
using Clipper2Lib;
using g4;
using Xunit;
using static App.Meshing.CurveLib;

namespace Security.Tests;

public class CurveLibTests
{
    // A flat grid of nx by ny unit squares on z = 0; vertex (i, j) has index j * (nx + 1) + i.
    private static DMesh3 Grid(int nx, int ny)
    {
        // Each square is split along its diagonal a–c into two triangles.
        var mesh = new DMesh3();
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
                mesh.AppendVertex(new Vector3d(i, j, 0));
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                // Grid(1, 1) has vertices 0 (0,0), 1 (1,0), 2 (0,1), 3 (1,1), and triangles
                // (0,1,3) and (0,3,2).
                int a = j * (nx + 1) + i, b = a + 1, c = a + nx + 2, d = a + nx + 1;
                mesh.AppendTriangle(a, b, c);
                mesh.AppendTriangle(a, c, d);
            }
        return mesh;
    }

    private static List<double> Xs(DMesh3 mesh) => mesh.VertexIndices().Select(v => mesh.GetVertex(v).x).ToList();

    private static PolyLine3d Line(params double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => new Vector3d(xy[2 * i], xy[2 * i + 1], 0)));

    [Fact]
    public void NormalizesAndDescribesValues()
    {
        // Min 1 maps to 0 and max 3 to 10, so 2 goes to 5; 1 and 3 divided by their sum 4 give
        // 0.25 and 0.75.
        Assert.Equal(new[] { 0.0, 5, 10 }, NormalizeMinMax(0, 10, [1, 2, 3]));
        Assert.Equal(new[] { 0.25, 0.75 }, NormalizeBySum([1, 3]));
        Describe([1, 2, 3], out double mean, out double variance, out double deviation);
        // Variance 1 is the sample variance, (1 + 0 + 1) / (3 − 1); one value has no such variance
        // and throws.
        Assert.Equal((2.0, 1.0, 1.0), (mean, variance, deviation));
        Assert.Throws<ArgumentException>(() => Describe([1], out _, out _, out _));
    }

    [Fact]
    public void ComputeBoundsKeepsExtremesAndQuantiles()
    {
        // Values 10 down to 0: Left and Top are the extremes, Right and Bottom the 0.9 and 0.1
        // quantiles, 9 and 1.
        var bounds = ComputeBounds(Enumerable.Range(0, 11).Select(i => 10.0 - i).ToList(), 0.9);
        Assert.Equal((0.0, 10.0, 9.0, 1.0), (bounds.Left, bounds.Top, bounds.Right, bounds.Bottom));
        Assert.Throws<ArgumentException>(() => ComputeBounds([]));
    }

    [Fact]
    public void IntersectsIntervalsOnlyWhenTheyOverlap()
    {
        // [0, 5] and [2, 8] overlap on [2, 5]; disjoint intervals and a single interval both give
        // null.
        Assert.Equal(new[] { 2.0, 5 }, IntersectIntervals([[0, 5], [2, 8]]).Item2);
        Assert.Null(IntersectIntervals([[0, 1], [2, 3]]).Item2);
        Assert.Null(IntersectIntervals([[0, 1]]).Item2);
    }

    [Fact]
    public void FlagsRepeatedValues()
    {
        var (_, distinct, repeated) = FindDuplicates(new List<int> { 1, 2, 1 });
        Assert.Equal(new[] { 1, 2 }, distinct.OrderBy(v => v));
        // Only the later copy is flagged; the first 1 counts as distinct.
        Assert.Equal(new[] { false, false, true }, repeated);
    }

    [Fact]
    public void AveragesVertexValuesOverTriangles()
    {
        var mesh = Grid(1, 1);
        // Triangle (0,1,3) averages (0 + 3 + 9) / 3 = 4 and (0,3,2) averages (0 + 9 + 6) / 3 = 5;
        // one value for four vertices throws.
        Assert.Equal(new[] { 4.0, 5 }, TriangleAverages(mesh, [0, 3, 6, 9]));
        Assert.Throws<ArgumentException>(() => VertexAverages(mesh, [1]));
    }

    [Fact]
    public void ComparesValueLists()
    {
        // A difference of 1e-7 counts as close, 0.1 does not.
        Assert.True(VectorComparer.AreElementwiseClose([1, 2], [1, 2.0000001]));
        Assert.False(VectorComparer.AreElementwiseClose([1, 2], [1, 2.1]));
        // Errors 1 and 0 give √((1 + 0) / 2) = √0.5.
        Assert.Equal(Math.Sqrt(0.5), VectorComparer.RootMeanSquaredError([1, 2], [2, 2]), 12);
        Assert.Throws<ArgumentException>(() => VectorComparer.CosineSimilarity([1], [1, 2]));
    }

    [Fact]
    public void SanitizerReplacesNonFiniteValues()
    {
        var values = new List<double> { double.NaN, double.PositiveInfinity, 1 };
        Assert.True(VectorComparer.FindNonFiniteValues(values).Item1);
        // Sanitize rewrites the list in place and returns two entries for the two non-finite
        // values.
        Assert.Equal(2, NonFiniteSanitizer.Sanitize(values).Count);
        // NaN becomes 0 and +∞ becomes 1e10.
        Assert.Equal(new[] { 0, 1e10, 1 }, values);
    }

    [Fact]
    public void SimplifiesPolylineByDistance()
    {
        // The point (1, 0.001) is 0.001 from the chord (0,0)–(2,0), inside the 0.01 tolerance, so
        // it is dropped while the corner at (2, 0) is kept.
        var (simplified, kept) = PolylineTools.SimplifyPolyline(Line(0, 0, 1, 0.001, 2, 0, 2, 2), 0.01, out bool onlyEnds);
        Assert.Equal(new[] { 0, 2, 3 }, kept);
        Assert.Equal(3, simplified.VertexCount);
        Assert.False(onlyEnds);
    }

    [Fact]
    public void JoinsSegmentsIntoPolylinesWithTheirLabels()
    {
        var lines = new List<Line3d> { new(new(1, 0, 0), new(1, 0, 0)), new(new(5, 5, 0), new(1, 0, 0)), new(new(0, 0, 0), new(1, 0, 0)) };
        var joined = PolylineTools.JoinIntoPolylines(lines, 0.001);
        // Two segments chain into a three-vertex polyline and the one at (5, 5) stays alone with
        // two.
        Assert.Equal(new[] { 2, 3 }, joined.Select(p => p.VertexCount).OrderBy(n => n));
        var (labelled, labels) = PolylineTools.JoinLabeledLines(lines, [7, 8, 9]);
        // The labels of the chained segments, 7 and 9, stay together.
        Assert.Equal(new[] { 7, 9 }, labels.Single(l => l.Count == 2).OrderBy(n => n));
        Assert.Equal(2, labelled.Count);
    }

    [Fact]
    public void ClosesOnlyOpenPolylines()
    {
        var closed = PolylineTools.CloseOpenPolylines([Line(0, 0, 1, 0, 1, 1), Line(0, 0, 1, 0, 0, 0)]);
        // The open triangle gains its first point again (3 → 4); the one already closed stays at
        // 3. An empty list throws.
        Assert.Equal(new[] { 4, 3 }, closed.Select(p => p.VertexCount));
        Assert.Throws<ArgumentException>(() => PolylineTools.CloseOpenPolylines([]));
    }

    [Fact]
    public void FindsBoundaryOfAnOpenMesh()
    {
        var mesh = Grid(2, 1);
        // In a 2 × 1 grid all six vertices and six outer edges are on the boundary, forming one
        // loop.
        Assert.Equal(6, PolylineTools.GetBoundaryVertices(mesh).Item1.Count);
        Assert.Equal(6, PolylineTools.GetBoundaryEdges(mesh).Item1.Count);
        Assert.Equal(6, PolylineTools.GetBoundaryEdgeLoops(mesh).Single().Count);
        // On this flat mesh the edges the crease search reports are the six boundary edges.
        Assert.Equal(6, PolylineTools.FindCreaseEdges(mesh, 30).Item2.Count);
    }

    [Fact]
    public void SlicesMeshIntoIsoPolylines()
    {
        var mesh = Grid(4, 3);
        var slices = PolylineTools.ExtractIsoPolylines(mesh, Xs(mesh), 2, false, 0.05, false);
        // Four levels span the field 0..4 shrunk by 0.001 at each end: 0.001, ≈1.334, ≈2.666,
        // 3.999, step 3.998 / 3.
        double step = 3.998 / 3;
        Assert.Equal(new[] { 0.001, 0.001 + step, 0.001 + 2 * step, 3.999 }.Select(x => Math.Round(x, 6)), slices.Select(p => Math.Round(p.Vertices.Average(v => v.x), 6)).OrderBy(x => x));
        // Each slice lies at a single x and runs the full grid height of 3.
        Assert.All(slices, p => Assert.True(p.Vertices.Max(v => v.x) - p.Vertices.Min(v => v.x) < 1e-9));
        Assert.All(slices, p => Assert.Equal(3.0, GeometryExtensions.GetLength(p), 6));
    }

    [Fact]
    public void ChainsEdgeCrossingsThroughSharedTriangles()
    {
        PolylineTools.EdgeCrossing Crossing(int from, int to, double y) => new() { StartId = from, EndId = to, Position = new(0.5, y, 0) };
        // Crossings link through shared ids, −1 marking an open end: (−1,0), (0,1), (1,−1) give
        // one chain of three points.
        var chained = PolylineTools.ChainCrossings([Crossing(-1, 0, 0), Crossing(1, -1, 1), Crossing(0, 1, 0.5)]);
        Assert.Equal(new[] { 0, 0.5, 1 }, chained.Single().Vertices.Select(v => v.y).OrderBy(y => y));
    }

    [Fact]
    public void CutsMeshAlongCrossingsAndWeldsTheCut()
    {
        var mesh = Grid(1, 1);
        // Edge (0,1) is the bottom, (0,3) the diagonal and (2,3) the top, so the cut runs along x
        // = 0.5.
        PolylineTools.EdgeCrossing Crossing(int a, int b, double y) => new() { EdgeId = mesh.FindEdge(a, b), Position = new(0.5, y, 0) };
        var (cut, groups) = PolylineTools.StitchAndWeldSeams(mesh, [[Crossing(0, 1, 0), Crossing(0, 3, 0.5), Crossing(2, 3, 1)]]);
        // Each of the two triangles is crossed twice and splits into three, giving 6.
        Assert.Equal(6, cut.TriangleCount);
        Assert.Equal(2, groups.Single().Count);
        Assert.All(groups.Single(), e => Assert.All(new[] { cut.GetEdgeV(e).a, cut.GetEdgeV(e).b }, v => Assert.Equal(0.5, cut.GetVertex(v).x)));

        MeshModel.Sample Hit(int a, int b, double y) => new() { Index1 = mesh.FindEdge(a, b), Position = new(0.5, y, 0) };
        // The same cut made through SplitMeshAlongContours, at field value 0.5 of x.
        var (split, _, inserted) = IsoCurveBuilder.SplitMeshAlongContours(mesh, [[Hit(0, 1, 0), Hit(0, 3, 0.5), Hit(2, 3, 1)]], Xs(mesh), [0.5]);
        Assert.NotEmpty(inserted.Single());
        Assert.All(inserted.Single(), e => Assert.All(new[] { split.GetEdgeV(e).a, split.GetEdgeV(e).b }, v => Assert.Equal(0.5, split.GetVertex(v).x)));
        var used = cut.TriangleIndices().SelectMany(t => new[] { cut.GetTriangle(t).a, cut.GetTriangle(t).b, cut.GetTriangle(t).c }).Distinct();
        // The four corners plus three cut points: 7 vertices, 3 of them at x = 0.5, so the cut
        // points are welded rather than duplicated.
        Assert.Equal(7, used.Count());
        Assert.Equal(3, used.Count(v => cut.GetVertex(v).x == 0.5));
    }

    [Fact]
    public void SplitsMeshAlongCutLoops()
    {
        var mesh = Grid(2, 1);
        // Edge (1,4) is the middle line x = 1 of a 2 × 1 grid.
        var loops = new List<List<int>> { new() { mesh.FindEdge(1, 4) } };
        var (byValue, byValueParts) = PolylineTools.SplitMeshByGroups(mesh, loops, Xs(mesh), [1.0]);
        var (byGroup, byGroupParts) = PolylineTools.SplitMeshByLoops(mesh, loops);
        var (seamed, seamedParts, changed) = PolylineTools.DuplicateSeamVertices(mesh, loops, Xs(mesh), [1.0]);
        // All three splits leave two parts of two triangles each.
        Assert.All(new[] { byValueParts, byGroupParts, seamedParts }, parts => Assert.Equal(new[] { 2, 2 }, parts.Select(p => p.TriangleCount)));
        Assert.Equal(new[] { 9, 9, 8 }, new[] { byValue, byGroup, seamed }.Select(m => m.VertexCount));
        // The two seam vertices, 1 and 4, are the ones changed.
        Assert.Equal(2, changed.Single().Count);
    }

    [Fact]
    public void FitsPlaneThroughPoints()
    {
        var plane = PolylineTools.FitPlane([new(0, 0, 1), new(1, 0, 1), new(0, 1, 1), new(1, 1, 1)]);
        // The normal may point either way along z, so only its size is checked.
        Assert.Equal(1.0, Math.Abs(plane.Normal.z), 9);
        Assert.Equal(0.0, plane.DistanceTo(new Vector3d(5, 5, 1)), 9);
        // Two points do not fix a plane.
        Assert.Throws<ArgumentException>(() => PolylineTools.FitPlaneToPolyLine(Line(0, 0, 1, 0)));
    }

    [Fact]
    public void OffsetsPathOutwardAndInward()
    {
        var square = new PathsD { Clipper.MakePath(new double[] { 0, 0, 10, 0, 10, 10, 0, 10, 0, 0 }) };
        // A 10 × 10 square has area 100.
        var layers = PolylineTools.OffsetLayers(square, 1, 1, TraceData.Priority.Low);
        Assert.Equal(3, layers.Count);
        // The middle layer is the input path itself, not a copy.
        Assert.Same(square, layers[1]);
        // Layer 0 is the outward offset, larger than 100, and layer 2 the inward one, smaller.
        Assert.True(Math.Abs(Clipper.Area(layers[0])) > 100 && Math.Abs(Clipper.Area(layers[2])) < 100);
        Assert.Equal(2, PolylineTools.OffsetLayers(square, 1, 1, TraceData.Priority.High).Count);
    }

    [Fact]
    public void StepsFirstCurveTowardsTheNext()
    {
        var (path, weights) = PolylineTools.ComputeWeightsFromPolylines([Line(0, 0, 1, 0, 2, 0), Line(0, 1, 1, 1, 2, 1)], false, false);
        // From lines at y = 0 and y = 1, the path starts at (1, 0.5), half way between their
        // middle points, and ends at (2, 1).
        Assert.Equal(new[] { new Vector3d(1, 0.5, 0), new Vector3d(2, 1, 0) }, path.Vertices);
        Assert.Equal(new[] { 1.0, 1 }, weights);
    }

    [Fact]
    public void InterpolatesMeshValuesAtPolylineVertices()
    {
        var mesh = Grid(1, 1);
        var values = PolylineTools.InterpolateValues(mesh, Xs(mesh), Line(0.25, 0.5, 0.75, 0.25));
        // The x field is linear, so interpolation reproduces the x of each polyline vertex
        // exactly.
        Assert.Equal(new[] { 0.25, 0.75 }, values.Select(v => Math.Round(v, 9)));
        // With no mesh, the single value is repeated for each vertex.
        Assert.Equal(new[] { 2.0, 2 }, PolylineTools.InterpolateValues(null, [2.0], Line(0, 0, 1, 1)));
    }
}
