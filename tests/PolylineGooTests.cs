/*
 * Round-trips a polyline set through the Grasshopper goo wrapper's Write and Read on a GH_Chunk.
 * It then checks that the wrapper copies the data it is given, reports validity, casts a closed
 * outline to a closed curve, and gives the outline's bounding box.
 */
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using g4;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Xunit;

namespace Security.Tests;

public class PolylineGooTests
{
    private static PolylineData Sample()
    {
        var data = new PolylineData();
        // The outline ends where it starts, so it is closed. The lists are given different lengths
        // so that a value landing in the wrong slot shows up.
        data.Outline = new PolyLine3d([new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 2, 0), new Vector3d(0, 0, 0)]);
        data.Kind = LineMode.thickness;
        data.Polylines = new List<PolyLine3d> { new([new Vector3d(5, 5, 5), new Vector3d(6, 6, 6)]) };
        data.Values1 = new List<double> { 1 };
        data.Values5 = new List<double> { 5, 6 };
        data.Values19 = new List<double> { 19 };
        data.Scale = 2.5;
        data.VertexFactors = new List<double> { 7 };
        return data;
    }

    [Fact]
    public void WrittenGooReadsBackWithEveryListInItsPlace()
    {
        var chunk = new GH_Chunk();
        Assert.True(new PolylineGoo(Sample()).Write(chunk));

        var read = new PolylineGoo();
        Assert.True(read.Read(chunk));

        PolylineData data = read.Value;
        Assert.Equal(4, data.Outline.VertexCount);
        Assert.Equal(LineMode.thickness, data.Kind);
        Assert.Equal(new Vector3d(6, 6, 6), data.Polylines[0].End);
        Assert.Equal([1.0], data.Values1);
        Assert.Equal([5.0, 6.0], data.Values5);
        Assert.Equal([19.0], data.Values19);
        Assert.Equal(2.5, data.Scale);
        Assert.Equal([7.0], data.VertexFactors);
    }

    [Fact]
    public void GooCopiesItsValueAndCastsAClosedPolylineToAClosedCurve()
    {
        var source = Sample();
        var goo = new PolylineGoo(source);
        // Changing the source after wrapping leaves the goo's list at one element, so the
        // constructor must have copied the value.
        source.Values1.Add(99);
        Assert.Single(goo.Value.Values1);

        Assert.True(goo.IsValid);
        // An empty set is not valid.
        Assert.False(new PolylineGoo(new PolylineData()).IsValid);

        Assert.True(goo.CastTo(out GH_Curve curve));
        Assert.Equal(curve.Value.Points[0], curve.Value.Points[^1]);
        // The box spans only the outline, (0,0,0) to (1,2,0); the polyline at (5,5,5) to (6,6,6)
        // lies outside it.
        Assert.Equal(new Rhino.Geometry.BoundingBox(0, 0, 0, 1, 2, 0), goo.Boundingbox);
    }
}
