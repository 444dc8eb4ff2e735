using g4;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
        
            #region 优化曲线
            /// <summary>
            /// 优化曲线多个折线的接口
            /// </summary>
            /// <param name="unoptimizedCurve">待优化的点集</param>
            /// <param name="minAngle">初始平滑角度差</param>
            /// <param name="angleMultiplier">直角指数</param>
            /// <param name="minDistance">最小距离</param>
            /// <returns>一个线路集合</returns>
            public static List<PolyLine3d> CheckPolylines(List<PolyLine3d> unoptimizedCurve, double minAngle = 0, double angleMultiplier = 2, double minDistance = 10)
            {
                //检查输入参数是否有效
                if (unoptimizedCurve == null || unoptimizedCurve.Count == 0)
                {
                    // A null list and an empty list both throw, so callers must pass at least one
                    // polyline.
                    throw new ArgumentException("未优化的曲线列表不能为空");
                }

                // 结果容器，用于存储优化后的曲线
                List<PolyLine3d> result = new List<PolyLine3d>();
                // Indexes the first vertex of the first polyline, so that polyline must have at
                // least one vertex.
                Vector3d a = unoptimizedCurve[0][0];

                return result;
            }


            /// <summary>
            /// 优化曲线多个折线的接口
            /// </summary>
            /// <param name="unoptimizedCurve">待优化的点集</param>
            /// <param name="minAngle">初始平滑角度差</param>
            /// <param name="angleMultiplier">直角指数</param>
            /// <param name="minDistance">最小距离</param>
            /// <returns>一个线路集合</returns>
            public static List<PolyLine3d> CheckMeshPolylines(DMesh3 p,List<double> l, List<PolyLine3d> unoptimizedCurve, double minAngle = 0, double angleMultiplier = 2, double minDistance = 10)
            {
                //检查输入参数是否有效
                if (p == null || unoptimizedCurve == null || unoptimizedCurve.Count == 0)
                {
                    // The mesh and the curve list are checked, the distance list l is not, and
                    // every failed check gives the same message.
                    throw new ArgumentException("未优化的曲线列表不能为空");
                }

                // 结果容器，用于存储优化后的曲线
                List<PolyLine3d> result = new List<PolyLine3d>();
                Vector3d a = unoptimizedCurve[0][0];

                return result;
            }


            /// <summary>
            /// Returns the simplified polyline and the indices of the kept vertices in pl. For
            /// example, with vertices (0,0,0), (1,0.5,0), (2,0,0) and d = 0.2, the middle point is
            /// 0.5 from the chord, so all three stay and the indices are [0,1,2]. With d = 1, only
            /// the ends stay, mes becomes true, and the line is resampled instead.
            /// </summary>
            public static Tuple<PolyLine3d,List<int>> SimplifyPolyline(PolyLine3d pl,double d,out bool mes)
            {
                mes = false;
                // Null, single-vertex and negative-tolerance input come back unchanged, with an
                // empty index list and mes still false; a null pl gives a tuple whose polyline is
                // null.
                if (pl == null || pl.VertexCount<2 || d<0)
                {
                    return Tuple.Create(pl,new List<int>());
                }
                // A positional copy lets the recursion address vertices by index.
                var pts = pl.Vertices.ToList();
                // A set, because neighbouring recursive calls share endpoints and add them again.
                var new_c = new HashSet<int>();
                MarkKeptVertices(pts, 0, pts.Count - 1, d, ref new_c);
                // The recursion adds indices depth-first, so they are sorted to restore the order
                // along the polyline.
                var na = new_c.OrderBy(n => n).ToList();
                // Only the two ends survived, so every vertex lies within d of the chord between
                // them.
                if (na.Count == 2 && na[0] == 0 && na[1] ==  pts.Count - 1)
                {
                    mes = true;
                    // In this branch the index list counts the vertices of the subdivided
                    // polyline, not positions in the original pl.
                    var arc = GeometryExtensions.SubdivideBySegmentLength(pl, 1);
                    return Tuple.Create(arc, Enumerable.Range(0, arc.VertexCount).ToList());
                }
                // Rebuilds the polyline from the original vertices at the kept indices, in
                // ascending order.
                return  Tuple.Create(GeometryExtensions.FromVertexSources(na.Select(n => pts[n]).ToList()), na);
            }
            /// <summary>
            /// 在曲线上打断
            /// </summary>
            /// <param name="pl"></param>
            /// <param name="d"></param>
            /// <returns>打断后的曲线和打断后顶点的索引</returns>
            public static List<Tuple<PolyLine3d, List<int>>> SimplifyAll(List<PolyLine3d> pl,double d)
            {
                // Bad input gives an empty list, not one entry per polyline.
                if (pl == null || pl.Count == 0 || d < 0)
                {
                    return new List<Tuple<PolyLine3d, List<int>>>();
                }
                var rs = new List<Tuple<PolyLine3d, List<int>>>();
                foreach (var p in pl)
                {
                    // The mes flag is dropped, so callers cannot tell which entries were resampled
                    // and so carry indices into new vertices.
                    rs.Add(SimplifyPolyline(p, d, out _));
                }
                return rs;
            }
            /// <summary>
            /// 解封装顶点集合，除去第一个和最后一个提商算法限制
            /// </summary>
            /// <param name="pts"></param>
            /// <param name="i">第一个顶点</param>
            /// <param name="j">最后一个顶点</param>
            /// <param name="d">最大距离</param>
            /// <param name="c">结果</param>
            private static void MarkKeptVertices(List<Vector3d> pts,int i, int j,double d,ref HashSet<int> c)//最大点索引，第一个，最后，d，结果
            {
                // Each call marks its own range ends, so both polyline ends and every split point
                // are kept.
                c.Add(i);
                c.Add(j);
               
                // 初始化最大距离为 0
                double maxDist = 0;
                // 记录最大距离对应的索引
                int maxIndex = -1;
                // 遍历第一个点和最后一个点之间的所有点
                for (var k = i + 1; k < j; k++)
                {
                    // 计算当前点到 p0 和 p1 组成的线段的距离
                    double dist = DistanceToSegment(pts[i], pts[j], pts[k]);
                    // 若当前距离大于最大距离，则更新最大距离和对应的索引
                    if (dist > maxDist)
                    {
                        // The comparison is strict, so on a tie the earliest index wins, and
                        // points with zero deviation never set maxIndex.
                        maxDist = dist;
                        maxIndex = k;
                    }
                }
                // 若最大距离大于最小距离，则递归处理
                if (maxDist > d && maxIndex!=-1)
                {
                    // The farthest point becomes a split point, and both halves are processed the
                    // same way. A range with no interior points leaves maxIndex at -1 and stops.
                    c.Add(maxIndex);
                    MarkKeptVertices(pts, i, maxIndex, d, ref c);
                    MarkKeptVertices(pts, maxIndex, j, d, ref c);
                }
            }
            

            #endregion

            #region 工具们



            /// <summary>
            /// 获得某点到线段的最近距离
            /// </summary>
            /// <param name="p0">线段起点</param>
            /// <param name="p1">线段终点</param>
            /// <param name="p">目标点</param>
            /// <returns>返回距离</returns>
            private static double DistanceToSegment(Vector3d p0, Vector3d p1, Vector3d p)
            {
                // The distance is taken to the clamped segment, so a point that projects past an
                // end is measured to that end, not to the infinite line.
                var pNear=ClosestPointOnSegment2(p0, p1, p);
                return PolyLineExtensions.DistanceTo(p, pNear);
            }
            /// <summary>
            /// Projects p onto the line, gives the parameter t, and clamps t to [0,1]. For example,
            /// p0 = (0,0,0), p1 = (2,0,0), p = (3,1,0) gives t = 6/4 = 1.5, which clamps to 1, so
            /// the result is (2,0,0).
            /// </summary>
            public static Vector3d ClosestPointOnSegment2(Vector3d p0, Vector3d p1, Vector3d p)
            {
                // 计算线段向量
                Vector3d lineDirection = p1 - p0;
                // 计算线段长度的平方
                double lengthSquared = lineDirection.LengthSquared;

                // 如果线段长度为 0，线段退化为一个点
                if (lengthSquared == 0)
                {
                    // A zero-length segment would divide by zero, so its start point is returned.
                    return p0;
                }

                // 计算目标点相对于线段起点的向量在线段方向上的投影比例
                double t = Vector3d.Dot(p - p0, lineDirection) / lengthSquared;

                // 限制 t 在 [0, 1] 之间，确保距离线段上的点
                t = Math.Max(0, Math.Min(1, t));

                // 计算线段上距离目标点最近的点
                Vector3d nearestPoint = p0 + t * lineDirection;

                return nearestPoint;
            }

            #endregion

            #region 挤出
            /// <summary>
            /// Gives one vector per entry of unit_v. The vectors are the normalized inputs unless
            /// per-vertex scaling applies, in which case each one is rescaled to length
            /// rdd[i].Height / rd[i].
            /// </summary>
            public static List<Vector3d> RescaleVertexNormals(DMesh3 p, List<Vector3d> unit_v, List<double> d, double intense = 1d)
            {
                List<Vector3d> norms=new List<Vector3d>();
                // Select/ToList builds a new list, so the caller's vectors are not normalized in
                // place.
                unit_v = unit_v.Select(n => n.Normalized).ToList();
                //判断是否挤出
                if (p.VertexCount!=d.Count || d.Distinct().Count()==1)
                {
                    // Scaling is skipped when d does not have one value per mesh vertex or when
                    // every value in d is equal; the unit vectors are returned as they are.
                    foreach (var unit in unit_v)
                    {
                        norms.Add(unit);
                    }
                    return norms;
                }
                //挤出
                CurveLib.AverageEdgeLength(p);
                // rd and rdd are indexed by the position in unit_v below, so each must have at
                // least unit_v.Count entries.
                var rd = CurveLib.TriangleAverages(p, d);
                var rdd = CurveLib.EvaluatePolynomials(rd);
                var dd = 0d;
                for (int i = 0; i<unit_v.Count;i++)
                {
                    // A zero rd[i] gives an infinite or NaN ratio.
                    var da = rdd[i].Height / rd[i];
                    dd += da;
                    // unit_v[i] is already unit length, so the result has length da, for example
                    // 0.5 when Height is 1 and rd[i] is 2.
                    var temp=unit_v[i] * (da / unit_v[i].Length);
                    norms.Add(temp);
                }
                var ddd = dd / unit_v.Count;
                return norms;
            }
            #endregion

            /// <summary>
            /// 获得法线偏转
            /// </summary>
            /// <param name="unit"></param>
            /// <returns></returns>
            public static List<Vector3d> NormalizeWeights(List<Vector3d> unit)
            {
                // Returns early because Average throws on an empty sequence.
                if (unit.Count == 0)
                {
                    return new List<Vector3d>();
                }

                var lsa = unit.Select(n => n.Length).ToList();
                // Divides by the mean length, so the mean length of the result becomes 1. For
                // example, lengths 1 and 3 have mean 2, so the factor is 0.5 and the new lengths
                // are 0.5 and 1.5.
                var sus = 1 / lsa.Average();
                return unit.Select(n=>n*sus).ToList();
            }
            /// <summary>
            /// Returns one elevation angle per segment, in degrees from -90 to 90, together with
            /// the penalty score. Elevation is 90 minus the angle to +Z: a segment pointing up
            /// gives 90, a horizontal one gives 0 and one pointing down gives -90.
            /// </summary>
            public static (List<double>, double) ScoreSegmentAngles(PolyLine3d pe)
            {
                double low = -45;
                double high = 80;
                double he = -0.38;
                double he1 = 0.38;

                var list = new List<Vector3d>();

                var nor = new Vector3d(0, 0, 1);
                var he2 = new List<double>();
                foreach (var segment in pe.SegmentItr())
                {
                    Vector3d subtractionResult = segment.P1 - segment.P0;
                    subtractionResult.Normalize();
                    double angle = Vector3d.AngleD(subtractionResult, nor);
                    var ang1 = 90-angle;
                    he2.Add(ang1);
                }
                CurveLib.RescaleLinear(-45, 80, 0, 1, he2);
                //求安全
                var à = CurveLib.BumpFunction(CurveLib.RescaleLinear(low, high, he, he1, he2));
                var air = à.Sum();
                var subdivisionPtsCount = pe.VertexCount;
                var p = 0d;
                var t = 0.0003;
                // The threshold grows with the vertex count; for example, 100 vertices give t =
                // 0.03.
                t *= pe.VertexCount;
                if (air > t)
                {
                    // A sum above the threshold gives no penalty.
                    p = 0;
                }
                else
                {
                    // With r = air/t, the penalty is 10(1 - r - sin(πr)/π): r = 0 gives 10, r =
                    // 0.5 gives about 1.82, r = 1 gives 0, and it only decreases in between.
                    p = 10 * (1 - (air / t) + Math.Sin(-Math.PI * (air / t)) / Math.PI);
                }
                return (he2, p);
            }
            /// <summary>
            /// Same scoring as ScoreSegmentAngles, but the angles come from GetNormalAngles applied
            /// to the vectors MeshSolver.ClassifyMeshRegions returns for p and l, and the threshold
            /// scales with the triangle count.
            /// </summary>
            public static (List<double>, double) AreaWeightedVertexVectors(DMesh3 p, List<double> l)
            {
                double low = -45;
                double high = 80;
                double he = -0.38;
                double he1 = 0.38;

                List<Vector3d> list = MeshSolver.ClassifyMeshRegions(p, l, true).Item1;
                var aa = GetNormalAngles(p, list).Item2;
                // he2 is the same list object as aa, not a copy.
                var he2 = aa;
                CurveLib.RescaleLinear(-45, 80, 0, 1, he2);
                //求安全
                var à = CurveLib.BumpFunction(CurveLib.RescaleLinear(low, high, he, he1, he2));
                var air = à.Sum();
                var subdivisionPtsCount = p.TriangleCount;
                var t = 0.0003;
                // The threshold is 0.0003 per triangle; for example, 1000 triangles give 0.3.
                t *= p.TriangleCount;
                var lack = 0d;
                if (air > t)
                {
                    lack = 0;
                }
                else
                {
                    lack = 10 * (1 - (air / t) + Math.Sin(-Math.PI * (air / t)) / Math.PI);
                }
                return (he2, lack);
            }
            /// <summary>
            /// Same scoring, but it uses the first list from GetNormalAngles with the caller's
            /// vectors l.
            /// </summary>
            public static (List<double>, double) GetVertexPositions(DMesh3 p, List<Vector3d> l)
            {
                double low = -45;
                double high = 80;
                double he = -0.38;
                double he1 = 0.38;

                List<double> list = GetNormalAngles(p, l).Item1;
                CurveLib.RescaleLinear(-45, 80, 0, 1, list);
                var air = CurveLib.BumpFunction(CurveLib.RescaleLinear(low, high, he, he1, list)).Sum();
                var subdivisionPtsCount = p.TriangleCount;
                var t = 0.0003;
                t *= p.TriangleCount;
                var lack = 0d;
                if (air > t)
                {
                    lack = 0;
                }
                else
                {
                    // The same penalty curve as in ScoreSegmentAngles, from 10 at air = 0 down to
                    // 0 at air = t.
                    lack = 10* (1- (air / t)+ Math.Sin(-Math.PI * (air / t)) / Math.PI);
                }
                return (list, lack);

            }


            /// <summary>
            /// For each value in list, re gets its relative position between Width and Depth of the
            /// matching entry from EvaluatePolynomials. The score uses exp(-1/x²), where x is that
            /// value mapped onto [-0.38, 0.38]. For example, Width 0, Depth 10 and value 5 give ptn
            /// 0.5 and x = 0, so exp(-∞) = 0. Value 10 gives x = 0.38 and about 0.00098.
            /// </summary>
            public static (List<double>, double) ComputeGaussianWeights(List<double> list, List<double> vc2d)
            {
                double low = -0.38;
                double high = 0.38;
                double he = 0.002;
                double he1 = 0;
                double air = 0;
                // When every value of vc2d is equal, the caller's list is cleared and refilled
                // with list.Count copies, so one input value covers all entries.
                if (vc2d.Distinct().Count() == 1)
                {
                    var aa = vc2d[0];
                    vc2d.Clear();
                    for (int i = 0; i < list.Count; i++)
                    {
                        vc2d.Add(aa);
                    }
                }
                // bb is indexed by the position in list, so it needs at least list.Count entries.
                var bb=CurveLib.EvaluatePolynomials(vc2d);
                var re = new List<double>();
                for (int i = 0; i<list.Count;i++)
                {
                    var pow = low + ((high - low)) / ((bb[i].Depth - bb[i].Width)) * (list[i] - bb[i].Width);
                    pow = Math.Exp(-1 / Math.Pow(pow, 2));
                    air += pow;
                    var ptn = (list[i] - bb[i].Width)/ (bb[i].Depth- bb[i].Width);
                    re.Add(ptn);
                }
                // The threshold is 0.002 per value; for example, 5 values give 0.01.
                he *= list.Count;
                if (air > he)
                {
                    he1 = 0;
                }
                else
                {
                    // The same penalty curve: 10 when air is 0, falling to 0 when air reaches the
                    // threshold.
                    he1 = 10*(1- (air / he)+Math.Sin(-Math.PI*(air/he))/Math.PI);
                }
                return (re, he1);
            }

            /// <summary>
            /// Works like ComputeGaussianWeights, except every entry uses one value ll repeated
            /// vc2d.Count times. The caller's list is not modified.
            /// </summary>
            public static (List<double>, double) ComputeUniformWeights(List<double> vc2d, double ll)
            {
                double low = -0.38;
                double high = 0.38;
                double he = 0.002;
                double he1 = 0;
                double air = 0;
                var lal = new List<double>();
                for (int i = 0; i < vc2d.Count; i++)
                {
                    lal.Add(ll);
                }
                var bb = CurveLib.EvaluatePolynomials(lal);
                var re = new List<double>();
                for (int i = 0; i<vc2d.Count; i++)
                {
                    var ab = bb[i];
                    var pow = low + (high - low)/(ab.Depth- ab.Width) * (vc2d[i] - ab.Width);
                    pow = Math.Exp(-1 / Math.Pow(pow, 2));
                    air += pow;
                    var ptn = (vc2d[i] - ab.Width)/ ((ab.Depth-ab.Width));
                    re.Add(ptn);
                }
                he *= vc2d.Count;
                if (air > he)
                {
                    he1 = 0;
                }
                else
                {
                    he1 = 10*(1-(air / he)+Math.Sin(-Math.PI*(air / he))/Math.PI);
                }
                return (re, he1);
            }

            #region 渡
            /// <param name="p"></param>
            /// <param name="mierce"></param>
            /// <returns>网格，以及每个顶点的距离</returns>
            public static (DMesh3, List<double>) FillOpenHoles(DMesh3 p, bool mierce = false)
            {
                GeometryExtensions.GetEulerCharacteristic(p);
                // All later steps work on the prepared mesh; the input p is used again only in the
                // closed-mesh test and two early returns.
                var list = PrepareNormalizedMesh(p);
                // Each half must later reach data_check / 2, which is integer division. For
                // example, -2 gives -1, and an odd 3 truncates to 1.
                var data_check = GeometryExtensions.GetEulerCharacteristic(list);
                var new_mesh = new DMesh3(true, false, false, false);//清空
                var cache_mesh = new DMesh3(true, false, false, false);
                // Components are found by triangle connectivity.
                var connectedComponents = new MeshConnectedComponents(list);//连通集
                connectedComponents.FindConnectedT();
                var ds = new List<double>();
                //当网格为半开放，且连通集为1的时候可以直接返回初始网格
                if (!p.IsClosed() && connectedComponents.Components.Count == 1)
                {
                    // The open-mesh test is made on the original p, but the prepared mesh is what
                    // gets returned.
                    return (list, new List<double>());
                }
                //判断是否连通
                if (connectedComponents.Components.Count > 1)
                {
                    var shells = new MeshSplitter.MeshShellClassifier(list);
                    // Shells are classified and the open ones are ordered below.
                    shells.Classify(true, false);
                    // 使用 OrderByDescending 方法，并指定排序的键为网格面数，按降序排序
                    var sortedMeshes = shells.OpenShells.OrderByDescending(mesh => mesh.TriangleCount);
                    // Ordered by triangle count, largest first.
                    var sortedListOfMeshes = sortedMeshes.ToList(); // 转换为 List

                    // 取排序后的前两个网格
                    cache_mesh = sortedListOfMeshes[0];
                    new_mesh = sortedListOfMeshes[1];
                }
                else
                {
                    //进入判断是否内外
                    if (data_check != 0 && data_check != 2 && data_check != -2 && data_check != -4 && data_check != -8)
                    {
                        // Only characteristics 0, 2, -2, -4 and -8 go on to crease splitting. Any
                        // other value returns the prepared mesh with no distances.
                        return (list, new List<double>());
                    }
                    list.EnableTriangleGroups(0);
                    var t1 = FindCreaseEdges(list, 60);

                    // Item1 holds polylines and Item2 holds matching index lists; they are read in
                    // pairs by position below.
                    var t3 = JoinLabeledLines(t1.Item1, t1.Item2, 0.01);

                    var nw1 = new List<PolyLine3d>();
                    var nw2 = new List<List<int>>();
                    //第一个点和最后一个点只有在重合的情况下蒋才有作用

                    for (int i = 0; i < t3.Item1.Count; i++)
                    {
                        _ = t3.Item1[i][0];
                        _ = t3.Item1[i][t3.Item1[i].VertexCount - 1];
                        //是否首位相同
                        if (GeometryExtensions.IsClosed(t3.Item1[i], 0.0001))
                        {
                            // nw1 and nw2 stay parallel: each kept loop is stored next to its own
                            // index list.
                            nw1.Add(t3.Item1[i]);
                            nw2.Add(t3.Item2[i]);
                        }
                    }
                    if (nw1.Count == 0)
                    {
                        // This exit and the one below return the original p, not the prepared
                        // mesh.
                        return (p, ds);
                    }
                    //回到原来的网格
                    var curve_index = nw2.SelectMany(n => n).Distinct().ToList();
                    // Pieces with 300 triangles or fewer are dropped before counting.
                    var get_sub_mesh = MeshSplitter.SplitIntoConnectedMeshes(list, curve_index).Where(n => n.TriangleCount > 300).ToList();
                    var make_groupmesh = FaceGroupUtil.FindAllGroups(list);

                    //看看符不符合
                    if (get_sub_mesh.Count() < 2)
                    {
                        return (p, ds);
                    }

                    // Sorted by descending triangle count, so index 0 is the largest piece and
                    // index 1 the next.
                    get_sub_mesh.Sort((a, b) => b.TriangleCount - a.TriangleCount);
                    new_mesh = get_sub_mesh[1];
                    cache_mesh = get_sub_mesh[0];
                }
                var da = GeometryExtensions.GetEulerCharacteristic(new_mesh);
                var da_ = GeometryExtensions.GetEulerCharacteristic(cache_mesh);
                // If either half misses half the prepared mesh's characteristic, holes are filled
                // when mierce is set; otherwise the prepared mesh is returned with no distances.
                if (da != data_check / 2 || da_ != data_check / 2)
                {
                    if (mierce)//如果需要的话
                    {

                        if (da != data_check / 2)
                        {
                            // Each boundary loop is paired with its arc length so the longest can
                            // be filled first.
                            var daaa = GetBoundaryEdgeLoops(new_mesh);
                            var bound_lstsp = new List<EdgeLoop>();
                            var bound_lst = new List<Tuple<EdgeLoop, double>>();
                            foreach (var i in daaa)
                            {
                                EdgeLoop lp = EdgeLoop.FromEdges(new_mesh, i);
                                DCurve3 line_ = lp.ToCurve(new_mesh);
                                var ld = line_.ArcLength;
                                bound_lst.Add(Tuple.Create(lp, ld));
                            }
                            bound_lst.Sort((t1, t2) => t1.Item2.CompareTo(t2.Item2));
                            bound_lstsp = bound_lst.Select(n => n.Item1).ToList();
                            // An ascending sort followed by Reverse gives longest-first order.
                            bound_lstsp.Reverse();
                            // Loops are filled one at a time, and the characteristic is checked
                            // again before each fill. Filling stops when it matches or no loops
                            // are left.
                            while (GeometryExtensions.GetEulerCharacteristic(new_mesh) != data_check / 2 && bound_lstsp.Count > 0)
                            {
                                EdgeLoop inn = bound_lstsp[0];
                                bound_lstsp.RemoveAt(0);

                                // The result of Fill is not checked, so a failed fill only moves
                                // on to the next loop.
                                SimpleHoleFiller hl = new SimpleHoleFiller(new_mesh, inn);
                                hl.Fill();
                            }
                        }
                        if (da_ != data_check / 2)
                        {
                            // Same longest-first filling, applied to the larger half.
                            var daaa = GetBoundaryEdgeLoops(cache_mesh);
                            var bounds_lstsp = new List<EdgeLoop>();
                            var bounds_lst = new List<Tuple<EdgeLoop, double>>();
                            foreach (var i in daaa)
                            {
                                var lp = EdgeLoop.FromEdges(cache_mesh, i);
                                var line_ = lp.ToCurve(cache_mesh);
                                var ld = line_.ArcLength;
                                bounds_lst.Add(Tuple.Create(lp, ld));
                            }
                            bounds_lst.Sort((t1, t2) => t1.Item2.CompareTo(t2.Item2));
                            bounds_lstsp = bounds_lst.Select(n => n.Item1).ToList();
                            bounds_lstsp.Reverse();
                            while (GeometryExtensions.GetEulerCharacteristic(cache_mesh) != data_check / 2 && bounds_lstsp.Count> 0)
                            {
                                EdgeLoop inn = bounds_lstsp[0];
                                bounds_lstsp.RemoveAt(0);

                                SimpleHoleFiller hl = new SimpleHoleFiller(cache_mesh, inn);
                                hl.Fill();
                            }

                        }

                    }
                    else
                    {
                        // Without mierce, a mismatched split returns the prepared mesh and an
                        // empty distance list.
                        return (list, ds);
                    }
                }
                //匹配网格
                var mrs = new DMesh3(true, false, false, false);
                var tree = new DMeshAABBTree3(cache_mesh);
                // The tree covers cache_mesh, which is never moved, so moving new_mesh vertices
                // does not invalidate it.
                tree.Build();
                foreach (var vid in new_mesh.VertexIndices())
                {
                    var pt = new_mesh.GetVertex(vid);
                    var t = tree.FindNearestTriangle(pt);
                    // The nearest triangle is found first, then the exact closest point on it.
                    var near = MeshQueries.TriangleDistance(cache_mesh, t, pt);
                    // The gap is recorded before the vertex moves; ds follows the vertex iteration
                    // order of new_mesh.
                    var distance = pt.Distance(near.TriangleClosest);
                    var middle = (pt + near.TriangleClosest) / 2;
                    // For example, a vertex at (0,0,2) whose closest point is (0,0,0) records 2
                    // and moves to (0,0,1).
                    new_mesh.SetVertex(vid, middle);
                    ds.Add(distance);
                }
                // Only the moved half is returned; cache_mesh is discarded.
                return (new_mesh, ds);

            }

            /// <summary>
            /// Returns one new mesh per group of triangles linked through shared vertices, so
            /// triangles that touch only at a corner end up in the same mesh.
            /// </summary>
            public static List<DMesh3> ExtractVertexRegions(DMesh3 p)

            {
                // 存储找到的表面
                var list = new List<DMesh3>();
                // Holds the triangles already copied into any region, shared across all regions so
                // each triangle is copied once.
                var querys = new HashSet<int>();
                // 遍历网格的每个顶点
                foreach (int vertex_index in p.VertexIndices())
                {
                    var fg = false;
                    foreach (int i in p.VtxTrianglesItr(vertex_index))
                    {
                        if (!querys.Contains(i))
                        {
                            // A vertex starts a new region only if one of its triangles is still
                            // unclaimed. Vertices without triangles never start one.
                            fg = true;
                            break;
                        }
                    }
                    // 如果发现顶点不在集合中
                    if (fg)
                    {
                        DMesh3 newMesh = new DMesh3();
                        var temp = new Queue<int>();
                        var vertex_map = new Dictionary<int, int>();//oldvid-new vid
                        // A breadth-first walk over vertices, starting from the seed vertex.
                        temp.Enqueue(vertex_index); // 将当前顶点加入队列中

                        // 遍历队列
                        while (temp.Count > 0)
                        {
                            int currentVertex = temp.Dequeue(); // 取出队列头部的顶点

                            // 如果当前顶点在字典 vertex_map 中不存在
                            if (!vertex_map.ContainsKey(currentVertex))
                            {
                                // The seed vertex is added here. Other vertices are added when the
                                // first triangle that uses them is copied.
                                int newVertexIndex = newMesh.AppendVertex(p.GetVertex(currentVertex)); // 将顶点添加到新网格中
                                vertex_map[currentVertex] = newVertexIndex;
                            }

                            // 将当前三角形的顶点添加到新网格中，并将三角形的其他相邻顶点加入队列中
                            foreach (int triangle_index in p.VtxTrianglesItr(currentVertex))
                            {
                                if (!querys.Contains(triangle_index))
                                {
                                    var t = p.GetTriangle(triangle_index);
                                    var (vertex0, vertex1, vertex2) = (t.a, t.b, t.c);

                                    // 如果当前三角形的顶点在字典 vertex_map 中不存在
                                    if (!vertex_map.ContainsKey(vertex0))
                                    {
                                        vertex_map[vertex0] = newMesh.AppendVertex(p.GetVertex(vertex0)); // 将顶点添加到新网格中
                                    }
                                    if (!vertex_map.ContainsKey(vertex1))
                                    {
                                        vertex_map[vertex1] = newMesh.AppendVertex(p.GetVertex(vertex1)); // 将顶点添加到新网格中
                                    }
                                    if (!vertex_map.ContainsKey(vertex2))
                                    {
                                        vertex_map[vertex2] = newMesh.AppendVertex(p.GetVertex(vertex2)); // 将顶点添加到新网格中
                                    }


                                    // The triangle keeps its a, b, c order, so its orientation is
                                    // preserved.
                                    newMesh.AppendTriangle(vertex_map[vertex0], vertex_map[vertex1], vertex_map[vertex2]); // 将三角形添加到新网格中
                                    // Claimed at once, so later vertices of the same region skip
                                    // it.
                                    querys.Add(triangle_index); //将三角形面片标记为已使用
                                    // Contains looks only at vertices still waiting, so a vertex
                                    // already processed can be queued again; by then its triangles
                                    // are claimed, so the second visit adds nothing.
                                    if (!temp.Contains(vertex0))
                                    {//防止队列重复操作
                                        temp.Enqueue(vertex0);
                                    }
                                    if (!temp.Contains(vertex1))
                                    {
                                        temp.Enqueue(vertex1);
                                    }
                                    if (!temp.Contains(vertex2))
                                    {
                                        temp.Enqueue(vertex2);
                                    }
                                }
                            }
                        }
                        // The region is complete once the queue is empty.
                        list.Add(newMesh); // 将找到的表面添加到结果列表中
                    }
                }
                return list;
            }
            #endregion

            /// <summary>
            /// 在原来连续的数据情况下小于或大于某个数或相等的情况下按照1和-1返回,在e负几次方的情况下可以当成0
            /// </summary>
            /// <param name="x"></param>
            /// <param name="e"></param>
            /// <returns></returns>
            public static int SignWithTolerance(double x, double e = 1e-8)
            {
                if (x > e)
                {
                    return 1;
                }
                if (x < -e)
                {
                    return -1;
                }
                return 0;
            }
        }

    }
}
