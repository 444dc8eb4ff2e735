/*
 * For each input mesh session, the component works out per-vertex distance values and contour
 * layers, splits the mesh into regions along those contours, and builds cut polylines that carry
 * per-vertex profiles sampled from the mesh's fields. SolveCore runs the stages in a fixed order,
 * with each stage feeding the next. Every output branch is keyed by the input index. The
 * previewPolylines field is shared: SolveCore refills it, ClearData empties it, and
 * DrawViewportWires reads it. A debug flag, read once in DefineOutputs and again in SolveCore,
 * adds six extra outputs; their indexes 2 to 7 in SolveCore depend on the order in which they are
 * declared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Core;
using Text;

using Rhino;
using Rhino.Geometry;

using g4;

using MeshData = App.Meshing.MeshModel.MeshSession;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using MeshSettings = App.Meshing.MeshModel.Options;
using Segment = App.Meshing.MeshModel.Sample;
using Loop = App.Meshing.MeshModel.Group;
using FrameData = App.Meshing.MeshModel.Registry;
using ContourGroup = App.Meshing.MeshModel.Chain;
using ProfileMath = App.Meshing.CurveLib.PolylineTools;
using Vector3d = g4.Vector3d;

namespace Components
{
    /// <summary>
    /// Grasshopper component built on LicensedComponent, with every name, description and the
    /// component Guid taken from StringTable.
    /// </summary>
    public class PolylineMeshComponent : LicensedComponent
    {
        /// <summary>
        /// Passes the string-table names, the Guid, a null argument and RegistrationMode.Named on
        /// to the base constructor.
        /// </summary>
        public PolylineMeshComponent()
          : base(
          StringTable.GetString330(),
          StringTable.GetString330(),
          StringTable.GetString331(),
          SettingKeys.SettingKeyTwo,
          new Guid(StringTable.GetString332()),
          StringTable.GetString333(),
          null,
          RegistrationMode.Named
            )
        {
            // Places the component in the primary exposure group of its toolbar tab.
            defaultExposure = GH_Exposure.primary;
        }

        /// <summary>
        /// Declares two list inputs. The first holds the mesh sessions and is required; the second
        /// holds settings.
        /// </summary>
        protected override void DefineInputs(Grasshopper.Kernel.GH_Component.GH_InputParamManager inputs)
        {
            inputs.AddGenericParameter(
                StringTable.GetString003(),
                StringTable.GetString003(),
                StringTable.GetString334(),
                GH_ParamAccess.list
                );

            // The index is kept so that the settings input can be marked optional just below.
            int settingsIndex = inputs.AddGenericParameter(
                StringTable.GetString335(),
                StringTable.GetString335(),
                StringTable.GetString336(),
                GH_ParamAccess.list
                );

            // Marked optional so that SolveCore still runs with no settings and falls back to
            // default Options.
            inputs[settingsIndex].Optional = true;

        }

        /// <summary>
        /// Output 0 is a list and output 1 is a tree. When the debug flag is set, six more tree
        /// outputs follow at indexes 2 to 7.
        /// </summary>
        protected override void DefineOutputs(Grasshopper.Kernel.GH_Component.GH_OutputParamManager outputs)
        {      
            outputs.AddGenericParameter(
              StringTable.GetString337(),
              StringTable.GetString337(),
              StringTable.GetString338(),
              GH_ParamAccess.list
              );

            outputs.AddGenericParameter(
               StringTable.GetString021(),
               StringTable.GetString021(),
               StringTable.GetString339(),
               GH_ParamAccess.tree
               );

            // SolveCore reads the same key and writes indexes 2 to 7 only when it is true, so both
            // reads need to agree.
            bool debug = global::A.AppContext.A().g().B(StringTable.GetString340());

            if (debug)
            {
                // The order of these six adds fixes the indexes: 2 frames, 3 contour curves, 4
                // region meshes, 5 loop curves, 6 buffered meshes, 7 sample points. These must
                // match the SetDataTree calls at the end of SolveCore.
                outputs.AddGenericParameter(
              StringTable.GetString341(),
              StringTable.GetString341(),
              StringTable.GetString342(),
              GH_ParamAccess.tree
              );

                outputs.AddCurveParameter(
              StringTable.GetString343(),
              StringTable.GetString343(),
              StringTable.GetString344(),
              GH_ParamAccess.tree
              );

                outputs.AddMeshParameter(
              StringTable.GetString345(),
              StringTable.GetString345(),
              StringTable.GetString346(),
              GH_ParamAccess.tree
              );

                outputs.AddCurveParameter(
              StringTable.GetString347(),
              StringTable.GetString347(),
              StringTable.GetString348(),
              GH_ParamAccess.tree
              );

                outputs.AddMeshParameter(
              StringTable.GetString349(),
              StringTable.GetString349(),
              StringTable.GetString350(),
              GH_ParamAccess.tree
              );

                outputs.AddPointParameter(
              StringTable.GetString351(),
              StringTable.GetString351(),
              StringTable.GetString352(),
              GH_ParamAccess.tree
              );

            }

        }

        /// <summary>
        /// Runs the whole pipeline once per input mesh: distances, contour layers, mesh splitting,
        /// region partitioning, frame extraction, contour grouping and joining, toolpath layers,
        /// profile sampling, then lead-in and lead-out. Results are appended under path {i}.
        /// </summary>
        protected override void SolveCore(IGH_DataAccess access)
        {

            bool debug = global::A.AppContext.A().g().B(StringTable.GetString340());

            List<MeshData> inputMeshes = new List<MeshData>();

            // A failed read and an empty list give the same error, and the solve ends before any
            // output is set.
            if (!access.GetDataList(StringTable.GetString003(), inputMeshes))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString353());
                return;
            }

            if (inputMeshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString353());
                return;
            }

            List<MeshSettings> settingsList = new List<MeshSettings>();
            // The return value is ignored because the input is optional. On failure the list stays
            // empty and defaults apply.
            access.GetDataList(StringTable.GetString335(), settingsList);

            GH_Structure<MeshGoo> meshTree = new GH_Structure<MeshGoo>();

            GH_Structure<PolylineGoo> polylineTree = new GH_Structure<PolylineGoo>();

            // Cleared before the loop so that the viewport shows only the polylines from this
            // solve.
            previewPolylines.Clear();

            // The debug trees stay null unless debug is on. They are only touched inside debug
            // blocks.
            GH_Structure<GH_Mesh> regionMeshTree = null;

            GH_Structure<GH_Curve> loopCurveTree = null;

            GH_Structure<GH_Mesh> bufferedMeshTree = null;

            GH_Structure<GH_Point> samplePointTree = null;

            if (debug)
            {

                regionMeshTree = new GH_Structure<GH_Mesh>();

                loopCurveTree = new GH_Structure<GH_Curve>();

                bufferedMeshTree = new GH_Structure<GH_Mesh>();

                samplePointTree = new GH_Structure<GH_Point>();
            }

            GH_Structure<ModelGoo> frameTree = null;

            GH_Structure<GH_Curve> contourCurveTree = null;

      
            if (debug)
            {

                frameTree = new GH_Structure<ModelGoo>();

                contourCurveTree = new GH_Structure<GH_Curve>();
            }

            // The branch index equals the input index, so a skipped item leaves a gap in the paths
            // rather than shifting later meshes.
            for (int i = 0; i < inputMeshes.Count; i++)
            {

                MeshSettings settings;

                GH_Path path = new GH_Path(i);

                // The null-conditional turns a null input item into a null mesh, which the next
                // check reports and skips. Later stages work on the result of Clone.
                MeshData mesh = inputMeshes[i]?.Clone();

                if (mesh == null) // item is null
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString214() + i + StringTable.GetString179());
                    continue;
                }


                // Settings matching: zero items gives defaults, one item is shared by every mesh,
                // and a count equal to the mesh count pairs them by index. Any other count, for
                // example 3 meshes with 2 settings, reports an error and returns from the whole
                // solve with no outputs set.
                if (settingsList.Count == 0)
                {
                    settings = new MeshSettings();
                }
                else if (settingsList.Count == 1)
                {
                    settings = settingsList[0];
                }
                else if (settingsList.Count == inputMeshes.Count)
                {
                    settings = settingsList[i];
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString354() + settingsList.Count + StringTable.GetString355() + inputMeshes.Count + StringTable.GetString115());
                    return;
                }

                // Distances are computed by the smoothing pass only when the mesh has none.
                // Existing distances are kept, and a message at Blank level is added.
                if (mesh.Distances == null || mesh.Distances.Count == 0)
                {
                    App.Meshing.IsoCurveBuilder.RunSmoothingPass(mesh, settings);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, StringTable.GetString356());
                }

                // Each distance is multiplied by settings.Scale and replaces the list. For
                // example, 2.5 with Scale 4 becomes 10.
                mesh.Distances = mesh.Distances.Select(value => value * settings.Scale).ToList();

                List<Vector3d> splitVertices = new List<Vector3d>();

                (List<Vector3d> splitFirst, List<Vector3d> splitSecond) = App.Meshing.MeshSolver.ClassifyMeshRegions(mesh.Mesh, mesh.Distances, false);

                // Only the first list returned by ClassifyMeshRegions is kept, and it is stored on
                // the mesh as VentNormals.
                splitVertices = splitFirst;

                mesh.VentNormals = splitVertices;

                // Each stage is timed. The times are printed to the Rhino command line only in
                // debug mode.
                Stopwatch timer = Stopwatch.StartNew();

                // The AABB tree must be built before BuildContourLayers uses it for spatial
                // queries on mesh.Mesh.
                DMeshAABBTree3 tree = new DMeshAABBTree3(mesh.Mesh);

                tree.Build();

                (List<Loop> foundLoops, List<List<Segment>> foundSegments, List<double> foundValues, List<Vector3d> foundPoints) = App.Meshing.IsoCurveBuilder.BuildContourLayers(mesh, settings, tree);

                List<Loop> loops = foundLoops;

                List<List<Segment>> segmentGroups = foundSegments;

                List<double> segmentValues = foundValues;

                List<Vector3d> samplePoints = foundPoints;

                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString357()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }


                // The active document's absolute tolerance is used for splitting, for grouping
                // contours by region, and for joining polylines.
                double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

                List<DMesh3> regionMeshes = new List<DMesh3>();

                List<List<int>> regionTriangles = new List<List<int>>();

                // Empty meshes serve as defaults. Both branches below replace them.
                DMesh3 bufferedMesh = new DMesh3(true, false, false, false);

                DMesh3 splitMesh = new DMesh3(true, false, false, false);

                // When contour segments exist, the mesh is cut along them and then partitioned
                // into regions by threshold. Otherwise the whole mesh becomes the single region.
                if (segmentGroups.Count > 0)
                {
                    timer.Restart();

                    (DMesh3 cutMesh, List<double> cutOutValues, List<List<int>> cutOutTriangles) = App.Meshing.IsoCurveBuilder.SplitMeshAlongContours(mesh.Mesh, segmentGroups, mesh.Distances, segmentValues, tolerance, tolerance);

                    // The cut mesh and the per-triangle values that come with it feed the
                    // threshold split below.
                    splitMesh = cutMesh;

                    List<double> cutValues = cutOutValues;

                    List<List<int>> cutTriangles = cutOutTriangles;

                    timer.Stop();

                    if (debug)
                    {
                        RhinoApp.WriteLine((StringTable.GetString359()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                    }

                    timer.Restart();

                    (DMesh3 facetedMesh, List<DMesh3> facetedRegions, List<List<int>> facetedTriangles) = App.Meshing.IsoCurveBuilder.SplitRegionsByThreshold(splitMesh, cutTriangles, cutValues, segmentValues);

                    // The faceted mesh, its region meshes and its triangle groups come from the
                    // same call, so the triangle ids in regionTriangles refer to bufferedMesh.
                    bufferedMesh = facetedMesh;

                    regionMeshes = facetedRegions;

                    regionTriangles = facetedTriangles;

                    timer.Stop();

                    if (debug)
                    {
                        RhinoApp.WriteLine((StringTable.GetString360()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                    }
                }
                else if (segmentGroups.Count == 0)
                {
                    // In this branch regionTriangles stays empty, so the conversion loop below
                    // produces no buffered meshes.
                    splitMesh = new DMesh3(mesh.Mesh, false, true, true, true);

                    bufferedMesh = new DMesh3(mesh.Mesh, false, true, true, true);

                    // The single region is the session's own mesh object and not a copy.
                    regionMeshes.Add(mesh.Mesh);
                }

                // make all DMesh3 based mesh now, so we dont have to do this many times later
                timer.Restart();
                // Each triangle group is converted to a Rhino mesh once here, so later debug
                // output reuses the result.
                List<Mesh> bufferedMeshes = new List<Mesh>();
                for (int j = 0; j < regionTriangles.Count; j++)
                {
                    var submesh = ExtractSubmesh(bufferedMesh, regionTriangles[j]);
                    bufferedMeshes.Add(GeometryConverter.DMesh3ToMesh(submesh));
                }
                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString361()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }

                timer.Restart();
                List<FrameData> frames = new List<FrameData>();

                // Frames are extracted from the session and settings alone. They do not depend on
                // the split regions above.
                frames = App.Meshing.IsoCurveBuilder.ExtractIsoContoursFromInput(mesh, settings);

                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString362()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }



                List<Loop> contourLoops = new List<Loop>();
                List<PolylineData> polylines = new List<PolylineData>();


                timer.Restart();
                // Assigns the extracted contours to the region meshes within tolerance, giving one
                // group per region.
                List<ContourGroup> contours = App.Meshing.IsoCurveBuilder.GroupContoursByMesh(frames, regionMeshes, tolerance);
                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString363()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }

                timer.Restart();
                // Joins the polylines inside each group within tolerance. The merged groups drive
                // the toolpath layers and the debug contour curves.
                List<ContourGroup> mergedContours = App.Meshing.IsoCurveBuilder.JoinPolylines(contours, tolerance);
                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString364()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }


                // Built from the unjoined contour groups. When FlagC is set, each loop has
                // Reverse2 applied.
                contourLoops = App.Meshing.IsoCurveBuilder.ChainCrossingsIntoPolylines(contours);
                if (settings.FlagC)
                {
                    contourLoops.ForEach(loop => loop.Reverse2());
                }


                timer.Restart();
                // Builds the ordered toolpath layers from the merged contours. The first and last
                // layers later receive the lead-in and lead-out.
                polylines = App.Meshing.IsoCurveBuilder.BuildToolpathLayers(mesh, mergedContours, settings);
                timer.Stop();

                if (debug)
                {
                    RhinoApp.WriteLine((StringTable.GetString365()) + timer.Elapsed.TotalMilliseconds.ToString(StringTable.GetString358()) + StringTable.GetString305());
                }

                // For each layer, seven per-vertex mesh fields are sampled onto the polyline's
                // vertices using the polyline's Values1, and only Item1 of each result is kept.
                for (int j = 0; j < polylines.Count; j++)
                {
                    List<double> profileB = new List<double>();

                    profileB = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Weights, polylines[j].Outline, polylines[j].Values1).Item1;

                    List<double> profileR = new List<double>();

                    profileR = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Rotations, polylines[j].Outline, polylines[j].Values1).Item1;

                    List<double> profileP = new List<double>();

                    profileP = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Series3, polylines[j].Outline, polylines[j].Values1).Item1;


                    List<double> profileUpperQ = new List<double>();

                    profileUpperQ = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Series4, polylines[j].Outline, polylines[j].Values1).Item1;

                    List<double> profileQ = new List<double>();

                    profileQ = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Series5, polylines[j].Outline, polylines[j].Values1).Item1;

                    List<double> profileUpperR = new List<double>();

                    profileUpperR = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Series6, polylines[j].Outline, polylines[j].Values1).Item1;

                    List<double> profileS = new List<double>();

                    profileS = ProfileMath.InterpolateVertexValues(mesh.Mesh, mesh.Series8, polylines[j].Outline, polylines[j].Values1).Item1;



                    // When the Series8 sampling returns nothing, each outline vertex gets a factor
                    // of 1.0. For example, 40 vertices give 40 ones.
                    if (profileS.Count == 0)
                    {
                        profileS = Enumerable.Repeat(1.0, polylines[j].Outline.Count()).ToList();
                    }

                    // Field mapping: Series3 to Values8, Series4 to Values9, Series5 to Values10,
                    // Series6 to Values11, Rotations to Values12, Series8 to VertexFactors, and
                    // Weights to Values2.
                    polylines[j].Values8 = profileP;

                    polylines[j].Values9 = profileUpperQ;

                    polylines[j].Values10 = profileQ;

                    polylines[j].Values11 = profileUpperR;

                    polylines[j].Values12 = profileR;

                    polylines[j].VertexFactors = profileS;

                    polylines[j].Values2 = profileB;
                }



                // A mesh with no layers adds nothing to any output tree, including the mesh
                // output, and the loop moves on to the next mesh.
                if (polylines.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh " + i + " produced no polylines.");
                    continue;
                }

                // When there is only one layer, first and last are the same object.
                var firstPolyline = polylines.First();

                var lastPolyline = polylines.Last();


                // The lead-in is a separate polyline that is put in front of the layers. It is
                // built before the lead-out is appended, so a single layer's lead-in comes from
                // its unextended outline.
                PolylineData leadIn = settings.FlagA ? App.Meshing.IsoCurveBuilder.SmoothLayer(firstPolyline) : null;

                // The lead-out is not emitted as its own polyline. Its vertices are merged into
                // the last layer below.
                PolylineData leadOut = settings.FlagB ? App.Meshing.IsoCurveBuilder.ExtendLayerToNearestSeed(mesh, lastPolyline) : null;

                // Each listed per-vertex list of the last layer grows by the lead-out's vertex
                // count. Values13 gets 1.0, Values8 and Values9 get 0.5, Values10 and Values11 get
                // 0.0, and Values1 gets 1.0, while Values5 and Values12 are copied from the
                // lead-out. For example, 100 vertices plus a 12-vertex lead-out become 112.
                if (leadOut != null)
                {
                    PolyLine3d leadOutLine = leadOut.Outline;
                    App.Meshing.GeometryExtensions.AppendVertices(lastPolyline.Outline, leadOutLine.Vertices, false);
                    lastPolyline.Values5.AddRange(leadOut.Values5);
                    lastPolyline.Values13.AddRange(ProfileMath.FillPerVertex(leadOutLine, 1.0));
                    lastPolyline.Values8.AddRange(ProfileMath.FillPerVertex(leadOutLine, 0.5));
                    lastPolyline.Values9.AddRange(ProfileMath.FillPerVertex(leadOutLine, 0.5));
                    lastPolyline.Values10.AddRange(ProfileMath.FillPerVertex(leadOutLine, 0.0));
                    lastPolyline.Values11.AddRange(ProfileMath.FillPerVertex(leadOutLine, 0.0));
                    lastPolyline.Values12.AddRange(leadOut.Values12);
                    lastPolyline.Values1.AddRange(Enumerable.Repeat(1.0, leadOutLine.VertexCount).ToList());
                }


                // Output order is the lead-in, if any, followed by the layers in build order.
                List<PolylineData> allPolylines = new List<PolylineData>();

                if (leadIn != null)
                {
                    allPolylines.Add(leadIn);
                }

                allPolylines.AddRange(polylines);

                // Every emitted polyline, the lead-in included, is set to the Cut line mode.
                foreach (PolylineData polyline in allPolylines)
                {
                    polyline.Kind = Core.am.LineMode.Cut;
                }

                // The session is output with its scaled distances and the VentNormals set above.
                meshTree.Append(new MeshGoo(mesh), path);

                polylineTree.AppendRange(allPolylines.Select(polyline => new PolylineGoo(polyline)), path);

                // The g4 vertices are converted to Rhino points for viewport drawing only.
                previewPolylines.AddRange(allPolylines.Select(polyline => new Polyline(polyline.Outline.Vertices.Select(vertex => new Point3d(vertex.x, vertex.y, vertex.z)))));

                if (debug)
                {
                    // Frames go to {i}. Merged contours go to {i, j}, one branch per merged group,
                    // with its members as curves.
                    frameTree.AppendRange(frames.Select(frame => new ModelGoo(frame)), path);
                    for (int j = 0; j < mergedContours.Count; j++)
                    {
                        var contourPath = new GH_Path(i, j);

                        contourCurveTree.AppendRange(mergedContours[j].Members.Select(loop => new GH_Curve(new PolylineCurve(ToPolyline(loop)))), contourPath);
                    }
                }

                if (debug)
                {

                    // turn back into rhino for display
                    var loopPolylines = loops.Select(loop => ToPolyline(loop)).ToList();
                    // Contour loops from BuildContourLayers are shown as Rhino polyline curves.
                    loopCurveTree.AppendRange(loopPolylines.Select(loopPolyline => new GH_Curve(new PolylineCurve(loopPolyline))), path);

                    // Region meshes are converted only here, unlike the buffered meshes, which are
                    // converted on every solve.
                    var regionRhinoMeshes = regionMeshes.Select(region => GeometryConverter.DMesh3ToMesh(region)).ToList();
                    regionMeshTree.AppendRange(regionRhinoMeshes.Select(regionMesh => new GH_Mesh(regionMesh)), path);
                    bufferedMeshTree.AppendRange(bufferedMeshes.Select(buffered => new GH_Mesh(buffered)), path);
                    samplePointTree.AppendRange(samplePoints.Select(point => new GH_Point(new Point3d(point.x, point.y, point.z))), path);


                }

            }

            // Output 0 is set by name and output 1 by index.
            access.SetDataList(StringTable.GetString337(), meshTree);

            access.SetDataTree(1, polylineTree);

            if (debug)
            {
                // Indexes 2 to 7 match the order of the debug outputs declared in DefineOutputs.
                access.SetDataTree(2, frameTree);

                access.SetDataTree(3, contourCurveTree);

                access.SetDataTree(4, regionMeshTree);

                access.SetDataTree(5, loopCurveTree);

                access.SetDataTree(6, bufferedMeshTree);
                access.SetDataTree(7, samplePointTree);

            }

        }



        /// <summary>
        /// Builds a compact mesh from the listed triangle ids of source and skips ids that are not
        /// valid triangles. Shared vertices are appended once. For example, triangles (5,7,9) and
        /// (7,9,12) become vertices 0 to 3 with triangles (0,1,2) and (1,2,3), and every triangle
        /// gets group id -1.
        /// </summary>
        private static DMesh3 ExtractSubmesh(DMesh3 source, IEnumerable<int> triangles)
        {
            var submesh = new DMesh3(true, false, false, false);
            Dictionary<int, int> dictionary = new Dictionary<int, int>();


            foreach (int triangleId in triangles)
            {
                if (source.IsTriangle(triangleId))
                {
                    Index3i Triangle;
                    Triangle = source.GetTriangle(triangleId);
                    int i = MapVertex(Triangle.a, ref submesh, source, ref dictionary);
                    int j = MapVertex(Triangle.b, ref submesh, source, ref dictionary);
                    int k = MapVertex(Triangle.c, ref submesh, source, ref dictionary);
                    submesh.AppendTriangle(i, j, k, -1);

                }
            }

            return submesh;
        }



        /// <summary>
        /// Returns the target index of a source vertex. On first sight it appends the vertex
        /// position from GetVertex and records the mapping, so later triangles that share the
        /// vertex reuse it.
        /// </summary>
        private static int MapVertex(int vertex, ref DMesh3 target, DMesh3 source, ref Dictionary<int, int> vertexMap)
        {
            int result;
            if (!vertexMap.TryGetValue(vertex, out result))
            {
                result = target.AppendVertex(source.GetVertex(vertex));
                vertexMap[vertex] = result;
            }

            return result;
        }



        /// <summary>
        /// Enables the preview, so Grasshopper calls the draw overrides below.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Also clears the preview polylines, so stale curves are not drawn after the data is
        /// cleared.
        /// </summary>
        public override void ClearData()
        {
            base.ClearData();
            previewPolylines.Clear();

        }


        /// <summary>
        /// Left empty, so the preview draws no meshes.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
        }

        /// <summary>
        /// Draws each stored polyline in black with thickness 1. Nothing is drawn when the
        /// component is hidden or locked.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden || Locked) return;

            Color c = Color.Black;

            foreach (var item in previewPolylines)
            {
                args.Display.DrawPolyline(item, c, 1);
            }
        }

        /// <summary>
        /// Filled by SolveCore, emptied by ClearData and at the start of each solve, and read when
        /// wires are drawn.
        /// </summary>
        private List<Polyline> previewPolylines = new List<Polyline>();

        /// <summary>
        /// Converts a Loop's curve vertices, which are g4 vectors, into a Rhino Polyline. The debug
        /// outputs use it for loops and merged contour members.
        /// </summary>
        internal static Polyline ToPolyline(Loop loop)
        {

            return new Polyline(
                loop.Curve.Vertices.Select(vertex => new Rhino.Geometry.Point3d(vertex.x, vertex.y, vertex.z)
                    ));
                
        }
    }
}
