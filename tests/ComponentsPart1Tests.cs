using System.Drawing;
using App.Meshing;
using Core;
using g4;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Xunit;

namespace Security.Tests;

// The preview, mesh-data, polyline and parameter components of 001_Components (issue 10), their goo types and menus.
public class ComponentsPart1Tests
{
    // The unit square in z = 0 as two triangles.
    private static DMesh3 Square()
    {
        var mesh = new DMesh3();
        foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) }) mesh.AppendVertex(new Vector3d(x, y, 0));
        mesh.AppendTriangle(0, 1, 2);
        mesh.AppendTriangle(0, 2, 3);
        return mesh;
    }

    [Fact]
    public void MeshGooWritesItsModelAndReadsItBack()
    {
        var model = new MeshModel.MeshSession { Mesh = Square() };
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
        var registry = new MeshModel.Registry { Spacing = 2.5 };
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.Leaf));
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.None));
        registry.Add(new MeshModel.Group(MeshModel.GroupKind.None));
        IGH_Goo goo = new ModelGoo(registry);

        Assert.True(goo.CastTo(out MeshModel.Registry value));
        Assert.Same(registry, value);
        Assert.False(goo.CastTo(out string _));
        Assert.EndsWith("2.5, Edges: 3, Corners: 1, Walls: 2", goo.ToString());

        var other = new MeshModel.Registry();
        Assert.True(goo.CastFrom(other));
        Assert.Same(other, ((ModelGoo)goo).Value);
        Assert.False(goo.CastFrom(1.0));
    }
}
