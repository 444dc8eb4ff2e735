/*
 * Reads values out of Grasshopper data trees and turns meshing-session data into coloured Rhino
 * geometry. The tree readers pick one branch through a chain of fallbacks: first the exact path,
 * then a sole branch shared by every caller, then a branch chosen by position when the tree's
 * branch count matches what the caller expects. Each reader reports through found whether it
 * returned anything. The geometry half converts a g4 DMesh3 to a Rhino mesh through
 * GeometryConverter, paints faces and tile vertex groups from a group-to-colour map, and projects
 * points and curves onto the mesh, resampling curves after projection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Components
{
    internal class DataTreeConverter
    {
        /// <summary>
        /// Tries three sources in order and returns the first that yields at least one value,
        /// setting found only in that case. Example: with branches {0},{1},{2}, path {5},
        /// expectedCount 3 and index 1, the path is missing and there are three branches, so the
        /// single-branch step is skipped and the positional step returns Branches[1]. A null or
        /// branchless tree, or no match at all, returns an empty list with found false.
        /// </summary>
        public static List<TResult> ConvertBranchValues<TGoo, TResult>(GH_Structure<TGoo> tree, GH_Path path, int index, int expectedCount, Func<TGoo, TResult> selector, out bool found) where TGoo : IGH_Goo
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<TResult>();
            if (tree.PathExists(path))
            {
                var values = tree.get_DataList(path).Select(selector).ToList();
                if (values.Count > 0) { found = true; return values; }
            }
            // A lone branch is applied to whatever path is asked for, so one list can feed every
            // iteration.
            if (tree.PathCount == 1)
            {
                var values = tree.Branches[0].Select(selector).ToList();
                if (values.Count > 0) { found = true; return values; }
            }
            // Positional matching needs exactly expectedCount branches and an index inside them,
            // so Branches[index] can never run out of range.
            if (tree.PathCount == expectedCount && index >= 0 && index < tree.PathCount)
            {
                var values = tree.Branches[index].Select(selector).ToList(); 
                if (values.Count > 0) { found = true; return values; }
            }
            return new List<TResult>();
        }

        /// <summary>
        /// Each overload fixes the goo type and unwraps Value, and follows the search rules of
        /// ConvertBranchValues.
        /// </summary>
        public static List<double> GetDoubleItems(GH_Structure<GH_Number> tree, GH_Path path, int index, int expectedCount, string name, out bool found)
        {
            found = false; return ConvertBranchValues<GH_Number, double>(tree, path, index, expectedCount, (goo) => goo.Value, out found);
        }

        public static List<int> GetDoubleItems(GH_Structure<GH_Integer> tree, GH_Path path, int index, int expectedCount, string name, out bool found) 
        {
            found = false;
            return ConvertBranchValues<GH_Integer, int>(tree, path, index, expectedCount, (goo) => goo.Value, out found);
        }
        public static List<string> GetDoubleItems(GH_Structure<GH_String> tree, GH_Path path, int index, int expectedCount, string name, out bool found) 
        {
            found = false;
            return ConvertBranchValues<GH_String, string>(tree, path, index, expectedCount, (goo) => goo.Value, out found);
        }
        public static List<Vector3d> GetDoubleItems(GH_Structure<GH_Vector> tree, GH_Path path, int index, int expectedCount, string name, out bool found) 
        {
            found = false;
            return ConvertBranchValues<GH_Vector, Vector3d>(tree, path, index, expectedCount, (goo) => goo.Value, out found);
        }

        /// <summary>
        /// Like ConvertBranchValues but without the positional fallback. It reads only the exact
        /// path, or the sole branch when the tree has one. With several branches and no exact
        /// match, it returns an empty list.
        /// </summary>
        public static List<double> GetDoubleItemsByPath(GH_Structure<GH_Number> tree, GH_Path path, string name, out bool found)
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<double>();
            GH_Path usedPath = path;
            if (!tree.PathExists(usedPath)) { if (tree.PathCount == 1) usedPath = tree.Paths[0]; else return new List<double>(); }
            var values = tree.get_DataList(usedPath).Select(goo => goo.Value).ToList();
            // A branch that exists but is empty still leaves found false.
            if (values.Count == 0) { found = false; return values; }
            found = true;
            return values;
        }

        /// <summary>
        /// Same lookup as the GH_Number overload, for vectors.
        /// </summary>
        public static List<Vector3d> GetDoubleItemsByPath(GH_Structure<GH_Vector> tree, GH_Path path, string name, out bool found)
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<Vector3d>();
            GH_Path usedPath = path;
            if (!tree.PathExists(usedPath)) { if (tree.PathCount == 1) usedPath = tree.Paths[0]; else return new List<Vector3d>(); }
            var values = tree.get_DataList(usedPath).Select(goo => goo.Value).ToList();
            if (values.Count == 0) { found = false; return values; }
            found = true;
            return values;
        }

        /// <summary>
        /// Same lookup as the GH_Number overload, for strings.
        /// </summary>
        public static List<string> GetDoubleItemsByPath(GH_Structure<GH_String> tree, GH_Path path, string name, out bool found)
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<string>();
            GH_Path usedPath = path;
            if (!tree.PathExists(usedPath)) { if (tree.PathCount == 1) usedPath = tree.Paths[0]; else return new List<string>(); }
            var values = tree.get_DataList(usedPath).Select(goo => goo.Value).ToList();
            if (values.Count == 0) { found = false; return values; }
            found = true;
            return values;
        }

        /// <summary>
        /// Same lookup as the GH_Number overload, for integers.
        /// </summary>
        public static List<int> GetDoubleItemsByPath(GH_Structure<GH_Integer> tree, GH_Path path, string name, out bool found)
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<int>();
            GH_Path usedPath = path;
            if (!tree.PathExists(usedPath)) { if (tree.PathCount == 1) usedPath = tree.Paths[0]; else return new List<int>(); }
            var values = tree.get_DataList(usedPath).Select(goo => goo.Value).ToList();
            if (values.Count == 0) { found = false; return values; }
            found = true;
            return values;
        }

        /// <summary>
        /// Collects every non-empty branch whose path starts with firstIndex, in tree order.
        /// Example: with paths {0;0},{0;1},{1;0}, firstIndex 0 gives two lists and firstIndex 1
        /// gives one.
        /// </summary>
        public static List<List<int>> GetIntegerBranchesByFirstIndex(GH_Structure<GH_Integer> tree, int firstIndex, out bool found)
        {
            found = false;
            var result = new List<List<int>>();
            if (tree == null || tree.PathCount == 0) return result;
            for (int branchIndex = 0; branchIndex < tree.PathCount; branchIndex++)
            {
                var branchPath = tree.Paths[branchIndex];
                if (branchPath.Indices.Length > 0 && branchPath.Indices[0] == firstIndex)
                {
                    var values = tree.Branches[branchIndex].Select(goo => goo.Value).ToList();
                    if (values.Count > 0) { found = true; result.Add(values); }
                }
            }
            // When no branch matched, every non-empty branch is returned instead, so firstIndex 7
            // on the tree above yields all three lists.
            if (!found && tree.PathCount > 0)
            {
                foreach (var branch in tree.Branches)
                {
                    var values = branch.Select(goo => goo.Value).ToList();
                    if (values.Count > 0) { found = true; result.Add(values); }
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up {firstIndex;secondIndex}, then the parent {firstIndex}, then a sole branch. A
        /// parent or sole branch holding exactly expectedCount values is treated as one value per
        /// second index and reduced to that single item. Branches of any other size are returned
        /// whole.
        /// </summary>
        public static List<double> GetDoubleItemsAtIndices(GH_Structure<GH_Number> tree, int firstIndex, int secondIndex, int expectedCount, out bool found)
        {
            found = false;if (tree == null || tree.PathCount == 0) return new List<double>();
            var fullPath = new GH_Path(firstIndex, secondIndex);
            if (tree.PathExists(fullPath)) { var values = tree.get_DataList(fullPath).Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true; return values; }}
            var parentPath = new GH_Path(firstIndex);
            if (tree.PathExists(parentPath)) {
                var values = tree.get_DataList(parentPath).Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true; 
                    // The index is clamped to the list: with expectedCount 3, secondIndex 5 gives
                    // item 2 and secondIndex -1 gives item 0.
                    if (expectedCount > 0 && values.Count == expectedCount) { int item = Math.Max(0, Math.Min(secondIndex, values.Count - 1)); return new List<double> { values[item] }; }
                    return values;}}
            if (tree.PathCount == 1){
                var values = tree.Branches[0].Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true; 
                    if (expectedCount > 0 && values.Count == expectedCount) { int item = Math.Max(0, Math.Min(secondIndex, values.Count - 1));return new List<double> { values[item] }; }
                    return values;}}
            return new List<double>();
        }

        /// <summary>
        /// String version of the lookup above. Null goo entries are dropped before counting, so the
        /// expectedCount comparison sees only non-null items.
        /// </summary>
        public static List<string> GetDoubleItemsAtIndices(GH_Structure<GH_String> tree, int firstIndex, int secondIndex, int expectedCount, out bool found)
        {
            found = false;
            if (tree == null || tree.PathCount == 0) return new List<string>();
            var fullPath = new GH_Path(firstIndex, secondIndex);
            if (tree.PathExists(fullPath)) { var values = tree.get_DataList(fullPath).Where(goo => goo != null).Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true; return values; }}
            var parentPath = new GH_Path(firstIndex);
            if (tree.PathExists(parentPath)) {
                var values = tree.get_DataList(parentPath).Where(goo => goo != null).Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true;
                    if (expectedCount > 0 && values.Count == expectedCount) { int item = Math.Max(0, Math.Min(secondIndex, values.Count - 1));return new List<string> { values[item] }; }
                    return values;}}
            if (tree.PathCount == 1){
                var values = tree.Branches[0].Where(goo => goo != null).Select(goo => goo.Value).ToList();
                if (values.Count > 0) { found = true;
                    if (expectedCount > 0 && values.Count == expectedCount) { int item = Math.Max(0, Math.Min(secondIndex, values.Count - 1));return new List<string> { values[item] }; }
                    return values;}}
            return new List<string>();
        }

        /// <summary>
        /// Result of BuildColoredMesh: the coloured mesh plus parallel lists, where entry i of each
        /// colour list belongs to entry i of its point or polyline list.
        /// </summary>
        public struct ColoredMeshData { public Mesh Mesh; public List<Point3d> Points; public List<Color> PointColors; public List<List<Point3d>> CurvePointLists; public List<Color> CurveColors; }

        /// <summary>
        /// Colours faces in layers, with later layers overwriting earlier ones: light grey by
        /// default, then hole faces, then the VentUpWedgeVertices indices, then each disjoint-set
        /// group. Indices outside the face range are ignored. Missing input or a faceless mesh
        /// returns the empty result with Mesh null.
        /// </summary>
        public static ColoredMeshData BuildColoredMesh(App.Meshing.MeshModel.MeshSession meshData, Dictionary<int, Color> groupColors)
        {
            ColoredMeshData result = new ColoredMeshData(){Mesh = null, Points = new List<Point3d>(), PointColors = new List<Color>(), CurvePointLists = new List<List<Point3d>>(), CurveColors = new List<Color>()};
            if (meshData?.Mesh == null) return result;
            g4.DMesh3 dmesh = meshData.Mesh;
            Mesh mesh = GeometryConverter.DMesh3ToMesh(dmesh);
            if (mesh == null || mesh.Faces.Count == 0) return result;
            var faceColors = Enumerable.Repeat(Color.LightGray, mesh.Faces.Count).ToList();
            if (meshData.Holes != null) { foreach (int face in meshData.Holes) { if (face >= 0 && face < faceColors.Count) faceColors[face] = Color.FromArgb(233, 205, 188); } }
            if (meshData.VentUpWedgeVertices != null) { foreach (int face in meshData.VentUpWedgeVertices) { if (face >= 0 && face < faceColors.Count) faceColors[face] = Color.FromArgb(155, 155, 155); } }
            // Group i takes its colour from groupColors keyed by DisjointSetData[i], or black when
            // that key is absent.
            for (int group = 0; group < meshData.DisjointSetPolylines.Count; group++) { var groupFaces = meshData.DisjointSetPolylines[group]; var groupId = meshData.DisjointSetData[group]; Color color = groupColors.TryGetValue(groupId, out Color mapped) ? mapped : Color.Black; foreach (int face in groupFaces) { if (face >= 0 && face < faceColors.Count) faceColors[face] = color; } }
            // The per-face colour list is handed over whole, and its length equals the converted
            // mesh's face count.
            result.Mesh = GeometryConverter.MeshColorUtilities.BuildUnweldedMeshPerFace(meshData, faceColors);
            // Each tile vertex group becomes a point (one valid vertex) or a polyline (more than
            // one). Its colour comes from groupColors via DisjointSetData at the same index, or
            // white when absent. A group with no valid vertex produces nothing.
            for (int group = 0; group < meshData.TileVertexVertices.Count; group++) { var vertexIds = meshData.TileVertexVertices[group]; Color color = groupColors.TryGetValue(meshData.DisjointSetData[group], out Color mapped) ? mapped : Color.White; var points = new List<Point3d>();
                foreach (int vertexId in vertexIds) { if (vertexId >= 0 && vertexId < dmesh.VertexCount) { var vertex = dmesh.GetVertex(vertexId); points.Add(new Point3d(vertex.x, vertex.y, vertex.z)); } }
                if (points.Count == 1) { result.Points.Add(points[0]); result.PointColors.Add(color); } 
                else if (points.Count > 1) { int firstVertex = vertexIds[0]; int lastVertex = vertexIds[vertexIds.Count - 1]; int edge = dmesh.FindEdge(firstVertex, lastVertex);
                    // If the group's first and last vertex IDs share a boundary edge, the polyline
                    // is closed by repeating its first point, unless it already ends where it
                    // starts.
                    if (edge != g4.DMesh3.InvalidID && dmesh.IsBoundaryEdge(edge) && points.Count > 1 && points[0] != points[points.Count-1]) points.Add(points[0]); 
                    result.CurvePointLists.Add(points); result.CurveColors.Add(color); }}
            return result;
        }

        /// <summary>
        /// Projects two item lists and two curve lists onto the mesh. A GH_Point becomes a
        /// one-element list holding its closest mesh point, and a GH_Curve becomes its sampled
        /// projection. Other items add nothing, so result positions can differ from input
        /// positions.
        /// </summary>
        public static void ProjectGeometryToMesh(List<object> firstItems, List<object> secondItems, List<Curve> firstCurves, List<Curve> secondCurves, g4.DMesh3 dmesh, double tolerance, out List<List<g4.Vector3d>> firstResults, out List<List<g4.Vector3d>> secondResults, out List<List<g4.Vector3d>> firstCurveResults, out List<List<g4.Vector3d>> secondCurveResults)
        {
            Mesh mesh = GeometryConverter.DMesh3ToMesh(dmesh); firstResults = new List<List<g4.Vector3d>>(); secondResults = new List<List<g4.Vector3d>>(); firstCurveResults = new List<List<g4.Vector3d>>(); secondCurveResults = new List<List<g4.Vector3d>>();
            foreach (object item in firstItems) { if (item is GH_Point ghPoint) { var point = ghPoint.Value; var closest = mesh.ClosestPoint(point);
                    firstResults.Add(new List<g4.Vector3d> { new g4.Vector3d(closest.X, closest.Y, closest.Z) });
                } else if (item is GH_Curve ghCurve) {
                    var samples = SampleCurveOnMesh(ghCurve.Value, dmesh); firstResults.Add(samples); }}
            foreach (object item in secondItems) { if (item is GH_Point ghPoint) { var point = ghPoint.Value; var closest = mesh.ClosestPoint(point);
                    secondResults.Add(new List<g4.Vector3d> { new g4.Vector3d(closest.X, closest.Y, closest.Z) });
                } else if (item is GH_Curve ghCurve) {
                    var samples = SampleCurveOnMesh(ghCurve.Value, dmesh); secondResults.Add(samples); }}
            foreach (var curve in firstCurves) { var samples = SampleCurveOnMesh(curve, dmesh); firstCurveResults.Add(samples); }
            foreach (var curve in secondCurves) { var samples = SampleCurveOnMesh(curve, dmesh); secondCurveResults.Add(samples); }
        }

        /// <summary>
        /// Returns points of the curve lying on the mesh. A polyline whose every vertex lies within
        /// tolerance of the mesh is returned vertex for vertex. Any other curve is divided,
        /// projected point by point to the closest mesh point, rebuilt as a curve and divided
        /// again.
        /// </summary>
        public static List<g4.Vector3d> SampleCurveOnMesh(Curve curve, g4.DMesh3 dmesh)
        {
            Mesh mesh = GeometryConverter.DMesh3ToMesh(dmesh);
            // Uses the open document's model absolute tolerance, or 1e-6 when no document is open.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;
            if (curve.TryGetPolyline(out Polyline polyline))
            {
                bool onMesh = true;
                foreach (var vertex in polyline) { var closest = mesh.ClosestPoint(vertex); if (closest.DistanceTo(vertex) > tolerance) { onMesh = false; break; } }
                if (onMesh) { var vertices = new List<g4.Vector3d>(); foreach (var vertex in polyline) vertices.Add(new g4.Vector3d(vertex.X, vertex.Y, vertex.Z)); return vertices; }
            }
            // The division count is 1.5 per unit of length, with a minimum of 10: length 4 gives
            // 6, raised to 10, and length 20 gives 30.
            double sampleLength = curve.GetLength() * 1.5; int sampleCount = Math.Max(10, (int)sampleLength);
            curve.DivideByCount(sampleCount, true, out Point3d[] samplePoints);
            var projected = new List<Point3d>();
            foreach (var samplePoint in samplePoints) { var closest = mesh.ClosestPoint(samplePoint); projected.Add(closest); }
            var projectedCurve = GeometryConverter.BuildCurveFromPoints(projected);
            // Re-divides by the length measured after projection, using the same 1.5-per-unit,
            // minimum-10 rule.
            double resampleLength = projectedCurve.GetLength() * 1.5; int resampleCount = Math.Max(10, (int)resampleLength);
            projectedCurve.DivideByCount(resampleCount, true, out Point3d[] resampledPoints);
            var result = new List<g4.Vector3d>();
            foreach (var resampled in resampledPoints) result.Add(new g4.Vector3d(resampled.X, resampled.Y, resampled.Z));
            return result;
        }
    }
}
