/*
 * Converts geometry between Rhino types and geometry3Sharp (g4) types: meshes, bounding boxes,
 * vectors, points, lines and polylines. It also adds a few Rhino mesh and curve utilities. Mesh
 * conversion carries vertex normals, triangulates quads on the way into g4, and packs sparse g4
 * IDs into dense Rhino indices on the way back. The polyline helpers handle closure explicitly,
 * and the ngon helpers move planar regions between a Rhino mesh and lists of g4 polylines. The
 * remaining methods subdivide boundary triangles, find the vertex nearest a point, and build a
 * curve through points with progressively simpler fallbacks.
 */
using Rhino.Geometry;

using System;

using Core;
using Core.am;
using Core.aG;

using Text;

using System.Collections.Generic;
using System.Linq;

using g4;

using Vector3d = g4.Vector3d;
using Vector3f = g4.Vector3f;

namespace Components
{
    public partial class GeometryConverter
    {
        /// <summary>
        /// 将Rhino的Mesh转换为geometry3Sharp的DMesh3
        /// </summary>
        public static DMesh3 MeshToDMesh3(Mesh mesh)
        {
            // The g4 mesh is created with vertex normals enabled and with colors, UVs and triangle
            // groups disabled, so only positions and normals are carried across.
            var dmesh = new DMesh3(true, false, false, false);

            // 确保网格有法线
            if (mesh.Normals.Count < mesh.Vertices.Count)
            {
                // Normals are computed only when some are missing.
                mesh.Normals.ComputeNormals();
            }

            // If the counts still differ, the empty g4 mesh is returned rather than a partial one.
            if (mesh.Normals.Count != mesh.Vertices.Count)
            {
                return dmesh;
            }

            // 添加顶点
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vertex = new NewVertexInfo();
                vertex.n = new Vector3f(mesh.Normals[i].X, mesh.Normals[i].Y, mesh.Normals[i].Z);
                vertex.v = new Vector3d(mesh.Vertices[i].X, mesh.Vertices[i].Y, mesh.Vertices[i].Z);
                // Vertices are appended to a fresh mesh in Rhino order, so g4 vertex ID i equals
                // Rhino index i and the face indices below can be used unchanged.
                dmesh.AppendVertex(vertex);
            }
            foreach (var face in mesh.Faces)
            {
                // Quads are split along the shorter diagonal. If A–C measures 5 and B–D measures
                // 3, the B–D split (A,B,D and B,C,D) is used; on a tie, the A–C split is used.
                if (face.IsQuad)
                {
                    double diagonal1Length = mesh.Vertices[face.A].DistanceTo(mesh.Vertices[face.C]);
                    double diagonal2Length = mesh.Vertices[face.B].DistanceTo(mesh.Vertices[face.D]);

                    if (diagonal1Length > diagonal2Length)
                    {
                        dmesh.AppendTriangle(face.A, face.B, face.D);
                        dmesh.AppendTriangle(face.B, face.C, face.D);
                    }
                    else
                    {
                        dmesh.AppendTriangle(face.A, face.B, face.C);
                        dmesh.AppendTriangle(face.A, face.C, face.D);
                    }
                }
                else
                {
                    // 三角形面
                    dmesh.AppendTriangle(face.A, face.B, face.C);
                }
            }

            return dmesh;
        }

