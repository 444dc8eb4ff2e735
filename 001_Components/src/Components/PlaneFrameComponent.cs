/*
 * Exposes the fields of a single frame registry as separate Grasshopper outputs. Spacing, the
 * three group lists, the parent and child maps and the attribute dictionary are passed through
 * unchanged. The component also derives one Rhino plane, but only when the registry has at least
 * one group. That plane takes its normal from the registry's bounds plane, and its origin is moved
 * to the point on that plane closest to the world origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

using g4;
using Core;
using FrameData = App.Meshing.MeshModel.Registry;
using Text;

namespace Components
{
    public class PlaneFrameComponent : LicensedComponent
    {
        // Constructor for the Component
        public PlaneFrameComponent()
          : base(StringTable.GetString406(), StringTable.GetString407(),
            StringTable.GetString408(),
            SettingKeys.SettingKeyFive,
            /* GUID */ new Guid(StringTable.GetString409()),
            StringTable.GetString410(),
            null,
            global::A.AppContext.A().g().B(StringTable.GetString340()) ? RegistrationMode.Named : RegistrationMode.Unnamed
            )
        {
            // Places the component in the second toolbar section.
            defaultExposure = GH_Exposure.secondary;
        }

        protected override void DefineInputs(GH_Component.GH_InputParamManager pManager)
        {
            // Item access makes SolveCore run once for each registry supplied.
            pManager.AddGenericParameter(StringTable.GetString411(), StringTable.GetString411(), StringTable.GetString412(), GH_ParamAccess.item);
        }

        protected override void DefineOutputs(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(StringTable.GetString413(), StringTable.GetString414(), StringTable.GetString415(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString416(), StringTable.GetString417(), StringTable.GetString418(), GH_ParamAccess.list);
            pManager.AddGenericParameter(StringTable.GetString419(), StringTable.GetString377(), StringTable.GetString420(), GH_ParamAccess.list);
            pManager.AddGenericParameter(StringTable.GetString421(), StringTable.GetString422(), StringTable.GetString423(), GH_ParamAccess.list);
            pManager.AddGenericParameter(StringTable.GetString396(), StringTable.GetString424(), StringTable.GetString425(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString426(), StringTable.GetString427(), StringTable.GetString428(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString429(), StringTable.GetString429(), StringTable.GetString430(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString431(), StringTable.GetString432(), StringTable.GetString433(), GH_ParamAccess.item);
        }

        // This is the method that actually does the work.
        //<param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveCore(IGH_DataAccess DA)
        {
            FrameData frames = null;

            // A failed read and a null registry both end with the same error message, and no
            // outputs are set.
            if (!DA.GetData(0, ref frames) || frames == null)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, StringTable.GetString434());
                return;
            }

            // Outputs 0 through 6 pass registry members straight through, in the order they were
            // registered.
            DA.SetData(0, frames.Spacing);
            DA.SetDataList(1, frames.Groups);
            DA.SetDataList(2, frames.LeafGroups);
            DA.SetDataList(3, frames.OtherGroups);
            DA.SetData(4, frames.ParentMap);
            DA.SetData(5, frames.ChildMap);
            // The explicit cast needs generic_attributes to actually hold a Dictionary<string,
            // object>; any other type throws at this point.
            DA.SetData(6, (Dictionary<string, object>)frames.generic_attributes);

            // When Groups is empty, output 7 is left unset and no plane is computed.
            if (frames.Groups.Count > 0)
            {
                Plane3d plane = frames.Bounds();
                // Replaces the plane's own origin with the point on it nearest the world origin,
                // which gives an origin that depends only on the plane itself.
                g4.Vector3d origin = App.Meshing.GeometryExtensions.GetClosestPointToOrigin(plane);
                // Builds the plane from the origin and normal alone, so Rhino chooses the in-plane
                // X and Y axes; any axes of the source plane are not carried over.
                DA.SetData(7, new Plane(new Point3d(origin.x, origin.y, origin.z), new Rhino.Geometry.Vector3d(plane.Normal.x, plane.Normal.y, plane.Normal.z)));
            }
        }
    }
}
