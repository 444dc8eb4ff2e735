using System.Linq;

namespace App.Meshing;

public static class VertexAttributeDefaults
{
    public static void ApplyDefaults(this MeshModel.PolyLineSet meshInfo, MeshModel.Tuning fusionManufacturingSettings)
    {
        int vertexCount = meshInfo.Outline.VertexCount;
        meshInfo.c(meshInfo.E()?.Count == vertexCount ? meshInfo.E() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount)));
        meshInfo.D(meshInfo.e()?.Count == vertexCount ? meshInfo.e() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount)));
        meshInfo.d(meshInfo.F()?.Count == vertexCount ? meshInfo.F() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.5, vertexCount)));
        meshInfo.E(meshInfo.f()?.Count == vertexCount ? meshInfo.f() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.5, vertexCount)));
        meshInfo.e(meshInfo.G()?.Count == vertexCount ? meshInfo.G() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount)));
        meshInfo.F(meshInfo.g()?.Count == vertexCount ? meshInfo.g() : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount)));
        meshInfo.f(meshInfo.H()?.Count == vertexCount ? meshInfo.H() : Enumerable.ToList<double>(Enumerable.Repeat<double>(fusionManufacturingSettings.F(), vertexCount)));
        meshInfo.G(meshInfo.h()?.Count == vertexCount ? meshInfo.h() : Enumerable.ToList<double>(Enumerable.Repeat<double>(1.0, vertexCount)));
    }
}
