/*
 * Turns a list of polyline data items into coloured line segments for the Rhino viewport, with the
 * colouring scheme chosen by a mode string the user picks from the context menu. PreSolve empties
 * the shared buffers. SolveCore then splits each item's outline into segments and appends them to
 * SlicedLines, with one colour per segment in _slicedColors. DrawViewportWires and ClippingBox
 * read those two parallel lists afterwards. _dataMode records which kind of data arrived and,
 * through IsModeValid, limits which menu entries are enabled and may reset the mode; Write stores
 * the chosen mode in the Grasshopper file and Read restores it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using Text;

namespace Components
{
    /// <summary>
    /// Grasshopper component that previews polyline data as coloured line segments in the Rhino viewport.
    /// </summary>
    public class ColoredLinesComponent : LicensedComponent
    {
        #region Fields & Properties
        /// <summary>
        /// Kind shared by all non-null inputs of the last solve, or LineMode.Unspecified when input
        /// is missing or of mixed kinds; IsModeValid reads it to decide which modes are allowed.
        /// </summary>
        private PolylineData.ProfileKind _dataMode;

        /// <summary>
        /// Segments to draw; entry i pairs with _slicedColors[i]. It is set to null on empty input,
        /// which DrawViewportWires and ClippingBox treat as nothing to show, and PreSolve replaces
        /// that null with a new list.
        /// </summary>
        private System.Collections.Generic.List<Line> SlicedLines = new System.Collections.Generic.List<Line>();

        // State Buffers
        private System.Collections.Generic.List<Color> _slicedColors = new System.Collections.Generic.List<Color>();
        private System.Collections.Generic.List<int> _lineIndices = new System.Collections.Generic.List<int>();

        /// <summary>
        /// Active colouring mode, compared against StringTable strings in SolveCore, the menu and
        /// IsModeValid, and shown upper-cased as the component message.
        /// </summary>
        private string _mode = StringTable.GetString727();
        #endregion

        #region Constructor & Registration
        /// <summary>
        /// Registers the component with its names, a settings key and a fixed GUID parsed from a
        /// table string, shown at primary exposure.
        /// </summary>
        public ColoredLinesComponent()
          : base(StringTable.GetString728(), StringTable.GetString729(), StringTable.GetString730(),
            SettingKeys.SettingKeyTwo, new System.Guid(StringTable.GetString731()),
            StringTable.GetString732(), null, LicensedComponent.RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.primary;
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            // Single list input of generic items that SolveCore reads by the same name as
            // PolylineData; no outputs are declared, so the component only previews.
            pManager.AddGenericParameter(StringTable.GetString733(), StringTable.GetString733(),
                StringTable.GetString734(), GH_ParamAccess.list);
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
        }
        #endregion

        #region Solve Instance
        /// <summary>
        /// Runs the core computation logic of the component each time it is solved by Grasshopper.
        /// </summary>
        /// <param name="DA">The data access object used to retrieve inputs and set outputs.</param>
        protected override void SolveCore(IGH_DataAccess DA)
        {
            var objectsInStream = new System.Collections.Generic.List<PolylineData>();

            // Fails when the input cannot be read or holds no items; all buffers are reset so
            // nothing from an earlier solve is drawn, and an error is shown.
            if (!DA.GetDataList(StringTable.GetString733(), objectsInStream) || objectsInStream.Count == 0)
            {
                _dataMode = LineMode.Unspecified;
                SlicedLines = null;
                _lineIndices.Clear();
                _slicedColors.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString735());
                return;
            }

            // Distinct Kind values among non-null items. Two Standard items give [Standard], so
            // _dataMode becomes Standard; one Standard and one Extended item give two values, and
            // all-null input gives none, both leading to Unspecified.
            var modes = Enumerable.ToList(Enumerable.Distinct(Enumerable.Select(Enumerable.Where(objectsInStream, vObj => vObj != null), vObj => vObj.Kind)));

            _dataMode = modes.Count == 1 ? modes[0] : LineMode.Unspecified;

            // A mode saved in a file or picked earlier may not suit the new data kind; Extended
            // data then falls back to the 736 mode and Standard data to 727, and the message is
            // refreshed. With Unspecified data every mode counts as valid, so nothing changes.
            if (!IsModeValid(_mode))
            {
                _mode = _dataMode == LineMode.Extended ? StringTable.GetString736() :
                        _dataMode == LineMode.Standard ? StringTable.GetString727() : _mode;
                Message = _mode.ToUpper();
            }

            foreach (var vObj in objectsInStream)
            {
                // Items without an outline are skipped and add neither lines nor colours.
                if (vObj != null && vObj.Outline != null)
                {
                    var currentColors = new System.Collections.Generic.List<Color>();
                    System.Collections.Generic.List<Line> currentLines = new System.Collections.Generic.List<Line>();

                    // Each case pairs a colour list with the outline split into segments; the
                    // buffers are only drawn when their total counts match.
                    switch (_mode)
                    {
                        case string m when m == StringTable.GetString727():
                            currentColors = MeshColourizer.ColourFacesByGradientD(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        case string m when m == StringTable.GetString739():
                            currentColors = MeshColourizer.ColourFacesByGradientC(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        case string m when m == StringTable.GetString737():
                            currentColors = MeshColourizer.ColourFacesByRange(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        case string m when m == StringTable.GetString736():
                            currentColors = MeshColourizer.ColourFacesByNormalised(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        case string m when m == StringTable.GetString740():
                            currentColors = MeshColourizer.ColourFacesByCount(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        case string m when m == StringTable.GetString738():
                            currentColors = MeshColourizer.ColourFacesByDisplacement(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;

                        // Colours each segment directly from four value lists instead of calling
                        // MeshColourizer.
                        case string m when m == StringTable.GetString715():
                            {
                                currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                                int lineCount = currentLines.Count;

                                // All four lists must be present and non-empty, otherwise the
                                // colour list stays empty and the check below drops this item.
                                // Each list is read at every segment index, so each needs at least
                                // as many entries as the outline has segments.
                                if (vObj.Values8 != null && vObj.Values8.Count > 0 &&
                                    vObj.Values9 != null && vObj.Values9.Count > 0 &&
                                    vObj.Values10 != null && vObj.Values10.Count > 0 &&
                                    vObj.Values11 != null && vObj.Values11.Count > 0)
                                {
                                    var blue = Color.Blue;
                                    var red = Color.Red;
                                    currentColors = new System.Collections.Generic.List<Color>(lineCount);
                                    for (int i = 0; i < lineCount; i++)
                                    {
                                        double A = vObj.Values8[i];
                                        double AE = vObj.Values9[i];
                                        double EE = vObj.Values10[i];
                                        double E = vObj.Values11[i];

                                        double sSum = A + AE;
                                        double uSum = EE + E;
                                        // Share of the last two values in the total of all four,
                                        // giving a blend factor from 0 (blue) to 1 (red) for
                                        // non-negative values; a total of zero or less gives 0.
                                        // Example: A=1, AE=1, EE=2, E=0 gives sSum=2, uSum=2,
                                        // t=0.5.
                                        double t = (sSum + uSum > 0) ? (uSum / (sSum + uSum)) : 0.0;
                                        // Linear blend per channel from Color.Blue (0,0,255) to
                                        // Color.Red (255,0,0), truncated by the cast; t=0.5 gives
                                        // r=127, g=0, b=127. A t outside 0..1 gives channels
                                        // outside 0..255, which Color.FromArgb rejects with an
                                        // exception.
                                        int r = (int)(blue.R + t * (red.R - blue.R));
                                        int g = (int)(blue.G + t * (red.G - blue.G));
                                        int b = (int)(blue.B + t * (red.B - blue.B));
                                        currentColors.Add(Color.FromArgb(r, g, b));
                                    }
                                }
                                else
                                {
                                    currentColors = new System.Collections.Generic.List<Color>();
                                }
                                break;
                            }

                        // An unrecognised mode, for example one read from a file, warns and then
                        // colours as the 727 mode does.
                        default:
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString718() + _mode + StringTable.GetString054());
                            currentColors = MeshColourizer.ColourFacesByGradientD(vObj);
                            currentLines = GeometryConverter.PolyLine3dSegmentsToLines(vObj.Outline);
                            break;
                    }

                    // When no colours were produced the item's segments are dropped too, so both
                    // buffers grow together and stay index-aligned.
                    if (currentColors.Count == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, DramevikObjTypeString(_mode) + StringTable.GetString741());
                    }
                    else
                    {
                        // Appends rather than replaces, so segments from all items accumulate in
                        // one list for drawing.
                        SlicedLines.AddRange(currentLines);
                        _slicedColors.AddRange(currentColors);
                    }
                }
            }
        }
        #endregion

        #region Visualization Overrides
        /// <summary>
        /// Resets the internal buffers to their initial empty state.
        /// </summary>
        protected override void PreSolve()
        {
            // Shows the current mode on the component and ensures all three buffers exist and are
            // empty, replacing the null that SolveCore leaves after empty input.
            base.Message = _mode.ToUpper();
            if (SlicedLines == null)
            {
                SlicedLines = new System.Collections.Generic.List<Line>();
            }
            else
            {
                SlicedLines.Clear();
            }

            if (_slicedColors == null)
            {
                _slicedColors = new System.Collections.Generic.List<Color>();
            }
            else
            {
                _slicedColors.Clear();
            }

            if (_lineIndices == null)
            {
                _lineIndices = new System.Collections.Generic.List<int>();
            }
            else
            {
                _lineIndices.Clear();
            }
        }

        /// <summary>
        /// Renders the coloured lines into the Rhino viewport.
        /// </summary>
        /// <param name="args">Arguments for drawing items in the preview view port.</param>
        public override void DrawViewportWires(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            // Hidden or locked components draw nothing.
            if (Hidden || Locked || SlicedLines == null) return;

            // A count mismatch skips drawing entirely rather than pairing segments with the wrong
            // colours; invalid segments are skipped but keep their index, so later colours still
            // line up.
            if (SlicedLines.Count == _slicedColors.Count)
            {
                for (int i = 0; i < SlicedLines.Count; i++)
                {
                    var line = SlicedLines[i];
                    if (line.IsValid)
                    {
                        args.Display.DrawLine(SlicedLines[i], _slicedColors[i], 1);
                    }
                }
            }
        }

        /// <summary>
        /// Overrides base clipping box logic to return the bounds of the lines.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                if (SlicedLines == null || SlicedLines.Count == 0) return BoundingBox.Empty;
                // Seeds the box from the first valid segment and unions each later one; invalid
                // segments are ignored, and if none is valid the result is BoundingBox.Empty.
                var bbox = BoundingBox.Empty;
                foreach (var line in SlicedLines)
                {
                    if (line.IsValid)
                    {
                        if (!bbox.IsValid)
                        {
                            bbox = line.BoundingBox;
                        }
                        else
                        {
                            bbox.Union(line.BoundingBox);
                        }
                    }
                }
                return bbox.IsValid ? bbox : BoundingBox.Empty;
            }
        }
        #endregion

        #region UI Menu & I/O
        /// <summary>
        /// Appends custom menu items to the context menu when the user right-clicks the component.
        /// </summary>
        /// <param name="menu">The drop down menu interface.</param>
        protected override void AddCustomMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Header and separator are disabled entries; each mode entry is enabled only when
            // IsModeValid accepts it for the current data kind and is checked when it equals
            // _mode.
            Menu_AppendItem(menu, StringTable.GetString720(), null, false).Font =
                Grasshopper.Kernel.GH_FontServer.StandardItalic;
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, StringTable.GetString742(), null, false).Font =
                Grasshopper.Kernel.GH_FontServer.StandardBold;
            Menu_AppendItem(menu, StringTable.GetString743(),
                GradientClicked, IsModeValid(StringTable.GetString727()), IsSelected(StringTable.GetString727()));
            Menu_AppendItem(menu, StringTable.GetString744(),
                IDMCloseRangeClicked, IsModeValid(StringTable.GetString736()), IsSelected(StringTable.GetString736()));
            Menu_AppendItem(menu, StringTable.GetString745(),
                IDMObservedClicked, IsModeValid(StringTable.GetString739()), IsSelected(StringTable.GetString739()));
            Menu_AppendItem(menu, StringTable.GetString724(),
                IDMVelocityClicked, IsModeValid(StringTable.GetString737()), IsSelected(StringTable.GetString737()));
            Menu_AppendItem(menu, StringTable.GetString725(),
                IDMDistanceClicked, IsModeValid(StringTable.GetString715()), IsSelected(StringTable.GetString715()));
            Menu_AppendItem(menu, StringTable.GetString746(),
                IDMRiskClicked, IsModeValid(StringTable.GetString740()), IsSelected(StringTable.GetString740()));
            Menu_AppendItem(menu, StringTable.GetString747(),
                IDMProximityClicked, IsModeValid(StringTable.GetString738()), IsSelected(StringTable.GetString738()));
        }

        /// <summary>
        /// Determines if the passed mode matches the active mode.
        /// </summary>
        private bool IsSelected(string modeName)
        {
            return _mode == modeName;
        }

        /// <summary>
        /// Determines if the given mode is available for the current input data.
        /// </summary>
        private bool IsModeValid(string modeName)
        {
            // With no single known data kind every mode is allowed.
            if (_dataMode == LineMode.Unspecified)
                return true;

            // Extended data allows five mode strings; 727 and 739 are excluded.
            if (_dataMode == LineMode.Extended)
            {
                return modeName == StringTable.GetString738() ||
                       modeName == StringTable.GetString740() ||
                       modeName == StringTable.GetString736() ||
                       modeName == StringTable.GetString737() ||
                       modeName == StringTable.GetString715();
            }

            // Standard data allows five mode strings; 738 and 740 are excluded.
            if (_dataMode == LineMode.Standard)
            {
                return modeName == StringTable.GetString727() ||
                       modeName == StringTable.GetString736() ||
                       modeName == StringTable.GetString739() ||
                       modeName == StringTable.GetString737() ||
                       modeName == StringTable.GetString715();
            }

            // Any other kind allows every mode.
            return true;
        }

        /// <summary>
        /// Maps a display mode to its label.
        /// </summary>
        private static string DramevikObjTypeString(string displayMode)
        {
            // Converts a mode string into the label used in the empty-colour warning; 727 maps to
            // itself and unknown modes are returned unchanged.
            switch (displayMode)
            {
                case string m when m == StringTable.GetString737(): return StringTable.GetString093();
                case string m when m == StringTable.GetString715(): return StringTable.GetString095();
                case string m when m == StringTable.GetString736(): return StringTable.GetString463();
                case string m when m == StringTable.GetString739(): return StringTable.GetString465();
                case string m when m == StringTable.GetString727(): return StringTable.GetString727();
                case string m when m == StringTable.GetString740(): return StringTable.GetString141();
                case string m when m == StringTable.GetString738(): return StringTable.GetString226();
                default: return displayMode;
            }
        }

        /// <summary>
        /// Serializes the current component state to be saved in the Grasshopper file.
        /// </summary>
        /// <param name="writer">The archive to write to.</param>
        /// <returns>True on success.</returns>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The mode is written only when it differs from table string 034; otherwise no key is
            // stored and Read keeps the field's current value.
            if (_mode != StringTable.GetString034())
            {
                writer.SetString(StringTable.GetString726(), _mode);
            }
            return base.Write(writer);
        }

        /// <summary>
        /// Deserializes the stored component state from a Grasshopper file.
        /// </summary>
        /// <param name="reader">The archive to read from.</param>
        /// <returns>True on success.</returns>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A missing key leaves _mode as it is, which for a new component is its initial 727
            // value.
            if (reader.ItemExists(StringTable.GetString726()))
            {
                _mode = reader.GetString(StringTable.GetString726());
            }

            // Refreshes the displayed message so a loaded mode shows before the next solve.
            Message = _mode.ToUpper();
            return base.Read(reader);
        }

        /// <summary>
        /// Each menu handler passes the field by reference with its own mode string, so
        /// MessageComponent.UpdateMessage can change _mode.
        /// </summary>
        private void GradientClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString727());
        }

        private void IDMCloseRangeClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString736());
        }

        private void IDMObservedClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString739());
        }

        private void IDMVelocityClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString737());
        }

        private void IDMDistanceClicked(object s, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, s, e, ref _mode, StringTable.GetString715());
        }

        private void IDMRiskClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString740());
        }

        private void IDMProximityClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString738());
        }
        #endregion
    }
}
