/*
 * Static helpers that turn per-vertex scalar fields on a g4 DMesh3 into weights, anchor labels and
 * 3D polylines. One overload of ClassifyVertices returns per-vertex areas as base weights.
 * ComputeFalloffWeights and ComputeClassifiedWeights then scale those weights near chosen
 * vertices, using a distance-like field from the native handle that ComputeMeshHandle creates, so
 * that handle must exist first. FindExtremaVertices finds local minima and maxima of a weight
 * field, and BuildPolylineRings turns flagged vertices into small rings. ExtractIsoPolylines and
 * ExtractIsoPolylinesParallel slice a field into level polylines, BuildRangeSamples chooses level
 * values, and the remaining methods weld, subdivide or convert meshes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Annotations;
using App.Text;
using Clipper2Lib;
using g4;
using MathNet.Numerics.LinearAlgebra;
using Tomlyn.Model;
using SharpGLTF.Schema2;

namespace App.Meshing
{
    public partial class CurveLib
    {

        public partial class PolylineTools
        {
            //获取标记->边缘权重列表
            public static List<double> ClassifyVertices(DMesh3 mesh, List<int> list)
            {
                // The result has one entry per live vertex, in VertexIndices order, so a position
                // equals a vertex id only when the mesh is compact.
                var fealist = new List<double>(mesh.VertexCount);
                foreach (var vid in mesh.VertexIndices())
                {
                    // List.Contains is a linear search, so the cost is vertex count times list
                    // length; duplicates in list do not change the result.
                    if (list.Contains(vid))
                    {
                        fealist.Add(1);
                    }
                    else
                    {
                        fealist.Add(0);
                    }
                }
                return fealist;
            }



            public static Dictionary<int, TraceData.Anchor> ClassifyVertices(DMesh3 mesh, List<Vector3d> pts)
            {
                // BuildWeightedIndices returns two lists indexed alike: a raw feature value and an
                // integer code per position. Only the feature values are rescaled to [0,1].
                var (feaList, fixIndexs) = MeshSolver.BuildWeightedIndices(mesh, pts);
                var newFeaList = CurveLib.NormalizeMinMax(0, 1, feaList);
                var feaTypes = new Dictionary<int, TraceData.Anchor>();
                for (int i = 0; i < fixIndexs.Count; i++)
                {
                    var index = fixIndexs[i];
                    var value = newFeaList[i];
                    // Code 0 means the position gets no anchor. The dictionary key is the list
                    // position i, not a value read from the mesh.
                    if (index == 0) continue;
                    if (index == 1)
                    {
                        // Code 1 splits on the normalized value: 0.7 gives Start and 0.5 gives
                        // Middle, because the test is strict.
                        if (value > 0.5)
                            feaTypes.Add(i, TraceData.Anchor.Start);
                        else
                            feaTypes.Add(i, TraceData.Anchor.Middle);
                    }
                    else if (index == -1)
                    {
                        feaTypes.Add(i, TraceData.Anchor.End);
                    }
                    else
                    {
                        // Any code other than 0, 1 or -1 falls through to Outer.
                        feaTypes.Add(i, TraceData.Anchor.Outer);
                    }
                }
                return feaTypes;
            }


            //获取标记和距离->边缘权重和总边缘权重列表 

            public static (List<double>, double, double) ClassifyVertices(DMesh3 mesh, List<double> values)
            {
                // flag is true exactly when values is non-empty; an empty list leaves Avg at 0.
                var flag = false;
                if (values.Count == 0)
                {
                    flag = false;
                }
                else
                {
                    flag = true;

                }

                // Per-vertex areas serve as the base weights that later methods read by vertex id.
                var LocalWeighs = GeometryExtensions.GetVertexAreas(mesh);
                var SmoothSum = LocalWeighs.Sum();

                var Avg = 0.0;
                if (flag)
                {
                    for (var i = 0; i < values.Count; i++)
                    {
                        // Area-weighted mean of values. For values [2,4], areas [1,3] and total 4:
                        // 2*1/4 + 4*3/4 = 3.5. values must not be longer than the area list, or
                        // indexing throws.
                        Avg += values[i] * LocalWeighs[i] / SmoothSum;
                    }
                }
                // Returns the areas, the weighted mean and the total area, in that order.
                return (LocalWeighs, Avg, SmoothSum);
            }


            public static List<double> ComputeFalloffWeights(IntPtr handle, List<double> LocalWeighs, List<int> Fixed, double Avg = 0.75)
            {
                // Avg acts both as the lowest factor and as the final floor, so it is capped at 1.
                // Values below 1 are kept as given.
                if (Avg > 1)
                {
                    Avg = 1;
                }
                var count = LocalWeighs.Count;
                // Every weight starts at factor 1; each fixed vertex multiplies in its own
                // factors, so nearby fixed vertices compound.
                var NewWeighs = Enumerable.Repeat(1.0, count).ToList();

                foreach (var vid in Fixed)
                {
                    var filter = new HeightFilter();
                    var sources = new List<int>
                    {
                        vid
                    };
                    // The band edges start at 30% and 90% of the fixed vertex's own weight and may
                    // be raised below by the mean weight.
                    var lower = 0.3 * LocalWeighs[vid];
                    filter.Threshold = 0.9 * LocalWeighs[vid];
                    // The field is recomputed through the native handle for each fixed vertex,
                    // with that vertex as the only source.
                    filter.Values = MeshSolver.ComputeNormalizedFieldExcept(handle, sources);
                    // Average throws if the predicate keeps no weights.
                    var mean = LocalWeighs.Where(filter.IsAtOrBelow).ToList().Average();
                    lower = Math.Max(lower, mean * 0.3);
                    filter.Threshold = Math.Max(filter.Threshold, mean);
                    for (var i = 0; i < filter.Values.Count; i++)
                    {
                        var factor = 1.0;
                        if (filter.Values[i] < lower)
                        {
                            factor = Avg;
                        }
                        else if (filter.Values[i] >= lower && filter.Values[i] <= filter.Threshold)
                        {
                            // Linear ramp from Avg at lower to Avg+0.2 at the threshold. With Avg
                            // 0.75, lower 0.3, threshold 0.9 and value 0.6: t = 0.5, factor 0.85.
                            // Values above the threshold keep factor 1.
                            factor = Avg + 0.2 * ((filter.Values[i] - lower) / (filter.Threshold - lower));
                        }
                        NewWeighs[i] *= factor;
                    }
                }
                for (var i = 0; i < NewWeighs.Count; i++)
                {
                    // Final floor: after compounding, no weight ends below Avg. There is no upper
                    // clamp.
                    if (NewWeighs[i] < Avg)
                    {
                        NewWeighs[i] = Avg;
                    }
                }
                return NewWeighs;
            }

            public static List<double> ComputeClassifiedWeights(IntPtr handle, List<double> LocalWeighs , Dictionary<int, TraceData.Anchor> Fixed, double Avg = 0.75)
            {
                if (Avg > 1)
                {
                    Avg = 1;
                }
                var count = LocalWeighs.Count;
                var NewWeighs = Enumerable.Repeat(1.0, count).ToList();

                foreach (var entry in Fixed)
                {
                    // Only the anchor whose underlying enum value is 0 and Middle get the falloff;
                    // End gets a boost below; every other anchor is skipped.
                    if ((int)entry.Value == 0||entry.Value==TraceData.Anchor.Middle)
                    {
                        var region = new FlatRegion();
                        var sources = new List<int>
                        {
                        entry.Key
                        };
                        var lower = 0.3 * LocalWeighs[entry.Key];
                        region.Threshold = 0.9 * LocalWeighs[entry.Key];
                        region.Values = MeshSolver.ComputeNormalizedFieldExcept(handle, sources);
                        var mean = LocalWeighs.Where(region.IsAtOrBelow).ToList().Average();
                        lower = Math.Max(lower, mean * 0.3);
                        region.Threshold = Math.Max(region.Threshold, mean);
                        for (var i = 0; i < region.Values.Count; i++)
                        {
                            var factor = 1.0;
                            if (region.Values[i] < lower)
                            {
                                factor = Avg;
                            }
                            else if (region.Values[i] >= lower && region.Values[i] <= region.Threshold)
                            {
                                // Unlike ComputeFalloffWeights, this ramp goes fully from Avg to
                                // 1, so the factor is continuous at the threshold. For Avg 0.75
                                // and t = 0.5 the factor is 0.875.
                                factor = Avg + (1 - Avg) * ((region.Values[i] - lower) / (region.Threshold - lower));
                            }
                            NewWeighs[i] *= factor;
                        }
                        
                    }else if (entry.Value == TraceData.Anchor.End)
                    {
                        var region = new ConvexRegion();
                        // @base is 2 - Avg, the mirror of Avg above 1. For Avg 0.75 it is 1.25.
                        var @base = 1 - Avg + 1;
                        var sources = new List<int>
                        {
                        entry.Key
                        };
                        // End regions have no lower band: the factor falls only from @base at
                        // field value 0 to 1 at the threshold.
                        region.Threshold = 0.9 * LocalWeighs[entry.Key];
                        region.Values = MeshSolver.ComputeNormalizedFieldExcept(handle, sources);
                        var mean = LocalWeighs.Where(region.IsAtOrBelow).ToList().Average();
                        region.Threshold = Math.Max(region.Threshold, mean);
                        for (var i = 0; i < region.Values.Count; i++)
                        {
                            var factor = 1.0;
                            if (region.Values[i] <= region.Threshold)
                            {
                                // For @base 1.25 and a field value at half the threshold: 1.25 -
                                // 0.25*0.5 = 1.125. This raises weights near End vertices above 1.
                                factor = @base - ((@base - 1) * (region.Values[i] / region.Threshold));
                            }
                            NewWeighs[i] *= factor;
                        }
                    }
                }
                for (var i = 0; i < NewWeighs.Count; i++)
                {
                    // The floor at Avg does not cap the End boosts, so results can exceed 1.
                    if (NewWeighs[i] < Avg)
                    {
                        NewWeighs[i] = Avg;
                    }
                }
                return NewWeighs;
            }



            public static (PolyLine3d, List<double>) BuildPolylineRing(DMesh3 mesh, List<double> LocalWeighs, int vid)
            {
                // Lower and upper clamps for the per-point size written into the returned list.
                const double var0 = 0.3; const double var1 = 0.5;


                var circle = new PolyLine3d();
                var circlelist = new List<double>();//围成的圆

                

                var base_weigh = LocalWeighs[vid];
                // Size is weight/15 clamped to [0.3,0.5]. Weight 4.5 gives 0.3 and weight 9 gives
                // 0.5.
                var t_size = base_weigh / 15.0; if (t_size < var0) t_size = var0;//保证数值不超出范围
                else if (t_size > var1) t_size= var1;

                // One spoke pair per unit of weight, rounded up. Weight 4.5 gives 5 spokes, ring
                // offset 1.8 and radius 0.9.
                var sidenum = (int)Math.Ceiling(base_weigh);
                var r1 = base_weigh * 0.4;
                var r = r1/2;
                var normal = (Vector3d)mesh.GetVertexNormal(vid);
                normal.Normalize();
                var normal_ = new Vector3d(-normal.x, -normal.y, -normal.z);
                var p = mesh.GetVertex(vid);
                // The centre is first tried at 0.4*weight along the vertex normal.
                var test = p + normal * r1;//外法向
                //判断新圆圆心是否在外部
                if (Math.Abs(mesh.WindingNumber(test)) < 0.25)
                    test = p + normal_ * r1;
                // The circle lies in the plane perpendicular to the vertex normal, whichever side
                // the centre was placed on.
                var ring = GeometryExtensions.CreateCircle(test, normal, r);

                // The path starts at the centre, crosses each diameter, and ends back at the
                // centre.
                circle.AppendVertex(ring.Center);
                // The loop runs sidenum+1 times, so the last pair repeats the first angle. Each
                // step appends a point and its opposite point, which draws spokes through the
                // centre rather than a rim.
                for (int i = 0; i <= sidenum; i++)
                {
                    var theta1 = (i * Math.PI * 2) / sidenum;
                    var theta2 = ((theta1 + Math.PI) % (Math.PI * 2));
                    var point1 = ring.SampleRad(theta1);
                    var point2 = ring.SampleRad(theta2);
                    circle.AppendVertex(point1);
                    circle.AppendVertex(point2);
                }
                circle.AppendVertex(ring.Center);
                // Resampling to segments of length 1.0 happens before sizes are assigned, so the
                // size list matches the final vertex count.
                circle = GeometryExtensions.SubdivideBySegmentLength(circle, 1.0);
                foreach (var _ in circle.Vertices)
                {
                    circlelist.Add(t_size);
                }

                return (circle, circlelist);
            }



            /// <summary>
            /// Like BuildPolylineRing, but for many vertices, with a larger offset, a fixed inward
            /// side, no centre points and no resampling.
            /// </summary>
            public static List<(PolyLine3d, List<double>)> BuildPolylineRings(DMesh3 mesh, List<double> LocalWeighs, List<int> badlist) 
            {
                const double var0 = 0.35; const double var1 = 0.5;

                var tSizes = new List<(PolyLine3d, List<double>)>();
                foreach (var i in badlist)
                {

                    var circle = new PolyLine3d();
                    var circlelist = new List<double>();//围成的圆

                  

                    var base_weigh = LocalWeighs[i];
                    var t_size = base_weigh / 15.0;
                    // Clamped to [0.35,0.5]. Weight 9 gives 0.6, clamped to 0.5.
                    if (t_size < var0) t_size = var0;
                    else if (t_size > var1) t_size = var1;
                    var sideNum = (int)Math.Ceiling(base_weigh);
                    var r1 = base_weigh * 0.5;
                    var r = r1 / 2;
                    var normal = (Vector3d)mesh.GetVertexNormal(i);
                    // The normal is negated before it is normalized, so the ring sits against the
                    // vertex normal with no winding-number test.
                    normal = new Vector3d(-normal.x, -normal.y, -normal.z);
                    normal.Normalize();

                    var circle1 = GeometryExtensions.CreateCircle(mesh.GetVertex(i) + normal * (r1), normal, r);

                    // Each iteration appends two points and two sizes, so the polyline and size
                    // list have equal length 2*(sideNum+1).
                    for (int j = 0; j <= sideNum; j++)
                    {
                        var theta1 = (j * Math.PI * 2) / sideNum;
                        var theta2 = (theta1 + Math.PI) % (Math.PI * 2);
                        var point1 = circle1.SampleRad(theta1);
                        var point2 = circle1.SampleRad(theta2);
                        circle.AppendVertex(point1);
                        circlelist.Add(t_size);
                        circle.AppendVertex(point2);
                        circlelist.Add(t_size);
                    }



                    tSizes.Add((circle, circlelist));



                }
                return tSizes;
            }


            /// <summary>
            /// Returns two parallel lists: an extremum type code and the vertex id for each vertex
            /// whose neighbours all sit on one side of its weight.
            /// </summary>
            public static (List<int>, List<int>) FindExtremaVertices(DMesh3 mesh, List<double> LocalWeighs, bool checkIsBoundary = true)
            {
                // Each vertex id is visited once by the loop, so this set only records vertices
                // already processed.
                var used = new HashSet<int>();
                var badlist = new List<Tuple<double, int, int>>();
                foreach (var vid in mesh.VertexIndices())

                {
                    var isBoundary = mesh.IsBoundaryVertex(vid);
                    var b1 = used.Contains(vid);
                    // Boundary vertices are skipped only when checkIsBoundary is true; otherwise
                    // they can be reported with their own type codes.
                    var b2 = checkIsBoundary && isBoundary;
                    if (!(b1 || b2))
                    {
                        used.Add(vid);
                        var vismap = mesh.VtxVerticesItr(vid).ToArray();
                        var num = vismap.Length;

                        if (num != 0)
                        {
                            var numMap = new int[num];
                            var countnum = 0;

                            for (var i = 0; i < num; i++)
                            {
                                // 1 marks a neighbour with a strictly larger weight, 0 a neighbour
                                // with an equal or smaller one.
                                numMap[i] = LocalWeighs[vismap[i]] > LocalWeighs[vid] ? 1 : 0;

                            }

                            for (var i = 0; i < num; i++)
                            {
                                // Counts 0/1 changes between consecutive neighbours, wrapping
                                // around, in the order VtxVerticesItr yields them.
                                if (numMap[i] != numMap[(i + 1) % num]) countnum++;
                            }
                            if (countnum != 2)
                            {
                                var velocity = LocalWeighs[vid];
                                // Only zero changes is recorded: every neighbour is higher, or
                                // none is. Other non-two counts are dropped.
                                if (countnum == 0)
                                {
                                    // All neighbours higher means a local minimum, type 0, or 4 on
                                    // the boundary. Otherwise no neighbour is higher, a maximum or
                                    // plateau, type 1, or 5 on the boundary.
                                    var type = numMap[0] == 1
                                        ? isBoundary ? 4 : 0
                                        : (isBoundary ? 5 : 1);
                                    badlist.Add(new Tuple<double, int, int>(velocity, type, vid));
                                 
                                }
                            }
                        }
                    }
                }
                var bad = new List<int>();
                var extre= new List<int>();
                foreach (var badVertex in badlist)
                {
                    bad.Add(badVertex.Item2);
                    extre.Add(badVertex.Item3);
                }

                return (bad, extre);
            }


            public static DMesh3 PrepareNormalizedMesh(DMesh3 mesh)
            {
                // Welding can return a different mesh object, so callers must use the returned
                // mesh.
                mesh = MeshSplitter.VertexWelder.WeldVerticesWithinTolerance(mesh, 1e-6f);
                // Normals are created with a placeholder Y axis and then replaced by QuickCompute.
                mesh.EnableVertexNormals(Vector3f.AxisY);
                MeshNormals.QuickCompute(mesh); //计算每一个顶点的法向量  

                return mesh;
            }

            public static DMesh3 SubdivideBoundaryTriangles(DMesh3 mesh)
            {
                mesh.CheckValidity(false);
                // Works on a copy, so the input mesh is not changed by the splits below.
                var newmesh = new DMesh3(mesh, false, true, true, true);
                newmesh.CheckValidity(false);
                var boundaryTris = new List<int>();
                // Triangles are gathered first and split afterwards, so the triangle set is not
                // changed while it is being iterated.
                foreach (var triId in newmesh.TriangleIndices())
                {
                    var tri = newmesh.GetTriangle(triId);
                    // Selects triangles whose three corners all lie on the boundary; a centre
                    // vertex gives each of them an interior vertex.
                    if (newmesh.IsBoundaryVertex(tri.a) && newmesh.IsBoundaryVertex(tri.b) &&
                        newmesh.IsBoundaryVertex(tri.c))
                    {
                        boundaryTris.Add(triId);
                    }
                }

                foreach (var triId in boundaryTris)
                {
                    var nV5 = newmesh.GetTriangle(triId);
                    var center = (newmesh.GetVertex(nV5.a) + newmesh.GetVertex(nV5.b) + newmesh.GetVertex(nV5.c)) / 3;
                    var vertId = newmesh.AppendVertex(center);
                    // The triangle is removed without removing its vertices, which the three new
                    // fan triangles reuse.
                    newmesh.RemoveTriangle(triId, false, true);
                    newmesh.AppendTriangle(nV5.a, nV5.b, vertId);
                    newmesh.AppendTriangle(nV5.b, nV5.c, vertId);
                    newmesh.AppendTriangle(nV5.c, nV5.a, vertId);
                }
                newmesh.CheckValidity(false);

                // A compact copy renumbers vertices and triangles densely before welding.
                return MeshSplitter.VertexWelder.WeldVerticesWithinTolerance(new DMesh3(newmesh, true, true, true, true), 1e-6f);
            }

            /// <summary>
            /// Unlike SubdivideBoundaryTriangles, this changes the input mesh in place before
            /// returning a welded compact copy.
            /// </summary>
            public static DMesh3 SplitBoundaryEdges(DMesh3 mesh)
            {
                var edgeIds = new List<int>();
                foreach (var edgeid in mesh.EdgeIndices()) { 
                    var edgeV = mesh.GetEdgeV(edgeid);
                    int va = edgeV.a, vb = edgeV.b;
                    var edgeT = mesh.GetEdgeT(edgeid);
                    int ta = edgeT.a, tb = edgeT.b;
                    // Edges with only one triangle are boundary edges and are skipped. Only
                    // interior edges that join two boundary vertices are split.
                    if (ta == -1 || tb == -1) continue;
                    if (mesh.IsBoundaryVertex(va) && mesh.IsBoundaryVertex(vb))
                    {
                        edgeIds.Add(edgeid);
                    }
                }
                var carbon = new DMesh3.EdgeSplitInfo();
                foreach (var edgedId in edgeIds)
                {
                    // Ids are checked again because splitting changes the mesh between collecting
                    // an id and using it.
                    if (mesh.IsEdge(edgedId))
                        mesh.SplitEdge(edgedId,out carbon,0.5);
                }
                // Throws if the splits left the mesh invalid, before the copy is made.
                mesh.CheckValidity(false, FailMode.Throw);

                return MeshSplitter.VertexWelder.WeldVerticesWithinTolerance(new DMesh3(mesh, true, true, true, true), 1e-6f);
            }

            public static IntPtr ComputeMeshHandle(DMesh3 mesh)
            {
                var o = IntPtr.Zero;
                // A null or vertex-free mesh yields IntPtr.Zero instead of calling native code.
                if (mesh == null || mesh.VertexCount == 0)
                {
                    return o;
                }
                
                o = MeshSolver.ExportMeshToNative(mesh);
                
                return o;
            }


            /// <summary>
            /// Flattens vertices to xyz triples and triangles to index triples. The indices are
            /// vertex ids, so they match positions in the vertex array only for compact meshes.
            /// </summary>
            public static (double[], int[]) ExtractMeshArrays(DMesh3 mesh)
            {
                var vs = new List<double>();
                var ties = new List<int>();
                foreach (var vertex in mesh.Vertices())
                {
                    vs.Add(vertex.x);
                    vs.Add(vertex.y);
                    vs.Add(vertex.z);
                }
                foreach (var tri in mesh.Triangles())
                {
                    ties.Add(tri.a);
                    ties.Add(tri.b);
                    ties.Add(tri.c);
                }
                var v = vs.ToArray();
                var t = ties.ToArray();
                return (v, t);
            }
            public static DMesh3 BuildMeshFromArrays(double[] v, int[] t)
            {
                // Inverse of ExtractMeshArrays: normals are enabled, while colors, UVs and groups
                // are not. Both array lengths are read in steps of three.
                var o = new DMesh3(true, false, false, false);
                for (var i = 0; i < v.Length; i += 3)
                {
                    var vertex = new Vector3d(v[i], v[i + 1], v[i + 2]);
                    o.AppendVertex(vertex);
                }
                for (var i = 0; i < t.Length; i += 3)
                {
                    var tri = new Index3i(t[i], t[i + 1], t[i + 2]);
                    o.AppendTriangle(tri);
                }
                return o;
            }
            /// <summary>
            /// Plain mean of the points, not a bounding-box centre. [(0,0,0),(2,4,6)] gives
            /// (1,2,3). A null or empty list gives zero.
            /// </summary>
            public static Vector3d AverageBoundsPoint(List<Vector3d> points)
            {
                if (points == null || points.Count == 0)
                    return Vector3d.Zero;

                var x = points.Average(p => p.x);
                var y = points.Average(p => p.y);
                var z = points.Average(p => p.z);

                return new Vector3d(x, y, z);
            }

            /// <summary>
            /// Same mean for Vec3 points, with the same zero result for null or empty input.
            /// </summary>
            public static Vec3 AverageBoundsPoint(List<Vec3> points)
            {
                if (points == null || points.Count == 0)
                    return Vec3.Zero;

                var x = points.Average(p => p.X);
                var y = points.Average(p => p.Y);
                var z = points.Average(p => p.Z);

                return new Vec3(x, y, z);
            }

            /// <summary>
            /// Scales each vector to unit length. (3,0,4) becomes (0.6,0,0.8), and a zero vector
            /// gives NaN components.
            /// </summary>
            public static List<Vector3d> GroupSectionsByLayer(List<Vector3d> vectors)
            {
                var result = new List<Vector3d>(vectors.Count);
                for (var i = 0; i < vectors.Count; i++)
                {
                    var vector = vectors[i];
                    var length = Math.Sqrt(vector.x * vector.x + vector.y * vector.y + vector.z * vector.z);
                    result.Add(new Vector3d(vector.x / length, vector.y / length, vector.z / length));
                }
                return result;
            }

            //生成截面
            public static List<PolyLine3d> ExtractIsoPolylines(DMesh3 mesh, List<double> values, int y_step, bool isconnected = false, double MinSize = 0.05, bool ifsmooth = true)
            {
                var slicer = new HeightSlicer();
                
                slicer.Mesh = mesh;

                // The field is stored in each vertex's UV y component, indexed by vertex id, and
                // this changes the caller's mesh.
                slicer.Mesh.EnableVertexUVs(new Vector2f(0, 0));

                foreach (var vertexID in slicer.Mesh.VertexIndices())
                {
                    var uv = new Vector2f(0, (float)values[vertexID]);

                    slicer.Mesh.SetVertexUV(vertexID, uv);

                }
                var hasUVs = slicer.Mesh.HasVertexUVs;
                // One slot per level: y_step+1 evenly spaced levels plus the maximum gives
                // y_step+2.
                slicer.Slices = new List<Line3d>[y_step+2];
                if (!hasUVs)
                {
                    return new List<PolyLine3d>();
                }
                // Levels are kept 0.001 inside the extremes. For range 0..1 and y_step 3 the
                // levels are 0.001, 0.2505, 0.5, 0.7495 and 0.999.
                var min = values.Min() + 0.001;
                var max = values.Max() - 0.001;
                var yy = (max - min) / (y_step + 1);
                slicer.Heights = new List<double>();
                for (var i = 0; i < y_step + 1; i++)
                {
                    slicer.Heights.Add(min + i * yy);
                }
                slicer.Heights.Add(max);


                // Each level index is passed to SliceAt on a worker thread, and Slices has one
                // entry per index.
                Parallel.For(0, slicer.Heights.Count, slicer.SliceAt);


                var candidates = new List<PolyLine3d>();
                if (isconnected)
                {
                    for (var line = 0; line < slicer.Slices.Length; line++)
                    {
                        var slice = slicer.Slices[line];
                        var joined = JoinIntoPolylines(slice, 0.001);
                        foreach (var polyline3D in joined)
                        {
                            // In connected mode only polylines that close within 1e-4 are kept.
                            if (GeometryExtensions.IsClosed(polyline3D, 0.0001))
                                candidates.Add(polyline3D);

                        }

                    }
                }
                else
                {
                    for (var i = 0; i < slicer.Slices.Length; i++)
                    {
                        var slice = slicer.Slices[i];
                        var joined = JoinIntoPolylines(slice, 0.001);
                        foreach (var polyline in joined)
                        {

                            candidates.Add(polyline);

                        }
                    }

                }
                var polylines = new List<PolyLine3d>();
                foreach (var poly in candidates)
                {
                    // Keeps polylines with more than 3 vertices and length of at least MinSize.
                    if (poly.VertexCount>3 && !(GeometryExtensions.GetLength(poly) < MinSize))
                    {
                        polylines.Add(poly);
                    }

                }

                if (ifsmooth)
                {
                    for (var i = 0; i < polylines.Count; i++)
                    {
                        // MinSize is reused as the simplification tolerance, and only the
                        // simplified polyline is kept.
                        var simplified = SimplifyPolyline(polylines[i], MinSize, out _);
                        polylines[i] = simplified.Item1;
                    }
                }
                return polylines;
            }


            /// <summary>
            /// Same levels as ExtractIsoPolylines but inset by 0.01. Only the polyline with the
            /// most vertices at each level is kept, and it is closed.
            /// </summary>
            public static List<PolyLine3d> ExtractIsoPolylinesParallel(DMesh3 mesh, List<double> values, int y_step, bool isconnected = false, double MinSize = 0.05, bool ifsmooth = true)
            {
                var builder = new IsoContourBuilder();
                builder.Mesh = mesh;
                builder.VertexValues = values;
                // Unlike ExtractIsoPolylines, values are handed to the builder rather than written
                // into UVs here.
                builder.Mesh.EnableVertexUVs(new Vector2f(0, 0));
                var hasUVs = builder.Mesh.HasVertexUVs;
                builder.Slices = new List<Line3d>[y_step + 2];
                if (!hasUVs)
                {
                    return new List<PolyLine3d>();
                }
                var min = builder.VertexValues.Min() + 0.01;
                var max = builder.VertexValues.Max() - 0.01;
                var yy = (max - min) / (y_step + 1);
                builder.Values = new List<double>();
                for (var i = 0; i < y_step + 1; i++)
                {
                    builder.Values.Add(min + i * yy);
                }
                builder.Values.Add(max);
                Parallel.For(0, builder.Values.Count, builder.SliceAt);
                var polylines = new List<PolyLine3d>();
                for (var line = 0; line < builder.Slices.Length; line++)
                {
                    var slice = builder.Slices[line];
                    var joined = JoinIntoPolylines(slice, 0.001);
                    // Ties in vertex count keep the first polyline in join order. An empty level
                    // gives null and is skipped.
                    var poly1 = joined.OrderByDescending(x => x.VertexCount).ToList().FirstOrDefault();
                    if (poly1 != null && poly1.VertexCount > 3)
                    {
                        if (!(GeometryExtensions.GetLength(poly1) < MinSize))
                        {
                            GeometryExtensions.CloseLoop(poly1);
                            if (ifsmooth)
                            {
                                var polyline3D1 = SimplifyPolyline(poly1, MinSize, out _).Item1;
                                // Simplifying can open the loop or shorten it, so it is closed
                                // again and the size checks are repeated.
                                GeometryExtensions.CloseLoop(polyline3D1);
                                if (polyline3D1.VertexCount > 3 && GeometryExtensions.GetLength(polyline3D1) >= MinSize)
                                    polylines.Add(polyline3D1);
                            }
                            else
                                polylines.Add(poly1);
                        }
                    }
                }

                return polylines;
            }


            /// <summary>
            /// Walks an edge chain from startVertex and returns the far endpoint of each edge
            /// taken. The start point itself is not included.
            /// </summary>
            private static List<Vector3d> TraceContour(Vector3d origin, int startVertex, BoundaryEdge start, Dictionary<int, List<BoundaryEdge>> edges, HashSet<BoundaryEdge> visited,
                bool vs)
            {
                var walker = new ContourWalker();
                walker.Excluded = start;
                walker.Visited = visited;
                var points = new List<Vector3d>();
                var vertex = startVertex;
                while (true)
                {
                    // edges must hold an entry for each vertex reached, or the dictionary indexer
                    // throws. The walker's Accepts decides which edges are eligible.
                    var candidates = edges[vertex].Where(walker.Accepts).ToList();
                    if (candidates.Count == 0)
                        break;
                    var edge = candidates[0];
                    // Marking the edge visited before stepping keeps the walk from reusing it.
                    // Excluded holds the edge just taken.
                    walker.Visited.Add(edge);
                    if (edge.StartVertex == vertex)
                    {
                        points.Add(edge.EndPoint);
                        vertex = edge.EndVertex;
                    }
                    else
                    {
                        points.Add(edge.StartPoint);
                        vertex = edge.StartVertex;
                    }

                    walker.Excluded = edge;
                }
                return points;
            }


            /// <summary>
            /// Sorts the caller's values list in place as a side effect.
            /// </summary>
            public static List<double> BuildRangeSamples(List<double> values, List<double> splits)
            {
                var range = new RangeSplitter();
                range.Low = values.Min();
                range.High = values.Max();
                values.Sort();

                // The step is the range divided by count+1. For values 0..10 with 4 entries, the
                // step is 2.
                var step = (range.High - range.Low) / (values.Count + 1);
                // Splits are filtered by the range, deduplicated and sorted before the recursive
                // subdivision.
                var inside = splits.Where(range.Contains2).Distinct().OrderBy(it => it).ToList();
                return SubdivideRange(range.Low, range.High, inside, step);
            }


            /// <summary>
            /// Returns ascending samples from left to right inclusive, with every split in ss that
            /// lies strictly inside taken as an exact sample.
            /// </summary>
            private static List<double> SubdivideRange(double left, double right, List<double> ss, double yInterval)
            {
                foreach (var split in ss)
                {
                    // The first split strictly inside the interval cuts it in two. The full ss
                    // list is passed down, and each half ignores splits outside itself.
                    if (split > left && split < right)
                    {
                        var lowerPart = SubdivideRange(left, split, ss, yInterval);
                        var upperPart = SubdivideRange(split, right, ss, yInterval);
                        // Both halves contain the split point, so the copy that starts the upper
                        // half is dropped when the two values are exactly equal.
                        if (upperPart.Count > 0 && lowerPart.Count > 0 && upperPart[0] == lowerPart[lowerPart.Count - 1])
                        {
                            upperPart.RemoveAt(0);
                        }
                        lowerPart.AddRange(upperPart);
                        return lowerPart;
                    }
                }
                // With no inner split, the interval is cut into ceil(length/yInterval) equal
                // parts. Left 0, right 1 and interval 0.3 give 4 parts: 0, 0.25, 0.5, 0.75, 1.
                var segments = (int)Math.Ceiling((right - left) / yInterval);
                var sampleCount = segments + 1;
                var samples = new List<double>();
                var delta = (right - left) / ((double)segments);
                for (var i = 0; i < sampleCount; i++)
                {
                    samples.Add(left + i * delta);
                }
                return samples;
            }

            public static void NudgeDuplicateValues(ref List<double> values, List<double> taken, double step = 0.00000001)
            {
                // 修正高度，防止在高度周围过拟合
                // 方案 给Z轴坐标添加波动
                var fiftan = new HashSet<double>(taken);
                // Only collisions with taken are checked. Two values nudged to the same result are
                // not separated from each other.
                for (var index = 0; index < values.Count; index++)
                {
                    var value = values[index];
                    if (fiftan.Contains(value))
                    {
                        var shifted = value;
                        // Adds step repeatedly until the value is no longer in taken.
                        while (fiftan.Contains(shifted))
                        {
                            shifted += step;
                        }
                        values[index] = shifted;
                    }
                }
            }

            public static List<TraceData.Graph> SampleSurfacePoints(DMesh3 mesh, List<double> weigh = null, int sigma = 100, bool isversa = false, double mindensity = 0.05,
                bool needsmooth = true, bool needDimension = true)
            {
                var ist = new ContourBuilder();
                ist.Mesh = mesh;
                ist.VertexValues = weigh;
                ist.MinLength = mindensity;
                ist.OpenOnly = isversa;
                // The AABB tree is built on the mesh before contouring.
                ist.Tree = new DMeshAABBTree3(ist.Mesh, false);
                ist.Tree.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);
                // The result of this call is not stored. Only the region classification below
                // supplies data to the builder.
                MeshSolver.BuildWeightedIndices(ist.Mesh, ist.VertexValues);
                var (normals, _) = MeshSolver.ClassifyMeshRegions(ist.Mesh, ist.VertexValues, true);
                ist.Normals = normals;//获取每一个点的法相量（单位化）
                // The null or count check runs after the two solver calls, so those calls receive
                // weigh as given.
                if (ist.VertexValues == null || ist.VertexValues.Count != ist.Mesh.VertexCount) throw new ArgumentException(StringTable.CachedText215());
                // sigma levels spaced over the value range. Values 0..99 with sigma 100 give
                // spacing 1 and origin 0.5, half a spacing above the minimum.
                ist.Spacing = (ist.VertexValues.Max() - ist.VertexValues.Min()) / (sigma - 1.0);
                ist.Origin = ist.VertexValues.Min() + 0.5 * ist.Spacing;
                ist.Heights = Enumerable.Range(0, sigma).Select(ist.LevelValue).ToList();
                ist.Heights.Sort();
                ist.Results = new ConcurrentBag<TraceData.Graph>();
                // Contours are built in parallel into a ConcurrentBag, whose order is undefined,
                // so results are sorted by level before returning.
                Parallel.For(0, ist.Heights.Count, ist.BuildContours);
                return ist.Results.OrderBy(graph => graph.GetLevel()).ToList();
            }
        }
    }





}
