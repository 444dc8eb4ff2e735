/*
 * Turns each curve of a Grasshopper data tree into a per-vertex record for meshing. Each curve
 * must reduce to a polyline of at least two points, and its vertices are copied into a g4
 * PolyLine3d. Optional number and text trees then supply per-vertex lists, each either a single
 * value repeated to every vertex or exactly one value per vertex. Of the area, thickness and
 * diameter inputs only three combinations are accepted: area alone, area with thickness, or
 * diameter alone. Whichever of area and diameter is missing is derived from the other as a
 * circle's area or diameter, and angle scores and, for area with thickness, ratio lists are added
 * before each record is wrapped in a PolylineGoo. Any rejected input, reported as an error or a
 * warning, ends the solve before the output tree is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Components
{
    /// <summary>
    /// Component with a single tree output of PolylineGoo records; all of its user-facing names and
    /// descriptions come from Text.StringTable.
    /// </summary>
    public class SectionBuilder : LicensedComponent
    {
        /// <summary>
        /// Passes string-table texts, a settings key, a Guid parsed from a string-table entry and
        /// the Named registration mode to the base; new Guid throws if that entry is not in a valid
        /// GUID format.
        /// </summary>
        public SectionBuilder()  : 
            base(Text.StringTable.GetString132(), Text.StringTable.GetString132(), Text.StringTable.GetString133(), global::Core.SettingKeys.SettingKeyTwo, new Guid(Text.StringTable.GetString134()), Text.StringTable.GetString135(), null, LicensedComponent.RegistrationMode.Named)
        {
            // Sets the toolbar exposure level to tertiary.
            defaultExposure = global::Grasshopper.Kernel.GH_Exposure.tertiary;
        }




        /// <summary>
        /// Declares six tree-access inputs in order, and only the curve input at index 0 is
        /// required. SolveCore fetches each input by the same string-table name passed here, so a
        /// name must change in both places together.
        /// </summary>
        protected  override void DefineInputs(global::Grasshopper.Kernel.GH_Component.GH_InputParamManager f)
        {
            f.AddCurveParameter(Text.StringTable.GetString136(), Text.StringTable.GetString136(), Text.StringTable.GetString137(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            // Each optional input keeps its returned index so Optional can be set on it, which
            // lets the component solve when that input is left empty.
            var areaIndex = f.AddNumberParameter(Text.StringTable.GetString138(), Text.StringTable.GetString138(), Text.StringTable.GetString139(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            f[areaIndex].Optional = true;
            var thicknessIndex = f.AddNumberParameter(Text.StringTable.GetString091(), Text.StringTable.GetString091(), Text.StringTable.GetString140(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            f[thicknessIndex].Optional = true;
            var diameterIndex = f.AddNumberParameter(Text.StringTable.GetString141(), Text.StringTable.GetString141(), Text.StringTable.GetString142(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            f[diameterIndex].Optional = true;
            var extraIndex = f.AddNumberParameter(Text.StringTable.GetString093(), Text.StringTable.GetString093(), Text.StringTable.GetString143(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            f[extraIndex].Optional = true;
            // The text input holds entries that WeightSet.TryParse turns into four share lists in
            // SolveCore.
            var colorIndex = f.AddTextParameter(Text.StringTable.GetString095(), Text.StringTable.GetString095(), Text.StringTable.GetString144(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
            f[colorIndex].Optional = true;
        }



        /// <summary>
        /// Single generic output at index 0, filled by SetDataTree(0, ...) at the end of SolveCore.
        /// </summary>
        protected override void DefineOutputs(global::Grasshopper.Kernel.GH_Component.GH_OutputParamManager f)
        {
            f.AddGenericParameter(Text.StringTable.GetString021(), Text.StringTable.GetString021(), Text.StringTable.GetString145(), global::Grasshopper.Kernel.GH_ParamAccess.tree);
        }





        /// <summary>
        /// Processes curves one at a time and fills a PolyLineSet for each in a fixed order:
        /// outline, areas, thicknesses, diameters with the combination checks, weights, extra
        /// values, angle scores, area-thickness ratios, then Kind. A return from any check abandons
        /// the whole tree, not just the current curve.
        /// </summary>
        protected override void SolveCore(global::Grasshopper.Kernel.IGH_DataAccess f)
        {
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_Curve>(Text.StringTable.GetString136(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_Curve> curves);
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_Number>(Text.StringTable.GetString138(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_Number> areaTree);
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_Number>(Text.StringTable.GetString091(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_Number> thicknessTree);
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_Number>(Text.StringTable.GetString141(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_Number> diameterTree);
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_Number>(Text.StringTable.GetString093(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_Number> extraTree);
            f.GetDataTree<global::Grasshopper.Kernel.Types.GH_String>(Text.StringTable.GetString095(), out global::Grasshopper.Kernel.Data.GH_Structure<global::Grasshopper.Kernel.Types.GH_String> colorTree);
            // totalCount counts every item in the curve tree, including items later skipped as
            // non-curves, and is passed with the running count to every GetDoubleItems lookup.
            int totalCount = (from branch in curves.Branches
                      select branch.Count).Sum();
            // count only advances after a curve's record is appended, so skipped items do not
            // raise it.
            int count = 0;
            global::Grasshopper.Kernel.Data.GH_Structure<global::Core.PolylineGoo> output = new global::Grasshopper.Kernel.Data.GH_Structure<global::Core.PolylineGoo>();
            foreach (global::Grasshopper.Kernel.Data.GH_Path path in curves.Paths)
            {
                IList list = curves.get_Branch(path);
                for (int index = 0; index < list.Count; index++)
                {
                    // Items that are not GH_Curve are skipped silently, unlike a GH_Curve holding
                    // a null value, which aborts the solve.
                    global::Grasshopper.Kernel.Types.GH_Curve goo = list[index] as global::Grasshopper.Kernel.Types.GH_Curve;
                    if (goo == null)
                        continue;
                    global::Rhino.Geometry.Curve value = goo.Value;
                    // A branch holding a single curve looks up its optional data at the branch
                    // path itself; with several curves each one uses the branch path plus its
                    // index, e.g. the third curve of branch {0} uses {0;2}.
                    global::Grasshopper.Kernel.Data.GH_Path itemPath = ((list.Count == 1) ? path : path.AppendElement(index));
                    if (value == null)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString146());
                        return;
                    }

                    // Only curves that TryGetPolyline accepts are used; any other curve is
                    // reported as an error rather than being sampled.
                    if (!value.TryGetPolyline(out global::Rhino.Geometry.Polyline polyline))
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString147());
                        return;
                    }

                    if (polyline.Count < 2)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString148());
                        return;
                    }

                    // Vertices are copied into a g4 PolyLine3d, which becomes the Outline and is
                    // scored for angles below; an exception while appending is reported with its
                    // message.
                    global::g4.PolyLine3d points = new global::g4.PolyLine3d();
                    try
                    {
                        foreach (global::Rhino.Geometry.Point3d item in polyline)
                        {
                            points.AppendVertex(new global::g4.Vector3d(item.X, item.Y, item.Z));
                        }
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString149() + ex.Message);
                        return;
                    }
                    // Areas must be one value, repeated to every vertex, or exactly polyline.Count
                    // values; e.g. one area 5.0 on a four-point polyline becomes [5, 5, 5, 5],
                    // while three values are an error.
                    List<double> areas = DataTreeConverter.GetDoubleItems(areaTree, itemPath, count, totalCount, Text.StringTable.GetString138(), out bool hasAreas);
                    if (hasAreas)
                    {
                        if (areas.Count == 1)
                        {
                            areas = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(areas[0], polyline.Count));
                        }
                        else if (areas.Count != polyline.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString150() + areas.Count + Text.StringTable.GetString151() + polyline.Count + Text.StringTable.GetString115());
                            return;
                        }
                    }

                    global::App.Meshing.MeshModel.PolyLineSet newData = new global::App.Meshing.MeshModel.PolyLineSet();
                    newData.Outline = points;
                    // Values5 is set to areas even when no area input was found; the diameter-only
                    // branch below replaces it with derived areas.
                    newData.Values5 = areas;
                    global::App.Meshing.MeshModel.PolyLineSet data = newData;
                    // Thicknesses follow the same one-or-per-vertex rule, and Values2 is only set
                    // when thicknesses were found.
                    List<double> thicknesses = DataTreeConverter.GetDoubleItems(thicknessTree, itemPath, count, totalCount, Text.StringTable.GetString091(), out bool hasThicknesses);
                    if (hasThicknesses)
                    {
                        if (thicknesses.Count == 1)
                        {
                            thicknesses = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(thicknesses[0], polyline.Count));
                        }
                        else if (thicknesses.Count != polyline.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString152() + thicknesses.Count + Text.StringTable.GetString151() + polyline.Count + Text.StringTable.GetString115());
                            return;
                        }

                        data.Values2 = thicknesses;
                    }

                    // Diameters are read here but only repeated and length-checked in the no-area
                    // branch below; in the area-only branch they are replaced by values derived
                    // from the areas.
                    List<double> diameters = DataTreeConverter.GetDoubleItems(diameterTree, itemPath, count, totalCount, Text.StringTable.GetString141(), out bool hasDiameters);
                    // Together with the checks below, this leaves three accepted cases: area
                    // alone, area with thickness, and diameter alone. Thickness with diameter is
                    // rejected whether or not area is present.
                    if (hasThicknesses && hasDiameters && !hasAreas)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString153());
                        return;
                    }

                    if (hasThicknesses && hasDiameters && hasAreas)
                    {
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString154());
                        return;
                    }

                    if (hasAreas)
                    {
                        if (!hasThicknesses)
                        {
                            if (hasDiameters)
                            {
                                AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString155());
                                return;
                            }

                            // Each diameter is that of a circle with the given area, 2·sqrt(A/π);
                            // e.g. an area of π gives a diameter of 2. With area and thickness
                            // together no diameters are stored.
                            diameters = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Select<double, double>(areas, (double d) => 2.0 * System.Math.Sqrt(d / System.Math.PI)));
                            data.Values3 = diameters;
                        }
                    }
                    else
                    {
                        // Without area, the diameter input is required. Getting past this check
                        // also means thickness is absent, since thickness with diameter was
                        // rejected above. The two warnings differ only in whether thickness was
                        // given.
                        if (!hasDiameters || diameters.Count == 0)
                        {
                            if (hasThicknesses)
                            {
                                AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString156());
                                return;
                            }

                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString157());
                            return;
                        }

                        // A single diameter is repeated to every vertex; any other count must
                        // equal polyline.Count.
                        if (diameters.Count == 1)
                        {
                            diameters = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(diameters[0], polyline.Count));
                        }
                        else if (diameters.Count != polyline.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString158() + diameters.Count + Text.StringTable.GetString151() + polyline.Count + Text.StringTable.GetString115());
                            return;
                        }

                        data.Values3 = diameters;
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark, Text.StringTable.GetString159());
                        // Areas are recomputed as circle areas π(d/2)², e.g. a diameter of 2 gives
                        // π. They overwrite Values5, so accepted input always leaves per-vertex
                        // areas there.
                        areas = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Select<double, double>(diameters, (double d) => System.Math.PI * System.Math.Pow(d / 2.0, 2.0)));
                        data.Values5 = areas;
                    }

                    // Weight entries are parsed by WeightSet into four share lists. The lists must
                    // agree in length and then follow the same one-or-per-vertex rule as the
                    // numbers.
                    List<string> colorValues = DataTreeConverter.GetDoubleItems(colorTree, itemPath, count, totalCount, Text.StringTable.GetString095(), out bool hasColors);
                    if (hasColors)
                    {
                        global::App.Meshing.MeshModel.WeightSet channels = new global::App.Meshing.MeshModel.WeightSet();
                        string colorError = null;
                        if (!channels.TryParse(colorValues, out colorError))
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, colorError);
                            return;
                        }

                        List<double> channelA = channels.FirstShares;
                        List<double> channelB = channels.SecondShares;
                        List<double> channelC = channels.ThirdShares;
                        List<double> channelD = channels.FourthShares;
                        if (channelA.Count != channelB.Count || channelA.Count != channelC.Count || channelA.Count != channelD.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString120());
                            return;
                        }

                        // A single parsed entry is repeated to every vertex in all four channels,
                        // keeping them aligned.
                        if (channelA.Count == 1)
                        {
                            channelA = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(channelA[0], polyline.Count));
                            channelB = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(channelB[0], polyline.Count));
                            channelC = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(channelC[0], polyline.Count));
                            channelD = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(channelD[0], polyline.Count));
                        }
                        else if (channelA.Count != polyline.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString121() + channelA.Count + Text.StringTable.GetString160() + polyline.Count + Text.StringTable.GetString115());
                            return;
                        }

                        data.Values8 = channelA;
                        data.Values9 = channelB;
                        data.Values10 = channelC;
                        data.Values11 = channelD;
                    }

                    // Extra values follow the same rule, and Values12 is assigned even when no
                    // extra input was found.
                    List<double> extraValues = DataTreeConverter.GetDoubleItems(extraTree, itemPath, count, totalCount, Text.StringTable.GetString093(), out bool hasExtraValues);
                    if (hasExtraValues)
                    {
                        if (extraValues.Count == 1)
                        {
                            extraValues = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Repeat<double>(extraValues[0], polyline.Count));
                        }
                        else if (extraValues.Count != polyline.Count)
                        {
                            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, Text.StringTable.GetString118() + extraValues.Count + Text.StringTable.GetString151() + polyline.Count + Text.StringTable.GetString115());
                            return;
                        }
                    }

                    data.Values12 = extraValues;
                    (List<double>, double) frames = global::App.Meshing.NormalAngleMetrics.ScorePolyline(points);
                    // Only Item1 of ScorePolyline's tuple is kept, and its double element is
                    // unused. RescaleLinear receives the bounds -90, 90, 0 and 1, and its result
                    // is stored as Values16.
                    List<double> angles = frames.Item1;
                    List<double> mappedAngles = global::App.Meshing.CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, angles);
                    data.Values16 = mappedAngles;
                    // Only in the area-with-thickness case: ratios[i] = area / thickness, and
                    // derived[i] = thickness / ratio, or zero when the ratio is zero. For example,
                    // area 4 and thickness 2 give a ratio of 2 and a derived value of 1.
                    if (hasAreas && hasThicknesses)
                    {
                        List<double> ratios = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Zip<double, double, double>(areas, thicknesses, (double area, double th) => area / th));
                        AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark, Text.StringTable.GetString161());
                        List<double> derived = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Zip<double, double, double>(thicknesses, ratios, (double th, double v) => (v == 0.0) ? 0.0 : (th / v)));
                        List<double> segmentValues = new List<double>();
                        // segmentValues holds one entry per polyline segment, the mean of the
                        // derived values at its two ends, so it has thicknesses.Count - 1 entries;
                        // e.g. derived [1, 3] gives [2].
                        for (int i = 0; i < thicknesses.Count - 1; i++)
                        {
                            double d2 = ((ratios[i] != 0.0) ? (thicknesses[i] / ratios[i]) : 0.0);
                            double d3 = ((ratios[i + 1] != 0.0) ? (thicknesses[i + 1] / ratios[i + 1]) : 0.0);
                            segmentValues.Add((d2 + d3) / 2.0);
                        }

                        (List<double>, double) derivedFrames = global::App.Meshing.NormalAngleMetrics.ScoreSamples(derived, thicknesses);
                        // ScoreSamples scores the derived values against the thicknesses. As above
                        // only Item1 is kept, and neighbouring entries are averaged into one angle
                        // per segment.
                        List<double> derivedAngles = derivedFrames.Item1;
                        List<double> segmentAngles = new List<double>();
                        for (int j = 0; j < derivedAngles.Count - 1; j++)
                        {
                            segmentAngles.Add((derivedAngles[j] + derivedAngles[j + 1]) / 2.0);
                        }

                        data.Values1 = ratios;
                        data.Values15 = segmentValues;
                        data.Values19 = derived;
                        data.Values14 = segmentAngles;
                    }

                    // Kind follows from which inputs survived the checks: thickness only for area
                    // with thickness, velocity only for diameter alone, and area for area alone.
                    if (hasThicknesses)
                    {
                        data.Kind = global::Core.am.LineMode.thickness;
                    }
                    else if (hasDiameters)
                    {
                        data.Kind = global::Core.am.LineMode.velocity;
                    }
                    else
                    {
                        data.Kind = global::Core.am.LineMode.area;
                    }

                    // The record is appended under the curve's branch path, so several curves from
                    // one branch share an output branch even though their optional data was looked
                    // up by itemPath.
                    output.Append(new global::Core.PolylineGoo(data), path);
                    count++;
                }
            }

            // Reached only when every curve passed, since every failure returns before this line.
            f.SetDataTree(0, output);
        }
    }
}
