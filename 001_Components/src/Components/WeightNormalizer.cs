/*
 * Component that scales four non-negative numbers so they sum to 1 and outputs them as one
 * formatted string. The inputs are read in turn, and a missing one stops the solve with its own
 * error. Negatives are rejected with a message listing all four values, and an all-zero set gives
 * a warning instead of a result.
 */
using Text;
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;
using A;
using Core;

namespace Components
{
    public class WeightNormalizer : LicensedComponent
    {
        public WeightNormalizer() : base(StringTable.GetString631(), StringTable.GetString631(), StringTable.GetString632(), SettingKeys.SettingKeyFive, new Guid(StringTable.GetString633()), StringTable.GetString634(), null, LicensedComponent.RegistrationMode.Named)
        {
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            // Every input defaults to 0, so with nothing wired the sum is 0 and the solve ends
            // with the sum warning.
            pManager.AddNumberParameter(StringTable.GetString635(), StringTable.GetString635(), StringTable.GetString636(), GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(StringTable.GetString637(), StringTable.GetString637(), StringTable.GetString638(), GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(StringTable.GetString639(), StringTable.GetString639(), StringTable.GetString640(), GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter(StringTable.GetString641(), StringTable.GetString641(), StringTable.GetString642(), GH_ParamAccess.item, 0.0);
            
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString611(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            var A1 = 0.0;
            var A2 = 0.0;
            var A3 = 0.0;
            var A4 = 0.0;
            if (!DA.GetData(StringTable.GetString635(), ref A1))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString643());
                return;
            }

            if (!DA.GetData(StringTable.GetString637(), ref A2))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString644());
                return;
            }

            if (!DA.GetData(StringTable.GetString639(), ref A3))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString612());
                return;
            }

            if (!DA.GetData(StringTable.GetString641(), ref A4))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString613());
                return;
            }

            // Checked before summing, so the sum below is always a total of non-negative terms.
            if (A1 < 0 || A2 < 0 || A3 < 0 || A4 < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString645()}{A1}{StringTable.GetString646()}{A2}{StringTable.GetString647()}{A3}{StringTable.GetString648()}{A4}{StringTable.GetString054()}");
                return;
            }

            var sum = A1 + A2 + A3 + A4;
            
            // With no negatives, a sum of 0 means all four inputs are 0; returning here avoids a
            // division by zero.
            if (sum <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString649());
                return;
            }
            
            // Example: 2, 3, 5 and 0 sum to 10 and become 0.2, 0.3, 0.5 and 0.
            A1 /= sum;
            A2 /= sum;
            A3 /= sum;
            A4 /= sum;
            
            
            // Uses the same StringTable format and invariant culture as RangeWeightBlender, so
            // both components produce text in one layout with a period as the decimal separator.
            var resultString = string.Format(
                System.Globalization.CultureInfo.InvariantCulture, StringTable.GetString617(), A1, A2, A3, A4);

            DA.SetData(StringTable.GetString095(), resultString);
        }
    }
}
