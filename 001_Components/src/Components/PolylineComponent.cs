/*
 * Unpacks one polyline set into eleven Grasshopper outputs. The outline's g4 vertices are turned
 * into Rhino points and wrapped as a polyline curve, along with a flag saying whether it is
 * closed. Two vertex lists are emitted as Rhino vectors, not points. The numeric, colour and angle
 * lists are passed through unchanged. List outputs whose source returns null are skipped and stay
 * empty. The three frame and document outputs are always set, whatever value the getters return.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Linq;
using g4;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using Text;

namespace Components
{
    public class PolylineComponent : LicensedComponent
    {
        public PolylineComponent()
          : base(StringTable.GetString366(),
                StringTable.GetString367(),
                StringTable.GetString368(),
                SettingKeys.SettingKeyFive,
                /* GUID */ new Guid(StringTable.GetString369()),
                StringTable.GetString370(),
                null,
                global::A.AppContext.A().g().B(StringTable.GetString340()) ? RegistrationMode.Named : RegistrationMode.Unnamed)
        {
            // Places the component in the second toolbar section.
            defaultExposure = GH_Exposure.secondary;
        }
        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void DefineInputs(GH_Component.GH_InputParamManager pManager)
        {
            // Item access makes SolveCore run once for each polyline set received.
            pManager.AddGenericParameter(StringTable.GetString371(), StringTable.GetString372(), StringTable.GetString373(), GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void DefineOutputs(GH_Component.GH_OutputParamManager pManager)
        {
            // The registration order fixes the output indices used in SolveCore: 0 curve, 1 closed
            // flag, 2 and 3 vertex vectors, 4 to 7 value lists, 8 to 10 frames and document.
            pManager.AddCurveParameter(StringTable.GetString374(), StringTable.GetString375(), StringTable.GetString376(), GH_ParamAccess.item);
            pManager.AddBooleanParameter(StringTable.GetString377(), StringTable.GetString377(), StringTable.GetString378(), GH_ParamAccess.item);
            pManager.AddVectorParameter(StringTable.GetString379(), StringTable.GetString380(), StringTable.GetString381(), GH_ParamAccess.list);
            pManager.AddVectorParameter(StringTable.GetString382(), StringTable.GetString383(), StringTable.GetString384(), GH_ParamAccess.list);
            pManager.AddNumberParameter(StringTable.GetString091(), StringTable.GetString385(), StringTable.GetString386(), GH_ParamAccess.list);
            pManager.AddNumberParameter(StringTable.GetString387(), StringTable.GetString388(), StringTable.GetString389(), GH_ParamAccess.list);
            pManager.AddColourParameter(StringTable.GetString390(), StringTable.GetString391(), StringTable.GetString340(), GH_ParamAccess.list);
            pManager.AddNumberParameter(StringTable.GetString393(), StringTable.GetString394(), StringTable.GetString395(), GH_ParamAccess.list);
            pManager.AddGenericParameter(StringTable.GetString396(), StringTable.GetString397(), StringTable.GetString398(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString399(), StringTable.GetString400(), StringTable.GetString401(), GH_ParamAccess.item);
            pManager.AddGenericParameter(StringTable.GetString402(), StringTable.GetString403(), StringTable.GetString404(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            PolylineData hat = null;

            // A failed read and a null input both end with the same error message, and no outputs
            // are set.
            if (!DA.GetData(0, ref hat) || hat == null)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, StringTable.GetString405());
                return;
            }

            // Convert 'Vectors' on `Polyline` to Grasshopper 'Point3d'
            Polyline _tempPLine = new Polyline(hat.Outline.Vertices.ToList().ConvertAll(f => new Point3d(f.x, f.y, f.z)));
            // The outline is always read, so Outline must be non-null even when every other member
            // is null.
            DA.SetData(0, new PolylineCurve(_tempPLine));
            // Rhino reports the polyline as closed only when its first and last points coincide. A
            // loop whose end does not repeat its start therefore reports false.
            DA.SetData(1, _tempPLine.IsClosed);

            // The vertices become Rhino vectors, not points, so consumers receive them on a vector
            // output.
            if (hat.GetDirectVertices() != null)
                DA.SetDataList(2, hat.GetDirectVertices().ConvertAll(f => new Rhino.Geometry.Vector3d(f.x, f.y, f.z)));
            if (hat.GetTeleportVertices() != null)
                DA.SetDataList(3, hat.GetTeleportVertices().ConvertAll(f => new Rhino.Geometry.Vector3d(f.x, f.y, f.z)));

            // Values2 goes to output 4 unconverted, so its element type has to be one the number
            // parameter accepts.
            if (hat.Values2 != null)
                DA.SetDataList(4, hat.Values2);
            if (hat.GetTapers() != null)
                DA.SetDataList(5, hat.GetTapers());
            // The colours go straight to the colour output, so the returned elements need to be
            // values that Grasshopper can cast to a colour.
            if (hat.GetColors() != null)
                DA.SetDataList(6, hat.GetColors());
            if (hat.GetSumAngles() != null)
                DA.SetDataList(7, hat.GetSumAngles());

            // These three outputs have no null check: whatever the getters return is assigned
            // directly.
            DA.SetData(8, hat.GetModuleFrame());
            DA.SetData(9, hat.GetCutPlaneFrame());
            DA.SetData(10, hat.GetFabricationDocument());
        }
    }
}
