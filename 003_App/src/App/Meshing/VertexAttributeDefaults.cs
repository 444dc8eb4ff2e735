/*
 * Pads per-vertex value lists of a PolyLineSet so each one matches the outline's vertex count.
 */
using System.Linq;

namespace App.Meshing;

public static class VertexAttributeDefaults
{
    /// <summary>
    /// For Values6 through Values13, a list whose count equals the outline's vertex count is kept;
    /// a null or differently sized list is replaced by a new one of that length filled with a fixed
    /// default. Values1, Values5 and Values14 to Values19 are not touched.
    /// </summary>
    public static void ApplyDefaults(this MeshModel.PolyLineSet meshInfo, MeshModel.Tuning fusionManufacturingSettings)
    {
        int vertexCount = meshInfo.Outline.VertexCount;
        meshInfo.Values6 = meshInfo.Values6?.Count == vertexCount ? meshInfo.Values6 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount));
        meshInfo.Values7 = meshInfo.Values7?.Count == vertexCount ? meshInfo.Values7 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount));
        // A 4-vertex outline with a 3-element Values8 gets [0.5, 0.5, 0.5, 0.5].
        meshInfo.Values8 = meshInfo.Values8?.Count == vertexCount ? meshInfo.Values8 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.5, vertexCount));
        meshInfo.Values9 = meshInfo.Values9?.Count == vertexCount ? meshInfo.Values9 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.5, vertexCount));
        meshInfo.Values10 = meshInfo.Values10?.Count == vertexCount ? meshInfo.Values10 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount));
        meshInfo.Values11 = meshInfo.Values11?.Count == vertexCount ? meshInfo.Values11 : Enumerable.ToList<double>(Enumerable.Repeat<double>(0.0, vertexCount));
        // The default here is the Tuning's Angle, repeated once per outline vertex.
        meshInfo.Values12 = meshInfo.Values12?.Count == vertexCount ? meshInfo.Values12 : Enumerable.ToList<double>(Enumerable.Repeat<double>(fusionManufacturingSettings.Angle, vertexCount));
        meshInfo.Values13 = meshInfo.Values13?.Count == vertexCount ? meshInfo.Values13 : Enumerable.ToList<double>(Enumerable.Repeat<double>(1.0, vertexCount));
    }
}
