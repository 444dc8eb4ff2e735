/*
 * Splices trajectory polylines into the closest host polyline of each input branch, then scores
 * the normals of every host and passes it on. For each path, hosts are checked and copied together
 * with their per-vertex and per-segment value lists. Each trajectory on the same path is checked
 * against the optional cutoff, stride and label trees. It is then attached where its first vertex
 * projects onto the nearest host, as a spur that leaves from and returns to that junction, with
 * matching entries added to every parallel list. polyList, curveList and the value-list
 * collections stay index-aligned within a branch, and one host can receive several spurs in turn.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using ColorChannels = App.Meshing.MeshModel.WeightSet;
using CurveConverter = App.Meshing.CurveMeshQueries;
using g4;
using Text;

#nullable disable



namespace Components;

/// <summary>
/// Grasshopper component whose inputs are gathered as whole data trees, so the branch paths of the
/// host tree can be matched against the optional trees.
/// </summary>
public class CurveProfileComponent : LicensedComponent
{
  /// <summary>
  /// Names and description come from the string table; the component registers under SettingKeyFive
  /// with a fixed GUID and the Named registration mode.
  /// </summary>
  public CurveProfileComponent()
    : base(StringTable.GetString475(), StringTable.GetString475(), StringTable.GetString476(), SettingKeys.SettingKeyFive, new Guid(StringTable.GetString477()), StringTable.GetString478(), null, LicensedComponent.RegistrationMode.Named)
  {
    // Places the component in the tertiary exposure group of its ribbon panel.
    this.defaultExposure = Grasshopper.Kernel.GH_Exposure.tertiary;
  }

  /// <summary>
  /// Every input uses tree access because SolveCore pairs branches by path. The three trailing
  /// inputs are optional, and missing data there falls back to defaults.
  /// </summary>
  protected override void DefineInputs(Grasshopper.Kernel.GH_Component.GH_InputParamManager f)
  {
    // Host polylines; items that are not PolylineGoo are skipped silently in SolveCore.
    f.AddGenericParameter(StringTable.GetString021(), StringTable.GetString021(), StringTable.GetString066(), Grasshopper.Kernel.GH_ParamAccess.tree);
    // Trajectory curves; only the branch with the same path as a host branch is read.
    f.AddCurveParameter(StringTable.GetString479(), StringTable.GetString479(), StringTable.GetString480(), Grasshopper.Kernel.GH_ParamAccess.tree);
    // Per-vertex diameter for spur vertices, given either as one broadcast value or as one value
    // per trajectory vertex; it becomes a circular area in Values5.
    int index1 = f.AddNumberParameter(StringTable.GetString481(), StringTable.GetString481(), StringTable.GetString482(), Grasshopper.Kernel.GH_ParamAccess.tree);
    f.get_Param(index1).Optional = true;
    // Per-vertex values written into Values4 of spur vertices, again as one value or one per
    // trajectory vertex.
    int index2 = f.AddNumberParameter(StringTable.GetString483(), StringTable.GetString483(), StringTable.GetString484(), Grasshopper.Kernel.GH_ParamAccess.tree);
    f.get_Param(index2).Optional = true;
    // Text that ColorChannels.TryParse turns into four per-vertex channels, which are written into
    // Values8 to Values11 of spur vertices.
    int index3 = f.AddTextParameter(StringTable.GetString485(), StringTable.GetString485(), StringTable.GetString486(), Grasshopper.Kernel.GH_ParamAccess.tree);
    f.get_Param(index3).Optional = true;
  }

  protected override void DefineOutputs(Grasshopper.Kernel.GH_Component.GH_OutputParamManager f)
  {
    // Output paths mirror the input host paths, but only for branches that held at least one valid
    // host.
    f.AddGenericParameter(StringTable.GetString021(), StringTable.GetString021(), StringTable.GetString487(), Grasshopper.Kernel.GH_ParamAccess.tree);
  }

  /// <summary>
  /// Any validation error posts a message and returns before SetDataTree runs, so one bad host or
  /// trajectory leaves the whole output unset.
  /// </summary>
  protected override void SolveCore(Grasshopper.Kernel.IGH_DataAccess f)
  {
    Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo> ioDramevikPolies;
    // Only the host tree is required; every other tree is read without checking the return value
    // and may come back null or without the current path.
    if (!f.GetDataTree<Grasshopper.Kernel.Types.IGH_Goo>(StringTable.GetString021(), out ioDramevikPolies))
    {
      this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, StringTable.GetString080());
    }
    else
    {
      Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> ioAnimationTrajectories;
      f.GetDataTree<Grasshopper.Kernel.Types.GH_Curve>(StringTable.GetString479(), out ioAnimationTrajectories);
      Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> ioFppdCutoffs = null;
      f.GetDataTree<Grasshopper.Kernel.Types.GH_Number>(StringTable.GetString481(), out ioFppdCutoffs);
      Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> ioTrajectoryDotStrides = null;
      f.GetDataTree<Grasshopper.Kernel.Types.GH_Number>(StringTable.GetString483(), out ioTrajectoryDotStrides);
      Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_String> ioAnimationPointLabels = null;
      f.GetDataTree<Grasshopper.Kernel.Types.GH_String>(StringTable.GetString485(), out ioAnimationPointLabels);
      Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo> oDramevikPolies = new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo>();
      // Each host branch is handled on its own: first its hosts are validated and copied, then its
      // trajectories are spliced into those copies, and then all copies are scored and appended.
      for (int index1 = 0; index1 < ioDramevikPolies.PathCount; ++index1)
      {
        Grasshopper.Kernel.Data.GH_Path path = ioDramevikPolies.Paths[index1];
        // The first path index serves as the branch number in messages and as the key for looking
        // up cutoffs, strides and labels.
        int num1 = path.Indices[0];
        List<Grasshopper.Kernel.Types.IGH_Goo> branch = ioDramevikPolies.Branches[index1];
        // An empty branch produces no output branch at all.
        if (branch.Count == 0)
          continue;
        // These lists share one index per accepted host. curveList and the value-list collections
        // keep the state from before any splice, while polyList entries are rewritten as spurs are
        // added.
        List<PolylineData> polyList = new List<PolylineData>();
        List<g4.DCurve3> curveList = new List<g4.DCurve3>();
        List<List<double>> weightLists = new List<List<double>>();
        List<List<double>> overrideLists = new List<List<double>>();
        List<List<double>> startFractionLists = new List<List<double>>();
        List<List<double>> scaleFactorLists = new List<List<double>>();
        List<List<double>> offsetLists = new List<List<double>>();
        List<List<double>> segmentFactorLists = new List<List<double>>();
        List<List<double>> firstChannelLists = new List<List<double>>();
        List<List<double>> secondChannelLists = new List<List<double>>();
        List<List<double>> thirdChannelLists = new List<List<double>>();
        List<List<double>> fourthChannelLists = new List<List<double>>();
        foreach (Grasshopper.Kernel.Types.IGH_Goo goo in branch)
        {
          // Items that are not PolylineGoo, or whose Value is null, contribute no index, so the
          // parallel lists stay aligned.
          PolylineData inputDramevikPoly = (goo as PolylineGoo)?.Value;
          if (inputDramevikPoly != null)
          {
            // A host needs at least two vertices; otherwise the whole solve stops.
            if (inputDramevikPoly.Outline == null || inputDramevikPoly.Outline.VertexCount < 2)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString214()}{num1}{StringTable.GetString488()}");
              return;
            }
            // Values5 is the only mandatory per-vertex list; it supplies the weights that are
            // interpolated at the junction.
            if (inputDramevikPoly.Values5 == null || inputDramevikPoly.Values5.Count != inputDramevikPoly.Outline.VertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString490()}");
              return;
            }
            // For Values4, Values6 and Values7, a null or empty list counts as absent; any other
            // length must equal the vertex count.
            if (inputDramevikPoly.Values4 != null && inputDramevikPoly.Values4.Count > 0 && inputDramevikPoly.Values4.Count != inputDramevikPoly.Outline.VertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString491()}");
              return;
            }
            if (inputDramevikPoly.Values6 != null && inputDramevikPoly.Values6.Count > 0 && inputDramevikPoly.Values6.Count != inputDramevikPoly.Outline.VertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString492()}");
              return;
            }
            // Values1 holds one value per segment, so for example 5 vertices give 4 expected
            // entries. The Max guard keeps the count at zero for an empty outline.
            int count1 = Math.Max(0, inputDramevikPoly.Outline.VertexCount - 1);
            if (inputDramevikPoly.Values7 != null && inputDramevikPoly.Values7.Count > 0 && inputDramevikPoly.Values7.Count != inputDramevikPoly.Outline.VertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString493()}");
              return;
            }
            if (inputDramevikPoly.Values1 != null && inputDramevikPoly.Values1.Count > 0 && inputDramevikPoly.Values1.Count != count1)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString494()}");
              return;
            }
            // Values8 to Values11 are all-or-nothing: if any one of them has data, all four must
            // exist with one entry per vertex.
            bool hasChannels = (inputDramevikPoly.Values8 != null && inputDramevikPoly.Values8.Count > 0) || (inputDramevikPoly.Values9 != null && inputDramevikPoly.Values9.Count > 0) || (inputDramevikPoly.Values10 != null && inputDramevikPoly.Values10.Count > 0) || (inputDramevikPoly.Values11 != null && inputDramevikPoly.Values11.Count > 0);
            if (hasChannels && (inputDramevikPoly.Values8 == null || inputDramevikPoly.Values8.Count != inputDramevikPoly.Outline.VertexCount || inputDramevikPoly.Values9 == null || inputDramevikPoly.Values9.Count != inputDramevikPoly.Outline.VertexCount || inputDramevikPoly.Values10 == null || inputDramevikPoly.Values10.Count != inputDramevikPoly.Outline.VertexCount || inputDramevikPoly.Values11 == null || inputDramevikPoly.Values11.Count != inputDramevikPoly.Outline.VertexCount))
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString489()}{num1}{StringTable.GetString495()}");
              return;
            }
            // The copy is what gets spliced and output. curveList keeps the g4 curve of the
            // outline as validated here, for distance and segment queries.
            polyList.Add(inputDramevikPoly.Copy());
            curveList.Add(CurveConverter.PolylineToCurve(inputDramevikPoly.Outline));
            // Snapshot copies of each list, used later as fallbacks and as the source for
            // interpolation once the host has been rewritten.
            weightLists.Add(new List<double>(inputDramevikPoly.Values5));
            overrideLists.Add(inputDramevikPoly.Values4 != null ? new List<double>(inputDramevikPoly.Values4) : new List<double>());
            startFractionLists.Add(inputDramevikPoly.Values6 != null ? new List<double>(inputDramevikPoly.Values6) : new List<double>());
            // Values13 is not length-checked at this point; it is only used later when its length
            // matches.
            scaleFactorLists.Add(inputDramevikPoly.Values13 != null ? new List<double>(inputDramevikPoly.Values13) : new List<double>());
            offsetLists.Add(inputDramevikPoly.Values7 != null ? new List<double>(inputDramevikPoly.Values7) : new List<double>());
            segmentFactorLists.Add(inputDramevikPoly.Values1 != null ? new List<double>(inputDramevikPoly.Values1) : new List<double>());
            firstChannelLists.Add(inputDramevikPoly.Values8 != null ? new List<double>(inputDramevikPoly.Values8) : new List<double>());
            secondChannelLists.Add(inputDramevikPoly.Values9 != null ? new List<double>(inputDramevikPoly.Values9) : new List<double>());
            thirdChannelLists.Add(inputDramevikPoly.Values10 != null ? new List<double>(inputDramevikPoly.Values10) : new List<double>());
            fourthChannelLists.Add(inputDramevikPoly.Values11 != null ? new List<double>(inputDramevikPoly.Values11) : new List<double>());
          }
        }
        List<Grasshopper.Kernel.Types.GH_Curve> aaList2 = new List<Grasshopper.Kernel.Types.GH_Curve>();
        // Trajectories are paired with hosts by identical path; with no tree or no such path, the
        // branch gets no spurs.
        if (ioAnimationTrajectories != null && ioAnimationTrajectories.PathExists(path))
          aaList2 = ioAnimationTrajectories.get_DataList(path);
        // The number of trajectories in this branch is passed to each optional-tree lookup
        // together with the branch and trajectory numbers.
        int count3 = aaList2.Count;
        for (int index2 = 0; index2 < aaList2.Count; ++index2)
        {
          // Null trajectory entries are skipped, but they still use up a trajectory index.
          Rhino.Geometry.Curve curve = aaList2[index2]?.Value;
          if (curve != null)
          {
            int num3 = index2;
            Rhino.Geometry.Polyline result;
            // Only curves that convert exactly to a polyline are accepted; anything else aborts
            // the solve.
            if (!curve.TryGetPolyline(out result))
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString497()}");
              return;
            }
            if (((Rhino.Collections.RhinoList<Rhino.Geometry.Point3d>) result).Count < 2)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString498()}");
              return;
            }
            // Whether the trajectory is closed decides both the vertex visiting order and whether
            // spur weights are halved.
            bool result1 = result.IsClosed;
            g4.DCurve3 trajectory = PolylineConverter.ToCurve(result);
            int vertexCount = trajectory.VertexCount;
            List<int> indexList = new List<int>();
            // The visiting order runs forward and, for an open trajectory, back again without
            // repeating the tip. For example, 3 vertices open give [0,1,2,1,0], and closed give
            // [0,1,2].
            for (int index3 = 0; index3 < vertexCount; ++index3)
              indexList.Add(index3);
            if (!result1 && vertexCount > 1)
            {
              for (int index4 = vertexCount - 2; index4 >= 0; --index4)
                indexList.Add(index4);
            }
            bool flag;
            // flag reports whether cutoff data exists for this branch and trajectory. When
            // present, it must hold either one broadcast value or exactly one value per trajectory
            // vertex.
            List<double> pielFppds = DataTreeConverter.GetDoubleItemsAtIndices(ioFppdCutoffs, num1, num3, count3, out flag);
            if (flag && pielFppds.Count != 1 && pielFppds.Count != vertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString499()}{vertexCount}{StringTable.GetString054()}");
              return;
            }
            bool hasDotStrides;
            List<double> pielTextDotSize = DataTreeConverter.GetDoubleItemsAtIndices(ioTrajectoryDotStrides, num1, num3, count3, out hasDotStrides);
            if (hasDotStrides && pielTextDotSize.Count != 1 && pielTextDotSize.Count != vertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString500()}{vertexCount}{StringTable.GetString054()}");
              return;
            }
            bool hasLabels;
            // Uses the same lookup for the string tree; the labels keep the same one-or-per-vertex
            // rule.
            List<string> pielTexts = DataTreeConverter.GetDoubleItemsAtIndices(ioAnimationPointLabels, num1, num3, count3, out hasLabels);
            if (hasLabels && pielTexts.Count != 1 && pielTexts.Count != vertexCount)
            {
              this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString501()}{vertexCount}{StringTable.GetString054()}");
              return;
            }
            List<double> pielTextSize = null;
            List<double> pielTextOpacity = null;
            List<double> pielDashFraction = null;
            List<double> pielTextPadding = null;
            // Labels are parsed into four parallel share lists; a parse failure reports the
            // parser's own message.
            if (hasLabels)
            {
              ColorChannels channels = new ColorChannels();
              string parseError;
              if (!channels.TryParse(pielTexts, out parseError))
              {
                this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, parseError);
                return;
              }
              pielTextSize = channels.FirstShares;
              pielTextOpacity = channels.SecondShares;
              pielDashFraction = channels.ThirdShares;
              pielTextPadding = channels.FourthShares;
              // A single parsed entry is repeated to one per trajectory vertex, so later code can
              // always index with the trajectory vertex number.
              if (pielTextSize.Count == 1)
              {
                pielTextSize = Enumerable.ToList<double>(Enumerable.Repeat<double>(pielTextSize[0], vertexCount));
                pielTextOpacity = Enumerable.ToList<double>(Enumerable.Repeat<double>(pielTextOpacity[0], vertexCount));
                pielDashFraction = Enumerable.ToList<double>(Enumerable.Repeat<double>(pielDashFraction[0], vertexCount));
                pielTextPadding = Enumerable.ToList<double>(Enumerable.Repeat<double>(pielTextPadding[0], vertexCount));
              }
              else if (pielTextSize.Count != vertexCount)
              {
                this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString502()}{pielTextSize.Count}{StringTable.GetString503()}{vertexCount}{StringTable.GetString115()}");
                return;
              }
            }
            // Chooses the host whose original curve is closest to the trajectory's first vertex;
            // ties keep the earlier host.
            int index5 = -1;
            double num5 = double.MaxValue;
            g4.Vector3d vector3d = trajectory[0];
            for (int index6 = 0; index6 < polyList.Count; ++index6)
            {
              // The distance is measured against curveList, so spurs added earlier in this solve
              // do not pull later trajectories toward them.
              double distanceSquared = curveList[index6].DistanceSquared(vector3d, out int _, out double _);
              if (distanceSquared < num5)
              {
                num5 = distanceSquared;
                index5 = index6;
              }
            }
            // If the branch has no accepted host, index5 stays at -1 and the validated trajectory
            // is dropped without a message.
            if (index5 >= 0)
            {
              PolylineData amVar = polyList[index5];
              // The host is rebuilt from its current outline, which already contains any spurs
              // spliced in by earlier trajectories.
              g4.DCurve3 hostCurve = CurveConverter.PolylineToCurve(amVar.Outline);
              List<g4.Vector3d> vertices = new List<g4.Vector3d>(hostCurve.Vertices);
              bool closed = hostCurve.Closed;
              // flag1 and flag2 are measured against the current vertex count, so they stay true
              // across repeated splices only while every list has grown in step.
              bool flag1 = amVar.Values4 != null && amVar.Values4.Count == vertices.Count;
              bool flag2 = amVar.Values8 != null && amVar.Values8.Count == vertices.Count && amVar.Values9 != null && amVar.Values9.Count == vertices.Count && amVar.Values10 != null && amVar.Values10.Count == vertices.Count && amVar.Values11 != null && amVar.Values11.Count == vertices.Count;
              // Stride or label input with no matching host list is reported as a warning and then
              // ignored for this host.
              if (!flag1 & hasDotStrides)
                this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, $"{StringTable.GetString489()}{num1}{StringTable.GetString504()}");
              if (!flag2 & hasLabels)
                this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, $"{StringTable.GetString489()}{num1}{StringTable.GetString505()}");
              if (amVar.Values5 == null || amVar.Values5.Count != vertices.Count)
              {
                this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, StringTable.GetString506());
                return;
              }
              List<double> flrList = new List<double>(amVar.Values5);
              List<double> ddflList = !flag1 ? null : new List<double>(amVar.Values4);
              List<double> csfractList = null;
              // Each optional per-vertex list is taken from the current host when its length
              // matches, and otherwise from the pre-splice snapshot when that matches the original
              // vertex count. If neither matches, it stays null and is left untouched.
              if (amVar.Values6 != null && amVar.Values6.Count == vertices.Count)
              {
                csfractList = new List<double>(amVar.Values6);
              }
              else
              {
                List<double> lockeCsfs = startFractionLists[index5];
                if (lockeCsfs != null && lockeCsfs.Count == curveList[index5].VertexCount)
                  csfractList = new List<double>(lockeCsfs);
              }
              List<double> csfList = null;
              if (amVar.Values13 != null && amVar.Values13.Count == vertices.Count)
              {
                csfList = new List<double>(amVar.Values13);
              }
              else
              {
                List<double> lockeCsFracs = scaleFactorLists[index5];
                if (lockeCsFracs != null && lockeCsFracs.Count == curveList[index5].VertexCount)
                  csfList = new List<double>(lockeCsFracs);
              }
              int count4 = Math.Max(0, vertices.Count - 1);
              List<double> esFractList = null;
              if (amVar.Values7 != null && amVar.Values7.Count == vertices.Count)
              {
                esFractList = new List<double>(amVar.Values7);
              }
              else
              {
                List<double> lockeEsFracs = offsetLists[index5];
                if (lockeEsFracs != null && lockeEsFracs.Count == curveList[index5].VertexCount)
                  esFractList = new List<double>(lockeEsFracs);
              }
              List<double> nsFFactors = null;
              // Segment factors follow the same current-first, snapshot-second rule, but against a
              // per-segment length of vertices minus one.
              if (amVar.Values1 != null && amVar.Values1.Count == count4)
              {
                nsFFactors = new List<double>(amVar.Values1);
              }
              else
              {
                List<double> lockeNsfFactors = segmentFactorLists[index5];
                int num6 = Math.Max(0, curveList[index5].VertexCount - 1);
                if (lockeNsfFactors != null && lockeNsfFactors.Count == num6)
                  nsFFactors = new List<double>(lockeNsfFactors);
              }
              List<double> nsfFracts = flag2 ? new List<double>(amVar.Values8) : null;
              List<double> wettingSFracts = flag2 ? new List<double>(amVar.Values9) : null;
              List<double> weCsFracts = flag2 ? new List<double>(amVar.Values10) : null;
              List<double> csSFracts = flag2 ? new List<double>(amVar.Values11) : null;
              // Interpolation uses the original geometry and weights, because segmentIndex refers
              // to the original curve's segments.
              g4.DCurve3 closestEmitterGeom = curveList[index5];
              List<double> closetEmitterFlows = weightLists[index5];
              // Projects the trajectory start onto the closest host; segmentT is the centred g4
              // segment parameter, running from -Extent to +Extent.
              closestEmitterGeom.DistanceSquared(vector3d, out int segmentIndex, out double segmentT);
              g4.Segment3d segment = closestEmitterGeom.GetSegment(segmentIndex);
              g4.Vector3d position = segment.PointAt(segmentT);
              // Insertion index in the current vertex list: one after the start vertex of the
              // current segment nearest to the junction point.
              int num7 = CurveConverter.NearestSegmentIndex(vertices, closed, position) + 1;
              int num8 = Math.Max(0, vertices.Count - 1);
              // Splits the segment that receives the spur. The junction, the trajectory vertices
              // and the junction again add indexList.Count+2 vertices, so one segment becomes
              // indexList.Count+3 segments.
              if (nsFFactors != null && nsFFactors.Count == num8 && num8 > 0)
              {
                int index7 = num7 - 1;
                if (closed)
                {
                  // A closed host wraps the index, for example -1 with 4 segments becomes 3. An
                  // open host clamps it to the range 0 to num8-1.
                  index7 = (index7 % num8 + num8) % num8;
                }
                else
                {
                  int num9 = Math.Min(index7, num8 - 1);
                  index7 = Math.Max(0, num9);
                }
                double num10 = nsFFactors[index7];
                // The two outer pieces, host to junction and junction to host, keep the original
                // factor, and the spur segments get zero. With 5 spur vertices this gives 8
                // entries: factor, six zeros, factor.
                List<double> collection = new List<double>(indexList.Count + 3);
                collection.Add(num10);
                collection.AddRange(Enumerable.Repeat<double>(0.0, indexList.Count + 1));
                collection.Add(num10);
                nsFFactors.RemoveAt(index7);
                nsFFactors.InsertRange(index7, collection);
              }
              // Converts the centred parameter to a 0-to-1 fraction from the segment start, for
              // example t=0 gives 0.5. A degenerate segment falls back to 0.
              double val2 = segment.Extent > 1E-12 ? (segmentT + segment.Extent) / (2.0 * segment.Extent) : 0.0;
              double num11 = Math.Max(0.0, Math.Min(1.0, val2));
              int index8 = segmentIndex;
              // On a closed host the last segment's end vertex wraps to index 0; an open host
              // always has a following vertex.
              int index9 = closed ? (segmentIndex + 1) % closetEmitterFlows.Count : segmentIndex + 1;
              // Linear interpolation of the host weight, for example weights 2 and 4 at fraction
              // 0.25 give 2.5.
              double num12 = closetEmitterFlows[index8] + num11 * (closetEmitterFlows[index9] - closetEmitterFlows[index8]);
              double num13 = 0.0;
              // The Values4 value at the junction is interpolated from the snapshot when that
              // still fits the original geometry. Otherwise it is copied from the current list at
              // the vertex before the insertion point, clamped into range.
              if (flag1)
              {
                List<double> ddfl = overrideLists[index5];
                if (ddfl != null && ddfl.Count == closestEmitterGeom.VertexCount)
                {
                  int index10 = segmentIndex;
                  int index11 = closed ? (segmentIndex + 1) % ddfl.Count : segmentIndex + 1;
                  num13 = ddfl[index10] + num11 * (ddfl[index11] - ddfl[index10]);
                }
                else if (ddflList != null && ddflList.Count > 0)
                {
                  int index12 = Math.Min(Math.Max(num7 - 1, 0), ddflList.Count - 1);
                  num13 = ddflList[index12];
                }
              }
              double f1 = 0.0;
              double f2 = 0.0;
              double f3 = 0.0;
              double f4 = 0.0;
              // The four channel values at the junction follow the same interpolate-or-copy rule.
              // These values also become the defaults for spur vertices when no labels are given.
              if (flag2)
              {
                List<double> wEsFracts = firstChannelLists[index5];
                List<double> list1 = secondChannelLists[index5];
                List<double> list2 = thirdChannelLists[index5];
                List<double> list3 = fourthChannelLists[index5];
                if (wEsFracts != null && wEsFracts.Count == closestEmitterGeom.VertexCount && list1 != null && list1.Count == closestEmitterGeom.VertexCount && list2 != null && list2.Count == closestEmitterGeom.VertexCount && list3 != null && list3.Count == closestEmitterGeom.VertexCount)
                {
                  int index13 = segmentIndex;
                  int index14 = closed ? (segmentIndex + 1) % wEsFracts.Count : segmentIndex + 1;
                  f1 = wEsFracts[index13] + num11 * (wEsFracts[index14] - wEsFracts[index13]);
                  f2 = list1[index13] + num11 * (list1[index14] - list1[index13]);
                  f3 = list2[index13] + num11 * (list2[index14] - list2[index13]);
                  f4 = list3[index13] + num11 * (list3[index14] - list3[index13]);
                }
                else
                {
                  int index15 = Math.Min(Math.Max(num7 - 1, 0), nsfFracts.Count - 1);
                  f1 = nsfFracts[index15];
                  f2 = wettingSFracts[index15];
                  f3 = weCsFracts[index15];
                  f4 = csSFracts[index15];
                }
              }
              // Adds the first junction vertex. New vertices get 0 in Values6 and Values7 and 1.0
              // in Values13, so every present list keeps one entry per vertex.
              vertices.Insert(num7, position);
              flrList.Insert(num7, num12);
              if (flag1)
                ddflList.Insert(num7, num13);
              if (csfractList != null)
                csfractList.Insert(num7, 0.0);
              if (csfList != null)
                csfList.Insert(num7, 1.0);
              if (esFractList != null)
                esFractList.Insert(num7, 0.0);
              if (flag2)
              {
                nsfFracts.Insert(num7, f1);
                wettingSFracts.Insert(num7, f2);
                weCsFracts.Insert(num7, f3);
                csSFracts.Insert(num7, f4);
              }
              // Spur vertices are inserted one after another after the first junction, following
              // indexList, so an open trajectory leaves and comes back.
              int index16 = num7 + 1;
              foreach (int current in indexList)
              {
                vertices.Insert(index16, trajectory.GetVertex(current));
                double num14;
                // The weight is the area of a circle with the given diameter. For example, a
                // diameter of 2 gives π, and with no cutoff input the diameter of 1 gives about
                // 0.785. A negative diameter aborts the solve.
                if (flag)
                {
                  double num15 = pielFppds.Count == 1 ? pielFppds[0] : pielFppds[current];
                  if (num15 < 0.0)
                  {
                    this.AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, $"{StringTable.GetString496()}{num1}{StringTable.GetString447()}{num3}{StringTable.GetString507()}");
                    return;
                  }
                  double num16 = 0.5 * num15;
                  num14 = Math.PI * num16 * num16;
                }
                else
                {
                  double num17 = 0.5;
                  num14 = Math.PI * num17 * num17;
                }
                // Weights of an open trajectory are halved, so the example diameter of 2 gives
                // about 1.571 per visit.
                if (!result1)
                  num14 *= 0.5;
                flrList.Insert(index16, num14);
                if (flag1)
                {
                  // The stride value for this trajectory vertex is used when given; otherwise the
                  // spur inherits the junction's interpolated Values4 value.
                  double num18 = !hasDotStrides ? num13 : (pielTextDotSize.Count == 1 ? pielTextDotSize[0] : pielTextDotSize[current]);
                  ddflList.Insert(index16, num18);
                }
                if (csfractList != null)
                  csfractList.Insert(index16, 0.0);
                if (csfList != null)
                  csfList.Insert(index16, 1.0);
                if (esFractList != null)
                  esFractList.Insert(index16, 0.0);
                if (flag2)
                {
                  // Label channels are indexed by trajectory vertex, which the earlier broadcast
                  // makes valid; without labels the junction values are repeated.
                  double num19 = hasLabels ? pielTextSize[current] : f1;
                  double num20 = hasLabels ? pielTextOpacity[current] : f2;
                  double num21 = hasLabels ? pielDashFraction[current] : f3;
                  double num22 = hasLabels ? pielTextPadding[current] : f4;
                  nsfFracts.Insert(index16, num19);
                  wettingSFracts.Insert(index16, num20);
                  weCsFracts.Insert(index16, num21);
                  csSFracts.Insert(index16, num22);
                }
                ++index16;
              }
              // The closing junction duplicates the opening one, so the outline returns to the
              // host at the same point.
              vertices.Insert(index16, position);
              flrList.Insert(index16, num12);
              if (flag1)
                ddflList.Insert(index16, num13);
              if (csfractList != null)
                csfractList.Insert(index16, 0.0);
              if (csfList != null)
                csfList.Insert(index16, 1.0);
              if (esFractList != null)
                esFractList.Insert(index16, 0.0);
              if (flag2)
              {
                nsfFracts.Insert(index16, f1);
                wettingSFracts.Insert(index16, f2);
                weCsFracts.Insert(index16, f3);
                csSFracts.Insert(index16, f4);
              }
              // The spliced vertex list replaces the host outline, and the rebuilt lists replace
              // their fields.
              g4.PolyLine3d newPolyline = new g4.PolyLine3d();
              foreach (g4.Vector3d vector3d1 in vertices)
                newPolyline.AppendVertex(vector3d1);
              amVar.Outline = newPolyline;
              amVar.Values5 = flrList;
              // Values2 and Values3 are cleared because their entries no longer line up with the
              // new vertices.
              amVar.Values2 = null;
              amVar.Values3 = null;
              if (flag1)
                amVar.Values4 = ddflList;
              if (csfractList != null)
                amVar.Values6 = csfractList;
              if (csfList != null)
                amVar.Values13 = csfList;
              if (esFractList != null)
                amVar.Values7 = esFractList;
              if (nsFFactors != null)
                amVar.Values1 = nsFFactors;
              if (flag2)
              {
                amVar.Values8 = nsfFracts;
                amVar.Values9 = wettingSFracts;
                amVar.Values10 = weCsFracts;
                amVar.Values11 = csSFracts;
              }
            }
          }
        }
        // Every accepted host, spliced or not, gets Values16 from the first item returned by
        // ScorePolyline, passed to RescaleLinear with the bounds -90, 90, 0 and 1. The result is
        // appended under the host's own path.
        foreach (PolylineData dramevikPoly in polyList)
        {
          List<double> values = App.Meshing.NormalAngleMetrics.ScorePolyline(dramevikPoly.Outline).Item1;
          List<double> objList = App.Meshing.CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, values);
          dramevikPoly.Values16 = objList;
          oDramevikPolies.Append((Grasshopper.Kernel.Types.IGH_Goo) new PolylineGoo(dramevikPoly), path);
        }
      }
      // Reached only if no check returned early; the output holds all processed branches.
      f.SetDataTree(0, (Grasshopper.Kernel.Data.IGH_Structure) oDramevikPolies);
    }
  }

}
