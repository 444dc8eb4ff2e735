/*
 * Unpacks polyline-set items from a Grasshopper data tree into eleven separate output trees: the
 * outline as a curve, several number lists, one text label per item and one text row per index of
 * four parallel lists. SolveCore walks every branch and item, skips anything that is not a
 * PolylineGoo holding a value, and writes each item's results under a path built from its branch
 * and position. All eleven trees are published together only at the end, so an early return on an
 * error leaves every output unset for that solve, including items already processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using g4;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using Vector3d = g4.Vector3d;
using Text;
namespace Components
{
    /// <summary>
    /// Grasshopper component with one generic tree input and eleven tree outputs; the solving logic
    /// lives entirely in SolveCore.
    /// </summary>
    public class PolylineDecomposer : LicensedComponent
    {
        /// <summary>
        /// Uses the same string as both name and nickname, and sets the exposure to tertiary, which
        /// controls where the component appears in its toolbar panel.
        /// </summary>
        public PolylineDecomposer()
          : base(StringTable.GetString448(), StringTable.GetString448(), StringTable.GetString449(), SettingKeys.SettingKeyTwo, new Guid(StringTable.GetString450()), StringTable.GetString451(), null, RegistrationMode.Named)
            => this.defaultExposure = GH_Exposure.tertiary;

        /// <summary>
        /// Tree access means SolveCore receives the whole input structure at once and handles the
        /// branch paths itself, rather than being called once per item.
        /// </summary>
        protected override void DefineInputs(GH_InputParamManager f) =>
            f.AddGenericParameter(StringTable.GetString021(), StringTable.GetString021(), StringTable.GetString452(), GH_ParamAccess.tree);

        /// <summary>
        /// Registration order fixes the output indices used by SetDataTree at the end: curve at 0,
        /// text at 2 and 7, numbers at the rest. Reordering these lines without changing those
        /// indices would send data to the wrong outputs.
        /// </summary>
        protected override void DefineOutputs(GH_OutputParamManager f)
        {
            f.AddCurveParameter(StringTable.GetString136(), StringTable.GetString136(), StringTable.GetString137(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString138(), StringTable.GetString138(), StringTable.GetString453(), GH_ParamAccess.tree);
            f.AddTextParameter(StringTable.GetString454(), StringTable.GetString454(), StringTable.GetString455(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString091(), StringTable.GetString091(), StringTable.GetString456(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString141(), StringTable.GetString141(), StringTable.GetString457(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString226(), StringTable.GetString226(), StringTable.GetString458(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString093(), StringTable.GetString093(), StringTable.GetString459(), GH_ParamAccess.tree);
            f.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString460(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString461(), StringTable.GetString461(), StringTable.GetString462(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString463(), StringTable.GetString463(), StringTable.GetString464(), GH_ParamAccess.tree);
            f.AddNumberParameter(StringTable.GetString465(), StringTable.GetString465(), StringTable.GetString466(), GH_ParamAccess.tree);
        }
        /// <summary>
        /// The eleven structures stay empty when no item qualifies. In that case each output is
        /// still set, but to an empty tree.
        /// </summary>
        protected override void SolveCore(IGH_DataAccess dataAccess)
        {
            GH_Structure<IGH_Goo> dataTree;
            // If the input tree cannot be read, the method returns before any output is set.
            if (!dataAccess.GetDataTree<IGH_Goo>(StringTable.GetString021(), out dataTree))
                return;
            GH_Structure<GH_Curve> ghStructure1 = new GH_Structure<GH_Curve>();
            GH_Structure<GH_Number> ghStructure2 = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> ghStructure3 = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> ghStructure4 = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> ghStructure5 = new GH_Structure<GH_Number>();
            GH_Structure<GH_String> ghStructure6 = new GH_Structure<GH_String>();
            GH_Structure<GH_Number> ghStructure7 = new GH_Structure<GH_Number>();
            GH_Structure<GH_String> ghStructure8 = new GH_Structure<GH_String>();
            GH_Structure<GH_Number> ghStructure9 = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> ghStructure10 = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> ghStructure11 = new GH_Structure<GH_Number>();
            // Branches are visited in the tree's path order, and items in list order within each
            // branch. This order decides the order of entries inside each output branch.
            foreach (GH_Path path in dataTree.Paths)
            {
                List<IGH_Goo> list = dataTree.get_Branch(path) as List<IGH_Goo>;
                for (int index = 0; index < list.Count; ++index)
                {
                    IGH_Goo ghGoo = list[index];
                    // A branch holding a single item keeps its own path. With more items, the item
                    // index is appended. For example, three items in {0;1} go to {0;1;0}, {0;1;1}
                    // and {0;1;2}, while a lone item in {0;1} stays at {0;1}.
                    GH_Path path2 = list.Count == 1 ? path : path.AppendElement(index);
                    // Items of any other goo type are skipped without a message, and so are
                    // PolylineGoo items whose value is null.
                    if (ghGoo is PolylineGoo polylineGoo)
                    {
                        PolylineData data = ((GH_Goo<PolylineData>)polylineGoo).Value;
                        if (data != null)
                        {
                            // An item whose outline is missing or has no vertices stops the whole
                            // solve with an error. Outputs already gathered from earlier items are
                            // then discarded, because SetDataTree is never reached.
                            if (data.Outline == null || data.Outline.VertexCount == 0)
                            {
                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString467());
                                return;
                            }
                            else
                            {
                                try
                                {
                                    // Copies each g4 vector component-wise into a Rhino point. An
                                    // outline with only one point raises a warning but is still
                                    // output as a curve.
                                    Polyline polyline = new Polyline();
                                    foreach (Vector3d vector3d in data.Outline)
                                        polyline.Add(new Point3d(vector3d.x, vector3d.y, vector3d.z));
                                    if (polyline.Count < 2)
                                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString468());
                                    ghStructure1.Append(new GH_Curve(new PolylineCurve(polyline)), path2);
                                }
                                catch (Exception ex)
                                {
                                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString149() + ex.Message);
                                    return;
                                }
                                List<PolylineCurve> outsidePolylines = new List<PolylineCurve>();
                                if (data.Polylines != null && data.Polylines.Count > 0)
                                {
                                    try
                                    {
                                        // Entries that are null or empty, and entries that give
                                        // fewer than two points, each add a warning and are
                                        // skipped. An exception here aborts the remaining entries
                                        // with a warning, but processing of the item continues.
                                        // That differs from the outline, where a failure ends the
                                        // solve.
                                        foreach (PolyLine3d polyLine3d in data.Polylines)
                                        {
                                            if (polyLine3d == null || polyLine3d.VertexCount == 0)
                                            {
                                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString469());
                                            }
                                            else
                                            {
                                                Polyline line = new Polyline();
                                                foreach (Vector3d vector3d in polyLine3d)
                                                    line.Add(new Point3d(vector3d.x, vector3d.y, vector3d.z));
                                                if (line.Count >= 2)
                                                    outsidePolylines.Add(new PolylineCurve(line));
                                                else
                                                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString470());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString471() + ex.Message);
                                    }
                                }
                                else
                                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, StringTable.GetString472());
                                // Each optional list is converted in full to GH_Number and
                                // appended under the item's path. A null list adds nothing, so an
                                // item can have a branch in one output and none in another, and
                                // branch counts need not match across outputs.
                                if (data.Values5 != null)
                                    ghStructure2.AppendRange(data.Values5.Select(f => new GH_Number(f)), path2);
                                if (data.Values2 != null)
                                    ghStructure3.AppendRange(data.Values2.Select(f => new GH_Number(f)), path2);
                                if (data.Values3 != null)
                                    ghStructure4.AppendRange(data.Values3.Select(f => new GH_Number(f)), path2);
                                if (data.Values4 != null)
                                    ghStructure5.AppendRange(data.Values4.Select(f => new GH_Number(f)), path2);
                                // Exactly one label is written per item: mode B and mode f each
                                // get their own string, and every other value falls to the default
                                // string.
                                string text;
                                switch (data.Kind)
                                {
                                    case LineMode.B:
                                        text = StringTable.GetString030();
                                        break;
                                    case LineMode.f:
                                        text = StringTable.GetString473();
                                        break;
                                    default:
                                        text = StringTable.GetString474();
                                        break;
                                }
                                ghStructure6.Append(new GH_String(text), path2);
                                // Written to output 6, even though this structure was declared
                                // before the text structures.
                                if (data.Values12 != null)
                                    ghStructure7.AppendRange(data.Values12.Select(f => new GH_Number(f)), path2);
                                // Builds one string per index by reading Values8, Values9,
                                // Values10 and Values11 at the same position. The other three
                                // lists need at least as many entries as Values8, otherwise the
                                // indexing throws.
                                List<string> values1 = new List<string>();
                                int count = data.Values8.Count;
                                for (int index2 = 0; index2 < count; ++index2)
                                {
                                    double num1 = data.Values8[index2];
                                    double num2 = data.Values9[index2];
                                    double num3 = data.Values10[index2];
                                    double num4 = data.Values11[index2];
                                    // Each number is formatted with the same format string, and
                                    // the four results are joined by the same separator. For
                                    // example, the values 1, 2, 3 and 4 produce four formatted
                                    // numbers with three separators between them.
                                    values1.Add($"{num1.ToString(StringTable.GetString446())}{StringTable.GetString447()}{num2.ToString(StringTable.GetString446())}{StringTable.GetString447()}{num3.ToString(StringTable.GetString446())}{StringTable.GetString447()}{num4.ToString(StringTable.GetString446())}");
                                }
                                // The joined rows go to output 7, one string per index, under the
                                // item's path.
                                if (data.Values8 != null)
                                    ghStructure8.AppendRange(values1.Select(f => new GH_String(f)), path2);
                                if (data.Values19 != null)
                                    ghStructure9.AppendRange(data.Values19.Select(f => new GH_Number(f)), path2);
                                if (data.AngleScores != null)
                                    ghStructure10.AppendRange(data.AngleScores.Select(f => new GH_Number(f)), path2);
                                if (data.Values17 != null)
                                    ghStructure11.AppendRange(data.Values17.Select(f => new GH_Number(f)), path2);
                            }
                        }
                    }
                }
            }
            // Indices follow the output registration order, not the numbering of the local
            // structures: for example, structure 6 (the mode labels) goes to index 2, and
            // structures 3 to 5 shift to 3 to 5.
            dataAccess.SetDataTree(0, ghStructure1);
            dataAccess.SetDataTree(1, ghStructure2);
            dataAccess.SetDataTree(2, ghStructure6);
            dataAccess.SetDataTree(3, ghStructure3);
            dataAccess.SetDataTree(4, ghStructure4);
            dataAccess.SetDataTree(5, ghStructure5);
            dataAccess.SetDataTree(6, ghStructure7);
            dataAccess.SetDataTree(7, ghStructure8);
            dataAccess.SetDataTree(8, ghStructure9);
            dataAccess.SetDataTree(9, ghStructure10);
            dataAccess.SetDataTree(10, ghStructure11);
        }
    }
}
