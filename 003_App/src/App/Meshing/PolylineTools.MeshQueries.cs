#nullable enable
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Text;

namespace App.Meshing {
    /// <summary>
    /// Geometry helper functions
    /// </summary>
    public partial class CurveLib {
        /// <summary>
        /// mesh and polyline tools
        /// </summary>
        public partial class PolylineTools {
            /// <summary>
            /// slices the mesh into contours at evenly spaced heights and keeps the longest one
            /// </summary>
            /// <param name="mesh">mesh to slice</param>
            /// <param name="heights">z values of the points of the mesh (used to find min and max)</param>
            /// <param name="curveCnt">number of curves that will be generated</param>
            /// <param name="useBoundaries">bool indicating to keep only closed contours</param>
            /// <param name="angleCnstr">minimum contour length, also used as simplification tolerance</param>
            /// <param name="fuseRipple">bool to indicate if simplify or not</param>
            /// <returns>curve list and the slice lines of every height</returns>
            public static Tuple<List<g4.PolyLine3d>, List<g4.Line3d>[]> SliceIsocurves(g4.DMesh3 mesh, List<double> heights, int curveCnt, bool useBoundaries = false, double angleCnstr = 0.05, bool fuseRipple = true) {

                ContourSliceState tc = new();
                tc.Mesh = mesh;

                tc.Mesh.EnableVertexUVs(new g4.Vector2f(0, 0));

                foreach (int vid in tc.Mesh.VertexIndices())
                {
                    g4.Vector2f uv = new g4.Vector2f(0, (float)heights[vid]);
                    tc.Mesh.SetVertexUV(vid, uv);
                }

                bool hasUvs = tc.Mesh.HasVertexUVs;

                tc.Slices = new List<g4.Line3d>[curveCnt + 2];

                if (!hasUvs)
                {
                    return Tuple.Create(new List<g4.PolyLine3d>(), tc.Slices);
                }

                double minZ = heights.Min() + 0.001;
                double maxZ = heights.Max() - 0.001;

                double interval = (maxZ - minZ) / (curveCnt + 1);

                tc.Heights = new List<double>();

                for (int i = 0; i < curveCnt + 1; i++)
                {
                    tc.Heights.Add(minZ + i * interval);
                }
                tc.Heights.Add(maxZ);

                Parallel.For(0, tc.Heights.Count, tc.SliceAt);

                var polylines = new List<g4.PolyLine3d>();

                if (useBoundaries)
                {
                    for (int i = 0; i < tc.Slices.Length; i++)
                    {
                        var comps = JoinIntoPolylines(tc.Slices[i], 0.001);

                        foreach (var comp in comps)
                        {
                            if (GeometryExtensions.IsClosed(comp, 0.0001))
                            {
                                polylines.Add(comp);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < tc.Slices.Length; i++)
                    {
                        var comps = JoinIntoPolylines(tc.Slices[i], 0.001);

                        foreach (var comp in comps)
                        {
                            polylines.Add(comp);
                        }
                    }
                }

                var contour = polylines.OrderByDescending(x => GeometryExtensions.GetLength(x)).FirstOrDefault();

                var curves = new List<g4.PolyLine3d>();
                if (contour != null && contour.Count() > 3 && GeometryExtensions.GetLength(contour) >= angleCnstr)
                {
                    GeometryExtensions.CloseLoop(contour);

                    if (fuseRipple)
                    {
                        var simplifedContour = SimplifyPolyline(contour, angleCnstr, out bool ind);
                        GeometryExtensions.CloseLoop(simplifedContour.Item1);
                        curves.Add(simplifedContour.Item1);
                    }
                    else
                    {
                        curves.Add(contour);
                    }

                }

                return Tuple.Create(curves, tc.Slices);
            }

            /// <summary>
            /// slices the mesh into contours at the middle of evenly spaced height bands
            /// </summary>
            /// <param name="mesh">mesh to slice</param>
            /// <param name="heights">z values of the points of the mesh (used to find min and max)</param>
            /// <param name="curveCnt">number of curves that will be generated</param>
            /// <param name="useBoundaries">bool indicating to keep only closed contours</param>
            /// <param name="angleCnstr">minimum contour length</param>
            /// <returns>curve list</returns>
            public static List<g4.PolyLine3d> SliceIsocurveList(g4.DMesh3 mesh, List<double> heights, int curveCnt, bool useBoundaries = false, double angleCnstr = 0.05) {

                ContourBandState state = new();
                state.Mesh = mesh;

                state.Mesh.EnableVertexUVs(new g4.Vector2f(0, 0));

                foreach (int vid in state.Mesh.VertexIndices())
                {
                    g4.Vector2f uv = new g4.Vector2f(0, (float)heights[vid]);
                    state.Mesh.SetVertexUV(vid, uv);
                }

                bool hasUvs = state.Mesh.HasVertexUVs;

                if (!hasUvs)
                {
                    return new List<g4.PolyLine3d>();
                }

                double minZ = heights.Min() + 0.001;
                double maxZ = heights.Max() - 0.001;

                double interval = (maxZ - minZ) / (curveCnt + 1);

                state.Slices = new List<g4.Line3d>[curveCnt + 2];

                var intervalEdges = new List<double>();
                state.Heights = new List<double>();

                for (int i = 0; i < curveCnt + 1; i++)
                {
                    double intval = minZ + i * interval;
                    intervalEdges.Add(intval);
                }
                intervalEdges.Add(maxZ);

                for (int i = 0; i < intervalEdges.Count - 1; i++)
                {
                    double min = intervalEdges[i];
                    double max = intervalEdges[i + 1];

                    double mean = (min + max) / 2.0;
                    state.Heights.Add(mean);
                }

                Parallel.For(0, state.Heights.Count, state.SliceAt);

                var polylines = new List<g4.PolyLine3d>();

                if (useBoundaries)
                {
                    for (int i = 0; i < state.Slices.Length; i++)
                    {
                        var comps = JoinIntoPolylines(state.Slices[i], 0.001);

                        foreach (var comp in comps)
                        {
                            if (GeometryExtensions.IsClosed(comp, 0.0001))
                            {
                                polylines.Add(comp);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < state.Slices.Length; i++)
                    {
                        var comps = JoinIntoPolylines(state.Slices[i], 0.001);

                        foreach (var comp in comps)
                        {
                            polylines.Add(comp);
                        }
                    }
                }

                var curves = new List<g4.PolyLine3d>();

                foreach (var curve in polylines)
                {

                    if (curve.Count() > 3 && GeometryExtensions.GetLength(curve) >= angleCnstr)
                    {
                        curves.Add(curve);
                    }
                }

                return curves;
            }


            /// <summary>
            /// Finds the boundary edges and the edges whose adjacent face normals deviate by at least the given angle
            /// </summary>
            /// <param name="mesh">mesh to slice</param>
            /// <param name="angleDeg">normal angle deviation cut value</param>
            /// <returns>line of smooth cut and the index of cutting edges</returns>
            public static (List<g4.Line3d>, List<int>) FindCreaseEdges(g4.DMesh3 mesh, double angleDeg) {
                if (mesh.IsCompact == false)
                {
                    mesh.CompactInPlace();
                }

                List<g4.Vector3d> normals = new List<g4.Vector3d>();
                for (int i = 0; i < mesh.MaxTriangleID; i++)
                {
                    if (mesh.IsTriangle(i))
                    {
                        normals.Add(mesh.GetTriNormal(i));
                    }
                    else
                    {
                        normals.Add(g4.Vector3d.Zero); // Add placeholder for non-existent triangles
                    }
                }
                double angleRad = MathNet.Numerics.Trig.DegreeToRadian(angleDeg);
                var lines = new List<g4.Line3d>();

                var indices = new List<int>();
                foreach (g4.Index4i edge in mesh.Edges())
                {
                    //boundary edge without a second adjacent triangle
                    if (edge.d == -1 || edge.c == -1)
                    {
                        indices.Add(mesh.FindEdge(edge.a, edge.b));
                        var line = new g4.Line3d(mesh.GetVertex(edge.a), mesh.GetVertex(edge.b) - mesh.GetVertex(edge.a));
                        lines.Add(line);
                        continue;
                    }

                    var triA = normals[edge.c];
                    var triB = normals[edge.d];

                    g4.Vector3d normalA = triA;
                    g4.Vector3d normalB = triB;

                    if (normalA.AngleR(normalB) >= angleRad)
                    {
                        indices.Add(mesh.FindEdge(edge.a, edge.b));
                        var line = new g4.Line3d(mesh.GetVertex(edge.a), mesh.GetVertex(edge.b) - mesh.GetVertex(edge.a));
                        lines.Add(line);
                    }
                }

                return (lines, indices);
            }

            /// <summary>
            /// Generates a cylinder mesh with default parameters
            /// </summary>
            /// <param name="isCapped">create an open or closed cylinder mesh</param>
            /// <returns>gemometry mesh</returns>
            public static g4.DMesh3 CreateCylinderMesh(bool isCapped) {
                var mesh = new g4.DMesh3(true);
                if (isCapped)
                {
                    var gen = new g4.CappedCylinderGenerator();
                    gen.Generate();
                    mesh = gen.MakeDMesh();


                }
                else
                {
                    var gen = new g4.OpenCylinderGenerator();
                    gen.Generate();
                    mesh = gen.MakeDMesh();


                }
                return mesh;
            }

            /// <summary>
            /// Generates a sphere mesh with NormalizedCube
            /// </summary>
            /// <returns>gemometry mesh</returns>
            public static g4.DMesh3 CreateSphereMesh() {
                var mesh = new g4.DMesh3(true);

                var gen = new g4.Sphere3Generator_NormalizedCube();
                gen.Generate();
                mesh = gen.MakeDMesh();


                return mesh;
            }

            /// <summary>
            /// Generates a predifined 3dmesh from overload
            /// </summary>
            /// <param name="meshType">gemometry type</param>
            /// <returns>gemometry mesh</returns>
            public static g4.DMesh3 CreateNamedMesh(string meshType) {
                var mesh = new g4.DMesh3(true);

                switch (meshType.ToLower())
                {
                    case var value when value == StringTable.CachedText304():
                        mesh = CreateSphereMesh();
                        break;

                    case var value when value == StringTable.CachedText305():
                        mesh = CreateCylinderMesh(false);
                        break;

                    case var value when value == StringTable.CachedText306():
                        mesh = CreateCylinderMesh(true);
                        break;

                    default:
                        // Do nothing
                        break;
                }

                return mesh;
            }
            /// <summary>
            /// convert record polyline to geometry4 polyline
            /// </summary>
            /// <param name="polyline">record polyline</param>
            /// <returns>geometry4 polyline</returns>
            public static g4.PolyLine3d ToPolyline(TraceData.Layer polyline) {
                g4.PolyLine3d poly = new g4.PolyLine3d();

                foreach (var vertex in polyline.GetChannels())
                {
                    var p = new g4.Vector3d(vertex.GetScaleX(), vertex.GetScaleY(), vertex.GetScaleZ());
                    poly.AppendVertex(p);
                }

                return poly;

            }
            /// <summary>
            /// convert record polylines to geometry4 polylines
            /// </summary>
            /// <param name="polylines">record polylines</param>
            /// <returns>geometry4 polylines</returns>
            public static List<g4.PolyLine3d> ToPolylines(List<TraceData.Layer> polylines) {
                var polies = new List<g4.PolyLine3d>();

                foreach (var polyline in polylines)
                {
                    polies.Add(ToPolyline(polyline));
                }

                return polies;
            }
            /// <summary>
            /// convert geometry4 polyline to record polyline
            /// </summary>
            /// <param name="polyline">geometry4 polyline</param>
            /// <returns>record polyline</returns>
            public static TraceData.Layer ToRecord(g4.PolyLine3d polyline) {
                var p = new List<TraceData.Scale3>();

                foreach (var vertex in polyline.Vertices)
                {
                    var v = new TraceData.Scale3();
                    v.SetScaleX(vertex.x);
                    v.SetScaleY(vertex.y);
                    v.SetScaleZ(vertex.z);
                    p.Add(v);
                }
                var poly = new TraceData.Layer();
                poly.SetChannels(p);
                poly.SetIsLocked(GeometryExtensions.IsClosed(polyline, 0.0001));
                poly.SetIsHidden(GeometryExtensions.HasNoRepeatedVertices(polyline));
                return poly;

            }

            /// <summary>
            /// convert geometry4 polylines to record polylines
            /// </summary>
            /// <param name="polylines">geometry4 polylines</param>
            /// <returns>record polylines</returns>
            public static List<TraceData.Layer> ToRecords(List<g4.PolyLine3d> polylines) {
                var polies = new List<TraceData.Layer>();

                foreach (var polyline in polylines)
                {
                    polies.Add(ToRecord(polyline));
                }

                return polies;
            }
            /// <summary>
            /// Gets the indicies and point locations of all the boundary vertices in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>index and points of boundary vertices</returns>
            public static (List<int>, List<g4.Vector3d>) GetBoundaryVertices(g4.DMesh3 mesh) {
                List<int> vertexIndices = new List<int>();
                List<g4.Vector3d> vertexPositions = new List<g4.Vector3d>();

                foreach (int vid in mesh.VertexIndices())
                {
                    if (mesh.IsBoundaryVertex(vid))
                    {
                        vertexIndices.Add(vid);
                        vertexPositions.Add(mesh.GetVertex(vid));
                    }
                }

                return (vertexIndices, vertexPositions);

            }

            /// <summary>
            /// Gets the indicies of all the boundary vertices in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>index of boundary vertices</returns>
            public static List<int> GetBoundaryVertexIndices(g4.DMesh3 mesh) {
                return GetBoundaryVertices(mesh).Item1;
            }

            /// <summary>
            /// Gets the locations of all the boundary vertices in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>points of boundary vertices</returns>
            public static List<g4.Vector3d> GetBoundaryVertexPositions(g4.DMesh3 mesh) {
                return GetBoundaryVertices(mesh).Item2;
            }
            /// <summary>
            /// Gets the indicies and lines of all the boundary lines in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>index and points of boundary lines</returns>
            public static (List<int>, List<g4.Line3d>) GetBoundaryEdges(g4.DMesh3 mesh) {
                List<g4.Line3d> edgeLines = new List<g4.Line3d>();
                List<int> edgeIndices = new List<int>();

                foreach (int eid in mesh.EdgeIndices())
                {
                    if (mesh.IsBoundaryEdge(eid))
                    {
                        edgeIndices.Add(eid);
                        g4.Index4i edge = mesh.GetEdge(eid);  // Edge is represented as an Index4i

                        edgeLines.Add(new g4.Line3d(mesh.GetVertex(edge.a), mesh.GetVertex(edge.b) - mesh.GetVertex(edge.a)));
                    }
                }

                return (edgeIndices, edgeLines);
            }

            /// <summary>
            /// Gets the indicies of all the boundary lines in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>indicies of boundary lines</returns>
            public static List<int> GetBoundaryEdgeIndices(g4.DMesh3 mesh) {
                return GetBoundaryEdges(mesh).Item1;
            }

            /// <summary>
            /// Gets the lines of all the boundary lines in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>lines of boundary lines</returns>
            public static List<g4.Line3d> GetBoundaryEdgeLines(g4.DMesh3 mesh) {
                return GetBoundaryEdges(mesh).Item2;
            }

            /// <summary>
            /// Gets the indicies and centroid locations of all the boundary triangles in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>index and points of boundary triangles</returns>
            public static (List<int>, List<g4.Vector3d>) GetBoundaryTriangles(g4.DMesh3 mesh) {
                List<g4.Vector3d> triangleCentroids = new List<g4.Vector3d>();
                List<int> triangleIndices = new List<int>();

                foreach (int tid in mesh.TriangleIndices())
                {
                    if (mesh.IsBoundaryTriangle(tid))
                    {
                        triangleIndices.Add(tid);
                        triangleCentroids.Add(mesh.GetTriCentroid(tid));
                    }
                }

                return (triangleIndices, triangleCentroids);
            }
            /// <summary>
            /// Gets the indicies of all the boundary triangles in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>indicies of boundary triangles</returns>
            public static List<int> GetBoundaryTriangleIndices(g4.DMesh3 mesh) {
                return GetBoundaryTriangles(mesh).Item1;
            }
            /// <summary>
            /// Gets the locations of all the boundary triangles in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>points of boundary triangles</returns>
            public static List<g4.Vector3d> GetBoundaryTriangleCentroids(g4.DMesh3 mesh) {
                return GetBoundaryTriangles(mesh).Item2;
            }

            /// <summary>
            /// Gets the indicies of the triangles along each boundary loop in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>loops of boundary triangles</returns>
            public static List<List<int>> GetBoundaryLoopTriangles(g4.DMesh3 mesh) {
                List<int> boundaryEdgeIndices = GetBoundaryEdgeIndices(mesh);
                var lists = new List<List<int>>();

                var lists2 = new List<List<int>>();

                HashSet<int> visitedEdges = new HashSet<int>();

                foreach (int eid in boundaryEdgeIndices)
                {
                    if (!visitedEdges.Contains(eid))
                    {
                        var loop = new List<int>();
                        var faceloop = new List<int>();


                        int startEdge = eid;
                        int currentEdge = startEdge;
                        var currentVertex = mesh.GetEdgeV(currentEdge).a;

                        do
                        {
                            var triIndex = mesh.GetEdgeT(currentEdge);

                            var tri = triIndex.a >= 0 ? triIndex.a : triIndex.b;

                            faceloop.Add(tri);
                            loop.Add(currentEdge);
                            visitedEdges.Add(currentEdge);

                            int nextEdge = -1;
                            foreach (int vertEid in mesh.VtxEdgesItr(currentVertex))
                            {
                                if (!visitedEdges.Contains(vertEid) && mesh.IsBoundaryEdge(vertEid))
                                {
                                    nextEdge = vertEid;
                                    break;
                                }
                            }

                            if (nextEdge == -1)
                            {
                                break; // Unable to find the next boundary edge, exit the loop
                            }

                            currentEdge = nextEdge;

                            // Find the next vertex to traverse
                            currentVertex = (mesh.GetEdgeV(currentEdge).a == currentVertex) ? mesh.GetEdgeV(currentEdge).b : mesh.GetEdgeV(currentEdge).a;

                        } while (currentEdge != startEdge); // Continue until we reach the starting edge
                        if (loop.Count > 0)
                        {
                            lists.Add(loop);
                            lists2.Add(faceloop);
                        }

                    }
                }

                return lists2;
            }

            /// <summary>
            /// Gets the centroids of the triangles along each boundary loop in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>points of boundary triangles per loop</returns>
            public static List<List<g4.Vector3d>> GetBoundaryLoopCentroids(g4.DMesh3 mesh) {
                List<List<int>> loopEdges = GetBoundaryLoopTriangles(mesh);
                List<List<g4.Vector3d>> vectorTemp = new List<List<g4.Vector3d>>();

                foreach (List<int> eid in loopEdges)
                {
                    List<g4.Vector3d> facePosition = GetTriangleCentroids(mesh, eid);

                    vectorTemp.Add(facePosition);

                }
                return vectorTemp;
            }


            /// <summary>
            /// Gets the indicies of boundary lines in the gemoetry grouped by connected chain
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>loops of boundary lines</returns>
            public static List<List<int>> GetBoundaryEdgeLoops(g4.DMesh3 mesh) {
                List<int> boundaryEdgeIndices = GetBoundaryEdgeIndices(mesh);
                var lists = new List<List<int>>();

                HashSet<int> visitedEdges = new HashSet<int>();

                foreach (int eid in boundaryEdgeIndices)
                {
                    if (!visitedEdges.Contains(eid))
                    {
                        var loop = new List<int>();

                        int startEdge = eid;
                        int currentEdge = startEdge;
                        var currentVertex = mesh.GetEdgeV(currentEdge).a;

                        do
                        {
                            loop.Add(currentEdge);
                            visitedEdges.Add(currentEdge);

                            int nextEdge = -1;
                            foreach (int vertEid in mesh.VtxEdgesItr(currentVertex))
                            {
                                if (!visitedEdges.Contains(vertEid) && mesh.IsBoundaryEdge(vertEid))
                                {
                                    nextEdge = vertEid;
                                    break;
                                }
                            }

                            if (nextEdge == -1)
                            {
                                break; // Unable to find the next boundary edge, exit the loop
                            }

                            currentEdge = nextEdge;

                            // Find the next vertex to traverse
                            currentVertex = (mesh.GetEdgeV(currentEdge).a == currentVertex) ? mesh.GetEdgeV(currentEdge).b : mesh.GetEdgeV(currentEdge).a;

                        } while (currentEdge != startEdge); // Continue until we reach the starting edge

                        if (loop.Count > 0)
                        {
                            lists.Add(loop);
                        }

                    }
                }

                return lists;
            }
            /// <summary>
            ///  Gets the lines of the boundary edge chains in the gemoetry
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>lines of boundary chains</returns>
            public static List<List<g4.Line3d>> GetBoundaryEdgeLoopLines(g4.DMesh3 mesh) {
                List<List<int>> loopEdges = GetBoundaryEdgeLoops(mesh);
                List<List<g4.Line3d>> vectorTemp = new List<List<g4.Line3d>>();

                foreach (List<int> eid in loopEdges)
                {
                    List<g4.Line3d> facePosition = GetEdgeLines(mesh, eid);

                    vectorTemp.Add(facePosition);

                }
                return vectorTemp;
            }

            /// <summary>
            /// Gets the lines of boundary lines in the gemoetry from indiicies provided
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <param name="loops">list of loops</param>
            /// <returns>lines of boundary lines</returns>
            public static List<g4.Line3d> GetLoopEdgeLines(g4.DMesh3 mesh, List<List<int>> loops) {
                List<int> indices = CurveLib.Flatten(loops);
                List<g4.Line3d> edgeLines = new List<g4.Line3d>();

                foreach (int eid in indices)
                {
                    g4.Index4i edge = mesh.GetEdge(eid);
                    g4.Vector3d start = mesh.GetVertex(edge.a);
                    g4.Vector3d end = mesh.GetVertex(edge.b) - start;

                    edgeLines.Add(new g4.Line3d(mesh.GetVertex(edge.a), end));
                }

                return edgeLines;
            }

            /// <summary>
            /// Gets the indicies of  boundary loops as loops in mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>indicies of boundary loops</returns>
            public static List<List<int>> GetMeshBoundaryLoops(g4.DMesh3 mesh) {

                var lists = new List<List<int>>();
                foreach (var item in new g4.MeshBoundaryLoops(mesh).Loops)
                {
                    lists.Add(new List<int>(item.Vertices));
                }
                return lists;

            }
            /// <summary>
            /// Gets the locations of  boundary loops as loops in mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>points of boundary loops</returns>
            public static List<List<g4.Vector3d>> GetMeshBoundaryLoopVertices(g4.DMesh3 mesh) {
                List<List<int>> loopEdges = GetMeshBoundaryLoops(mesh);
                List<List<g4.Vector3d>> vectorTemp = new List<List<g4.Vector3d>>();

                foreach (List<int> eid in loopEdges)
                {
                    List<g4.Vector3d> facePosition = GetVertexPositions(mesh, eid);

                    vectorTemp.Add(facePosition);

                }
                return vectorTemp;
            }

            /// <summary>
            /// Gets the indicies of geometry boundary's points, lines, and faces 
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>indicies of mesh boundaries points lines and faces</returns>
            public static (List<int>, List<int>, List<int>) GetBoundaryIndexSets(g4.DMesh3 mesh) {
                List<int> vertexIndices = GetBoundaryVertexIndices(mesh);

                List<int> edgeIndices = GetBoundaryEdgeIndices(mesh);

                List<int> triangleIndices = GetBoundaryTriangleIndices(mesh);

                return (vertexIndices, edgeIndices, triangleIndices);
            }


            /// <summary>
            /// Gets the locations of geometry boundary's points, lines, and faces 
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>points of mesh boundaries points lines and faces</returns>
            public static (List<g4.Vector3d>, List<g4.Line3d>, List<g4.Vector3d>) GetBoundaryGeometrySets(g4.DMesh3 mesh) {
                List<g4.Vector3d> vertexPositions = GetBoundaryVertexPositions(mesh);

                List<g4.Line3d> edgeLines = GetBoundaryEdgeLines(mesh);

                List<g4.Vector3d> triangleCentroids = GetBoundaryTriangleCentroids(mesh);

                return (vertexPositions, edgeLines, triangleCentroids);
            }


            /// <summary>
            /// Gets the loops containing indicies of geometry boundary's points, lines, and faces 
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>loop indicies of mesh boundaries points lines and faces</returns>
            public static (List<List<int>>, List<List<int>>, List<List<int>>) GetAllBoundaryIndexLoops(g4.DMesh3 mesh) {
                List<List<int>> vertexIndices = GetMeshBoundaryLoops(mesh);

                List<List<int>> edgeIndices = GetBoundaryEdgeLoops(mesh);

                List<List<int>> triangleIndices = GetBoundaryLoopTriangles(mesh);

                return (vertexIndices, edgeIndices, triangleIndices);
            }


            /// <summary>
            /// Gets the loops containing locations of geometry boundary's points, lines, and faces 
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>loop points of mesh boundaries points lines and faces</returns>
            public static (List<List<g4.Vector3d>>, List<List<g4.Line3d>>, List<List<g4.Vector3d>>) GetAllBoundaryGeometryLoops(g4.DMesh3 mesh) {
                List<List<g4.Vector3d>> vertexPositions = GetMeshBoundaryLoopVertices(mesh);

                List<List<g4.Line3d>> edgeLines = GetBoundaryEdgeLoopLines(mesh);

                List<List<g4.Vector3d>> triangleCentroids = GetBoundaryLoopCentroids(mesh);

                return (vertexPositions, edgeLines, triangleCentroids);
            }

            /// <summary>
            /// Gets the points of the face loops in mesh
            /// </summary>
            /// <param name="mesh"> gemometry mesh</param>
            /// <param name="indices">loops of mesh faces</param>
            /// <returns>points of the mesh faces loops</returns>
            public static List<g4.Vector3d> GetTriangleCentroids(g4.DMesh3 mesh, List<int> indices) {
                var points = new List<g4.Vector3d>();
                foreach (var id in indices)
                {
                    var point = mesh.GetTriCentroid(id);
                    points.Add(point);
                }

                return points;
            }

            /// <summary>
            /// Gets the locations of the line loops in mesh
            /// </summary>
            /// <param name="mesh"> gemometry mesh</param>
            /// <param name="indices">loops of mesh lines</param>
            /// <returns>locations of mesh line loops</returns>
            public static List<g4.Line3d> GetEdgeLines(g4.DMesh3 mesh, List<int> indices) {
                List<g4.Line3d> edgeLines = new List<g4.Line3d>();

                foreach (int eid in indices)
                {
                    g4.Index4i edge = mesh.GetEdge(eid);
                    g4.Vector3d start = mesh.GetVertex(edge.a);
                    g4.Vector3d end = mesh.GetVertex(edge.b) - start;

                    edgeLines.Add(new g4.Line3d(mesh.GetVertex(edge.a), end));
                }

                return edgeLines;
            }

            /// <summary>
            /// Gets the locations of the vertex loops in mesh
            /// </summary>
            /// <param name="mesh"> gemometry mesh</param>
            /// <param name="indices">loops of mesh vertices</param>
            /// <returns>locations of mesh vertex loops</returns>
            public static List<g4.Vector3d> GetVertexPositions(g4.DMesh3 mesh, List<int> indices) {
                var points = new List<g4.Vector3d>();
                foreach (var id in indices)
                {
                    var point = mesh.GetVertex(id);
                    points.Add(point);
                }

                return points;
            }

            /// <summary>
            /// Gets the length of all the edges on an entire gemometry mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>all lengths of mesh edges</returns>
            public static List<double> GetEdgeLengths(g4.DMesh3 mesh) {
                List<double> lengths = new List<double>();

                foreach (int eid in mesh.EdgeIndices())
                {
                    g4.Index2i edgeVertices = mesh.GetEdgeV(eid);
                    g4.Vector3d start = mesh.GetVertex(edgeVertices.a);
                    g4.Vector3d end = mesh.GetVertex(edgeVertices.b) - start;

                    double length = end.Length;

                    lengths.Add(length);
                }

                return lengths;
            }

            /// <summary>
            /// Gets the length squared of all the edges on an entire gemometry mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>all length squared of mesh edges</returns>
            public static List<double> GetSquaredEdgeLengths(g4.DMesh3 mesh) {
                List<double> lengths = new List<double>();

                foreach (int eid in mesh.EdgeIndices())
                {
                    g4.Index2i edgeVertices = mesh.GetEdgeV(eid);
                    var start = mesh.GetVertex(edgeVertices.a);
                    var end = mesh.GetVertex(edgeVertices.b) - start;

                    double length = end.LengthSquared;

                    lengths.Add(length);
                }

                return lengths;
            }

            /// <summary>
            /// Gets the arithemtic length mean of all the edges on an entire gemometry mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>arithemtic mean of all lengths</returns>
            public static double GetAverageEdgeLength(g4.DMesh3 mesh) {
                var lengths = GetEdgeLengths(mesh);
                double average = lengths.Sum() / lengths.Count;

                return average;
            }

            /// <summary>
            /// Gets the arithemtic length squared mean of all the edges on an entire gemometry mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>arithemtic mean of all length square</returns>
            public static double GetAverageSquaredEdgeLength(g4.DMesh3 mesh) {
                var lengths = GetSquaredEdgeLengths(mesh);
                double average = lengths.Sum() / lengths.Count;

                return average;
            }

            /// <summary>
            /// Gets the normals of each face on an entire gemometry mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <returns>normals of all mesh faces</returns>
            public static List<g4.Vector3d> GetTriangleNormals(g4.DMesh3 mesh) {
                List<g4.Vector3d> nextNormals = new List<g4.Vector3d>();


                foreach (int tid in mesh.TriangleIndices())
                {
                    var normal = mesh.GetTriNormal(tid);

                    nextNormals.Add(normal);
                }
                return nextNormals;
            }

            /// <summary>
            /// Gets the area of the indicated faces from the mesh
            /// </summary>
            /// <param name="mesh">gemometry mesh</param>
            /// <param name="meshFaces">indicies of faces</param>
            /// <returns>areas of mesh faces</returns>
            public static List<double> GetTriangleAreas(g4.DMesh3 mesh, List<int> meshFaces) {
                List<double> areas = new List<double>();

                foreach (int id in meshFaces)
                {
                    double area = mesh.GetTriArea(id);
                    areas.Add(area);
                }
                return areas;
            }

            /// <summary>
            /// gets the normalized cross product between two vectors
            /// </summary>
            /// <param name="v1">vector 1</param>
            /// <param name="v2">vector 2</param>
            /// <returns>rotational axis</returns>
            public static g4.Vector3d CrossNormalized(g4.Vector3d v1, g4.Vector3d v2) {
                v1.Normalize();
                v2.Normalize();

                g4.Vector3d axis = v1.Cross(v2);
                axis.Normalize();

                return axis;
            }

            /// <summary>
            /// Get the normal vector directions of a gemometry mesh
            /// </summary>
            /// <param name="mesh">geometry mesh</param>
            /// <param name="normalVecs">vectors to calculate dift from</param>
            /// <returns>horizontal and vertical angle deviation of a normal from given vectors</returns>
            public static (List<double>, List<double>) GetNormalAngles(g4.DMesh3 mesh, List<g4.Vector3d> normalVecs) {
                List<double> horizAngleList = new List<double>();
                List<double> vertAngleList = new List<double>();

                var meshNormals = GetTriangleNormals(mesh);

                g4.Vector3d global = new g4.Vector3d(0, 0, 1);

                for (int i = 0; i < meshNormals.Count; i++)
                {
                    normalVecs[i] = normalVecs[i].Normalized;

                    g4.Vector3d normalA = normalVecs[i];
                    g4.Vector3d normalB = CrossNormalized(meshNormals[i], normalA);

                    double angleA = g4.Vector3d.AngleD(normalA, global);
                    double angleB = g4.Vector3d.AngleD(normalB, global);

                    double angleL = 90 - angleA;
                    double angleP = 90 - angleB;

                    horizAngleList.Add(angleL);
                    vertAngleList.Add(angleP);

                }


                return (horizAngleList, vertAngleList);
            }

            /// <summary>
            /// Get the normal vector directions of a gemometry mesh with indicies rather than normal
            /// </summary>
            /// <param name="mesh">geometry mesh</param>
            /// <param name="vectPoints">vectors with points to measure angle form</param>
            /// <param name="orientFaces">indicies of faces</param>
            /// <returns>horizontal and vertical angle deviation of a normal</returns>
            public static (List<double>, List<double>) GetNormalAnglesAtFaces(g4.DMesh3 mesh, List<g4.Vector3d> vectPoints, List<int> orientFaces) {
                var global = new g4.Vector3d(0, 0, 1);

                List<double> horizAngleList = new List<double>();
                List<double> vertAngleList = new List<double>();

                for (int i = 0; i < orientFaces.Count; i++)
                {
                    int triN = orientFaces[i];
                    vectPoints[i] = vectPoints[i].Normalized;

                    g4.Vector3d normalB = vectPoints[i];
                    g4.Vector3d normalA = CrossNormalized(mesh.GetTriNormal(triN), normalB);

                    double angleA = g4.Vector3d.AngleD(normalB, global);
                    double angleB = g4.Vector3d.AngleD(normalA, global);

                    double angleL = 90 - angleA;
                    double angleP = 90 - angleB;

                    horizAngleList.Add(angleL);
                    vertAngleList.Add(angleP);
                }
                return (horizAngleList, vertAngleList);
            }

            /// <summary>
            /// Gets the centroid location of all vertices in a mesh
            /// </summary>
            /// <param name="mesh">geometry mesh</param>
            /// <returns>location of vertex centroid</returns>
            public static g4.Vector3d GetVertexCentroid(g4.DMesh3 mesh) {
                g4.Vector3d vertexCentroid = g4.Vector3d.Zero;
                foreach (var vertex in mesh.Vertices())
                {
                    vertexCentroid += vertex;
                }
                vertexCentroid /= mesh.VertexCount;
                return vertexCentroid;
            }


        }
    }
}//end name space
