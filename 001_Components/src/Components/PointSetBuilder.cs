/*
 * Grasshopper component that gathers a point list and tuning values into an
 * App.Meshing.MeshModel.Options object and outputs it without further processing. Three extra
 * inputs are registered only when a flag from A.AppContext is set. SolveCore repeats the same
 * check, and when the flag is off it keeps local defaults equal to those inputs' defaults. Inputs
 * are read back by the same StringTable names used to declare them, so a name change must be made
 * in both methods.
 */
using System;
using System.Collections.Generic;
using Rhino;
using System.Linq;
using Text;

using A;
using Core;
using Grasshopper.Kernel;
using Rhino.Geometry;


namespace Components
{
    public class PointSetBuilder : LicensedComponent
    {
        public PointSetBuilder() : base(StringTable.GetString661(), StringTable.GetString661(), StringTable.GetString662(), SettingKeys.SettingKeyTwo, new Guid(StringTable.GetString663()), StringTable.GetString664(), null, LicensedComponent.RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.secondary;
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            // toggle
            pManager.AddBooleanParameter(StringTable.GetString665(), StringTable.GetString665(), StringTable.GetString666(), GH_ParamAccess.item, false); 
            // The point list is optional and may arrive empty.
            int p01 = pManager.AddPointParameter(StringTable.GetString667(), StringTable.GetString667(), StringTable.GetString668(), GH_ParamAccess.list);
            pManager[p01].Optional = true;

            // other
            pManager.AddNumberParameter(StringTable.GetString669(), StringTable.GetString669(), StringTable.GetString670(), GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter(StringTable.GetString671(), StringTable.GetString671(), StringTable.GetString672(), GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter(StringTable.GetString673(), StringTable.GetString673(), StringTable.GetString674(), GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter(StringTable.GetString675(), StringTable.GetString675(), StringTable.GetString676(), GH_ParamAccess.item, false);
            pManager.AddNumberParameter(StringTable.GetString677(), StringTable.GetString677(), StringTable.GetString678(), GH_ParamAccess.item, 0.01);
            
            
            // The three extra inputs exist only when this context check is true at declaration
            // time. Their defaults (false, 0.0001, 1000) match the locals that SolveCore falls
            // back on.
            if (global::A.AppContext.A().g().B(StringTable.GetString340()))
            {
                pManager.AddBooleanParameter(StringTable.GetString679(), StringTable.GetString679(), StringTable.GetString680(), GH_ParamAccess.item, false);
                pManager.AddNumberParameter(StringTable.GetString681(), StringTable.GetString681(), StringTable.GetString681(), GH_ParamAccess.item, 0.0001);
                pManager.AddIntegerParameter(StringTable.GetString682(), StringTable.GetString682(), StringTable.GetString682(), GH_ParamAccess.item, 1000);
            }
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(StringTable.GetString335(), StringTable.GetString335(), StringTable.GetString683(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            // Evaluated on each solve; when false, the three extra values stay at their local
            // defaults.
            var isSuper = global::A.AppContext.A().g().B(StringTable.GetString340()); 
            
            // toggle
            bool _toggle = false;
            DA.GetData(StringTable.GetString665(), ref _toggle);
            // points
            var points = new List<Point3d>();
            DA.GetDataList(StringTable.GetString667(), points);
            // Copies X, Y and Z of each Rhino point into an Annotations.Vec3; an empty point input
            // yields an empty list.
            List<Annotations.Vec3> np_points = points.Select(p => new Annotations.Vec3(p.X, p.Y, p.Z)).ToList();
            

            // other
            double targetFaceCircumradius = 1;
            DA.GetData(StringTable.GetString669(), ref targetFaceCircumradius);
            
            // The local 0 is replaced by the input's default of 1 whenever GetData succeeds; the
            // same holds for smoothingIterations.
            int maxIterations = 0;
            DA.GetData(StringTable.GetString671(), ref maxIterations);
            
            int smoothingIterations = 0;
            DA.GetData(StringTable.GetString673(), ref smoothingIterations);
            
            bool preserveBoundary = false;
            DA.GetData(StringTable.GetString675(), ref preserveBoundary);
            
            double maxSplitcornerAngle = 0;
            DA.GetData(StringTable.GetString677(), ref maxSplitcornerAngle);

            bool enableDebugOutput = false;
            // These match the extra inputs' defaults, so a context without them produces the same
            // options as an unwired extra input.
            double convergenceThreshold = 0.0001;
            int stopIterationCount = 1000;
            if (isSuper)
            {
                DA.GetData(StringTable.GetString679(), ref enableDebugOutput);
                DA.GetData(StringTable.GetString681(), ref convergenceThreshold);
                DA.GetData(StringTable.GetString682(), ref stopIterationCount);
            }

            
            // Maps each input onto an Options member: toggle to FlagA, debug flag to FlagB,
            // circumradius to Scale, iterations to Iterations, smoothing to Passes, threshold to
            // Epsilon, stop count to Interval, boundary flag to FlagC and corner angle to
            // Tolerance.
            var typeCake = new App.Meshing.MeshModel.Options()
            {
                FlagA = _toggle,
                FlagB = enableDebugOutput,
                Points = np_points,
                Scale = targetFaceCircumradius,
                Iterations = maxIterations,
                Passes = smoothingIterations,
                Epsilon = convergenceThreshold,
                Interval = stopIterationCount,
                FlagC = preserveBoundary,
                Tolerance = maxSplitcornerAngle
            };
            
            // Outputs the options object as one item for a later component to use.
            DA.SetData(StringTable.GetString335(), typeCake);
        }
    }
}
