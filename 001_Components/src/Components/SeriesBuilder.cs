/*
 * Component that wraps a list of numbers, a list of texts and a three-way mode into an
 * App.Meshing.MeshModel.WeightSet. The mode sets two flags on the set before TryParse reads the
 * texts. A parse failure reports the returned log as an error and outputs nothing; otherwise the
 * configured set is output.
 */
using Text;
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;
using A;
using Core;

namespace Components
{
    public class SeriesBuilder : LicensedComponent
    {
        public SeriesBuilder() : base(StringTable.GetString650(), StringTable.GetString650(), StringTable.GetString651(), SettingKeys.SettingKeyOne, new Guid(StringTable.GetString652()), StringTable.GetString653(), null, LicensedComponent.RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.secondary;
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            //data input
            int p0 = pManager.AddNumberParameter(StringTable.GetString093(), StringTable.GetString093(), StringTable.GetString094(), GH_ParamAccess.list);
            int p1 = pManager.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString654(), GH_ParamAccess.list);
            // Both data lists are optional, so either may arrive empty.
            pManager[p0].Optional = true;
            pManager[p1].Optional = true;
            pManager[p0].Optional = true;
            pManager[p1].Optional = true;
            
            // dropdown
            int pDropDown = pManager.AddIntegerParameter(StringTable.GetString655(), StringTable.GetString655(), StringTable.GetString656(), GH_ParamAccess.item, 2);
            // The mode is an integer input with named values 0, 1 and 2 and a default of 2; the UI
            // shows the names, while SolveCore receives the integer.
            Grasshopper.Kernel.Parameters.Param_Integer intParam =
                    (Grasshopper.Kernel.Parameters.Param_Integer)pManager[pDropDown];
            intParam.AddNamedValue(StringTable.GetString657(), 0); // Index 0
            intParam.AddNamedValue(StringTable.GetString658(), 1); // Index 1
            intParam.AddNamedValue(StringTable.GetString659(), 2); // Index 2
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(StringTable.GetString202(), StringTable.GetString202(), StringTable.GetString660(), GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">
        /// The DA object can be used to retrieve data from input parameters and
        /// to store data in output parameters.
        /// </param>
        protected override void SolveCore(IGH_DataAccess DA)
        {
            // input var
            List<double> valueList = new List<double>();
            DA.GetDataList(StringTable.GetString093(), valueList);
            
            
            int selectedMode = 2;
            DA.GetData(StringTable.GetString655(), ref selectedMode);
            
            // Mode 0 clears both flags, mode 1 sets only UseAlpha and mode 2 sets both. Values
            // outside 0 to 2 still pass through these tests: a negative mode acts like 0, and any
            // mode above 2 acts like 1.
            bool useParameters = (selectedMode > 0);
            bool useLinear = (selectedMode == 2);
            
            var converter0 = new App.Meshing.MeshModel.WeightSet();
            converter0.Ratios = valueList;
            converter0.UseAlpha = useParameters;
            converter0.UseBeta = useLinear;
            
            // channels refers to the same object as converter0, so TryParse works on the ratios
            // and flags set above.
            var channels = converter0;
            
            var texts = new List<string>();
            
            DA.GetDataList(StringTable.GetString095(), texts);
            

            string log = null;
            
            // On failure log carries the reason and no output is set.
            if (!channels.TryParse(texts, out log))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
                return;
            }
            
            DA.SetData(StringTable.GetString202(), channels);
        }
    }
}
