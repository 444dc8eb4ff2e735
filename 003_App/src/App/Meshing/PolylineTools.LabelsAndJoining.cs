/*
 * Labels the triangles along each mesh boundary loop by how the surface slopes toward the
 * boundary. Also moves scalar and vector values between vertices and triangles by plain or
 * area-weighted averaging, and joins, closes and simplifies polylines. The labeling methods walk
 * the results of GetBoundaryLoopTriangles, GetBoundaryEdgeLoopLines and GetMeshBoundaryLoops
 * together by index and give each loop a single label from 1 to 4. The joining methods grow one
 * polyline at a time from an unused segment or polyline, attaching pieces whose endpoints match
 * within a tolerance at either end, with TryAppendLine and InsertPolylineVertex doing the
 * low-level attach. SimplifyPolyline marks vertices to keep through the recursive
 * MarkSimplifyKeeps and compacts the rest away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using g4;

namespace App.Meshing {
public partial class CurveLib {
    public partial class PolylineTools {
        /// <summary>
        /// Gives each boundary loop one label and returns it three ways, in this order: repeated
        /// once per loop triangle, once per entry of the loop from GetMeshBoundaryLoops, and once
        /// per edge line. A loop is labeled 1 when triangles whose edge direction rises at least
        /// 80° or falls 45° or more hold at least fraction w of the loop's area. Otherwise the
        /// triangle areas are binned by the elevation of the centroid-to-edge vector: above x (3),
        /// below -x (4), or in between (2). The first bin holding share y of the area wins, in that
        /// order, and 1 is the fallback.
        /// </summary>
        public static (List<List<int>>, List<List<int>>, List<List<int>>) ClassifyTriangleLabels(
            g4.DMesh3 v,
            double w = 0.05,
            double x = 10,
            double y = 0.5001,
            bool z = false,
            bool at = false) {
            var au = new List<List<int>>();
            var av = new List<List<int>>();
            var aw = new List<List<int>>();

            var ax = new Vector3d(0, 0, 1);
            var ay = GetTriangleNormals(v);
            var az = GetBoundaryLoopTriangles(v);
            var ba = GetBoundaryEdgeLoopLines(v);
            var bb = GetMeshBoundaryLoops(v);

            // The three boundary queries are indexed together: triangle bd[bn] of loop bc is
            // paired with edge line be[bn].
            for (var bc = 0; bc < az.Count; bc++) {
                var bd = az[bc];
                var be = ba[bc];
                var bf = bb[bc];

                var bg = 0.0;
                var bh = new List<double>();
                var bi = new List<double>();
                var bj = GetTriangleAreas(v, bd);
                var bk = new List<int>();
                var bl = new List<int>();
                var bm = new List<int>();

                for (var bn = 0; bn < bd.Count; bn++) {
                    var bo = ay[bd[bn]];
                    var cb = be[bn];

                    var bp = cb.Direction;
                    var bq = v.GetTriCentroid(bd[bn]);
                    // br points from the triangle's centroid to the nearest point on its boundary
                    // edge. After normalizing, 90 minus its angle to +Z is its elevation in
                    // degrees, so an edge straight above the centroid gives 90 and a level one
                    // gives 0. bv is the same elevation for the edge direction.
                    var br = GeometryExtensions.GetClosestPointOnSegment(cb, bq) - bq;

                    bp.Normalize();
                    br.Normalize();

                    var bs = Vector3d.AngleD(br, ax);
                    var bt = Vector3d.AngleD(bp, ax);

                    var bu = 90 - bs;
                    var bv = 90 - bt;

                    bh.Add(bu);
                    bi.Add(bv);

                    double bz = v.GetTriArea(bd[bn]);
                    // Sums the area of triangles whose boundary edge runs steeply up (elevation
                    // 80° or more) or down (-45° or less).
                    if (bv >= 80 || bv <= -45) {
                        bg += bz;
                    }
                }

                // Example: a steep area of 0.6 in a loop of area 10 is a fraction of 0.06, which
                // meets the default w of 0.05, so the whole loop is labeled 1. A loop with zero
                // total area gives NaN here, fails the test and falls through to the bins.
                if (bg/bj.Sum() >= w) {
                    bk = Enumerable.Repeat(1, bd.Count).ToList();
                    bl = Enumerable.Repeat(1, be.Count).ToList();
                    bm = Enumerable.Repeat(1, bf.Count).ToList();
                }
                else {
                    var bw = 0.0;
                    var bx = 0.0;
                    var by = 0.0;

                    // Each triangle's area goes into exactly one bin by its elevation bh[ca]:
                    // below -x, above x, or within ±x inclusive.
                    for (int ca = 0; ca < bh.Count(); ca++) {
                        if (bh[ca] < -x) {
                            bw += bj[ca];
                        }
                        else if (bh[ca] > x) {
                            by += bj[ca];
                        }
                        else {
                            bx += bj[ca];
                        }
                    }

                    // With the default y of 0.5001, a bin needs just over half the loop's area.
                    // For an area of 10 the threshold is 5.001, so 6 above gives label 3, while an
                    // even 5/5 split between above and below reaches no bin and gives 1.
                    var bz = bj.Sum()*y;
                    // The bins are tested above first, then below, then level. With y at or below
                    // 0.5, two bins can qualify and the earlier one wins.
                    if (by >= bz) {
                        bk = Enumerable.Repeat(3, bd.Count).ToList();
                        bl = Enumerable.Repeat(3, be.Count).ToList();
                        bm = Enumerable.Repeat(3, bf.Count).ToList();
                    }
                    else if (bw >= bz) {
                        bk = Enumerable.Repeat(4, bd.Count).ToList();
                        bl = Enumerable.Repeat(4, be.Count).ToList();
                        bm = Enumerable.Repeat(4, bf.Count).ToList();
                    }
                    else if (bx >= bz) {
                        bk = Enumerable.Repeat(2, bd.Count).ToList();
                        bl = Enumerable.Repeat(2, be.Count).ToList();
                        bm = Enumerable.Repeat(2, bf.Count).ToList();
                    }
                    else {
                        bk = Enumerable.Repeat(1, bd.Count).ToList();
                        bl = Enumerable.Repeat(1, be.Count).ToList();
                        bm = Enumerable.Repeat(1, bf.Count).ToList();
                    }
                }

                au.Add(bk);
                aw.Add(bl);
                av.Add(bm);
            }

            return (au, av, aw);
        }

        /// <summary>
        /// Applies the same per-loop rule as ClassifyTriangleLabels, with x as the steep fraction,
        /// y as the angle limit and z as the area share. It then spreads the loop labels over the
        /// whole mesh: the result has one entry per triangle in TriangleIndices order, holding that
        /// triangle's loop label, or 0 for triangles on no boundary loop.
        /// </summary>
        public static List<int> TriangleLabels(
            g4.DMesh3 v,
            bool w,
            double x = 0.05,
            double y = 10,
            double z = 0.5001) {
            var at = new List<List<int>>();

            var au = new Vector3d(0, 0, 1);
            var av = GetTriangleNormals(v);
            var aw = GetBoundaryLoopTriangles(v);
            var ax = GetBoundaryEdgeLoopLines(v);
            var ay = GetMeshBoundaryLoops(v);

            for (var bd = 0; bd < aw.Count; bd++) {
                var be = aw[bd];
                var bf = ax[bd];
                var bg = ay[bd];

                var bh = 0.0;
                var bi = new List<double>();
                var bj = new List<double>();
                var bk = GetTriangleAreas(v, be);
                var bl = new List<int>();

                for (var bo = 0; bo < be.Count; bo++) {
                    var bp = av[be[bo]];
                    var cd = bf[bo];

                    var bq = cd.Direction;
                    var br = v.GetTriCentroid(be[bo]);
                    var bs = GeometryExtensions.GetClosestPointOnSegment(cd, br) - br;

                    bq.Normalize();
                    bs.Normalize();

                    var bt = Vector3d.AngleD(bs, au);
                    var bu = Vector3d.AngleD(bq, au);

                    var bv = 90 - bt;
                    var bw = 90 - bu;

                    bi.Add(bv);
                    bj.Add(bw);

                    double cc = v.GetTriArea(be[bo]);
                    if (bw >= 80 || bw <= -45) {
                        bh += cc;
                    }
                }

                if (bh/bk.Sum() >= x) {
                    bl = Enumerable.Repeat(1, be.Count).ToList();
                }
                else {
                    var bx = 0.0;
                    var by = 0.0;
                    var bz = 0.0;

                    // Same binning as in ClassifyTriangleLabels: bx is the area below -y, bz the
                    // area above y, and by the area in between.
                    for (int ca = 0; ca < bi.Count(); ca++) {
                        if (bi[ca] < -y) {
                            bx += bk[ca];
                        }
                        else if (bi[ca] > y) {
                            bz += bk[ca];
                        }
                        else {
                            by += bk[ca];
                        }
                    }

                    var cb = bk.Sum()*z;
                    if (bz >= cb) {
                        bl = Enumerable.Repeat(3, be.Count).ToList();
                    }
                    else if (bx >= cb) {
                        bl = Enumerable.Repeat(4, be.Count).ToList();
                    }
                    else if (by >= cb) {
                        bl = Enumerable.Repeat(2, be.Count).ToList();
                    }
                    else {
                        bl = Enumerable.Repeat(1, be.Count).ToList();
                    }
                }

                at.Add(bl);
            }

            // Both nested lists are flattened with the same call, pairing az[cf] with ba[cf].
            var az = CurveLib.Flatten(aw);
            var ba = CurveLib.Flatten(at);
            List<int> bb = new List<int>();

            //根据索引列表1的索引,在索引列表2中进行查找,找到后将索引值添加到新列表中,未找到则添加0
            var bc = new Dictionary<int, int>();
            // A triangle listed under more than one loop keeps the label of the last loop written.
            for (int cf = 0; cf < az.Count; cf++) {
                bc[az[cf]] = ba[cf];
            }

            foreach (var cf in v.TriangleIndices()) {
                if (bc.TryGetValue(cf, out var cg)) {
                    bb.Add(cg);
                }
                else {
                    bb.Add(0);
                }
            }

            return bb;
        }

        /// <summary>
        /// Averages a per-vertex value over each triangle's three corners; corner values 10, 20 and
        /// 60 give 30. The result follows TriangleIndices order, so it lines up with triangle ids
        /// only on a compact mesh.
        /// </summary>
        public static List<double> GetNormalAngles(g4.DMesh3 v, List<double> w) {
            var x = new List<double>();
            foreach (int z in v.TriangleIndices()) {
                var at = v.GetTriangle(z);
                var au = (w[at.a] + w[at.b] + w[at.c])/3.0;
                x.Add(au); // 将平均值添加到结果列表中
            }

            return x;
        }

        // 将triangles_attr_list的每个三角形拆分成顶点索引列表的属性列表构成新的列表,即拆分成多个列表保存的triangles相同属性。
        public static List<double> AreaWeightedVertexScalars(g4.DMesh3 v, List<double> w) {
            // Turns per-triangle values (w indexed by triangle id) into per-vertex values by
            // weighting each surrounding triangle by its share of the one-ring area. Example:
            // triangles of area 1 and 3 with values 2 and 6 give 0.25·2 + 0.75·6 = 5. The output
            // follows VertexIndices order.
            var x = new List<double>();
            foreach (int z in v.VertexIndices()) {
                List<int> at = new List<int>();
                List<double> au = new List<double>();

                foreach (int ay in v.VtxTrianglesItr(z)) {
                    at.Add(ay);
                    double az = v.GetTriArea(ay);
                    au.Add(az);
                }

                var av = CurveLib.NormalizeBySum(au);
                var aw = 0.0;
                for (int az = 0; az < at.Count; az++) {
                    aw += w[at[az]]*av[az];
                }

                x.Add(aw); // 将平均值添加到结果列表中
            }

            return x;
        }

        /// <summary>
        /// Averages per-vertex vectors (w indexed by vertex id) over each triangle's corners,
        /// giving one vector per triangle in TriangleIndices order with equal corner weights.
        /// </summary>
        public static List<Vector3d> AreaWeightedVertexScalars(DMesh3 v, List<Vector3d> w) {
            var x = new List<Vector3d>();
            foreach (int z in v.TriangleIndices()) {
                var at = v.GetTriangle(z);
                var au = (w[at.a] + w[at.b] + w[at.c])/3.0;
                x.Add(au); // 将平均值添加到结果列表中
            }

            return x;
        }

        /// <summary>
        /// Vector version of the per-vertex area weighting: w is indexed by triangle id, and each
        /// vertex gets the area-weighted blend of its surrounding triangles' vectors, in
        /// VertexIndices order.
        /// </summary>
        public static List<Vector3d> AreaWeightedVertexVectors(DMesh3 v, List<Vector3d> w) {
            var x = new List<Vector3d>();
            foreach (int z in v.VertexIndices()) {
                List<int> at = new List<int>();
                List<double> au = new List<double>();

                foreach (int ay in v.VtxTrianglesItr(z)) {
                    at.Add(ay);
                    double az = v.GetTriArea(ay);
                    au.Add(az);
                }

                var av = CurveLib.NormalizeBySum(au);
                var aw = Vector3d.Zero;
                for (int az = 0; az < at.Count; az++) {
                    aw += w[at[az]]*av[az];
                }

                x.Add(aw); // 将平均值添加到结果列表中
            }

            return x;
        }

        /// <summary>
        /// Collects the corner vertex ids of the triangles in w and passes the second list
        /// FindDuplicates returns to MeshSolver.BuildWeightedIndices. The resulting per-vertex
        /// values are then averaged onto every triangle of the mesh, not only the triangles in w.
        /// </summary>
        public static List<double> SubsetTriangleScalars(g4.DMesh3 v, List<int> w) {
            var x = new List<int>();

            foreach (int av in w) {
                var aw = v.GetTriangle(av);
                x.Add(aw.a);
                x.Add(aw.b);
                x.Add(aw.c);
            }

            var (ax, y, z) = CurveLib.FindDuplicates(x);
            var at = Enumerable.ToList(y);

            var au = MeshSolver.BuildWeightedIndices(v, at);

            return GetNormalAngles(v, au);
        }

        /// <summary>
        /// Compares coordinate by coordinate, so two points match when no axis differs by more than
        /// x.
        /// </summary>
        public static bool PointsNearlyEqual(Vector3d v, Vector3d w, double x = double.MinValue) {
            return v.EpsilonEqual(w, x);
        }

        /// <summary>
        /// Builds a new PolyLine3d with x inserted at index w and rebinds v to it. The object the
        /// caller passed in is left unchanged, which JoinLabeledLines uses to detect a prepend.
        /// </summary>
        public static void InsertPolylineVertex(ref g4.PolyLine3d v, int w, g4.Vector3d x) {
            List<Vector3d> y = v.ToArray().ToList();
            y.Insert(w, x);
            var z = y.ToArray();
            v = new PolyLine3d(z);
        }

        // 多条线段合并成尽可能少的折线
        public static List<g4.PolyLine3d> JoinIntoPolylines(List<g4.Line3d> v, double w = 0.001) {
            if (v == null || v.Count == 0) return new List<g4.PolyLine3d>();

            var x = new List<g4.PolyLine3d>();
            // Identical segments collapse into one entry of the set. The starting segment is
            // whichever one the set yields first.
            var y = new HashSet<g4.Line3d>(v); // 用于快速查找和移除已处理的线段

            while (y.Count > 0) {
                // 选择一条尚未处理的线段作为新折线的起始线段
                var z = new g4.PolyLine3d();
                var at = y.First();
                y.Remove(at);

                z.AppendVertex(at.PointAt(0));
                z.AppendVertex(at.PointAt(1));

                // 循环查找可以连接到当前折线末端的线段
                bool au;
                // Each successful attach restarts the full scan over the remaining segments, so a
                // polyline keeps growing until no segment meets either of its ends within w.
                do {
                    au = false;
                    foreach (var aw in y.ToList()) // 遍历集合的副本以避免在迭代时修改
                    {
                        if (CurveLib.PolylineTools.TryAppendLine(ref z, aw, w)) {
                            y.Remove(aw); // 线段已被连接，从待处理集合中移除
                            au = true; // 需要再次检查是否有更多线段可以连接
                            break; // 重新开始查找过程
                        }
                    }
                }
                while (au); // 如果有线段被连接，继续查找更多线段

                x.Add(z); // 将完成的折线添加到结果列表中
            }

            return x;
        }

        // 多条线段合并成尽可能少的折线
        public static (List<g4.PolyLine3d>, List<List<int>>) JoinLabeledLines(
            List<g4.Line3d> v,
            List<int> w,
            double x = 0.001) {
            // Labels must pair one-to-one with segments. Null, empty or mismatched input returns
            // two empty lists.
            if (v == null || v.Count == 0 || w == null || w.Count != v.Count)
                return (new List<g4.PolyLine3d>(), new List<List<int>>());

            var y = new List<g4.PolyLine3d>();
            var z = new List<List<int>>();
            var at = new Dictionary<g4.Line3d, int>();
            var au = new HashSet<g4.Line3d>(v);

            // 建立线段和标签值的映射
            for (int av = 0; av < v.Count; av++) {
                // Labels are keyed by segment value, so two identical segments share the later
                // label and become a single entry in the set.
                at[v[av]] = w[av];
            }

            // 合并线段为折线，并同时维护标签值的列表
            while (au.Count > 0) {
                var aw = new g4.PolyLine3d();
                var ax = new List<int>();

                // 选择并移除一个起始线段
                var ay = au.First();
                au.Remove(ay);
                aw.AppendVertex(ay.PointAt(0));
                aw.AppendVertex(ay.PointAt(1));
                ax.Add(at[ay]);

                // 循环查找可以连接到当前折线末端的线段，并同时维护标签值
                bool az;
                do {
                    az = false;
                    foreach (var bb in au.ToList()) {
                        var bc = aw;
                        if (CurveLib.PolylineTools.TryAppendLine(ref aw, bb, x)) {
                            au.Remove(bb);
                            // TryAppendLine extends the polyline in place at its end but swaps in
                            // a new object when it extends the start. An unchanged reference
                            // therefore means the label goes last, and a changed one means it goes
                            // first, which keeps the labels in segment order along the polyline.
                            ax.Insert(ReferenceEquals(bc, aw) ? ax.Count : 0, at[bb]);
                            az = true;
                            break;
                        }
                    }
                }
                while (az);

                // 将完成的折线和对应的标签值列表添加到结果中
                y.Add(aw);
                z.Add(ax);
            }

            return (y, z);
        }

        private static CurveLib.PolylineTools.GridCell GridCellOf(Vector3d v, double w) {
            // Buckets a point into a cubic cell of side w by flooring each coordinate. With w =
            // 1e-6, an x value of 2.5e-6 falls in cell 2 and -0.5e-6 in cell -1.
            return new CurveLib.PolylineTools.GridCell((int)Math.Floor(v.x/w), (int)Math.Floor(v.y/w), (int)Math.Floor(v.z/w));
        }

        // 多条线段合并成尽可能少的折线
        public static (List<g4.PolyLine3d>, List<List<int>>) JoinLabeledLinesByGrid(
            List<g4.Line3d> v,
            List<int> w,
            double x = 1e-6) {
            if (v == null || w == null || v.Count != w.Count)
                return (new List<g4.PolyLine3d>(), new List<List<int>>());

            var y = new HashSet<int>(); // 已处理线段的索引
            var z = new List<g4.PolyLine3d>(); // 最终的折线列表
            var at = new List<List<int>>(); // 折线属性列表的列表
            var au = new Dictionary<CurveLib.PolylineTools.GridCell, List<(int index, Vector3d point)>>(); // 端点空间分区

            // 建立端点索引
            for (int av = 0; av < v.Count; av++) {
                // Both endpoints of every segment are indexed with the cell size equal to the
                // match tolerance x. Any endpoint within x of a query point therefore lies in the
                // query point's cell or a cell next to it.
                var aw = v[av];
                var ax = aw.PointAt(0);
                var ay = aw.PointAt(1);
                foreach (var az in new[] { ax, ay }) {
                    var ba = CurveLib.PolylineTools.GridCellOf(az, x);
                    if (!au.ContainsKey(ba)) {
                        au[ba] = new List<(int, Vector3d)>();
                    }

                    au[ba].Add((av, az));
                }
            }

            // 遍历线段并构建折线
            for (int av = 0; av < v.Count; av++) {
                if (y.Contains(av)) continue; // 跳过已处理的线段

                var aw = v[av];
                var ax = new g4.PolyLine3d();
                var ay = new List<int>();

                // 初始化折线起点和终点
                var az = aw.PointAt(0);
                var ba = aw.PointAt(1);
                ax.AppendVertex(az);
                ax.AppendVertex(ba);
                y.Add(av);
                ay.Add(w[av]);

                // The queue holds the polyline's current ends: the end point grows forward by
                // appending and the start point grows backward by prepending. Each attach pushes
                // the newly exposed endpoint with the same flag, so the walk continues in that
                // direction until nothing unused lies within x.
                var bb = new Queue<(Vector3d point, bool forward)>();
                bb.Enqueue((ba, true));
                bb.Enqueue((az, false));

                // 通过端点索引查找并合并相连线段
                while (bb.Count > 0) {
                    var (bc, bd) = bb.Dequeue();
                    // Only the cells that NeighborCells returns around the frontier point's cell
                    // are searched.
                    var be = CurveLib.PolylineTools.NeighborCells(CurveLib.PolylineTools.GridCellOf(bc, x));

                    foreach (var bf in be) {
                        if (au.TryGetValue(bf, out var bg)) {
                            foreach (var (bh, bi) in bg) {
                                if (y.Contains(bh)) continue;

                                var bj = v[bh];
                                var bk = bj.PointAt(0);
                                var bl = bj.PointAt(1);

                                // A match on either endpoint attaches the segment's other endpoint
                                // on the frontier's side and records its label on that side.
                                // Within one cell's list, only the first unused match is taken.
                                if ((bk - bc).Length < x) {
                                    y.Add(bh);
                                    if (bd)
                                        ax.AppendVertex(bl);
                                    else
                                        GeometryExtensions.InsertVertex(ax, 0, bl);
                                    ay.Insert(bd ? ay.Count : 0, w[bh]);
                                    bb.Enqueue((bl, bd));
                                    break;
                                }
                                else if ((bl - bc).Length < x) {
                                    y.Add(bh);
                                    if (bd)
                                        ax.AppendVertex(bk);
                                    else
                                        GeometryExtensions.InsertVertex(ax, 0, bk);
                                    ay.Insert(bd ? ay.Count : 0, w[bh]);
                                    bb.Enqueue((bk, bd));
                                    break;
                                }
                            }
                        }
                    }
                }

                z.Add(ax);
                at.Add(ay);
            }

            return (z, at);
        }

        // Helper method to link a line to an existing polyline if possible
        private static bool TryAppendLine(ref g4.PolyLine3d v, g4.Line3d w, double x) {
            // Connect at the end of the polyline
            if (PointsNearlyEqual(w.Origin, v.End, x)) {
                v.AppendVertex(w.PointAt(1));
                return true; // Connected successfully
            }
            else if (PointsNearlyEqual(w.PointAt(1), v.End, x)) {
                v.AppendVertex(w.Origin);
                return true; // Connected successfully
            }
            // Connect at the start of the polyline
            else if (PointsNearlyEqual(w.Origin, v.Start, x)) {
                // Prepending goes through InsertPolylineVertex, which replaces v with a new
                // object; the two end cases above extend v in place.
                InsertPolylineVertex(ref v, 0, w.PointAt(1));
                return true; // Connected successfully
            }
            else if (PointsNearlyEqual(w.PointAt(1), v.Start, x)) {
                InsertPolylineVertex(ref v, 0, w.Origin);
                return true; // Connected successfully
            }
            return false; // No connection made
        }

        // 接受多条折线,将其合并成尽可能少的折线
        public static List<g4.PolyLine3d> JoinIntoPolylines(List<g4.PolyLine3d> v, double w = 0.001) {
            // This overload consumes the caller's list: polylines are removed from v as they are
            // used, and the merged results are the input objects extended in place.
            if (v == null || v.Count == 0) return new List<g4.PolyLine3d>();

            var x = new List<g4.PolyLine3d>();

            while (v.Count > 0) {
                var y = v[0];
                v.RemoveAt(0);

                // Closed polylines, whose ends lie within 0.0001, are passed through unchanged and
                // are never used as attach candidates.
                if (GeometryExtensions.IsClosed(y, 0.0001)) {
                    x.Add(y);
                    continue;
                }

                bool z;
                do {
                    z = false;
                    for (int at = 0; at < v.Count; at++) {
                        var au = v[at];

                        if (GeometryExtensions.IsClosed(au, 0.0001)) {
                            continue;
                        }

                        // 尝试连接的四种情况
                        if (PointsNearlyEqual(y.End, au.Start, w)) {
                            GeometryExtensions.AppendVertices(y, au.Vertices, false);
                            v.RemoveAt(at);
                            z = true;
                            break;
                        }
                        else if (PointsNearlyEqual(y.End, au.End, w)) {
                            GeometryExtensions.AppendVertices(y, au.Vertices.Reverse(), false);
                            v.RemoveAt(at);
                            z = true;
                            break;
                        }
                        else if (PointsNearlyEqual(y.Start, au.End, w)) {
                            GeometryExtensions.PrependVertices(y, au.Vertices.Reverse(), false);
                            v.RemoveAt(at);
                            z = true;
                            break;
                        }
                        else if (PointsNearlyEqual(y.Start, au.Start, w)) {
                            GeometryExtensions.PrependVertices(y, au.Vertices, false);
                            v.RemoveAt(at);
                            z = true;
                            break;
                        }
                    }
                }
                while (z);

                x.Add(y);
            }

            return x;
        }

        public static List<g4.PolyLine3d> CloseOpenPolylines(List<g4.PolyLine3d> v, double w = double.Epsilon) {
            // Throws on null or empty input. Each open polyline, whose ends are farther apart than
            // w, is copied with its start appended; closed ones are returned as the same
            // instances.
            if (v == null || v.Count == 0) throw new ArgumentException(StringTable.CachedText307());

            var x = new List<g4.PolyLine3d>();
            foreach (g4.PolyLine3d z in v) {
                if (!GeometryExtensions.IsClosed(z, w)) {
                    var at = new PolyLine3d(z);
                    at.AppendVertex(z.Start);
                    x.Add(at);
                }
                else {
                    x.Add(z);
                }
            }

            return x;
        }

        // 以折线的第一个点作为结束点
        public static g4.PolyLine3d ClosePolyline(g4.PolyLine3d v, double w = double.Epsilon) {
            // Returns a copy with the start appended when the polyline is open, or v itself when
            // it is already closed within w. Null or empty input throws.
            if (v == null || v.Count() == 0) throw new ArgumentException(StringTable.CachedText308());

            if (!GeometryExtensions.IsClosed(v, w)) {
                var x = new PolyLine3d(v);
                x.AppendVertex(v.Start);
                return x;
            }
            else {
                return v;
            }
        }

        // v是空的会返回false
        public static bool TryConvertCurve(g4.DCurve3 v, out g4.PolyLine3d w) {
            w = null; // 确保w在开始时被设置为null
            if (v.VertexCount < 2) {
                return false;
            }

            // Vertices are copied in order into a new polyline.
            w = new PolyLine3d();
            foreach (Vector3d y in v.Vertices) {
                w.AppendVertex(y);
            }

            return w.VertexCount > 0;
        }

        // 用Ramer-Douglas-Peucker (RDP) 算法,对折线进行简化
        // 原则上w越大,减去但顶点数越多;反之亦然。
        public static int SimplifyPolyline(ref g4.PolyLine3d v, double w) {
            // Returns how many vertices were removed. A polyline with fewer than three vertices is
            // left as is and counts 0, as is a loop of three or four vertices whose first and last
            // points are exactly equal.
            int x = v.VertexCount;
            if (x < 3) return 0;

            if (x < 5) {
                if (v.Start.Equals(v.End)) { // 环状且只有3或4个点则不处理
                    return 0;
                }
            }

            // Flags for the vertices to keep; both ends are kept from the start.
            bool[] y = new bool[x];
            y[0] = y[x - 1] = true;

            // Recursive function to mark points to keep
            MarkSimplifyKeeps(v, y, w, 0, x - 1);

            // Move points that need to be kept forward
            int z = 0;
            // Kept vertices are moved to the front of the polyline passed in, overwriting that
            // object's own vertices, before v is rebound to a new polyline of the first z
            // vertices. Example: (0,0,0), (1,0.1,0), (2,0,0) with w = 0.2. The middle point is 0.1
            // from the chord, not above 0.2, so it is dropped and 1 is returned.
            for (int au = 0; au < y.Length; au++) {
                if (y[au]) {
                    v[z] = v[au];
                    z++;
                }
            }

            if (z < 2) {
                v = new PolyLine3d();
                return y.Length;
            }
            else {
                v = new PolyLine3d(v.Vertices.Take(z).ToArray());
                return y.Length - z;
            }
        }

        // Recursive function to mark points to keep with the max distance to the line
        private static void MarkSimplifyKeeps(g4.PolyLine3d v, bool[] w, double x, int y, int z) {
            // Spans with no interior vertex end the recursion.
            if (z <= y + 1) return;

            var at = new Segment3d(v[y], v[z]);
            double au = 0;
            int av = y;

            // Finds the interior vertex farthest from the chord between y and z; on a tie the
            // first one is kept. Squared distances are compared against x·x, which avoids square
            // roots.
            for (int aw = y + 1; aw < z; aw++) {
                double ax = at.DistanceSquared(v[aw]);
                if (ax > au) {
                    au = ax;
                    av = aw;
                }
            }

            // If max distance is greater than epsilon, mark the point for keeping
            if (au > x*x) {
                // The farthest vertex is kept only when it lies strictly farther than x. It then
                // splits the span, and both halves are refined independently. If every interior
                // point lies within x, none is kept.
                w[av] = true;
                MarkSimplifyKeeps(v, w, x, y, av); // Recurse on first half
                MarkSimplifyKeeps(v, w, x, av, z); // Recurse on second half
            }
        }
    }
}
}