        /// <summary>
        /// 将geometry3Sharp的DMesh3转换回Rhino的Mesh
        /// </summary>
        public static Mesh DMesh3ToMesh(DMesh3 dmesh)
        {
            var mesh = new Mesh();

            // 添加顶点
            var vertexMap = new Dictionary<int, int>();
            // g4 IDs can have gaps, so every ID below MaxVertexID is tested with IsVertex and
            // vertexMap packs the live ones: IDs 0, 2 and 5 become Rhino indices 0, 1 and 2.
            for (int i = 0; i < dmesh.MaxVertexID; i++)
            {
                if (dmesh.IsVertex(i))
                {
                    var vertex = dmesh.GetVertex(i);
                    // The coordinates pass through float, so positions are stored at single
                    // precision.
                    int meshVertIdx = mesh.Vertices.Add((float)vertex.x, (float)vertex.y, (float)vertex.z);
                    vertexMap[i] = meshVertIdx;

                    // 添加顶点法线
                    if (dmesh.HasVertexNormals)
                    {
                        // One normal is added per vertex, taken from g4 when it has normals and
                        // (0,0,1) otherwise, which keeps Normals the same length as Vertices.
                        var normal = dmesh.GetVertexNormal(i);
                        mesh.Normals.Add((float)normal.x, (float)normal.y, (float)normal.z);
                    }
                    else
                    {
                        mesh.Normals.Add(0f, 0f, 1f);  // 默认法线
                    }
                }
            }

            // 添加面
            for (int i = 0; i < dmesh.MaxTriangleID; i++)
            {
                if (dmesh.IsTriangle(i))
                {
                    var triangle = dmesh.GetTriangle(i);
                    // Triangle corners are translated through vertexMap, because Rhino indices
                    // differ from g4 IDs wherever the IDs had gaps.
                    mesh.Faces.AddFace(
                        vertexMap[triangle.a],
                        vertexMap[triangle.b],
                        vertexMap[triangle.c]
                    );
                }
            }

            // 压缩和重建网格
            mesh.Compact();
            // ComputeNormals after Compact replaces the copied normals with normals derived from
            // the faces.
            mesh.Normals.ComputeNormals();

            return mesh;
        }

        /// <summary>
        /// 将点链转换为Rhino.Geometry.Polyline
        /// </summary>
        public static Polyline SequenceToPolyline(PointChain chain)
        {
            // The points come from chain.A(). When chain.a() is true and there are at least two
            // points, the first point is appended unless the last one already equals it exactly;
            // Point3d.Equals compares coordinates without tolerance.
            Polyline polyline = new Polyline();

            // 添加顶点
            foreach (var vertex in chain.A())
            {
                // Each item's A(), a() and B() become the X, Y and Z of the point.
                polyline.Add(new Point3d(vertex.A(), vertex.a(), vertex.B()));
            }

            // 如果点链是封闭的，则确保Polyline也是封闭的
            if (chain.a() && polyline.Count > 1)
            {
                // 检查是否已经封闭(首尾点是否相同)
                if (!polyline[0].Equals(polyline[polyline.Count - 1]))
                {
                    // 如果未封闭，添加第一个点作为最后一个点
                    polyline.Add(polyline[0]);
                }
            }

            return polyline;
        }

        /// <summary>
        /// 将geometry3sharp的PolyLine3d转换为Rhino.Geometry.Polyline 
        /// </summary>
        public static Rhino.Geometry.Polyline PolyLine3dToPolyline(PolyLine3d polyLine)
        {
            // Closure is decided by GeometryExtensions.IsClosed with a tolerance of 0.0001. When
            // it holds and there are at least two points, a copy of the first point is appended to
            // close the Rhino polyline.
            Rhino.Geometry.Polyline result = new Rhino.Geometry.Polyline();

            // 添加顶点
            foreach (var vertex in polyLine.Vertices)
            {
                result.Add(new Rhino.Geometry.Point3d(vertex.x, vertex.y, vertex.z));
            }

            // 检查是否需要闭合
            if (App.Meshing.GeometryExtensions.IsClosed(polyLine, 0.0001) && result.Count > 1)
            {
                // 确保闭合
                result.Add(result[0]);
            }

            return result;
        }

        /// <summary>
        /// 将geometry3sharp的AxisAlignedBox3d转换为Rhino的BoundingBox
        /// </summary>
        public static Rhino.Geometry.BoundingBox AxisBoxToBoundingBox(AxisAlignedBox3d box)
        {
            return new Rhino.Geometry.BoundingBox(
                box.Min.x, box.Min.y, box.Min.z,
                box.Max.x, box.Max.y, box.Max.z);
        }

