/*
 * Turns a tree of polyline parts into generated layer output for one machine chosen from a
 * dropdown, and can write the generated text to disk. Each dropdown value packs an entry's
 * InternalID and Version into one integer. SolveCore unpacks it, maps the id to a StrategyKind,
 * applies defaults to each part, runs ToolpathBuilder.GenerateLayerGcode and spreads the result
 * over five outputs. The text result is kept in _exportJson, so a save dialog scheduled after the
 * solve can still write the latest value. Export fires once each time the boolean input turns from
 * false to true, which is tracked across solves in _isExport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Dramevik.Cloud.DataTypes;

namespace Components
{
    public class MachineSelectorComponent : LicensedComponent
    {
        /// <summary>
        /// Scheduled from SolveCore when export is triggered without a file name, so it runs in a
        /// document schedule callback and not inside the solve. It writes whatever _exportJson
        /// holds from the most recent solve.
        /// </summary>
        private void ShowSaveDialog(Grasshopper.Kernel.GH_Document doc)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = Text.StringTable.GetString749(),
                Title = Text.StringTable.GetString750(),
                DefaultExt = Text.StringTable.GetString751()
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = dialog.FileName;
                try
                {
                    System.IO.File.WriteAllText(path, _exportJson);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Text.StringTable.GetString578() + path);

                    // Erzwinge einen neuen Durchlauf der Komponente
                    Grasshopper.Instances.ActiveCanvas.Document.ScheduleSolution(5, _ => ExpireSolution(true));
                }
                catch (Exception ex)
                {
                    // Any I/O failure, such as a denied or invalid path, becomes an error message
                    // on the component instead of an exception.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString579() + ex.Message);
                }
            }
        }


        /// <summary>
        /// Text from the last run of GenerateLayerGcode. Both the direct file write and the dialog
        /// path read it, so it has to be set before either of them runs.
        /// </summary>
        private string _exportJson;
        /// <summary>
        /// Export toggle value from the previous solve, used to detect its change from false to
        /// true.
        /// </summary>
        private bool _isExport;
        public MachineSelectorComponent()
              : base(Text.StringTable.GetString544(), Text.StringTable.GetString544(), Text.StringTable.GetString544(), Core.SettingKeys.SettingKeyFour,
                     new Guid(Text.StringTable.GetString545()), Text.StringTable.GetString546(), null, RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.primary;
        }
        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            // The first input is an integer dropdown whose named values are built here from the
            // entries K() returns at the moment the inputs are defined.
            var machinesDropdown = new Param_Integer
            {
                Name = Text.StringTable.GetString547(),
                NickName = Text.StringTable.GetString547(),
                Description = Text.StringTable.GetString548(),
                Access = GH_ParamAccess.item
            };
            int selectedId = -1;
            foreach (var machine in global::A.AppContext.A().f().K())
            {
                // Packs id and version as (InternalID + 1) * 1000 + Version. For example,
                // InternalID 2 and Version 7 give 3007. SolveCore rebuilds the same formula to
                // find the entry, so the packing is unambiguous only while Version stays below
                // 1000.
                int packedId = (machine.InternalID + 1) * 1000 + machine.Version;
                machinesDropdown.AddNamedValue(machine.Name, packedId);
                if (selectedId < 0) selectedId = packedId;  // Default: erste vorhandene
            }

            pManager.AddParameter(machinesDropdown);

            // Optional: Standardwert direkt setzen (wird von Grasshopper beim ersten Neuconnect gesetzt)
            if (pManager[pManager.ParamCount - 1] is Param_Integer typedParam && selectedId >= 0)
            {
                // Runs only when at least one entry existed. The dropdown's stored data is
                // replaced by the first entry's packed id, so a new component starts with a valid
                // selection.
                typedParam.PersistentData.Clear();
                typedParam.PersistentData.Append(new GH_Integer(selectedId));
            }
            // Parts arrive as a whole tree, so one solve handles every part together. SolveCore
            // looks inputs up by name, so the names used here and there must stay in step.
            pManager.AddGenericParameter(Text.StringTable.GetString021(), Text.StringTable.GetString021(), Text.StringTable.GetString066(), GH_ParamAccess.tree);
            // The Tuning input, the file path and the export toggle are optional, and SolveCore
            // substitutes defaults when they are absent.
            int paramIdx = pManager.AddGenericParameter(Text.StringTable.GetString549(), Text.StringTable.GetString549(), Text.StringTable.GetString550(), GH_ParamAccess.item);
            pManager[paramIdx].Optional = true;
            int pathIdx = pManager.AddTextParameter(Text.StringTable.GetString551(), Text.StringTable.GetString551(), Text.StringTable.GetString552(), GH_ParamAccess.item);
            int boolIdx = pManager.AddBooleanParameter(Text.StringTable.GetString553(), Text.StringTable.GetString553(), Text.StringTable.GetString554(), GH_ParamAccess.item);
            pManager[boolIdx].Optional = true;
            pManager[pathIdx].Optional = true;

        }
        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            // Outputs in order: a label text, a vector holding the span's minimum, maximum and
            // average, up to four numbers, a summary text, and a vector list built from the result
            // vertices.
            pManager.AddTextParameter(Text.StringTable.GetString555(), Text.StringTable.GetString555(), Text.StringTable.GetString556(), GH_ParamAccess.item);
            pManager.AddVectorParameter(Text.StringTable.GetString557(), Text.StringTable.GetString557(), Text.StringTable.GetString558(), GH_ParamAccess.item);
            pManager.AddNumberParameter(Text.StringTable.GetString559(), Text.StringTable.GetString559(), Text.StringTable.GetString560(), GH_ParamAccess.list);
            pManager.AddTextParameter(Text.StringTable.GetString561(), Text.StringTable.GetString561(), Text.StringTable.GetString562(), GH_ParamAccess.item);
            pManager.AddVectorParameter(Text.StringTable.GetString563(), Text.StringTable.GetString563(), Text.StringTable.GetString564(), GH_ParamAccess.list);

        }

        /// <summary>
        /// Every failure before generation adds a message and returns without setting any output.
        /// </summary>
        protected override void SolveCore(IGH_DataAccess DA)
        {
            // Only the SelfHostedBasic license type passes. Any other type, or an empty entry
            // list, stops at the check below.
            bool localLicense = global::A.AppContext.A().f().E() == LicenseData.LicenseType.SelfHostedBasic;

            // 0) Maschine aus Dropdown lesen
            int packed = -1;
            // The return value is ignored. With no dropdown value, packed stays -1, which matches
            // no id and falls back below.
            DA.GetData(Text.StringTable.GetString547(), ref packed);

            // 1) Lizenz prüfen
            if (!localLicense || !global::A.AppContext.A().f().K().Any())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                  Text.StringTable.GetString565());
                return;
            }

            /*  Falls selektierte Maschine nicht in der gültigen Liste
                ist → Standardmaschine nehmen (erste in der Liste)       */
            var validIds = global::A.AppContext.A().f().K()
                                     .Select(f => (f.InternalID + 1) * 1000
                                                + f.Version)
                                     .ToHashSet();
            // A stored selection that matches no current entry, for example after the entry set
            // changed, is replaced by an id taken from the set, and a warning is added.
            if (!validIds.Contains(packed))
            {
                if (validIds.Count > 0)
                {
                    packed = validIds.First();
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                      Text.StringTable.GetString566());
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                      Text.StringTable.GetString567());
                    return;
                }
            }

            // Passende Maschine ermitteln
            var selMachine = global::A.AppContext.A().f().K()
                                        .First(f =>
                                            (f.InternalID + 1) * 1000 + f.Version == packed);
            // packed now equals an id built by the same formula, so the First lookup above finds
            // its entry. The id keeps the +1 offset, and the version comes straight from the
            // entry.
            int selMachineId = selMachine.InternalID + 1;
            int selVersionId = selMachine.Version;
            // 2) Teile-Bäume holen
            App.Meshing.GCodeGenerator.StrategyKind machine;
            // Only ids 1, 2, 3 and 5 map to a strategy; for example, InternalID 4 gives id 5 and
            // Perimeter. Id 4 and any other value end the solve with an error that names the
            // packed value.
            switch (selMachineId)
            {
                case 1: machine = App.Meshing.GCodeGenerator.StrategyKind.Standard;   break;
                case 2: machine = App.Meshing.GCodeGenerator.StrategyKind.Support;  break;
                case 3: machine = App.Meshing.GCodeGenerator.StrategyKind.Infill; break;
                case 5: machine = App.Meshing.GCodeGenerator.StrategyKind.Perimeter; break;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                      Text.StringTable.GetString568() + packed + Text.StringTable.GetString569());
                    return;
            }

            // A missing tree returns without any message.
            if (!DA.GetDataTree(Text.StringTable.GetString021(), out GH_Structure<IGH_Goo> structure))
                return;

            var partsData = new List<App.Meshing.MeshModel.PolyLineSet>();
            // AllData(true) skips null entries. A single item that is not a PolylineGoo with a
            // non-null Value rejects the whole input.
            foreach (var goo in structure.AllData(true))
            {
                if (goo is Core.PolylineGoo tg && tg.Value != null)
                    partsData.Add(tg.Value);
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                      Text.StringTable.GetString570());
                    return;
                }
            }
            // Reached when the tree holds no usable item. This check also ensures that
            // preparedParts[0] exists for the summary at the end.
            if (partsData.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                  Text.StringTable.GetString571());
                return;
            }

            // Later steps work on the results of Copy() and not on the items in the input tree.
            var preparedParts = partsData.Select(f => f.Copy()).ToList();

            // 4) Prozessparameter
            App.Meshing.MeshModel.Tuning options = null;
            // An unconnected or null Tuning input falls back to new Tuning(true), which is
            // reported as a remark.
            if (!DA.GetData(Text.StringTable.GetString549(), ref options) || options == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                  Text.StringTable.GetString572());
                options = new App.Meshing.MeshModel.Tuning(true);
            }
            // Source is always taken from the dropdown selection and replaces whatever the
            // supplied Tuning carried.
            options.Source = machine;

            // 5) Maschinenprogramm erzeugen und Teile verarbeiten
            var program = App.Meshing.GCodeGenerator.Create(options.Source, selVersionId, null);
            // Defaults are applied to every part before GenerateLayerGcode runs. Its first result
            // is stored in _exportJson for both export paths, and the second result feeds the
            // outputs.
            foreach (var part in preparedParts)
                App.Meshing.VertexAttributeDefaults.ApplyDefaults(part, options);

            (_exportJson, var result) = App.Meshing.ToolpathBuilder.GenerateLayerGcode(preparedParts, program, options);
            // 6) Optional speichern
            bool export = false;
            DA.GetData(Text.StringTable.GetString553(), ref export);
            // Export happens only on a rising edge: a previous false and a current true trigger
            // it. A toggle left at true does not export again until it has been false for one
            // solve.
            bool exportTriggered = export && !_isExport;
            _isExport = export;

            // fileName starts from a table default, which is kept when the path input is empty.
            string fileName = Text.StringTable.GetString034();
            DA.GetData(Text.StringTable.GetString551(), ref fileName);

            // abs is null for a blank path and otherwise holds the path as given.
            string abs = string.IsNullOrWhiteSpace(fileName) ? null : fileName;

            // With a trigger and a blank path, the save dialog is scheduled for a later document
            // slot instead of writing now. With a given path, the file is written directly below.
            if (exportTriggered && string.IsNullOrWhiteSpace(fileName))
            {
                // Dialog im nächsten freien Idle-Slot öffnen
                OnPingDocument().ScheduleSolution(1, ShowSaveDialog);
            }
            else if (exportTriggered && !string.IsNullOrWhiteSpace(abs))
            {
                // A path ending in either table suffix, or naming an existing directory, is
                // treated as a folder. A name made of a prefix, the current local time in the
                // table format and a suffix is appended after trailing slashes and backslashes are
                // trimmed.
                if (abs.EndsWith(Text.StringTable.GetString573())
                 || abs.EndsWith(Text.StringTable.GetString574())
                 || Directory.Exists(abs))
                {
                    var auto = $"{Text.StringTable.GetString575()}{DateTime.Now.ToString(Text.StringTable.GetString576())}{Text.StringTable.GetString577()}";
                    abs = Path.Combine(abs.TrimEnd('\\', '/'), auto);
                }

                // A failed write only adds an error, and the outputs below are still set.
                try
                {
                    File.WriteAllText(abs, this._exportJson);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Text.StringTable.GetString578() + abs);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString579() + ex.Message);
                }
            }

            // 8) Outputs
            DA.SetData(Text.StringTable.GetString555(), result.Label);
            // The span's Minimum, Maximum and Average are carried as X, Y and Z of a single
            // vector.
            DA.SetData(Text.StringTable.GetString557(),
                       new Vector3d(result.Span.Minimum,
                                     result.Span.Maximum,
                                     result.Span.Average));
            // Takes at most the first four values, and a null Values list yields an empty list.
            DA.SetDataList(Text.StringTable.GetString559(), result.Values?.Take(4) ?? Enumerable.Empty<double>());
            var groupedVectors = result.Vertices
                                   .Select(f => new Vector3d(f.x, f.y, f.z))
                                   .ToList();
            DA.SetDataList(Text.StringTable.GetString563(), groupedVectors);
            var internalOut = Text.StringTable.GetString034();
            // Percentage of the first Values10 entry against its sum with the first Values8 entry,
            // read from the first part only. For example, 2 and 6 give 100 * 2 / 8 = 25.
            double editingScrapEditing = 100 *
                                   preparedParts[0].Values10[0] /
                                   (preparedParts[0].Values10[0] + preparedParts[0].Values8[0]);
            // The same ratio, built from Values11 against Values9.
            double weightedScrapEditing = 100 *
                                   preparedParts[0].Values11[0] /
                                   (preparedParts[0].Values11[0] + preparedParts[0].Values9[0]);

            // Both percentages are joined into one text with table labels, replacing the initial
            // default.
            internalOut = $"{Text.StringTable.GetString580()}{editingScrapEditing}{Text.StringTable.GetString127()}" +
                          $"{Text.StringTable.GetString581()}{weightedScrapEditing}";
            DA.SetData(Text.StringTable.GetString561(), internalOut);
        }
    }
}
