/*
 * Builds one combined Rhino mesh from a list of mesh data items and shades it in the viewport,
 * with the construction chosen by a mode string picked from the context menu. PreSolve must run
 * before SolveCore: it sets the message, clears OutputMesh and creates the centroid lists, which
 * start null and are cleared by SolveCore without a null check. SolveCore builds a mesh per item
 * for the active mode and appends it to OutputMesh, which DrawViewportMeshes and ClippingBox then
 * read. The mode is saved and restored by Write and Read under the same key as the line component.
 */
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Core;
using MeshData = App.Meshing.MeshModel.MeshSession;
using Text;

namespace Components
{
    /// <summary>
    /// Grasshopper component that previews mesh data as a coloured mesh in the Rhino viewport.
    /// </summary>
    public class ColoredMeshComponent : LicensedComponent
    {
        #region Fields & Properties
        /// <summary>
        /// Combined result of the last solve; it is null after PreSolve and on empty input, in
        /// which case nothing is shaded and ClippingBox is empty.
        /// </summary>
        public Mesh OutputMesh;

        // State Buffers
        private System.Collections.Generic.List<Point3d> _centroids;
        /// <summary>
        /// Drawn in parallel with _centroids by DrawViewportWires, so both lists need the same
        /// length.
        /// </summary>
        private System.Collections.Generic.List<Color> _centroidColors;

        /// <summary>
        /// Active build mode, compared with table strings in SolveCore, both draw methods and the
        /// menu.
        /// </summary>
        private string _mode = StringTable.GetString704();
        #endregion

        #region Constructor & Registration
        public ColoredMeshComponent()
          : base(StringTable.GetString705(), StringTable.GetString706(), StringTable.GetString707(),
            SettingKeys.SettingKeyOne, new System.Guid(StringTable.GetString708()),
            StringTable.GetString709(), null, LicensedComponent.RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.primary;
        }

        protected override void DefineInputs(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(StringTable.GetString710(), StringTable.GetString710(),
                StringTable.GetString711(), GH_ParamAccess.list);
        }

        protected override void DefineOutputs(GH_Component.GH_OutputParamManager pManager)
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
            // A fresh mesh each solve, so geometry from earlier solves is not kept.
            OutputMesh = new Mesh();
            _centroids.Clear();
            _centroidColors.Clear();
            var objectsInStream = new System.Collections.Generic.List<MeshData>();

            // Missing or empty input leaves OutputMesh null and only warns.
            if (!DA.GetDataList(StringTable.GetString710(), objectsInStream) || objectsInStream.Count == 0)
            {
                OutputMesh = null;
                _centroids.Clear();
                _centroidColors.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString712());
                return;
            }

