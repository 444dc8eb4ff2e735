/*
 * A Grasshopper component that turns an input mesh into cell polylines. SolveCore turns the mesh
 * faces into index groups and builds a topology store with CellMesher.BuildPatchMesh. It then
 * checks each per-entry input list against the FaceSegments count, broadcasting single values, and
 * runs a loop of patch assignment, traversal, adjacency and result building. In that loop, values
 * for cells named in conflicts are raised to a cap until no conflicts remain, nothing changes or
 * the iteration limit is hit. Ordering, subdivision, mesh building and layout follow, and the
 * resulting polylines are written both as curves and as wrapped polyline sets. The previewCurves
 * list is emptied in PreSolve, filled at the end of SolveCore and read by DrawViewportWires and
 * ClippingBox; diagnostic inputs and outputs exist only when the static DiagnosticsEnabled flag is
 * set.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace Components
{
    public class CellComponent : LicensedComponent
    {
        /// <summary>
        /// Curves drawn in the viewport. They are the same PolylineCurve instances written to the
        /// first output, and they are appended only when SolveCore reaches its end.
        /// </summary>
        readonly List<PolylineCurve> previewCurves = new List<PolylineCurve>();
        /// <summary>
        /// The GUID is parsed from a string table entry, so that entry must hold a valid GUID text
        /// or construction throws a FormatException.
        /// </summary>
        public CellComponent() : base(Text.StringTable.GetString222(), Text.StringTable.GetString222(), Text.StringTable.GetString222(), Core.SettingKeys.SettingKeyThree, new Guid(Text.StringTable.GetString223()), Text.StringTable.GetString224(), null, LicensedComponent.RegistrationMode.Named)
        {

        }
        /// <summary>
        /// SolveCore only appends to previewCurves, so without this clearing, curves from earlier
        /// solves would pile up. A solve that returns early on an error leaves the preview empty.
        /// </summary>
        protected override void PreSolve()
        {
            previewCurves.Clear();
        }
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // A hidden or locked component draws nothing. Each valid curve is drawn in black at
            // one pixel wide.
            if (Hidden || Locked) return;
            foreach (var curve in previewCurves)
            {
                if (curve is not null && curve.IsValid)
                    args.Display.DrawCurve(curve, Color.Black, 1);
            }
        }
        /// <summary>
        /// Gives the viewport the union of the boxes of all valid preview curves. It returns
        /// BoundingBox.Empty when the list is empty or holds no valid curve.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                if (previewCurves.Count == 0) return BoundingBox.Empty;
                var bbox = BoundingBox.Empty;
                foreach (var curve in previewCurves)
                {
                    if (curve is not null && curve.IsValid)
                    {
                        // The first valid curve sets the box directly instead of being unioned
                        // with the empty starting box; later curves are unioned in.
                        if (!bbox.IsValid) bbox = curve.GetBoundingBox(true);
                        else bbox.Union(curve.GetBoundingBox(true));
                    }
                }
                return bbox;
            }
        }
        /// <summary>
        /// SolveCore reads these inputs by name, so names must stay unique and match those lookups.
        /// List inputs carry per-entry values that are later broadcast or checked against the
        /// FaceSegments count, while item inputs carry single settings with their defaults given
        /// here.
        /// </summary>
        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter(Text.StringTable.GetString168(), Text.StringTable.GetString168(), Text.StringTable.GetString225(), GH_ParamAccess.item);
            int voxelSizeParamIndex = pManager.AddNumberParameter(Text.StringTable.GetString226(), Text.StringTable.GetString226(), Text.StringTable.GetString227(), GH_ParamAccess.list);
            pManager.AddNumberParameter(Text.StringTable.GetString228(), Text.StringTable.GetString228(), Text.StringTable.GetString228(), GH_ParamAccess.item, 1.25);
            int maxVoxelSizeParamIndex = pManager.AddNumberParameter(Text.StringTable.GetString229(), Text.StringTable.GetString229(), Text.StringTable.GetString230(), GH_ParamAccess.item);
            // When this optional value is not supplied, SolveCore passes null on to
            // BuildMeshLayout instead of a number.
            pManager[maxVoxelSizeParamIndex].Optional = true;
            int filletingRadiiParamIndex = pManager.AddNumberParameter(Text.StringTable.GetString093(), Text.StringTable.GetString093(), Text.StringTable.GetString231(), GH_ParamAccess.list);
            pManager[filletingRadiiParamIndex].Optional = true;
            int creaseAnglesParamIndex = pManager.AddTextParameter(Text.StringTable.GetString095(), Text.StringTable.GetString095(), Text.StringTable.GetString232(), GH_ParamAccess.list);
            pManager[creaseAnglesParamIndex].Optional = true;
            int filletingResolutionParamIndex = pManager.AddIntegerParameter(Text.StringTable.GetString233(), Text.StringTable.GetString233(), Text.StringTable.GetString234(), GH_ParamAccess.list);
            pManager[filletingResolutionParamIndex].Optional = true;
            // This flag turns on the post-filter step that uses the integer list added just above;
            // it defaults to off.
            pManager.AddBooleanParameter(Text.StringTable.GetString235(), Text.StringTable.GetString235(), Text.StringTable.GetString235(), GH_ParamAccess.item, false);
            // This input is marked optional only after the later inputs are added. When it is
            // absent, SolveCore falls back to 0.1 for every entry.
            pManager[voxelSizeParamIndex].Optional = true;
            // The four named values 0 to 3 give the user a picker. SolveCore still rejects any
            // integer not defined in ElementKind, since a value can also be typed or wired in.
            Param_Integer fillingAlgorithmParam = new Param_Integer() { Name = Text.StringTable.GetString236(), NickName = Text.StringTable.GetString236(), Description = Text.StringTable.GetString237(), Access = GH_ParamAccess.item };
            fillingAlgorithmParam.AddNamedValue(Text.StringTable.GetString238(), 0);
            fillingAlgorithmParam.AddNamedValue(Text.StringTable.GetString239(), 1);
            fillingAlgorithmParam.AddNamedValue(Text.StringTable.GetString240(), 2);
            fillingAlgorithmParam.AddNamedValue(Text.StringTable.GetString241(), 3);
            fillingAlgorithmParam.PersistentData.Append(new GH_Integer(0));
            pManager.AddParameter(fillingAlgorithmParam);
            int buildDensityParamIndex = pManager.AddNumberParameter(Text.StringTable.GetString242(), Text.StringTable.GetString242(), Text.StringTable.GetString243(), GH_ParamAccess.list);
            pManager[buildDensityParamIndex].Optional = true;
            pManager.AddNumberParameter(Text.StringTable.GetString244(), Text.StringTable.GetString244(), Text.StringTable.GetString245(), GH_ParamAccess.item, 85.0);
            pManager.AddIntegerParameter(Text.StringTable.GetString246(), Text.StringTable.GetString246(), Text.StringTable.GetString247(), GH_ParamAccess.item, 10);
            pManager.AddNumberParameter(Text.StringTable.GetString248(), Text.StringTable.GetString248(), Text.StringTable.GetString249(), GH_ParamAccess.item, 65.0);
            pManager.AddBooleanParameter(Text.StringTable.GetString250(), Text.StringTable.GetString250(), Text.StringTable.GetString251(), GH_ParamAccess.item, false);
            // These inputs are appended last and exist only when the flag is set. SolveCore reads
            // them under the same flag, otherwise it uses the defaults true, true, 1 and 4.
            if (DiagnosticsEnabled)
            {
                pManager.AddBooleanParameter(Text.StringTable.GetString252(), Text.StringTable.GetString252(), Text.StringTable.GetString253(), GH_ParamAccess.item, true);
                pManager.AddBooleanParameter(Text.StringTable.GetString254(), Text.StringTable.GetString254(), Text.StringTable.GetString255(), GH_ParamAccess.item, true);
                pManager.AddIntegerParameter(Text.StringTable.GetString256(), Text.StringTable.GetString256(), Text.StringTable.GetString257(), GH_ParamAccess.item, 1);
                pManager.AddIntegerParameter(Text.StringTable.GetString258(), Text.StringTable.GetString258(), Text.StringTable.GetString259(), GH_ParamAccess.item, 4);
            }
        }
        /// <summary>
        /// Both main outputs are hidden so that Grasshopper does not draw their geometry again. The
        /// component draws its own curves in DrawViewportWires instead.
        /// </summary>
        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            var curvesParameter = pManager.AddCurveParameter(Text.StringTable.GetString260(), Text.StringTable.GetString260(), Text.StringTable.GetString260(), GH_ParamAccess.list);
            pManager.HideParameter(curvesParameter);
            var unitCellsParameter = pManager.AddGenericParameter(Text.StringTable.GetString021(), Text.StringTable.GetString021(), Text.StringTable.GetString261(), GH_ParamAccess.tree);
            pManager.HideParameter(unitCellsParameter);
            // These outputs exist only under the diagnostics flag. SolveCore fills them by name or
            // by the index found for a name, under the same flag.
            if (DiagnosticsEnabled)
            {
                pManager.AddIntegerParameter(Text.StringTable.GetString262(), Text.StringTable.GetString262(), Text.StringTable.GetString263(), GH_ParamAccess.list);
                pManager.AddIntegerParameter(Text.StringTable.GetString264(), Text.StringTable.GetString264(), Text.StringTable.GetString265(), GH_ParamAccess.list);
                pManager.AddIntegerParameter(Text.StringTable.GetString266(), Text.StringTable.GetString266(), Text.StringTable.GetString267(), GH_ParamAccess.list);
                pManager.AddPointParameter(Text.StringTable.GetString268(), Text.StringTable.GetString268(), Text.StringTable.GetString269(), GH_ParamAccess.list);
                pManager.AddPointParameter(Text.StringTable.GetString270(), Text.StringTable.GetString270(), Text.StringTable.GetString271(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString272(), Text.StringTable.GetString273(), Text.StringTable.GetString274(), GH_ParamAccess.list);
                pManager.AddIntegerParameter(Text.StringTable.GetString275(), Text.StringTable.GetString275(), Text.StringTable.GetString276(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString277(), Text.StringTable.GetString277(), Text.StringTable.GetString278(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString279(), Text.StringTable.GetString279(), Text.StringTable.GetString280(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString281(), Text.StringTable.GetString281(), Text.StringTable.GetString282(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString283(), Text.StringTable.GetString283(), Text.StringTable.GetString284(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString285(), Text.StringTable.GetString285(), Text.StringTable.GetString286(), GH_ParamAccess.tree);
                pManager.AddPointParameter(Text.StringTable.GetString287(), Text.StringTable.GetString287(), Text.StringTable.GetString288(), GH_ParamAccess.tree);
                pManager.AddPointParameter(Text.StringTable.GetString289(), Text.StringTable.GetString289(), Text.StringTable.GetString290(), GH_ParamAccess.tree);
                pManager.AddIntegerParameter(Text.StringTable.GetString291(), Text.StringTable.GetString291(), Text.StringTable.GetString292(), GH_ParamAccess.list);
            }
        }
        /// <summary>
        /// Each early return after an error message leaves every output unset and the preview
        /// empty.
        /// </summary>
        protected override void SolveCore(IGH_DataAccess DA)
        {
            // If no mesh arrives, the empty mesh stays in place and the face and vertex lists
            // built from it are empty.
            Mesh mesh = new Mesh();
            DA.GetData(Text.StringTable.GetString168(), ref mesh);
            List<int> triangles = new List<int>();
            // Each face adds A, B and C, and quads add a fourth index D, to one flat index list in
            // face order.
            foreach (MeshFace meshFace in mesh.Faces)
            {
                triangles.Add(meshFace.A);
                triangles.Add(meshFace.B);
                triangles.Add(meshFace.C);
                if (meshFace.IsQuad)
                    triangles.Add(meshFace.D);
            }
            List<Annotations.Vec3> vertices = (from a in mesh.Vertices.ToList() select new Annotations.Vec3(a.X, a.Y, a.Z)).ToList();
            int triangleMeshTriNMVerts = 2;
            // Pairs each index with its position and groups by position divided by four, so runs
            // of four consecutive indices form one polygon. For example, [a,b,c,d,e,f,g,h] becomes
            // [[a,b,c,d],[e,f,g,h]].
            var polyMesh = (from a in triangles.Select((index, position) => new App.Meshing.Twin<int, int>(index, position)).GroupBy(pair => pair.Second() / 4) select a.Select(pair => pair.First()).ToList()).ToList();
            App.Meshing.MeshData.TopologyStore origMesh = App.Meshing.CellMesher.BuildPatchMesh(polyMesh, vertices, triangleMeshTriNMVerts);
            List<double> filletingRadiusList = new List<double>();
            // True only when the input delivered at least one value. An empty list is treated the
            // same as a missing one.
            bool hasFilletingRadiusList = DA.GetDataList(Text.StringTable.GetString093(), filletingRadiusList) && filletingRadiusList.Count > 0;
            string parseError = null;
            if (hasFilletingRadiusList)
            {
                // A single radius is repeated once per FaceSegments entry. For example, 0.5 with
                // 12 entries becomes twelve copies of 0.5. Any other count must match the entry
                // count exactly.
                if (filletingRadiusList.Count == 1)
                {
                    filletingRadiusList = Enumerable.Repeat(filletingRadiusList[0], origMesh.FaceSegments.Count).ToList();
                }
                else if (filletingRadiusList.Count != origMesh.FaceSegments.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString293()}{origMesh.FaceSegments.Count}{Text.StringTable.GetString115()}");
                    return;
                }
            }
            List<string> creaseAngleManagerRuleSet = new List<string>();
            bool hasCreaseAngleManagerRuleSet = DA.GetDataList(Text.StringTable.GetString095(), creaseAngleManagerRuleSet) && creaseAngleManagerRuleSet.Count > 0;
            var creaseAngleManagerOrCA = new List<double>();
            var creaseAngleManagerForceCrease = new List<double>();
            var creaseAngleManagerClearPrevious = new List<double>();
            var filletingRadiusUserText = new List<double>();
            if (hasCreaseAngleManagerRuleSet)
            {
                var manager = new App.Meshing.MeshModel.WeightSet();
                // On a parse failure the parser's own message is shown and the solve stops.
                if (!manager.TryParse(creaseAngleManagerRuleSet, out parseError))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, parseError);
                    return;
                }
                creaseAngleManagerOrCA = manager.FirstShares;
                creaseAngleManagerForceCrease = manager.SecondShares;
                creaseAngleManagerClearPrevious = manager.ThirdShares;
                filletingRadiusUserText = manager.FourthShares;
                // The broadcast decision looks only at the count of FirstShares, and all four
                // lists are then indexed at [0]. This relies on the parser filling the four lists
                // to equal lengths.
                if (creaseAngleManagerOrCA.Count == 1)
                {
                    creaseAngleManagerOrCA = Enumerable.Repeat(creaseAngleManagerOrCA[0], origMesh.FaceSegments.Count).ToList();
                    creaseAngleManagerForceCrease = Enumerable.Repeat(creaseAngleManagerForceCrease[0], origMesh.FaceSegments.Count).ToList();
                    creaseAngleManagerClearPrevious = Enumerable.Repeat(creaseAngleManagerClearPrevious[0], origMesh.FaceSegments.Count).ToList();
                    filletingRadiusUserText = Enumerable.Repeat(filletingRadiusUserText[0], origMesh.FaceSegments.Count).ToList();
                }
                else if (creaseAngleManagerOrCA.Count != origMesh.FaceSegments.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString294()}{origMesh.FaceSegments.Count}{Text.StringTable.GetString115()}");
                    return;
                }
            }
            var voxelSizeList = new List<double>();
            // A missing or empty input falls back to a single 0.1, which the next step repeats for
            // every entry.
            if (!DA.GetDataList(Text.StringTable.GetString226(), voxelSizeList) || voxelSizeList.Count == 0)
                voxelSizeList = new List<double>() { 0.1 };
            if (voxelSizeList.Count == 1)
            {
                voxelSizeList = Enumerable.Repeat(voxelSizeList[0], origMesh.FaceSegments.Count).ToList();
            }
            else if (voxelSizeList.Count != origMesh.FaceSegments.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString295()}{origMesh.FaceSegments.Count}{Text.StringTable.GetString115()}");
                return;
            }
            var fillVoxelSizeList = new List<double>();
            var fillRadiusList = new List<double>();
            var fillCreaseAngleOrCAList = new List<double>();
            var fillCreaseAngleForceCreaseList = new List<double>();
            var fillCreaseAngleClearPreviousList = new List<double>();
            var fillUserTextList = new List<double>();
            // Expands each per-entry value into eight copies, one per cell corner, matching the
            // eight corners per face read later through FaceRecords. The source index comes from
            // ShellOffsets, not from i. For example, with ShellOffsets [1,0] and values [0.1,0.2],
            // the list holds eight 0.2 values and then eight 0.1 values. The fillet and crease
            // lists stay empty when their inputs were absent.
            for (int i = 0; i < origMesh.FaceSegments.Count; i++)
            {
                int sourceIndex = origMesh.ShellOffsets[i];
                double cellVoxelSize = voxelSizeList[sourceIndex];
                for (int j = 0; j < 8; j++)
                {
                    fillVoxelSizeList.Add(cellVoxelSize);
                    if (hasFilletingRadiusList)
                        fillRadiusList.Add(filletingRadiusList[sourceIndex]);
                    if (hasCreaseAngleManagerRuleSet)
                    {
                        fillCreaseAngleOrCAList.Add(creaseAngleManagerOrCA[sourceIndex]);
                        fillCreaseAngleForceCreaseList.Add(creaseAngleManagerForceCrease[sourceIndex]);
                        fillCreaseAngleClearPreviousList.Add(creaseAngleManagerClearPrevious[sourceIndex]);
                        fillUserTextList.Add(filletingRadiusUserText[sourceIndex]);
                    }
                }
            }
            double thinWallThreshold = 0.0;
            DA.GetData(Text.StringTable.GetString228(), ref thinWallThreshold);
            double maxVoxelSize = 0.0;
            // The optional input becomes null when nothing is supplied, so only an actual value is
            // compared with the threshold.
            double? maxVoxelSizeOrNull = DA.GetData(Text.StringTable.GetString229(), ref maxVoxelSize) ? maxVoxelSize : null;
            // A cap below the threshold is rejected. For example, with the default threshold of
            // 1.25, a maximum of 1.0 stops the solve with an error.
            if (maxVoxelSizeOrNull.HasValue && maxVoxelSizeOrNull.Value < thinWallThreshold)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString296());
                return;
            }
            var voxelSize = new List<double>();
            // These per-entry values seed adjustedVoxelSize for the loop below. They default to 60
            // per entry when absent, are broadcast from one value, and otherwise must match the
            // entry count.
            if (!DA.GetDataList(Text.StringTable.GetString242(), voxelSize) || voxelSize.Count == 0)
            {
                voxelSize = Enumerable.Repeat(60.0, origMesh.FaceSegments.Count).ToList();
            }
            else if (voxelSize.Count == 1)
            {
                voxelSize = Enumerable.Repeat(voxelSize[0], origMesh.FaceSegments.Count).ToList();
            }
            else if (voxelSize.Count != origMesh.FaceSegments.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString297()}{origMesh.FaceSegments.Count}{Text.StringTable.GetString115()}");
                return;
            }
            // The local initial values here matter only if GetData cannot read the input. When the
            // inputs exist, their own defaults (85, 10, 65, false, 0) replace these locals.
            double maxVoxelSizeGradient = 85.0;
            DA.GetData(Text.StringTable.GetString244(), ref maxVoxelSizeGradient);
            int maxIter = 10;
            DA.GetData(Text.StringTable.GetString246(), ref maxIter);
            double filAngleThres = 0.0;
            DA.GetData(Text.StringTable.GetString248(), ref filAngleThres);
            bool cellWiseErosion = true;
            DA.GetData(Text.StringTable.GetString250(), ref cellWiseErosion);
            int fillingAlgorithm = 0;
            DA.GetData(Text.StringTable.GetString236(), ref fillingAlgorithm);
            // The integer is checked against ElementKind before the cast. Later calls still
            // receive the raw integer fillingAlgorithm, not solverMode.
            if (!Enum.IsDefined(typeof(App.Meshing.MeshData.ElementKind), fillingAlgorithm))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString298());
                return;
            }
            var solverMode = (App.Meshing.MeshData.ElementKind)fillingAlgorithm;
            bool expandNeighbours = true;
            bool extraCheck = true;
            int smoothingSteps = 1;
            int segmentCount = 4;
            if (DiagnosticsEnabled)
            {
                DA.GetData(Text.StringTable.GetString252(), ref expandNeighbours);
                DA.GetData(Text.StringTable.GetString254(), ref extraCheck);
                DA.GetData(Text.StringTable.GetString256(), ref smoothingSteps);
                DA.GetData(Text.StringTable.GetString258(), ref segmentCount);
            }
            int win = 0;
            double tolerance = 1e-06;
            // Flags entries whose faces reach fewer than eight distinct positions. Vertex ids from
            // all faces of the entry are gathered first, and then positions closer than the
            // tolerance are merged.
            var degenerateCells = new List<int>();
            for (int i = 0; i < origMesh.FaceSegments.Count; i++)
            {
                var cellVertexIds = new HashSet<int>();
                foreach (int faceId in origMesh.FaceSegments[i])
                    foreach (int vertexId in origMesh.FacePaths[faceId])
                        cellVertexIds.Add(vertexId);
                var uniquePoints = new List<Annotations.Vec3>();
                foreach (int vertexId in cellVertexIds)
                {
                    var point = origMesh.EdgeSegments[vertexId];
                    bool duplicate = false;
                    foreach (var existing in uniquePoints)
                    {
                        double dx = point.X - existing.X;
                        double dy = point.Y - existing.Y;
                        double dz = point.Z - existing.Z;
                        // Squared distances are compared against the squared tolerance, which
                        // avoids a square root. For example, an offset of 5e-7 in x gives 2.5e-13,
                        // which is below 1e-12, so the point counts as a duplicate.
                        if (dx * dx + dy * dy + dz * dz < tolerance * tolerance)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate) uniquePoints.Add(point);
                }
                if (uniquePoints.Count < 8) degenerateCells.Add(i);
            }
            if (degenerateCells.Count > 0)
            {
                // This is only a warning and the solve goes on. At most 20 indices are listed, and
                // a different trailing string is appended when there are more than 20.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{Text.StringTable.GetString299()}{degenerateCells.Count}{Text.StringTable.GetString300()}{string.Join(Text.StringTable.GetString301(), degenerateCells.Take(20))}{(degenerateCells.Count > 20 ? Text.StringTable.GetString302() : Text.StringTable.GetString034())}");
            }
            // Working copy that the loop raises in place, leaving the values read from the input
            // untouched.
            var adjustedVoxelSize = new List<double>(voxelSize);
            App.Meshing.MeshData.AttributeStore sp = null;
            GH_Structure<GH_Integer> iterationLatticeAssignment = null;
            GH_Structure<GH_Integer> latticeAssignment = null;
            var fillEdgeNbs = new List<HashSet<int>>();
            App.Meshing.MeshData.SetStore filter = null;
            List<HashSet<int>> removalSets = null;
            // nUAnalysis keeps the FaceIndexLists count from the first iteration, and
            // nUInputAnalysis keeps it from the latest one. Both feed the diagnostic messages
            // after the loop.
            int nUAnalysis = 0;
            int nUInputAnalysis = 0;
            int nIterations = 0;
            // Marker string that records how the loop ended. It keeps this starting value only if
            // every iteration ran without breaking out.
            var suffix = Text.StringTable.GetString303();
            // The stopwatch exists only under the diagnostics flag, and every use of it is guarded
            // by the same flag.
            var sw = DiagnosticsEnabled ? Stopwatch.StartNew() : null;
            for (int iteration = 0; iteration < maxIter; iteration++)
            {
                if (DiagnosticsEnabled) sw.Restart();
                // origMesh is reassigned at each step, so every iteration works on the topology
                // left by the previous one, with the current raised values.
                origMesh = App.Meshing.CellMesher.AssignPatches(origMesh, adjustedVoxelSize);
                if (DiagnosticsEnabled)
                {
                    sw.Stop();
                    RhinoApp.WriteLine($"{Text.StringTable.GetString304()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
                }
                if (DiagnosticsEnabled) sw.Restart();
                var solveResult = App.Meshing.CellMesher.Traverse(win, solverMode, origMesh);
                sp = solveResult.Item1;
                origMesh = solveResult.Item2;
                if (DiagnosticsEnabled)
                {
                    sw.Stop();
                    RhinoApp.WriteLine($"{Text.StringTable.GetString306()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
                }
                if (DiagnosticsEnabled) sw.Restart();
                var neighbourSets = App.Meshing.CellMesher.BuildAdjacency(sp, origMesh);
                if (DiagnosticsEnabled)
                {
                    sw.Stop();
                    RhinoApp.WriteLine($"{Text.StringTable.GetString307()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
                }
                fillEdgeNbs = neighbourSets;
                // Rebuilt on every pass, so after the loop it holds the VertexLists of the last
                // iteration, taken before ReduceGraph. Each inner list becomes branch {i;j}.
                iterationLatticeAssignment = new GH_Structure<GH_Integer>();
                for (int i = 0; i < sp.VertexLists.Count; i++)
                {
                    for (int j = 0; j < sp.VertexLists[i].Count; j++)
                    {
                        GH_Path graftPath = new GH_Path(i, j);
                        foreach (int id in sp.VertexLists[i][j])
                        {
                            iterationLatticeAssignment.Append(new GH_Integer(id), graftPath);
                        }
                    }
                }
                // When enabled, ReduceGraph replaces both sp and the neighbour sets given to
                // BuildResult. When disabled, BuildResult receives BuildAdjacency's sets directly.
                if (expandNeighbours)
                {
                    if (DiagnosticsEnabled) sw.Restart();
                    var expanded = App.Meshing.CellMesher.ReduceGraph(sp, origMesh, neighbourSets);
                    sp = expanded.Item1;
                    fillEdgeNbs = expanded.Item2;
                    if (DiagnosticsEnabled)
                    {
                        sw.Stop();
                        RhinoApp.WriteLine($"{Text.StringTable.GetString308()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
                    }
                }
                if (DiagnosticsEnabled) sw.Restart();
                filter = App.Meshing.CellMesher.BuildResult(sp, origMesh, fillEdgeNbs, true);
                if (DiagnosticsEnabled)
                {
                    sw.Stop();
                    RhinoApp.WriteLine($"{Text.StringTable.GetString309()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
                }
                // removalSets and filter survive the loop. GreedyOrder and the diagnostic outputs
                // use the values from the last iteration that ran.
                removalSets = filter.EdgeSets;
                var conflicts = filter.BlockList;
                int analysedCount = filter.FaceIndexLists.Count;
                if (iteration == 0) nUAnalysis = analysedCount;
                nUInputAnalysis = analysedCount;
                nIterations = iteration + 1;
                // No conflicts means the current values are accepted; the marker is set and the
                // loop ends.
                if (conflicts.Count == 0)
                {
                    suffix = Text.StringTable.GetString310();
                    break;
                }
                var affectedCells = new HashSet<int>();
                // Each conflict names two VertexLists entries by index pairs: ReadVertices with
                // ReadFaces, and ReadEdges with ReadShells. Every cell id in both lists is
                // collected once.
                foreach (var conflict in conflicts)
                {
                    foreach (int cellId in sp.VertexLists[conflict.ReadVertices][conflict.ReadFaces])
                        affectedCells.Add(cellId);
                    foreach (int cellId in sp.VertexLists[conflict.ReadEdges][conflict.ReadShells])
                        affectedCells.Add(cellId);
                }
                bool changed = false;
                // Raises each affected value to the cap, but only if it is below the cap and the
                // id is in range. For example, with cap 85, values [60,60,90] and affected ids
                // {0,2,5}, the result is [85,60,90]: id 2 is already above and id 5 is out of
                // range.
                foreach (int vi in affectedCells)
                {
                    if (vi >= 0 && vi < adjustedVoxelSize.Count && adjustedVoxelSize[vi] < maxVoxelSizeGradient)
                    {
                        adjustedVoxelSize[vi] = maxVoxelSizeGradient;
                        changed = true;
                    }
                }
                // If no value was raised, the next pass would receive the same values, so the loop
                // stops with its own marker.
                if (!changed)
                {
                    suffix = Text.StringTable.GetString311();
                    break;
                }
            }
            GH_Structure<GH_Point> partitionPoints = null;
            if (DiagnosticsEnabled)
            {
                // One branch per Blocks entry, holding the positions of its vertex ids taken from
                // EdgeSegments.
                partitionPoints = new GH_Structure<GH_Point>();
                for (int i = 0; i < sp.Blocks.Length; i++)
                {
                    GH_Path path = new GH_Path(i);
                    foreach (int vertexId in sp.Blocks[i])
                    {
                        var point = origMesh.EdgeSegments[vertexId];
                        partitionPoints.Append(new GH_Point(new Point3d(point.X, point.Y, point.Z)), path);
                    }
                }
            }
            if (DiagnosticsEnabled)
            {
                // A marker still at its starting value means the iteration limit was reached. It
                // becomes a third marker when the last pass still analysed entries, and the
                // conflict-free marker otherwise. The messages below depend on this resolved
                // marker.
                if (suffix == Text.StringTable.GetString303())
                {
                    if (nUInputAnalysis > 0) suffix = Text.StringTable.GetString312(); else suffix = Text.StringTable.GetString310();
                }
                if (nUAnalysis == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Text.StringTable.GetString313());
                }
                else if (suffix == Text.StringTable.GetString310())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{Text.StringTable.GetString314()}{nUAnalysis}{Text.StringTable.GetString315()}{nIterations}{Text.StringTable.GetString316()}");
                }
                else if (suffix == Text.StringTable.GetString311())
                {
                    // A limit of one iteration uses a message that quotes maxIter; otherwise the
                    // message quotes the number of iterations actually run.
                    if (maxIter == 1)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{Text.StringTable.GetString317()}{nUAnalysis}{Text.StringTable.GetString318()}{nUInputAnalysis}{Text.StringTable.GetString319()}{maxIter}{Text.StringTable.GetString115()}");
                    else
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{Text.StringTable.GetString317()}{nUAnalysis}{Text.StringTable.GetString318()}{nUInputAnalysis}{Text.StringTable.GetString320()}{nIterations}{Text.StringTable.GetString321()}");
                }
                else if (suffix == Text.StringTable.GetString312())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{Text.StringTable.GetString317()}{nUAnalysis}{Text.StringTable.GetString318()}{nUInputAnalysis}{Text.StringTable.GetString319()}{maxIter}{Text.StringTable.GetString115()}");
                }
            }
            // Snapshot of sp after the loop, before GreedyOrder changes it. It is output only
            // under diagnostics.
            latticeAssignment = new GH_Structure<GH_Integer>();
            for (int i = 0; i < sp.VertexLists.Count; i++)
            {
                for (int j = 0; j < sp.VertexLists[i].Count; j++)
                {
                    GH_Path graftPath = new GH_Path(i, j);
                    foreach (int id in sp.VertexLists[i][j])
                    {
                        latticeAssignment.Append(new GH_Integer(id), graftPath);
                    }
                }
            }
            if (DiagnosticsEnabled) sw.Restart();
            // The order of these steps is fixed: GreedyOrder uses the removal sets from the loop,
            // Subdivide takes the raw algorithm integer, and the final call replaces origMesh
            // using the subdivided sp.
            sp = App.Meshing.CellMesher.GreedyOrder(sp, origMesh, removalSets);
            if (DiagnosticsEnabled)
            {
                sw.Stop();
                RhinoApp.WriteLine($"{Text.StringTable.GetString322()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
            }
            if (DiagnosticsEnabled) sw.Restart();
            sp = App.Meshing.CellMesher.Subdivide(sp, fillingAlgorithm);
            if (DiagnosticsEnabled)
            {
                sw.Stop();
                RhinoApp.WriteLine($"{Text.StringTable.GetString323()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
            }
            if (DiagnosticsEnabled) sw.Restart();
            origMesh = Core.ap.a(sp, origMesh);
            if (DiagnosticsEnabled)
            {
                sw.Stop();
                RhinoApp.WriteLine($"{Text.StringTable.GetString324()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
            }
            bool enableFillingPost = false;
            DA.GetData(Text.StringTable.GetString235(), ref enableFillingPost);
            var fillingPostFilterList = new List<int>();
            bool hasFillingPostFilterList = DA.GetDataList(Text.StringTable.GetString233(), fillingPostFilterList) && fillingPostFilterList.Count > 0;
            // Sets ShellIndices in three ways. Enabled without a list, it copies the current
            // ShellLabels array. Enabled with a list, it uses the EdgeLookup entries mapped from
            // the listed ids. Disabled, it sets an empty array.
            if (enableFillingPost)
            {
                if (!hasFillingPostFilterList)
                    origMesh.ShellIndices = (int[])origMesh.ShellLabels.Clone();
                else
                {
                    // Ids outside SelectionOrder stop the solve. For example, the list [3,3,7]
                    // with a SelectionOrder of length 5 reports 7 once, since duplicates are
                    // removed and at most 20 ids are listed.
                    var userU = fillingPostFilterList.Where(a => a < 0 || a >= origMesh.SelectionOrder.Length).Distinct().ToList();
                    if (userU.Count > 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString325()}{string.Join(Text.StringTable.GetString301(), userU.Take(20))}");
                        return;
                    }
                    // Ids are mapped through SelectionOrder and de-duplicated. Mapped values
                    // missing from EdgeLookup are only counted in a warning and dropped, and the
                    // rest are flattened through EdgeLookup and de-duplicated again.
                    var userF = fillingPostFilterList.Select(a => origMesh.SelectionOrder[a]).Distinct().ToList();
                    var userE = userF.Where(a => !origMesh.EdgeLookup.ContainsKey(a)).ToList();
                    if (userE.Count > 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{userE.Count}{Text.StringTable.GetString326()}");
                    origMesh.ShellIndices = userF.Where(a => origMesh.EdgeLookup.ContainsKey(a)).SelectMany(a => origMesh.EdgeLookup[a]).Distinct().ToArray();
                }
            }
            else origMesh.ShellIndices = new int[0];
            var faceNeighbourIds = origMesh.LoopSegments;
            _ = origMesh.LoopRecords;
            _ = origMesh.LoopPaths;
            // Counts how often each id appears across all LoopSegments and keeps the ids seen
            // exactly once as the new ShellLabels. For example, [[1,2],[2,3]] keeps ids 1 and 3.
            // This runs after the ShellIndices copy above, so that copy used the earlier
            // ShellLabels.
            var initialMeshNeighbourIDsPresorted = faceNeighbourIds.SelectMany(a => a).ToList();
            var nbCountArray = new Dictionary<int, int>();
            foreach (int nbID in initialMeshNeighbourIDsPresorted)
            {
                if (!nbCountArray.ContainsKey(nbID))
                {
                    nbCountArray[nbID] = 0;
                }
                nbCountArray[nbID]++;
            }
            var branchFrames = nbCountArray.Where(a => a.Value == 1).Select(a => a.Key).ToList();
            origMesh.ShellLabels = branchFrames.ToArray();
            if (DiagnosticsEnabled) sw.Restart();
            var finalizeResult = App.Meshing.CellMesher.BuildMesh(sp, origMesh, fillingAlgorithm, cellWiseErosion);
            sp = finalizeResult.Item1;
            origMesh = finalizeResult.Item2;
            if (DiagnosticsEnabled)
            {
                sw.Stop();
                RhinoApp.WriteLine($"{Text.StringTable.GetString327()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
            }
            // Sorts the FaceSegments indices by VertexIds, then FaceIds, then EdgeIds from sp. For
            // example, keys (1,0,5) and (0,2,1) put the second index first. The result is only
            // written under diagnostics.
            var cellOrder = Enumerable.Range(0, origMesh.FaceSegments.Count).OrderBy(m => sp.VertexIds[m]).ThenBy(m => sp.FaceIds[m]).ThenBy(m => sp.EdgeIds[m]).ToList();
            var meshReorderIndices2 = Enumerable.Range(0, origMesh.LoopSegments.Count).OrderBy(idx => sp.VertexTags[idx]).ThenBy(idx => sp.FaceTags[idx]).ThenBy(idx => sp.EdgeTags[idx]).ToList();
            // Maps each sorted LoopSegments index to its ShellFlags value, keeping the sorted
            // order.
            var meshReorderIndices3 = meshReorderIndices2.Select(idx => origMesh.ShellFlags[idx]).ToList();
            GH_Structure<GH_Point> cornerPoints = null;
            if (DiagnosticsEnabled)
            {
                cornerPoints = new GH_Structure<GH_Point>();
                for (int i = 0; i < meshReorderIndices2.Count; i++)
                {
                    int faceIndex = meshReorderIndices2[i];
                    GH_Path path = new GH_Path(i);
                    for (int j = 0; j < 8; j++)
                    {
                        // FaceRecords holds eight consecutive corners per face, so face 3 reads
                        // entries 24 to 31.
                        int cornerIndex = faceIndex * 8 + j;
                        var corner = origMesh.FaceRecords[cornerIndex];
                        cornerPoints.Append(new GH_Point(new Point3d(corner.X, corner.Y, corner.Z)), path);
                    }
                }
            }
            if (DiagnosticsEnabled) sw.Restart();
            // Receives the eight-per-cell lists built earlier, the optional cap, and the negated
            // angle threshold, so an input of 65 arrives as -65.
            origMesh = App.Meshing.CellMesher.BuildMeshLayout(sp, origMesh, fillingAlgorithm, true, thinWallThreshold, maxVoxelSizeOrNull, fillVoxelSizeList, fillRadiusList, fillCreaseAngleOrCAList, fillCreaseAngleForceCreaseList, fillCreaseAngleClearPreviousList, fillUserTextList, segmentCount, smoothingSteps, -filAngleThres);
            if (DiagnosticsEnabled)
            {
                sw.Stop();
                RhinoApp.WriteLine($"{Text.StringTable.GetString328()}{sw.ElapsedMilliseconds}{Text.StringTable.GetString305()}");
            }
            var curves = new List<PolylineCurve>();
            // Copies each cached polyline's x, y and z into Rhino points to build one
            // PolylineCurve per cache entry.
            for (int i = 0; i < origMesh.PolylineCache.Count; i++)
            {
                var curve = new List<Point3d>();
                for (int j = 0; j < origMesh.PolylineCache[i].VertexCount; j++)
                {
                    curve.Add(new Point3d(origMesh.PolylineCache[i][j].x, origMesh.PolylineCache[i][j].y, origMesh.PolylineCache[i][j].z));
                }
                PolylineCurve addCurve = new PolylineCurve(new Polyline(curve));
                curves.Add(addCurve);
            }
            previewCurves.AddRange(curves);
            DA.SetDataList(Text.StringTable.GetString260(), curves);
            var cellDataCollection = new List<Core.PolylineGoo>();
            // One polyline set per entry of origMesh.Polylines. Each attribute group that is
            // shorter than the polyline count yields an empty list for later indices instead of
            // throwing.
            for (int i = 0; i < origMesh.Polylines.Count; i++)
            {
                // The struct's only field is assigned on the next line, before nStruct is passed
                // by ref, which satisfies definite assignment.
                MeshCellComponents nStruct;
                nStruct.Polyline = App.Meshing.GeometryExtensions.FromVertexSources((from a in origMesh.Polylines[i].Vertices select a).ToList());
                // This list and the score list below are not passed through MatchVertexCount, so
                // their lengths are whatever their sources give.
                var neighBarBeamsAttributesO = (from a in (i < origMesh.NormalGroups.Count ? origMesh.NormalGroups[i] : new List<double>()) select a).ToList();
                var neighBarBeamsAttributesOD = MatchVertexCount((from a in (i < origMesh.UvGroups.Count ? origMesh.UvGroups[i] : new List<double>()) select a).ToList(), ref nStruct);
                var neighBarBeamsAttributesForceCrease = MatchVertexCount((from a in (i < origMesh.NormalLists.Count ? origMesh.NormalLists[i] : new List<double>()) select a).ToList(), ref nStruct);
                var neighBarBeamsAttributesUserText = MatchVertexCount((from a in (i < origMesh.DoubleGroups.Count ? origMesh.DoubleGroups[i] : new List<double>()) select a).ToList(), ref nStruct);
                // Only the first item of the scoring result is used, rescaled with the bounds -90,
                // 90, 0 and 1.
                var nd = App.Meshing.NormalAngleMetrics.ScorePolyline(nStruct.Polyline);
                var neighBarBeamsAttributesC = nd.Item1;
                var neighBarBeamsAttributesCrit = App.Meshing.CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, neighBarBeamsAttributesC);
                var neighBarBeamsAttributesDensity = (from a in (i < origMesh.UvLists.Count ? origMesh.UvLists[i] : new List<double>()) select a).ToList();
                var neighBarBeamsAttributesFilletRadius = (from a in (i < origMesh.ColorGroups.Count ? origMesh.ColorGroups[i] : new List<double>()) select a).ToList();
                var neighBarBeamsAttributesForceFillet = (from a in (i < origMesh.ColorLists.Count ? origMesh.ColorLists[i] : new List<double>()) select a).ToList();
                var neighBarBeamsAttributesClearPreviousFillet = (from a in (i < origMesh.WeightGroups.Count ? origMesh.WeightGroups[i] : new List<double>()) select a).ToList();
                neighBarBeamsAttributesDensity = MatchVertexCount(neighBarBeamsAttributesDensity, ref nStruct);
                neighBarBeamsAttributesFilletRadius = MatchVertexCount(neighBarBeamsAttributesFilletRadius, ref nStruct);
                neighBarBeamsAttributesForceFillet = MatchVertexCount(neighBarBeamsAttributesForceFillet, ref nStruct);
                neighBarBeamsAttributesClearPreviousFillet = MatchVertexCount(neighBarBeamsAttributesClearPreviousFillet, ref nStruct);
                var cellDataCollectionMajor = new App.Meshing.MeshModel.PolyLineSet();
                cellDataCollectionMajor.Outline = nStruct.Polyline;
                cellDataCollectionMajor.Kind = Core.am.LineMode.set;
                cellDataCollectionMajor.Values5 = neighBarBeamsAttributesO;
                cellDataCollectionMajor.Values3 = neighBarBeamsAttributesOD;
                cellDataCollectionMajor.Values4 = neighBarBeamsAttributesForceCrease;
                cellDataCollectionMajor.Values12 = neighBarBeamsAttributesUserText;
                cellDataCollectionMajor.Values8 = neighBarBeamsAttributesDensity;
                cellDataCollectionMajor.Values9 = neighBarBeamsAttributesFilletRadius;
                cellDataCollectionMajor.Values10 = neighBarBeamsAttributesForceFillet;
                cellDataCollectionMajor.Values11 = neighBarBeamsAttributesClearPreviousFillet;
                cellDataCollectionMajor.Values16 = neighBarBeamsAttributesCrit;
                var cellData = cellDataCollectionMajor;
                cellDataCollection.Add(new Core.PolylineGoo(cellData));
            }
            // Every polyline set goes into the single branch {0}.
            var newStruct = new GH_Structure<Core.PolylineGoo>();
            newStruct.AppendRange(cellDataCollection, new GH_Path(0));
            DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString021()), newStruct);
            if (DiagnosticsEnabled)
            {
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString287()), partitionPoints);
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString289()), cornerPoints);
                DA.SetDataList(Text.StringTable.GetString291(), meshReorderIndices3);
                DA.SetDataList(Text.StringTable.GetString262(), cellOrder);
                DA.SetDataList(Text.StringTable.GetString264(), meshReorderIndices2);
                DA.SetDataList(Text.StringTable.GetString266(), origMesh.ShellOffsets);
                var meshReorderedNbCentroids = new List<Point3d>();
                // One centroid per FaceSegments entry: the average position of the vertices of the
                // face named by EdgeWeights[j].
                for (int j = 0; j < origMesh.FaceSegments.Count; j++)
                {
                    int faceId = origMesh.EdgeWeights[j];
                    List<int> faceVertexIds = origMesh.FacePaths[faceId];
                    var meshFaceCentroidPts = (from a in faceVertexIds select origMesh.EdgeSegments[a]).Select(a => new Point3d(a.X, a.Y, a.Z)).ToList();
                    Point3d meshFaceCentroid = new Point3d(meshFaceCentroidPts.Average(a => a.X), meshFaceCentroidPts.Average(a => a.Y), meshFaceCentroidPts.Average(a => a.Z));
                    meshReorderedNbCentroids.Add(meshFaceCentroid);
                }
                DA.SetDataList(Text.StringTable.GetString268(), meshReorderedNbCentroids);
                var cellNeighbourMeshVertCentroids = new GH_Structure<GH_Point>();
                // For each entry, branch {i} holds the centroid of every face listed in its
                // TriangleGroups.
                for (int i = 0; i < origMesh.FaceSegments.Count; i++)
                {
                    GH_Path graftPath = new GH_Path(i);
                    foreach (int id in origMesh.TriangleGroups[i])
                    {
                        List<int> faceVertexIds = origMesh.FacePaths[id];
                        var nMeshFaceCentroidPtsj = (from a in faceVertexIds select origMesh.EdgeSegments[a]).Select(a => new Point3d(a.X, a.Y, a.Z)).ToList();
                        Point3d centroid = new Point3d(nMeshFaceCentroidPtsj.Average(a => a.X), nMeshFaceCentroidPtsj.Average(a => a.Y), nMeshFaceCentroidPtsj.Average(a => a.Z));
                        cellNeighbourMeshVertCentroids.Append(new GH_Point(centroid), graftPath);
                    }
                }
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString270()), cellNeighbourMeshVertCentroids);
                var meshIsolatedFaceIds = new List<int>();
                // Collects the indices of faces whose FaceOrder value is 0.
                for (int i = 0; i < origMesh.FaceOrder.Length; i++)
                {
                    if (origMesh.FaceOrder[i] == 0)
                        meshIsolatedFaceIds.Add(i);
                }
                DA.SetDataList(Text.StringTable.GetString272(), meshIsolatedFaceIds);
                // Third snapshot of the VertexLists, taken after BuildMesh. Together with the two
                // trees below it, it shows the assignment at the last iteration, after the loop,
                // and at the end.
                var finalLatticeAssignment = new GH_Structure<GH_Integer>();
                for (int i = 0; i < sp.VertexLists.Count; i++)
                {
                    for (int j = 0; j < sp.VertexLists[i].Count; j++)
                    {
                        GH_Path graftPath = new GH_Path(i, j);
                        foreach (int id in sp.VertexLists[i][j])
                        {
                            finalLatticeAssignment.Append(new GH_Integer(id), graftPath);
                        }
                    }
                }
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString275()), iterationLatticeAssignment);
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString277()), latticeAssignment);
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString279()), finalLatticeAssignment);
                var meshFineReductionPreTestKZ1KZ2 = new GH_Structure<GH_Integer>();
                var meshFineReductionPreTestKY1KY2 = new GH_Structure<GH_Integer>();
                var meshFineReductionPreTestKX1KX2 = new GH_Structure<GH_Integer>();
                // Each BlockList entry from the last iteration is split into three two-value
                // branches {i}, one for each pair of fields.
                for (int i = 0; i < filter.BlockList.Count; i++)
                {
                    GH_Path meshSubdivDataTreePath = new GH_Path(i);
                    var geometryID = filter.BlockList[i];
                    meshFineReductionPreTestKZ1KZ2.Append(new GH_Integer(geometryID.ReadVertices), meshSubdivDataTreePath);
                    meshFineReductionPreTestKZ1KZ2.Append(new GH_Integer(geometryID.ReadEdges), meshSubdivDataTreePath);
                    meshFineReductionPreTestKY1KY2.Append(new GH_Integer(geometryID.ReadFaces), meshSubdivDataTreePath);
                    meshFineReductionPreTestKY1KY2.Append(new GH_Integer(geometryID.ReadShells), meshSubdivDataTreePath);
                    meshFineReductionPreTestKX1KX2.Append(new GH_Integer(geometryID.ReadLoops), meshSubdivDataTreePath);
                    meshFineReductionPreTestKX1KX2.Append(new GH_Integer(geometryID.ReadGroups), meshSubdivDataTreePath);
                }
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString281()), meshFineReductionPreTestKZ1KZ2);
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString283()), meshFineReductionPreTestKY1KY2);
                DA.SetDataTree(Params.IndexOfOutputParam(Text.StringTable.GetString285()), meshFineReductionPreTestKX1KX2);
            }
        }
        /// <summary>
        /// Read once when the type is initialised. Input definition, output definition and
        /// SolveCore all test this same value, so the parameters they add and read stay consistent
        /// for the session.
        /// </summary>
        static readonly bool DiagnosticsEnabled = global::A.AppContext.A().g().B(Text.StringTable.GetString329());
        /// <summary>
        /// Fits a per-vertex value list to the polyline's vertex count. Null or empty input gives
        /// an empty list, and an exact match gives a copy. A list one short gets its first value
        /// added at the front: four vertices with [a,b,c] give [a,a,b,c]. Any other length is
        /// returned as an unchanged copy.
        /// </summary>
        static List<double> MatchVertexCount(List<double> values, ref MeshCellComponents cell)
        {
            if (values == null || values.Count == 0)
                return new List<double>();
            if (values.Count == cell.Polyline.VertexCount)
                return new List<double>(values);
            if (values.Count == cell.Polyline.VertexCount - 1)
            {
                var padded = new List<double>(cell.Polyline.VertexCount) { values[0] };
                padded.AddRange(values);
                return padded;
            }
            return new List<double>(values);
        }
        /// <summary>
        /// Holds one polyline so that it can be passed by ref to MatchVertexCount, which only reads
        /// its vertex count.
        /// </summary>
        struct MeshCellComponents
        {
            public g4.PolyLine3d Polyline;
        }
    }
}
