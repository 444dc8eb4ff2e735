/*
 * Rescales direction vectors given per vertex or per triangle of a mesh so that each length comes
 * from a height found for a scalar value. Lists of the wrong length return a message and an empty
 * list. Otherwise the vectors are grouped and multiplied by their mean length, then paired with
 * per-vertex scalars, or with per-triangle averages of them. Each is then set to length
 * extents[i].Height / values[i].
 */
using MathNet.Numerics.LinearAlgebra.Double;
using Newtonsoft.Json;
using SharpGLTF.Schema2;
using g4;
using Clipper2Lib;
using App.Meshing;
using App.Text;

namespace Annotations;

public class VectorScaler
{
    public (string, List<Vector3d>) ScaleVectors(DMesh3 IM, //IM：输入输出的mesh
        List<Vector3d> inD, //（输入向量，有2种：1.每个顶点/面
        List<double> scalar, // 每个顶点的标量值（或者一个/没有）
        double smoothval = 1)
    { //初始化
        var d1 = new List<Vector3d>();
        if (inD.Count != IM.VertexCount && inD.Count != IM.TriangleCount) return ("Length of dir list should be the vertexcount or the tricount", d1);
        // Mean input length: lengths 1 and 3 give 2.
        double avgE = 0d;
        for (var i = 0; i < inD.Count; i++)
        {
            avgE += inD[i].Length;
        };
        avgE /= (inD.Count);
        inD = CurveLib.PolylineTools.GroupSectionsByLayer(inD);

        for (var i = 0; i < inD.Count; i++)
        {
            inD[i] *= (avgE);
        }

        if (!(scalar.Count == 1 || scalar.Count == IM.VertexCount || scalar.Count == 0)) return ("Length of scalar list should be the vertexcount or 1 or 0", d1);

        if (scalar.Count == 1 || scalar.Count == 0) d1 = inD;

        var values = new List<double>();
        var vectors = new List<Vector3d>();
        // Vectors and scalars must index the same elements; any other pairing leaves both lists
        // empty, so the loop below adds nothing.
        if (inD.Count == IM.VertexCount && scalar.Count == IM.VertexCount)
        {
            vectors = inD;//向量是（顶点/面）
            values = scalar;   //标量是顶点
        }
        else if (inD.Count == IM.TriangleCount && scalar.Count == IM.VertexCount)
        {
            vectors = inD;
            values = CurveLib.TriangleAverages(IM, scalar);
        }

        CurveLib.AverageEdgeLength(IM);
        var extents = CurveLib.EvaluatePolynomials(values);

        for (var i = 0; i < values.Count; i++)
        {
            var scale = extents[i].Height / values[i];
            var dir = vectors[i];
            // A zero vector stays as it is; otherwise the direction is kept and the length set to
            // scale, e.g. (3,4,0) with scale 2 becomes (1.2,1.6,0).
            d1.Add(dir.Length > 0 ? dir * (scale / dir.Length) : dir);//单纯缩放
        }

        return ("Calculated scaled directions[" + string.Join(StringTable.CachedText106(), d1.Select(v => $@"{StringTable.CachedText235()}{v.x}{StringTable.CachedText36()}{v.y}{StringTable.CachedText36()}{v.z}{StringTable.CachedText236()}")), d1);
    }
}
