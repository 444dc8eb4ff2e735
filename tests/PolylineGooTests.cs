using Core;
using Core.am;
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
        data.A(new PolyLine3d([new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 2, 0), new Vector3d(0, 0, 0)]));
        data.A(PolylineData.LineMode.thickness);
        data.A(new List<PolyLine3d> { new([new Vector3d(5, 5, 5), new Vector3d(6, 6, 6)]) });
        data.A(new List<double> { 1 });
        data.C(new List<double> { 5, 6 });
        data.j(new List<double> { 19 });
        data.a(2.5);
        data.K(new List<double> { 7 });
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
        Assert.Equal(4, data.a().VertexCount);
        Assert.Equal(PolylineData.LineMode.thickness, data.B());
        Assert.Equal(new Vector3d(6, 6, 6), data.A()[0].End);
        Assert.Equal([1.0], data.b());
        Assert.Equal([5.0, 6.0], data.d());
        Assert.Equal([19.0], data.l());
        Assert.Equal(2.5, data.M());
        Assert.Equal([7.0], data.m());
    }

    [Fact]
    public void GooCopiesItsValueAndCastsAClosedPolylineToAClosedCurve()
    {
        var source = Sample();
        var goo = new PolylineGoo(source);
        source.b().Add(99);
        Assert.Single(goo.Value.b());

        Assert.True(goo.IsValid);
        Assert.False(new PolylineGoo(new PolylineData()).IsValid);

        Assert.True(goo.CastTo(out GH_Curve curve));
        Assert.Equal(curve.Value.Points[0], curve.Value.Points[^1]);
        Assert.Equal(new Rhino.Geometry.BoundingBox(0, 0, 0, 6, 6, 6), goo.Boundingbox);
    }
}
