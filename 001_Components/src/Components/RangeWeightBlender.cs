/*
 * Component that turns one number between 10 and 50 into four normalized weights and outputs them
 * as a formatted string. It asks IsoCurveBuilder.TryGetInterpolatedCoefficients for four
 * coefficients. A failed lookup, any negative coefficient or a non-positive sum each stop with an
 * error. Otherwise each coefficient is divided by the sum, so the four total 1.
 */
using Text;
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;
using A;
using Core;

namespace Components
{
    public class RangeWeightBlender : LicensedComponent
    {
        public RangeWeightBlender() : base(StringTable.GetString618(), StringTable.GetString618(), StringTable.GetString619(), SettingKeys.SettingKeyFive, new Guid(StringTable.GetString620()), StringTable.GetString621(), null, LicensedComponent.RegistrationMode.Named)
        {
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(StringTable.GetString622(), StringTable.GetString622(), StringTable.GetString623(), GH_ParamAccess.item);
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString624(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            var inputValue = 0.0;
            
            if (!DA.GetData(StringTable.GetString622(), ref inputValue))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString625());
                return;
            }

            // Both ends are accepted: 10 and 50 pass, while 9.99 is rejected with a message that
            // includes the value.
            if (inputValue < 10 || inputValue > 50)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString626()}{10}{StringTable.GetString301()}{50}{StringTable.GetString627()}{inputValue}{StringTable.GetString054()}");
                return;
            }

            double A1 = 0.0, A2 = 0.0, A3 = 0.0, A4 = 0.0;
            string log1 = null;
            
            if (!App.Meshing.IsoCurveBuilder.TryGetInterpolatedCoefficients(inputValue, out A1, out A2, out A3, out A4, out log1))
            {
                // Uses the builder's log when it returns one, otherwise a fixed message.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log1 ?? StringTable.GetString628());
                return;
            }

            if (A1 < 0 || A2 < 0 || A3 < 0 || A4 < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString629());
                return;
            }

            var sum = A1 + A2 + A3 + A4;
            
            // Reached only with non-negative coefficients, so this catches the all-zero case
            // before any division by zero.
            if (sum <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString630());
                return;
            }
            
            // Example: 1, 1, 2 and 4 sum to 8 and become 0.125, 0.125, 0.25 and 0.5.
            A1 /= sum; A2 /= sum; A3 /= sum; A4 /= sum;
            
            
            // Invariant culture keeps the decimal separator a period whatever the system locale.
            var resultString = string.Format(
                System.Globalization.CultureInfo.InvariantCulture, StringTable.GetString617(), A1, A2, A3, A4);

            DA.SetData(StringTable.GetString095(), resultString);
        }
    }
}