            foreach (var vObj in objectsInStream)
            {
                // Null items are skipped.
                if (vObj != null)
                {
                    var currentColors = new System.Collections.Generic.List<Color>();
                    Mesh objectMesh = null;
                    switch (_mode)
                    {
                        case string m when m == StringTable.GetString704():
                            // Builds the mesh with UV coordinates, which DrawViewportMeshes uses
                            // to map the gradient bitmap. If building throws, a warning gives the
                            // item's list position and the mesh is rebuilt with one light grey
                            // colour per vertex instead.
                            try
                            {
                                objectMesh = GeometryConverter.MeshColorUtilities.BuildMeshWithOptionalUVs(vObj, true);
                            }
                            catch (System.Exception e)
                            {
                                // IndexOf returns the first matching position, so a repeated item
                                // reports the index of its first occurrence.
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{StringTable.GetString716()}{objectsInStream.IndexOf(vObj)}{StringTable.GetString717()}");
                                currentColors = Enumerable.Repeat(MeshColourizer.LightGrey, vObj.Mesh.VertexCount).ToList();
                                objectMesh = GeometryConverter.MeshColorUtilities.BuildUnweldedMeshPerVertex(vObj, currentColors);
                            }
                            break;

                        case string m when m == StringTable.GetString713():
                            objectMesh = GeometryConverter.MeshColorUtilities.BuildThickenedMesh(vObj);
                            break;

                        case string m when m == StringTable.GetString714():
                            currentColors = MeshColourizer.ColourVerticesByRange(vObj);
                            objectMesh = GeometryConverter.MeshColorUtilities.BuildUnweldedMeshPerVertex(vObj, currentColors);
                            break;

                        case string m when m == StringTable.GetString715():
                            {
                                // Each of the four series must match the vertex count exactly;
                                // otherwise every vertex is coloured light grey.
                                int vCount = vObj.Mesh.VertexCount;
                                bool statsValid = vObj.Series3 != null && vObj.Series3.Count == vCount &&
                                                  vObj.Series4 != null && vObj.Series4.Count == vCount &&
                                                  vObj.Series5 != null && vObj.Series5.Count == vCount &&
                                                  vObj.Series6 != null && vObj.Series6.Count == vCount;

                                if (!statsValid)
                                {
                                    currentColors = Enumerable.Repeat(MeshColourizer.LightGrey, vCount).ToList();
                                    objectMesh = GeometryConverter.MeshColorUtilities.BuildUnweldedMeshPerVertex(vObj, currentColors);
                                    break;
                                }

                                var blue = Color.Blue;
                                var red = Color.Red;

                                currentColors = new System.Collections.Generic.List<Color>(vCount);

                                for (int i = 0; i < vCount; i++)
                                {
                                    double A = vObj.Series3[i];
                                    double AE = vObj.Series4[i];
                                    double EE = vObj.Series5[i];
                                    double E = vObj.Series6[i];

                                    double sSum = A + AE;
                                    double uSum = EE + E;
                                    // Same blend as in the line component: t is the share of
                                    // Series5 plus Series6 in the total, or 0 when the total is
                                    // not positive. Values 3,1,0,0 give t=0 and pure blue, while
                                    // 0,0,1,1 give t=1 and pure red.
                                    double t = (sSum + uSum > 0) ? (uSum / (sSum + uSum)) : 0.0;

                                    int r = (int)(blue.R + t * (red.R - blue.R));
                                    int g = (int)(blue.G + t * (red.G - blue.G));
                                    int b = (int)(blue.B + t * (red.B - blue.B));
                                    currentColors.Add(Color.FromArgb(r, g, b));
                                }

                                objectMesh = GeometryConverter.MeshColorUtilities.BuildUnweldedMeshPerVertex(vObj, currentColors);
                                break;
                            }

                        // Unknown modes warn and fall back to the thickened mesh used by the 713
                        // mode.
                        default:
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{StringTable.GetString718()}{_mode}{StringTable.GetString054()}");
                            objectMesh = GeometryConverter.MeshColorUtilities.BuildThickenedMesh(vObj);
                            break;
                    }

                    // Null meshes and meshes without vertices are not appended.
                    if (objectMesh != null && objectMesh.Vertices.Count > 0)
                    {
                        OutputMesh.Append(objectMesh);
                    }
                }
            }
            if (OutputMesh != null)
            {
                // Compact removes unreferenced data from the combined mesh and shrinks its arrays.
                OutputMesh.Compact();
            }
        }
        #endregion

        #region Visualization Overrides
        /// <summary>
        /// Resets the internal buffers to their initial empty state.
        /// </summary>
        protected override void PreSolve()
        {
            // Shows the current mode, drops the previous mesh and ensures the centroid lists exist
            // and are empty.
            base.Message = _mode.ToUpper();
            OutputMesh = null;
            if (_centroids == null) _centroids = new System.Collections.Generic.List<Point3d>();
            else _centroids.Clear();

            if (_centroidColors == null) _centroidColors = new System.Collections.Generic.List<Color>();
            else _centroidColors.Clear();
        }

        /// <summary>
        /// Renders the mesh into the Rhino viewport.
        /// </summary>
        /// <param name="args">Arguments for drawing items in the preview view port.</param>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (OutputMesh != null)
            {
                // The gradient texture is used only in the 704 mode and only when the mesh carries
                // texture coordinates; otherwise a default display material is used.
                if (_mode == StringTable.GetString704() && OutputMesh.TextureCoordinates.Count > 0)
                {
                    // The material, bitmap and texture objects are created on every draw and
                    // disposed when the block ends through the using declarations.
                    using var mat = new Rhino.Display.DisplayMaterial();
                    var gradient = MeshColourizer.GradientStripBitmap;
                    using var displayBitmap = new Rhino.Display.DisplayBitmap(gradient);
                    using var rhinoTexture = Rhino.Render.RenderTexture.NewBitmapTexture(gradient, RhinoDoc.ActiveDoc);
                    using var fake = rhinoTexture.SimulatedTexture(Rhino.Render.RenderTexture.TextureGeneration.Disallow);
                    using var texId = fake.Texture();
                    mat.SetBitmapTexture(texId, true);
                    args.Display.DrawMeshShaded(OutputMesh, mat);
                }
                else
                {
                    using var plain = new Rhino.Display.DisplayMaterial();
                    args.Display.DrawMeshShaded(OutputMesh, plain);
                }
            }

            // The base preview still runs after the custom shading.
            base.DrawViewportMeshes(args);
        }

        /// <summary>
        /// Renders the point markers into the Rhino viewport.
        /// </summary>
        /// <param name="args">Arguments for drawing items in the preview view port.</param>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Points are drawn only in the 719 mode; each centroid uses the colour at the same
            // index.
            if (_mode == StringTable.GetString719() && _centroids != null)
            {
                for (int i = 0; i < _centroids.Count; i++)
                {
                    args.Display.DrawPoint(_centroids[i], Rhino.Display.PointStyle.RoundActivePoint, 10, _centroidColors[i]);
                }
            }

            base.DrawViewportWires(args);
        }

        /// <summary>
        /// Overrides base clipping box logic to return the bounds of the mesh.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                // An absent or invalid mesh gives an empty box; GetBoundingBox(true) requests an
                // accurate box.
                if (OutputMesh == null || !OutputMesh.IsValid) return BoundingBox.Empty;
                return OutputMesh.GetBoundingBox(true);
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
            Menu_AppendItem(menu, StringTable.GetString720(), null, false).Font =
                Grasshopper.Kernel.GH_FontServer.StandardItalic;
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, StringTable.GetString721(), null, false).Font =
                Grasshopper.Kernel.GH_FontServer.StandardBold;

            // All mode entries are always enabled; the check mark follows _mode.
            Menu_AppendItem(menu, StringTable.GetString722(),
                Mode_Clicked, true, IsSelected(StringTable.GetString704()));
            Menu_AppendItem(menu, StringTable.GetString723(),
                GreyDisplayClicked, true, IsSelected(StringTable.GetString713()));
            Menu_AppendItem(menu, StringTable.GetString724(),
                OnTopDisplayClicked, true, IsSelected(StringTable.GetString714()));
            Menu_AppendItem(menu, StringTable.GetString725(),
                ResolutionClicked, true, IsSelected(StringTable.GetString715()));
        }

        /// <summary>
        /// Determines if the passed mode matches the active mode.
        /// </summary>
        private bool IsSelected(string modeName)
        {
            return _mode == modeName;
        }

        /// <summary>
        /// Serializes the current component state to be saved in the Grasshopper file.
        /// </summary>
        /// <param name="writer">The archive to write to.</param>
        /// <returns>True on success.</returns>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The mode is written only when it differs from table string 034; otherwise Read keeps
            // the field's current value.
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
            // A missing key leaves _mode as it is, which for a new component is its initial 704
            // value.
            if (reader.ItemExists(StringTable.GetString726()))
            {
                _mode = reader.GetString(StringTable.GetString726());
            }

            base.Message = _mode.ToUpper();

            return base.Read(reader);
        }

        /// <summary>
        /// Each handler passes the field by reference with its own mode string, so
        /// MessageComponent.UpdateMessage can change _mode.
        /// </summary>
        private void Mode_Clicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString704());
        }

        private void GreyDisplayClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString713());
        }

        private void OnTopDisplayClicked(object sender, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, sender, e, ref _mode, StringTable.GetString714());
        }

        private void ResolutionClicked(object s, System.EventArgs e)
        {
            MessageComponent.UpdateMessage(this, s, e, ref _mode, StringTable.GetString715());
        }
        #endregion
    }
}
