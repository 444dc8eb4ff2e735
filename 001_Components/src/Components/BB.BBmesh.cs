/*
 * Turns per-face or per-vertex colors and scalar fields of a meshing session into display-ready
 * Rhino meshes, and averages colors either per channel in RGB or in CIE Lab. Builders that take a
 * MeshData read its g4 DMesh3 together with optional Distances, Weights, normal fields and index
 * groups. They pick colors from MeshColourizer or from a caller list and emit unwelded meshes with
 * three vertices per triangle, so each corner can carry its own color and texture value.
 * ApplyScalarTextureCoords writes three coordinates per g4 triangle in Triangles() order, the same
 * order those builders add vertices. The thickened builder instead welds through
 * GeometryConverter.DMesh3ToMesh and stacks a top copy and a bottom copy of the surface.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Core.am;
using MeshData = App.Meshing.MeshModel.MeshSession;

using Text;

using Rhino.Geometry;

namespace Components
{
    public partial class GeometryConverter
    {
        /// <summary>
        ///  网格顶点颜色计算及可视化相关的辅助方法
        /// </summary>
        public class MeshColorUtilities
        {
            /// <summary>
            ///  计算 Mesh 顶点的颜色(通过将面颜色平均化)，并将结果应用到 Mesh 中。
            /// </summary>
            public static void ApplyFaceColorsToVertices(Mesh mesh, List<Color> faceColors)
            {
                // Throws ArgumentException when the mesh or the list is null, or when there is not
                // exactly one color per face. Face indices from the topology lookup below index
                // straight into faceColors.
                if (mesh == null || faceColors == null || faceColors.Count != mesh.Faces.Count)
                {
                    throw new ArgumentException(StringTable.GetString060());
                }

                // 初始化顶点颜色
                mesh.VertexColors.Clear();

                // 遍历每个顶点，找到关联的面并计算平均颜色
                for (int vertexIndex = 0; vertexIndex < mesh.Vertices.Count; vertexIndex++)
                {
                    // 获取顶点的关联面索引
                    int topologyIndex = mesh.TopologyVertices.TopologyVertexIndex(vertexIndex);
                    // Going through the topology vertex lets vertices that are stored separately
                    // at the same position see every face around that position. Split vertices at
                    // one point therefore get the same average.
                    int[] connectedFaces = mesh.TopologyVertices.ConnectedFaces(topologyIndex);

                    // 如果顶点没有关联的面，赋予默认颜色
                    if (connectedFaces.Length == 0)
                    {
                        // A vertex with no faces still gets an entry, so VertexColors ends with
                        // one color per vertex, in vertex order.
                        mesh.VertexColors.Add(Color.Black);
                        continue;
                    }

                    // 计算关联面平均颜色
                    int sumR = 0, sumG = 0, sumB = 0, sumA = 0;

                    // A, R, G and B are summed separately over every face around the vertex.
                    foreach (int faceIndex in connectedFaces)
                    {
                        Color faceColor = faceColors[faceIndex];
                        sumR += faceColor.R;
                        sumG += faceColor.G;
                        sumB += faceColor.B;
                        sumA += faceColor.A;
                    }

                    // 计算顶点颜色
                    int count = connectedFaces.Length;
                    // Integer division truncates. A vertex shared by an opaque red face (255,0,0)
                    // and an opaque blue face (0,0,255) gets A 255, R 127, G 0, B 127. Each
                    // channel mean of values in 0..255 stays in 0..255, so FromArgb accepts it.
                    var vertexColor = Color.FromArgb(
                        sumA / count,
                        sumR / count,
                        sumG / count,
                        sumB / count
                    );

                    mesh.VertexColors.Add(vertexColor);
                }
            }

            /// <summary>
            ///  计算 Mesh 顶点的颜色(通过将面颜色平均化)，并将结果返回，不应用到Mesh中。
            /// </summary>
            public static List<Color> AverageFaceColorsPerVertex(Mesh mesh, List<Color> faceColors)
            {
                // Uses the same validation and averaging as ApplyFaceColorsToVertices, but returns
                // the list and leaves the mesh's VertexColors untouched.
                if (mesh == null || faceColors == null || faceColors.Count != mesh.Faces.Count)
                {
                    throw new ArgumentException(StringTable.GetString060());
                }

                // 初始化顶点颜色
                List<Color> vertexColors = new List<Color>(mesh.Vertices.Count);

                // 遍历每个顶点，找到关联的面并计算平均颜色
                for (int vertexIndex = 0; vertexIndex < mesh.Vertices.Count; vertexIndex++)
                {
                    // 获取顶点的关联面索引
                    int topologyIndex = mesh.TopologyVertices.TopologyVertexIndex(vertexIndex);
                    // The topology lookup groups faces around coincident vertices, so split
                    // vertices share one average.
                    int[] connectedFaces = mesh.TopologyVertices.ConnectedFaces(topologyIndex);

                    // 如果顶点没有关联的面，赋予默认颜色
                    if (connectedFaces.Length == 0)
                    {
                        // Keeps the returned list index-aligned with mesh.Vertices, even for
                        // vertices without faces.
                        vertexColors.Add(Color.Black);
                        continue;
                    }

                    // 计算关联面平均颜色
                    int sumR = 0, sumG = 0, sumB = 0, sumA = 0;

                    foreach (int faceIndex in connectedFaces)
                    {
                        Color faceColor = faceColors[faceIndex];
                        sumR += faceColor.R;
                        sumG += faceColor.G;
                        sumB += faceColor.B;
                        sumA += faceColor.A;
                    }

                    // 计算顶点颜色
                    int count = connectedFaces.Length;
                    // Each channel gets a truncated mean; for example, alphas 255 and 100 give
                    // 177.
                    var vertexColor = Color.FromArgb(
                        sumA / count,
                        sumR / count,
                        sumG / count,
                        sumB / count
                    );

                    vertexColors.Add(vertexColor);
                }
                return vertexColors;
            }


            /// <summary>
            /// 通过基于LAB颜色空间的加权平均计算出最终颜色
            /// </summary>
            public static Color AverageColor(List<Color> colors)
            {
                // Throws ArgumentException on a null or empty list, so the divisions by
                // colors.Count below never divide by zero.
                if (colors == null || colors.Count == 0)
                    throw new ArgumentException(StringTable.GetString061());

                // 计算颜色在Lab色彩空间下的平均值
                double tempA = 0, tempB = 0, tempC = 0, tempD = 0;

                // 将颜色转换为Lab表示
                foreach (var color in colors)
                {
                    // Each color is mapped to L*, a* and b*. The three coordinates and the alpha
                    // are summed separately so each can be averaged on its own.
                    var lab = ColorToLab(color);
                    tempA += lab.Item1; // L component
                    tempB += lab.Item2; // a component
                    tempC += lab.Item3; // b component
                    tempD += color.A;   // Alpha component
                }

                // Averaging in Lab follows perceived lightness. Black (L* 0) and white (L* 100)
                // average to L* 50, which maps back to a grey of about 119 per channel instead of
                // the roughly 128 a plain RGB mean would give.
                double l = tempA / colors.Count;
                double a = tempB / colors.Count;
                double b = tempC / colors.Count;
                // Alpha never enters Lab; it is a plain arithmetic mean, rounded when the color is
                // rebuilt.
                double alpha = tempD / colors.Count;

                // 转换回RGB颜色空间
                var resultColor = LabToColor(l, a, b);
                // LabToColor always returns alpha 255, so only its R, G and B are kept and the
                // averaged alpha is put back in.
                return Color.FromArgb((int)Math.Round(alpha), resultColor.R, resultColor.G, resultColor.B);
            }

            /// <summary>
            /// 将RGB转换为Lab色彩空间
            /// </summary>
            private static (double L, double A, double B) ColorToLab(Color color)
            {
                // 标准化RGB值到0-1范围
                double r = SrgbToLinear(color.R / 255.0);
                // Each channel is scaled to 0..1 and linearised with the sRGB transfer curve,
                // because the XYZ matrix that follows expects linear light.
                double g = SrgbToLinear(color.G / 255.0);
                double b = SrgbToLinear(color.B / 255.0);

                // RGB到XYZ转换 (使用D65标准照明体)
                double x = r * 0.4124 + g * 0.3576 + b * 0.1805;
                // These are the rows of the sRGB-to-XYZ matrix for the D65 white point; the y row
                // gives relative luminance.
                double y = r * 0.2126 + g * 0.7152 + b * 0.0722;
                double z = r * 0.0193 + g * 0.1192 + b * 0.9505;

                // 参考白点调整
                x /= 0.95047; y /= 1.00000; z /= 1.08883;

                // 转换到非线性域
                x = LabPivot(x); y = LabPivot(y); z = LabPivot(z);

                // 计算L*a*b*
                double l = 116 * y - 16;
                // After the division by the D65 reference white, white has x = y = z = 1. Its L*
                // is then 116·1 − 16 = 100, and a* and b* come out near 0.
                double a = 500 * (x - y);
                double b_val = 200 * (y - z);

                // L* spans 0 to 100 for in-gamut colors; a* and b* are signed.
                return (l, a, b_val);
            }

            /// <summary>
            /// 将Lab色彩空间转换回RGB
            /// </summary>
            private static Color LabToColor(double l, double a, double b)
            {
                // 从L*a*b*计算XYZ
                double fy = (l + 16) / 116;
                // Reverses the last step of ColorToLab: it recovers the pivoted values fx, fy and
                // fz from L*, a* and b* before the cube root is undone.
                double fx = a / 500 + fy;
                double fz = fy - b / 200;

                // 转换回线性域
                double x = LabPivotInverse(fx) * 0.95047;
                // Multiplying by the D65 white reverses the normalisation done in ColorToLab.
                double y = LabPivotInverse(fy);
                double z = LabPivotInverse(fz) * 1.08883;

                // XYZ到RGB转换
                double r = x * 3.2406 + y * -1.5372 + z * -0.4986;
                // This is the inverse sRGB matrix. Averaged Lab values can land just outside the
                // sRGB gamut, so r, g and b may fall below 0 or above 1 here.
                double g = x * -0.9689 + y * 1.8758 + z * 0.0415;
                double bValue = x * 0.0557 + y * -0.2040 + z * 1.0570;

                // 非线性映射回sRGB
                r = Clamp01(LinearToSrgb(r));
                // Clamp01 after the transfer curve keeps each channel in 0..1, so the ×255 below
                // yields 0..255. Negative linear values take the 12.92 branch and clamp to 0.
                g = Clamp01(LinearToSrgb(g));
                bValue = Clamp01(LinearToSrgb(bValue));

                // Alpha is fixed at 255 here; callers that need another alpha, such as
                // AverageColor, replace it.
                return Color.FromArgb(255, (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(bValue * 255));
            }

            // 辅助方法: 基于Lab值的颜色加权融合
            private static double SrgbToLinear(double value)
            {
                // sRGB decoding uses a linear segment up to 0.04045 and a 2.4-power curve above
                // it.
                return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
            }

            private static double LinearToSrgb(double value)
            {
                // sRGB encoding is the inverse of SrgbToLinear and is linear up to 0.0031308.
                return value <= 0.0031308 ? 12.92 * value : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
            }

            private static double LabPivot(double value)
            {
                // This is the Lab f(t) function: a cube root above the 0.008856 threshold, and
                // 7.787·t + 16/116 below it, which avoids the infinite slope of the cube root near
                // zero.
                return value > 0.008856 ? Math.Pow(value, 1.0 / 3.0) : 7.787 * value + 16.0 / 116.0;
            }

            private static double LabPivotInverse(double value)
            {
                // Inverse of LabPivot: it cubes the value when the cube clears the threshold, and
                // otherwise undoes the linear segment.
                return Math.Pow(value, 3.0) > 0.008856 ? Math.Pow(value, 3.0) : (value - 16.0 / 116.0) / 7.787;
            }

            private static double Clamp01(double value)
            {
                // Limits the value to the closed range 0..1.
                return Math.Min(Math.Max(value, 0.0), 1.0);
            }

            /// <summary>
            ///  返回g4.DMesh3的顶点坐标, 以及对应每个顶点的颜色
            /// </summary>
            public static (List<Point3d> VertexPos, List<Color> VertexColor) GetPointsAndColors(MeshData data)
            {
                // The two lists are parallel: point i is drawn with color i.
                var vertexPoints = new List<Point3d>();
                var vertexColors = new List<Color>();

                // Null input, or a Distances list that does not hold one value per mesh vertex,
                // yields two empty lists rather than an exception.
                if (data == null || data.Mesh == null)
                {
                    return (vertexPoints, vertexColors);
                }

                // 确保标量数组长度与顶点数相同
                if (data.Distances == null || data.Distances.Count != data.Mesh.VertexCount)
                {
                    return (vertexPoints, vertexColors);
                }

                // 第一组节点为橙色
                var openIndices = data.Groups;
                // Vertex IDs in Groups become orange points; each ID is looked up on the g4 mesh
                // and converted to a Rhino point.
                foreach (var idx in openIndices)
                {
                    vertexPoints.Add(GeometryConverter.Vector3dToPoint3d(data.Mesh.GetVertex(idx)));
                    vertexColors.Add(MeshColourizer.Orange);
                }

                // 第二组节点为青色
                var closedIndices = data.Labels;
                // Labels IDs follow as teal points, after all Groups points.
                foreach (var idx in closedIndices)
                {
                    vertexPoints.Add(GeometryConverter.Vector3dToPoint3d(data.Mesh.GetVertex(idx)));
                    vertexColors.Add(MeshColourizer.Teal);
                }

                // 第三组节点为品红色
                var outOfBoundsIndices = data.Seams;
                // Seams IDs come last as magenta points. An ID present in more than one list
                // yields one point per list, each with that list's color.
                foreach (var idx in outOfBoundsIndices)
                {
                    vertexPoints.Add(GeometryConverter.Vector3dToPoint3d(data.Mesh.GetVertex(idx)));
                    vertexColors.Add(MeshColourizer.Magenta);
                }

                return (vertexPoints, vertexColors);
            }

            /// <summary>
            /// 创建带有宽度的网格，同时保留顶点颜色
            /// </summary>
            public static Mesh BuildThickenedMesh(MeshData data)
            {
                // Null data, a null mesh, or a mesh with no vertices returns an empty Rhino mesh.
                // Every failure path in this method does the same instead of throwing.
                if (data == null || data.Mesh == null || data.Mesh.VertexCount == 0)
                {
                    return new Mesh();
                }

                // 1. 构建基础网格（几何结构）
                Mesh baseMesh = GeometryConverter.DMesh3ToMesh(data.Mesh);
                // DMesh3ToMesh packs the g4 IDs into dense Rhino indices, and this builder works
                // from that welded mesh.
                if (baseMesh.Vertices.Count == 0)
                {
                    return new Mesh();
                }

                baseMesh.Normals.ComputeNormals();
                baseMesh.UnifyNormals();
                baseMesh.Compact();

                // 2. 获取顶点颜色
                List<Color> vertexColors = MeshColourizer.ColourVerticesByValues(data);
                // ColourVerticesByValues must return exactly one color per Rhino vertex; any other
                // count ends the method with an empty mesh.
                if (vertexColors.Count != baseMesh.Vertices.Count)
                {
                    return new Mesh();
                }

                // 3. 创建最终网格
                Mesh result = new Mesh();

                // 3.1 创建顶面和底面的顶点
                int vertexCount = baseMesh.Vertices.Count;
                // Index i of topPoints and bottomPoints both derive from base vertex i, which
                // keeps the two layers aligned.
                Point3d[] topPoints = new Point3d[vertexCount];
                Point3d[] bottomPoints = new Point3d[vertexCount];

                for (int index = 0; index < vertexCount; index++)
                {
                    Point3d point = baseMesh.Vertices[index];
                    Vector3f normal = baseMesh.Normals[index];
                    // Weights give the full thickness at each vertex, and a missing entry gives 0,
                    // so the top and bottom copies coincide there. For example, a weight of 2
                    // moves the top point 1 unit along the normal and the bottom point 1 unit
                    // against it.
                    double thickness = data.Weights.Count > index ? data.Weights[index] : 0.0;

                    Vector3d direction = new Vector3d(normal.X, normal.Y, normal.Z);
                    // Unitize makes each offset exactly half the weight, whatever the length of
                    // the stored normal.
                    direction.Unitize();

                    // 顶部顶点（上移）
                    topPoints[index] = point + direction * (thickness / 2.0);
                    // 底部顶点（下移）
                    bottomPoints[index] = point - direction * (thickness / 2.0);
                }

                // 3.2 添加顶点到网格
                result.Vertices.AddVertices(topPoints);
                // The top layer occupies indices 0..n−1 and the bottom layer n..2n−1, so bottom
                // vertex i is at i + offset.
                result.Vertices.AddVertices(bottomPoints);

                // 3.3 添加顶点颜色
                result.VertexColors.AppendColors(vertexColors.ToArray());
                // The same colors are appended twice, so each bottom vertex carries the color of
                // its top twin.
                result.VertexColors.AppendColors(vertexColors.ToArray());

                // 3.4 创建顶面和底面（保持原有拓扑）
                int offset = vertexCount;
                // Each base face is copied unchanged to the top layer and with reversed winding to
                // the bottom layer (B and C swapped for triangles, D before C before B for quads),
                // so the bottom faces point the other way.
                foreach (var face in baseMesh.Faces)
                {
                    if (face.IsTriangle)
                    {
                        // 顶面
                        result.Faces.AddFace(face.A, face.B, face.C);
                        // 底面（注意顶点和颜色顺序）
                        result.Faces.AddFace(face.A + offset, face.C + offset, face.B + offset);
                    }
                    else
                    {
                        // 顶面
                        result.Faces.AddFace(face.A, face.B, face.C, face.D);
                        // 底面
                        result.Faces.AddFace(face.A + offset, face.D + offset, face.C + offset, face.B + offset);
                    }
                }

                // 3.6 创建侧面 - 安全检查
                for (int edgeIndex = 0; edgeIndex < baseMesh.TopologyEdges.Count; edgeIndex++)
                {
                    // 只处理边界边
                    if (baseMesh.TopologyEdges.GetConnectedFaces(edgeIndex).Length == 1)
                    {
                        // An edge with exactly one connected face is a naked edge. For each one, a
                        // quad joins its two top vertices to their bottom copies to close the rim.
                        Rhino.IndexPair edgeVertices = baseMesh.TopologyEdges.GetTopologyVertices(edgeIndex);
                        // A topology vertex may map to several mesh vertices; only the first of
                        // them is used as the rim corner.
                        int start = baseMesh.TopologyVertices.MeshVertexIndices(edgeVertices.I)[0];
                        int end = baseMesh.TopologyVertices.MeshVertexIndices(edgeVertices.J)[0];

                        // 创建侧面
                        result.Faces.AddFace(start, end, end + offset, start + offset);
                    }
                }

                // Normals are computed and rebuilt on the combined mesh once all faces exist; then
                // orientation is unified and the mesh is compacted.
                result.Normals.ComputeNormals();
                result.RebuildNormals();
                result.UnifyNormals();
                result.Compact();

                return result;
            }

            /// <summary>
            /// 处理顶点颜色并转换网格
            /// </summary>
            public static Mesh BuildUnweldedMeshPerVertex(MeshData data, List<Color> colors)
            {
                // Null data or a null mesh returns an empty mesh.
                if (data == null || data.Mesh == null)
                {
                    return new Mesh();
                }

                g4.DMesh3 dmesh = data.Mesh;
                int vertexCount = dmesh.VertexCount;

                // 1. 处理顶点颜色
                List<Color> vertexColors = new List<Color>(vertexCount);
                // The colors are made one per g4 vertex. No colors gives light grey, a single
                // color is repeated, a count other than VertexCount gives magenta everywhere, and
                // an exact match is used as the caller's list object itself.
                if (colors == null || colors.Count == 0)
                {
                    // 使用默认颜色
                    for (int index = 0; index < vertexCount; index++)
                    {
                        vertexColors.Add(MeshColourizer.LightGrey);
                    }
                }
                else if (colors.Count == 1)
                {
                    // 所有顶点使用同一颜色
                    var singleColor = colors[0];
                    for (int index = 0; index < vertexCount; index++)
                    {
                        vertexColors.Add(singleColor);
                    }
                }
                else if (colors.Count != vertexCount)
                {
                    // 颜色数量与顶点数量不匹配
                    for (int index = 0; index < vertexCount; index++)
                    {
                        vertexColors.Add(Color.Magenta);
                    }
                }
                else
                {
                    // 正确数量的顶点颜色
                    vertexColors = colors;
                }

                // 2. 创建 Mesh 对象
                var mesh = new Mesh();

                // 3. 添加顶点和顶点颜色
                int vertexIndex = 0;
                // Every triangle gets three new Rhino vertices, so the result is unwelded. n
                // triangles give 3n vertices, and face i uses indices 3i, 3i+1 and 3i+2.
                foreach (var triangle in dmesh.Triangles())
                {
                    var p0 = new Point3d(dmesh.GetVertex(triangle.a).x, dmesh.GetVertex(triangle.a).y, dmesh.GetVertex(triangle.a).z);
                    var p1 = new Point3d(dmesh.GetVertex(triangle.b).x, dmesh.GetVertex(triangle.b).y, dmesh.GetVertex(triangle.b).z);
                    var p2 = new Point3d(dmesh.GetVertex(triangle.c).x, dmesh.GetVertex(triangle.c).y, dmesh.GetVertex(triangle.c).z);

                    // 添加顶点
                    mesh.Vertices.Add(p0);
                    mesh.Vertices.Add(p1);
                    mesh.Vertices.Add(p2);

                    // 添加顶点颜色(对应第一个三角面)
                    mesh.VertexColors.Add(vertexColors[triangle.a]);
                    // Colors are looked up by g4 vertex ID, so corners of different triangles that
                    // share a g4 vertex get the same color and shading stays continuous across the
                    // unwelded seams.
                    mesh.VertexColors.Add(vertexColors[triangle.b]);
                    mesh.VertexColors.Add(vertexColors[triangle.c]);

                    // 添加三角形面
                    mesh.Faces.AddFace(vertexIndex, vertexIndex + 1, vertexIndex + 2);
                    vertexIndex += 3;
                }

                // 4. 计算法向量和紧凑化网格
                mesh.Normals.ComputeNormals();
                mesh.Compact();

                return mesh;
            }

            /// <summary>
            /// 处理面颜色，并应用到三角面上，然后转换网格
            /// </summary>
            public static Mesh BuildUnweldedMeshPerFace(MeshData data, List<Color> colors)
            {
                if (data == null || data.Mesh == null)
                {
                    return new Mesh();
                }

                // 1. 获取 DMesh3 三角面数量
                g4.DMesh3 dmesh = data.Mesh;
                int triangleCount = dmesh.TriangleCount;

                // 2. 颜色处理
                List<Color> faceColors = new List<Color>(triangleCount);
                // This uses the same four-way color rule as BuildUnweldedMeshPerVertex, but
                // counted against TriangleCount. No colors gives light grey, one color is
                // repeated, a wrong count gives magenta, and an exact count is used directly.
                if (colors == null || colors.Count == 0)
                {
                    for (int index = 0; index < triangleCount; index++)
                    {
                        faceColors.Add(MeshColourizer.LightGrey);
                    }
                }
                else if (colors.Count == 1)
                {
                    Color singleColor = colors[0];
                    for (int index = 0; index < triangleCount; index++)
                    {
                        faceColors.Add(singleColor);
                    }
                }
                else if (colors.Count != triangleCount)
                {
                    for (int index = 0; index < triangleCount; index++)
                    {
                        faceColors.Add(Color.Magenta);
                    }
                }
                else
                {
                    // 正确数量的面颜色
                    faceColors = colors;
                }

                // 3. 创建 Mesh 对象
                var mesh = new Mesh();

                // 4. 添加顶点和三角面
                int vertexIndex = 0;
                int faceIndex = 0;
                // faceIndex counts triangles in enumeration order, so color k goes to the k-th
                // triangle that Triangles() yields, not necessarily to triangle ID k.
                foreach (var triangle in dmesh.Triangles())
                {
                    // 添加三角面的顶点
                    var p0 = new Point3d(dmesh.GetVertex(triangle.a).x, dmesh.GetVertex(triangle.a).y, dmesh.GetVertex(triangle.a).z);
                    var p1 = new Point3d(dmesh.GetVertex(triangle.b).x, dmesh.GetVertex(triangle.b).y, dmesh.GetVertex(triangle.b).z);
                    var p2 = new Point3d(dmesh.GetVertex(triangle.c).x, dmesh.GetVertex(triangle.c).y, dmesh.GetVertex(triangle.c).z);

                    mesh.Vertices.Add(p0);
                    mesh.Vertices.Add(p1);
                    mesh.Vertices.Add(p2);

                    // 添加顶点颜色：应用当前三角面的颜色
                    Color faceColor = faceColors[faceIndex];
                    // All three corners take the face color, which gives flat per-face shading
                    // because no vertex is shared.
                    mesh.VertexColors.Add(faceColor);
                    mesh.VertexColors.Add(faceColor);
                    mesh.VertexColors.Add(faceColor);

                    // 添加三角形面
                    mesh.Faces.AddFace(vertexIndex, vertexIndex + 1, vertexIndex + 2);
                    vertexIndex += 3;
                    faceIndex++;
                }

                // 5. 计算法向量并紧凑化网格
                mesh.Normals.ComputeNormals();
                mesh.Compact();

                return mesh;
            }

            /// <summary>
            /// 处理顶点颜色并转换网格(方便之后映射热力图)
            /// </summary>
            public static Mesh BuildMeshWithOptionalUVs(MeshData data, bool applyTextureCoordinates = false)
            {
                // Null data or a null mesh returns an empty mesh.
                if (data == null || data.Mesh == null)
                {
                    return new Mesh();
                }

                g4.DMesh3 dmesh = data.Mesh;
                int vertexCount = dmesh.VertexCount;

                // 1. 处理顶点颜色
                List<Color> sourceColors = new List<Color>(vertexCount);
                List<Color> vertexColors = new List<Color>(vertexCount);
                // The scalars feed the texture U value. Distances win when present; otherwise the
                // displacement fields (VentNormals or Normals) supply both the colors and the
                // scalars.
                List<double> scalars = new List<double>(vertexCount);

                // 根据顶点标量修改颜色
                if (data.Distances != null && data.Distances.Count > 0)
                {
                    scalars = data.Distances;
                    // When Distances are present, ColourVerticesByNormalised supplies the colors
                    // and Distances the scalars.
                    sourceColors = MeshColourizer.ColourVerticesByNormalised(data);
                }
                else if (data.VentNormals != null && data.VentNormals.Count > 0 || data.Normals != null && data.Normals.Count > 0)
                {
                    // 根据 VertextScalar Field or VertextVectorScalar Field 修改UV坐标
                    var displacement = MeshColourizer.ColourVerticesByDisplacement(data);
                    // ColourVerticesByDisplacement returns a pair: Item1 holds the colors and
                    // Item2 the scalars.
                    sourceColors = displacement.Item1;
                    scalars = displacement.Item2;
                }

                if (scalars == null || scalars.Count == 0)
                {
                    // With no scalar source, one zero per vertex is used, so the lookups below
                    // stay in range and every U becomes 0.
                    scalars = new List<double>(new double[vertexCount]);
                }

                // 2. 处理顶点颜色
                if (sourceColors == null || sourceColors.Count == 0)
                {
                    // 使用默认颜色
                    for (int index = 0; index < vertexCount; index++)
                    {
                        // The colourizer's result goes through the same normalisation as a caller
                        // list in BuildUnweldedMeshPerVertex. Without any source, this branch
                        // makes every vertex light grey.
                        vertexColors.Add(MeshColourizer.LightGrey);
                    }
                }
                else if (sourceColors.Count == 1)
                {
                    // 所有顶点使用同一颜色
                    var singleColor = sourceColors[0];
                    for (int index = 0; index < vertexCount; index++)
                    {
                        vertexColors.Add(singleColor);
                    }
                }
                else if (sourceColors.Count != vertexCount)
                {
                    // 颜色数量与顶点数量不匹配
                    for (int index = 0; index < vertexCount; index++)
                    {
                        vertexColors.Add(Color.Magenta);
                    }
                }
                else
                {
                    // 正确数量的顶点颜色
                    vertexColors = sourceColors;
                }

                // 3. 创建 Mesh 对象
                var mesh = new Mesh();

                // 4. 添加顶点和顶点颜色
                int vertexIndex = 0;

                // 初始化纹理坐标数组
                List<double> uvValues = new List<double>(dmesh.VertexCount * 3);

                // Vertices are again unwelded, three per triangle, and both colors and scalars are
                // indexed by g4 vertex ID.
                foreach (var triangle in dmesh.Triangles())
                {
                    var p0 = new Point3d(dmesh.GetVertex(triangle.a).x, dmesh.GetVertex(triangle.a).y, dmesh.GetVertex(triangle.a).z);
                    var p1 = new Point3d(dmesh.GetVertex(triangle.b).x, dmesh.GetVertex(triangle.b).y, dmesh.GetVertex(triangle.b).z);
                    var p2 = new Point3d(dmesh.GetVertex(triangle.c).x, dmesh.GetVertex(triangle.c).y, dmesh.GetVertex(triangle.c).z);

                    // 添加顶点
                    mesh.Vertices.Add(p0);
                    mesh.Vertices.Add(p1);
                    mesh.Vertices.Add(p2);

                    // 添加顶点颜色
                    mesh.VertexColors.Add(vertexColors[triangle.a]);
                    mesh.VertexColors.Add(vertexColors[triangle.b]);
                    mesh.VertexColors.Add(vertexColors[triangle.c]);

                    // 添加三角形面
                    mesh.Faces.AddFace(vertexIndex, vertexIndex + 1, vertexIndex + 2);

                    // uvValues grows by three per triangle, in the order the vertices are added,
                    // so uvValues[i] belongs to Rhino vertex i.
                    uvValues.Add(scalars[triangle.a]);
                    uvValues.Add(scalars[triangle.b]);
                    uvValues.Add(scalars[triangle.c]);

                    vertexIndex += 3;
                }

                // 5. 计算法向量和紧凑化网格
                mesh.Normals.ComputeNormals();
                mesh.Compact();

                // Texture coordinates are written only on request, with U = scalar × 0.1 and V =
                // 0; for example, a scalar of 5 gives (0.5, 0).
                if (applyTextureCoordinates)
                {
                    for (int index = 0; index < mesh.Vertices.Count; index++)
                    {
                        mesh.TextureCoordinates.SetTextureCoordinate(index, new Point2f((float)(uvValues[index] * 0.1), 0));
                    }
                }

                return mesh;
            }

            /// <summary>
            /// 处理面颜色并转换网格(方便之后映射热力图)
            /// </summary>
            public static Mesh BuildMeshWithColorsAndUVs(MeshData data, List<Color> colors, bool applyTextureCoordinates = false)
            {
                // Null data or a null mesh returns an empty mesh.
                if (data == null || data.Mesh == null)
                {
                    return new Mesh();
                }

                var dmesh = data.Mesh;
                int triangleCount = dmesh.TriangleCount;

                List<Color> faceColors = new List<Color>(triangleCount);
                // Scalars follow the same source priority as in BuildMeshWithOptionalUVs, while
                // the face colors come only from the colors argument.
                List<double> scalars = new List<double>(dmesh.VertexCount);

                if (data.Distances != null && data.Distances.Count > 0)
                {
                    scalars = data.Distances;
                    MeshColourizer.ColourVerticesByNormalised(data);
                }
                else if (data.VentNormals != null && data.VentNormals.Count > 0 || data.Normals != null && data.Normals.Count > 0)
                {
                    // 根据 VertextScalar Field or VertextVectorScalar Field 修改UV坐标
                    scalars = MeshColourizer.ColourVerticesByDisplacement(data).Item2;
                }

                if (scalars == null || scalars.Count == 0)
                {
                    // The zero fallback keeps scalars indexable by every g4 vertex ID used below.
                    scalars = new List<double>(new double[dmesh.VertexCount]);
                }

                // 1. 处理颜色
                if (colors == null || colors.Count == 0)
                {
                    // 使用默认颜色
                    for (int index = 0; index < triangleCount; index++)
                    {
                        // The color rule is counted against TriangleCount. No colors gives light
                        // grey, one color is repeated, a wrong count gives magenta, and an exact
                        // count is used directly.
                        faceColors.Add(MeshColourizer.LightGrey);
                    }
                }
                else if (colors.Count == 1)
                {
                    // 所有面使用同一颜色
                    var singleColor = colors[0];
                    for (int index = 0; index < triangleCount; index++)
                    {
                        faceColors.Add(singleColor);
                    }
                }
                else if (colors.Count != triangleCount)
                {
                    // 颜色数量与面数量不匹配
                    for (int index = 0; index < triangleCount; index++)
                    {
                        faceColors.Add(Color.Magenta);
                    }
                }
                else
                {
                    // 正确数量的面颜色
                    faceColors = colors;
                }

                // 2. 创建 Mesh 对象
                var mesh = new Mesh();

                // 3. 添加顶点和三角面
                int vertexIndex = 0;
                int faceIndex = 0;

                // 初始化纹理坐标数组
                List<double> uvValues = new List<double>(dmesh.VertexCount * 3);

                // Each triangle adds three vertices that all take its face color, plus three
                // scalars from its corners, so corners of one triangle can differ in U while
                // sharing a color.
                foreach (var triangle in dmesh.Triangles())
                {
                    var p0 = new Point3d(dmesh.GetVertex(triangle.a).x, dmesh.GetVertex(triangle.a).y, dmesh.GetVertex(triangle.a).z);
                    var p1 = new Point3d(dmesh.GetVertex(triangle.b).x, dmesh.GetVertex(triangle.b).y, dmesh.GetVertex(triangle.b).z);
                    var p2 = new Point3d(dmesh.GetVertex(triangle.c).x, dmesh.GetVertex(triangle.c).y, dmesh.GetVertex(triangle.c).z);

                    // 添加三角面的顶点
                    mesh.Vertices.Add(p0);
                    mesh.Vertices.Add(p1);
                    mesh.Vertices.Add(p2);

                    // 添加顶点颜色：应用当前三角面的颜色
                    var faceColor = faceColors[faceIndex];
                    mesh.VertexColors.Add(faceColor);
                    mesh.VertexColors.Add(faceColor);
                    mesh.VertexColors.Add(faceColor);

                    // 添加三角形面
                    mesh.Faces.AddFace(vertexIndex, vertexIndex + 1, vertexIndex + 2);

                    uvValues.Add(scalars[triangle.a]);
                    uvValues.Add(scalars[triangle.b]);
                    uvValues.Add(scalars[triangle.c]);

                    vertexIndex += 3;
                    faceIndex++;
                }

                // 4. 计算法向量并紧凑化网格
                mesh.Normals.ComputeNormals();
                mesh.Compact();

                if (applyTextureCoordinates)
                {
                    for (int index = 0; index < mesh.Vertices.Count; index++)
                    {
                        // U = scalar × 0.1 and V = 0, indexed in the vertex order built above.
                        mesh.TextureCoordinates.SetTextureCoordinate(index, new Point2f((float)(uvValues[index] * 0.1), 0));
                    }
                }

                return mesh;
            }

            /// <summary>
            /// 应用纹理坐标到网格上
            /// </summary>
            public static void ApplyScalarTextureCoords(MeshData data, Mesh mesh)
            {
                // Returns silently unless there is a mesh and Distances holds exactly one value
                // per g4 vertex.
                if (data == null || data.Mesh == null || mesh == null ||
                    data.Distances == null || data.Distances.Count != data.Mesh.VertexCount)
                    return;

                // 获取最小和最大值用于归一化
                List<double> values = data.Distances;
                double minInside = values.Min();
                // maxInside is the range, not the maximum. Values from 2 to 6 give a minimum of 2
                // and a range of 4, so a value of 4 maps to V = 0.5.
                double maxInside = values.Max() - minInside;

                // 如果最大值等于最小值，避免除以零
                if (maxInside <= 0)
                {
                    // 所有顶点的纹理坐标设为同一值
                    var defaultUV = new Point2f(0.5f, 0.5f);
                    // A flat field (range 0 or less) gets (0.5, 0.5) on every existing mesh
                    // vertex, which avoids dividing by zero. Existing coordinates are cleared
                    // first in both paths.
                    mesh.TextureCoordinates.Clear();
                    for (int i = 0; i < mesh.Vertices.Count; i++)
                    {
                        mesh.TextureCoordinates.Add(defaultUV);
                    }
                    return;
                }

                // 清空现有的纹理坐标
                mesh.TextureCoordinates.Clear();

                // 为每个面的顶点分配纹理坐标
                foreach (var tri in data.Mesh.Triangles())
                {
                    // 获取三个顶点的热力值
                    double value0 = values[tri.a];
                    double value1 = values[tri.b];
                    double value2 = values[tri.c];

                    // 归一化到 [0,1]
                    float v0 = (float)((value0 - minInside) / maxInside);
                    // Three coordinates are added per g4 triangle in Triangles() order, which
                    // lines up with meshes whose vertices were added three per triangle in that
                    // same order. U stays at 0.5, so the value varies only along V.
                    float v1 = (float)((value1 - minInside) / maxInside);
                    float v2 = (float)((value2 - minInside) / maxInside);

                    // 添加纹理坐标 (U方向固定为0.5)
                    mesh.TextureCoordinates.Add(new Point2f(0.5f, v0));
                    mesh.TextureCoordinates.Add(new Point2f(0.5f, v1));
                    mesh.TextureCoordinates.Add(new Point2f(0.5f, v2));
                }
            }
        }
    }
}