        /// <summary>
        /// 将Rhino的BoundingBox转换为geometry3sharp的AxisAlignedBox3d
        /// </summary>
        public static AxisAlignedBox3d BoundingBoxToAxisBox(Rhino.Geometry.BoundingBox box)
        {
            return new AxisAlignedBox3d(
                new Vector3d(box.Min.X, box.Min.Y, box.Min.Z),
                new Vector3d(box.Max.X, box.Max.Y, box.Max.Z));
        }

        /// <summary>
        /// 将Rhino的Vector3d转换为geometry3sharp的Vector3d
        /// </summary>
        public static Vector3d RhinoVectorToVector3d(Rhino.Geometry.Vector3d vector)
        {
            return new Vector3d(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// 将Rhino的Point3d转换为geometry3sharp的Vector3d
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Vector3d RhinoPointToVector3d(Rhino.Geometry.Point3d point)
        {
            return new Vector3d(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// 将geometry3sharp的Vector3d转换为Rhino的Vector3d
        /// </summary>
        public static Rhino.Geometry.Vector3d Vector3dToRhinoVector(Vector3d vector)
        {
            return new Rhino.Geometry.Vector3d(vector.x, vector.y, vector.z);
        }

        /// <summary>
        /// 将geometry3sharp的Vector3d转换为Rhino的Point3d
        /// </summary>
        public static Rhino.Geometry.Point3d Vector3dToPoint3d(Vector3d vector)
        {
            return new Rhino.Geometry.Point3d(vector.x, vector.y, vector.z);
        }

        /// <summary>
        /// 将Rhino的Vector3d转换为geometry3sharp的Vector3d
        /// </summary>
        public static List<Vector3d> RhinoVectorsToVector3ds(List<Rhino.Geometry.Vector3d> vectors)
        {
            var result = new List<Vector3d>();
            foreach (var vector in vectors)
            {
                result.Add(new Vector3d(vector.X, vector.Y, vector.Z));
            }
            return result;
        }

        /// <summary>
        /// 将Rhino的Point3d转换为geometry3sharp的Vector3d
        /// </summary>
        public static List<Vector3d> RhinoPointsToVector3ds(List<Rhino.Geometry.Point3d> points)
        {
            var result = new List<Vector3d>();
            foreach (var point in points)
            {
                result.Add(new Vector3d(point.X, point.Y, point.Z));
            }
            return result;
        }

        /// <summary>
        /// 将geometry3sharp的Vector3d转换为Rhino的Vector3d
        /// </summary>
        public static List<Rhino.Geometry.Vector3d> Vector3dsToRhinoVectors(List<Vector3d> vectors)
        {
            var result = new List<Rhino.Geometry.Vector3d>();
            foreach (var vector in vectors)
            {
                result.Add(new Rhino.Geometry.Vector3d(vector.x, vector.y, vector.z));
            }
            return result;
        }

        /// <summary>
        /// 将geometry3sharp的Vector3d转换为Rhino的Point3d
        /// </summary>
        public static List<Rhino.Geometry.Point3d> Vector3dsToPoint3ds(List<Vector3d> vectors)
        {
            var result = new List<Rhino.Geometry.Point3d>();
            foreach (var vector in vectors)
            {
                result.Add(new Rhino.Geometry.Point3d(vector.x, vector.y, vector.z));
            }
            return result;
        }

        /// <summary>
        /// 将Rhino的Polyline转换为geometry3sharp的PolyLine3d
        /// </summary>
        public static PolyLine3d PolylineToPolyLine3d(Rhino.Geometry.Polyline polyline)
        {
            PolyLine3d result = new PolyLine3d();

            // 添加顶点
            foreach (var point in polyline)
            {
                result.AppendVertex(new Vector3d(point.X, point.Y, point.Z));
            }

            return result;
        }

        /// <summary>
        /// 将geometry3sharp的Line3d转换为Rhino的Line
        /// </summary>
        public static Rhino.Geometry.Line Line3dToLine(Line3d line)
        {
            // PointAt(1.0) is the origin plus the line's direction, so the Rhino segment's length
            // equals the direction's length; for example, a unit direction gives length 1.
            var endPoint = line.PointAt(1.0);

            return new Rhino.Geometry.Line(
                line.Origin.x, line.Origin.y, line.Origin.z,
                endPoint.x, endPoint.y, endPoint.z);
        }

        /// <summary>
        /// 将geometry3sharp的Line3d列表转换为Rhino的Line列表
        /// </summary>
        public static List<Rhino.Geometry.Line> Line3dsToLines(List<Line3d> lines)
        {
            var result = new List<Rhino.Geometry.Line>();
            foreach (var item in lines)
            {
                var line = item;
                // The end point follows the same rule as in Line3dToLine.
                var endPoint = line.PointAt(1.0);

                result.Add(new Rhino.Geometry.Line(
                    line.Origin.x, line.Origin.y, line.Origin.z,
                    endPoint.x, endPoint.y, endPoint.z));
            }
            return result;
        }

        /// <summary>
        /// 将geometry3sharp的PolyLine3d转换为Rhino的Polyline
        /// </summary>
        public static Rhino.Geometry.Polyline PolyLine3dToPolylineDirect(PolyLine3d polyLine)
        {
            // Vertices are copied one to one, with no closure handling, unlike
            // PolyLine3dToPolyline.
            Rhino.Geometry.Polyline result = new Rhino.Geometry.Polyline();

            // 添加顶点
            foreach (var vertex in polyLine)
            {
                result.Add(vertex.x, vertex.y, vertex.z);
            }

            return result;
        }

        /// <summary>
        /// 将geometry3sharp的PolyLine3d的各段转换为Rhino的Line列表
        /// </summary>
        public static List<Rhino.Geometry.Line> PolyLine3dSegmentsToLines(PolyLine3d polyLine)
        {
            var lines = new List<Rhino.Geometry.Line>();

            // Each segment's P0 and P1 become the endpoints of one Rhino line.
            foreach (var segment in polyLine.SegmentItr())
            {
                var start = new Rhino.Geometry.Point3d(segment.P0.x, segment.P0.y, segment.P0.z);
                var end = new Rhino.Geometry.Point3d(segment.P1.x, segment.P1.y, segment.P1.z);
                var line = new Rhino.Geometry.Line(start, end);
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// 将geometry3sharp的PolyLine3d转换为Rhino的Mesh
        /// </summary>
        public static Mesh PolyLine3dsToMesh(List<PolyLine3d> polyLines)
        {
            Mesh result = new Mesh();

            foreach (var polylineData in polyLines)
            {
                var polyline = PolyLine3dToPolylineDirect(polylineData);
                // Each outline is closed explicitly, by appending its start when the ends differ,
                // because CreateFromClosedPolyline expects a closed polyline.
                if (polyline.Count > 1 && !polyline[0].Equals(polyline[polyline.Count - 1]))
                {
                    polyline.Add(polyline[0]);
                }
                // The near-maximum double tolerance passed to AddPlanarNgons effectively disables
                // the planarity test, so flatness does not limit how faces are grouped into ngons.
                var mesh = Rhino.Geometry.Mesh.CreateFromClosedPolyline(polyline);

                // 使用Rhino的Ngon功能创建平面表面
                mesh.Ngons.AddPlanarNgons(1.7976931348623158e+307);

                // 添加到结果中
                result.Append(mesh);
            }

            // All pieces are appended into one mesh before UnifyNormals is run on the combined
            // faces.
            result.UnifyNormals();
            return result;
        }

        /// <summary>
        /// 将Rhino的Mesh的Ngon边界转换为geometry3sharp的PolyLine3d
        /// </summary>
        public static List<PolyLine3d> MeshNgonsToPolyLines(Mesh mesh)
        {
            var result = new List<PolyLine3d>();

            // 确保网格已经创建了Ngon
            if (mesh.Ngons.Count == 0)
            {
                // Ngons are added only when the mesh has none, using the active document's
                // absolute tolerance. This changes the caller's mesh and requires an active Rhino
                // document.
                mesh.Ngons.AddPlanarNgons(Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            }

            // 遍历所有的Ngon
            foreach (var ngon in mesh.Ngons)
            {
                // 获取Ngon的边界顶点索引
                var boundaryIndices = ngon.BoundaryVertexIndexList();

                // 创建一个新的PolyLine3d
                var polylineData = new PolyLine3d();

                // 将顶点添加到PolyLine3d
                foreach (var idx in boundaryIndices)
                {
                    // The boundary indices are unsigned and are cast to int to index the vertex
                    // list.
                    var vertex = mesh.Vertices[(int)idx];
                    polylineData.AppendVertex(new Vector3d(vertex.X, vertex.Y, vertex.Z));
                }

                result.Add(polylineData);
            }

            return result;
        }

        /// <summary>
        /// 将三个顶点都位于边界上的三角面从中心细分，并重建法线。
        /// </summary>
        /// <remarks>假设当前 Mesh 的顶点和面已经被正确设置。</remarks>
        public static void SubdivideNakedFaces(Mesh mesh)
        {
            // A null, invalid or faceless mesh is left untouched.
            if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
            {
                return;
            }

            // 重建面的法线
            mesh.Normals.ComputeNormals();

            // 获取所有的边界顶点
            bool[] isNakedEdgePoint = mesh.GetNakedEdgePointStatus();

            // 获取边界面
            List<int> faceList = new List<int>();
            // Only triangles whose three vertices all lie on a naked edge are chosen; quads are
            // ignored. The status array is taken before any vertex is added, so it is only indexed
            // with original vertex indices.
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                if (mesh.Faces[i].IsTriangle)
                {
                    var triangle = mesh.Faces[i];
                    if (isNakedEdgePoint[triangle.A] && isNakedEdgePoint[triangle.B] && isNakedEdgePoint[triangle.C])
                    {
                        faceList.Add(i);
                    }
                }
            }

            // Indices are sorted in descending order, so removing a face never shifts the faces
            // still waiting in the list. New faces are appended at the end and are never in the
            // list.
            faceList.Sort((p, q) => q.CompareTo(p));

            // 分割边界面
            foreach (var i in faceList)
            {
                // The face is copied before RemoveAt, so its corners are still known when the
                // three replacement faces are added.
                MeshFace face = mesh.Faces[i];

                var vertex0 = (Point3d)mesh.Vertices[face.A];
                var vertex1 = (Point3d)mesh.Vertices[face.B];
                var vertex2 = (Point3d)mesh.Vertices[face.C];

                // The new vertex is the centroid: corners (0,0,0), (3,0,0) and (0,3,0) give
                // (1,1,0).
                Point3d centeredVertex = (vertex0 + vertex1 + vertex2) / 3;

                var index = mesh.Vertices.Add(centeredVertex);

                mesh.Faces.RemoveAt(i);

                // The three replacement faces A-B-centre, B-C-centre and C-A-centre keep the
                // original winding order.
                mesh.Faces.AddFace(face.A, face.B, index);
                mesh.Faces.AddFace(face.B, face.C, index);
                mesh.Faces.AddFace(face.C, face.A, index);
            }
            // Normals are recomputed because the faces changed, and the mesh is compacted
            // afterwards.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
        }

        /// <summary>
        /// 获取 Rhino.Geometry.Mesh 上离给定点最近的顶点。
        /// </summary>
        /// <param name="mesh">Rhino 的 Mesh 对象。</param>
        /// <param name="testPoint">最近点检测的基准点。</param>
        /// <returns>最近顶点的索引，如果没有找到则返回 -1。</returns>
        public static int ClosestVertexIndex(Mesh mesh, Point3d testPoint)
        {
            // 获取 Mesh 上的最近点
            MeshPoint meshPoint = mesh.ClosestMeshPoint(testPoint, 0.0);

            // A maximum distance of 0 makes ClosestMeshPoint search without a distance limit. A
            // null result or a negative face index returns -1.
            if (meshPoint == null || meshPoint.FaceIndex < 0)
            {
                return -1; // 未找到最近点
            }

            // 获取包含最近点的面
            MeshFace face = mesh.Faces[meshPoint.FaceIndex];

            // 检查最近顶点，比较面上每个顶点到点的距离
            int[] vertexIndices = face.IsQuad ? new int[] { face.A, face.B, face.C, face.D } : new int[] { face.A, face.B, face.C };

            double minDistance = double.MaxValue;
            int closestVertexIndex = -1;

            // Only the corners of the face that holds the closest point are compared, so the
            // result is the nearest corner of that face. On equal distances, the first corner in
            // A, B, C, D order wins.
            foreach (int vi in vertexIndices)
            {
                Point3d vertex = mesh.Vertices.Point3dAt(vi);
                double distance = vertex.DistanceTo(testPoint);

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestVertexIndex = vi;
                }
            }

            return closestVertexIndex;
        }


        /// <summary>
        /// Creates an interpolated curve based on the specified points with robust handling 
        /// for collinear points and other edge cases.
        /// </summary>
        /// <param name="points">The point spine.</param>
        /// <returns>An interpolated curve on success or null on failure.</returns>
        public static Curve BuildCurveFromPoints(List<Point3d> points)
        {
            // 处理边界情况
            if (points == null || points.Count < 2)
            {
                // Null or fewer than two points returns null.
                return null;
            }

            // 尝试创建曲线
            Curve interpolatedCurve = null;

            // 第一次尝试 - 使用三次曲线和弦长参数化, 尝试找到他的样子
            try
            {
                // Each attempt sits in its own try with an empty catch, so an attempt that throws
                // falls through to the next one; the first valid curve is returned.
                interpolatedCurve = Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord);
                if (interpolatedCurve != null && interpolatedCurve.IsValid)
                {
                    return interpolatedCurve;
                }
            }
            catch { }

            // 第二次尝试 - 使用三次曲线和均匀参数化, 试图找到他的样子
            try
            {
                // The second attempt keeps degree 3 but uses uniform knot spacing.
                interpolatedCurve = Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Uniform);
                if (interpolatedCurve != null && interpolatedCurve.IsValid)
                {
                    return interpolatedCurve;
                }
            }
            catch { }

            // 第三次尝试 - 使用较少的控制点, 试图找到他的样子
            try
            {
                if (points.Count >= 4)
                {
                    // 选择首尾点以及一些中间点来创建一个采样更稀疏的曲线
                    List<Point3d> reducedPoints = new List<Point3d>();
                    // The third attempt, for four or more points, keeps indices 0, 2, 4 and so on
                    // below Count − 1, then adds the last point. Five points give indices 0, 2 and
                    // 4; six give 0, 2, 4 and 5.
                    for (int i = 0; i < points.Count - 1; i += 2) // 取每隔一个点
                    {
                        reducedPoints.Add(points[i]);
                    }

                    // 确保包含最后一点
                    reducedPoints.Add(points.Last());

                    interpolatedCurve = Curve.CreateInterpolatedCurve(reducedPoints, 3, CurveKnotStyle.Chord);
                    if (interpolatedCurve != null && interpolatedCurve.IsValid)
                    {
                        return interpolatedCurve;
                    }
                }
            }
            catch { }

            // 最后尝试 - 创建一条线性折线段作为最后手段, 试图找到他的样子
            try
            {
                // As a last resort, the points are joined as a polyline and converted to a
                // degree-1 NURBS curve that passes through every point.
                interpolatedCurve = new Polyline(points).ToNurbsCurve();
                if (interpolatedCurve != null && interpolatedCurve.IsValid)
                {
                    return interpolatedCurve;
                }
            }
            catch { }

            // 如果所有尝试都失败了，返回 null
            return null;
        }
    }
}
