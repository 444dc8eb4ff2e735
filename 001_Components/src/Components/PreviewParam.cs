/*
 * Persistent Grasshopper parameter that holds PolylineGoo values and also previews them in the
 * viewport. Its preview members hand the clipping box, wires and meshes to the base parameter's
 * Preview_ helpers, and drawing is skipped while the local Hidden flag is set. Both prompt methods
 * accept without changing the value.
 */
using Text;
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;
using A;
using Core;

namespace Components
{
    public class PreviewParam : GH_PersistentParam<PolylineGoo>, IGH_PreviewObject
    {
        public PreviewParam() : base(StringTable.GetString055(), StringTable.GetString021(), StringTable.GetString056(), DefaultCategory.CategoryName, SettingKeys.SettingKeyTwo)
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid(StringTable.GetString057()); }
        }
        public override GH_Exposure Exposure
        {
            get
            {
                return GH_Exposure.secondary;
            }
        }
        public bool IsPreviewCapable
        {
            get { return true; }
        }
        /// <summary>
        /// Starts false, so previews are drawn until Hidden is set.
        /// </summary>
        private bool _isHidden = false;
        public bool Hidden
        {
            get
            {
                return _isHidden;
            }
            set
            {
                _isHidden = value;
            }
        }

        /// <summary>
        /// Recomputed on every access from the current data.
        /// </summary>
        public BoundingBox ClippingBox
        {
            get
            {
                return Preview_ComputeClippingBox();
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) { return; }
            // draw wires
            Preview_DrawWires(args);
        }
        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden) { return; }
            // draw mesh
            Preview_DrawMeshes(args);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                System.Reflection.Assembly executingAssembly =
                    System.Reflection.Assembly.GetExecutingAssembly();
                 // Reads an embedded resource; a missing resource gives no icon. The bitmap is
                 // copied so that the stream and the first bitmap can be disposed while the
                 // returned copy stays usable.
                 using (var stream = executingAssembly.GetManifestResourceStream($"{StringTable.GetString058()}"))
                 {if (stream == null) return null; using (var loaded = new System.Drawing.Bitmap(stream)) { return new System.Drawing.Bitmap(loaded); }}
            }
        }

        /// <summary>
        /// Accepts straight away and leaves the value unchanged.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref PolylineGoo value)
        {
            return GH_GetterResult.accept;
        }


        protected override GH_GetterResult Prompt_Plural(ref List<PolylineGoo> value)
        {
            // Same as the singular case: accepts and leaves the list unchanged.
            return GH_GetterResult.accept;
        }
    }
}
