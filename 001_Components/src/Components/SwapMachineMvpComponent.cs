/*
 * Two small components that prepare inputs for generation. ParameterBuilderComponent reads eight
 * numbers with defaults, scales one of them and writes them into a new Tuning. Its output shares
 * its name with the machine selector's optional Tuning input. RatioFormatterComponent checks two
 * percentages, turns them into four shares that add up to 1, and formats them as text with the
 * invariant culture.
 */
using System;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Components
{
    public class ParameterBuilderComponent : LicensedComponent
    {
        public ParameterBuilderComponent()
              : base(Text.StringTable.GetString582(), Text.StringTable.GetString582(), Text.StringTable.GetString583(), Core.SettingKeys.SettingKeyFour, new Guid(Text.StringTable.GetString584()), Text.StringTable.GetString585(), null, RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.secondary;     // rein optisch
        }
        protected override void DefineInputs(GH_InputParamManager pM)
        {
            // Defaults in order are 50, 80, 10, 1, 1, 4, 1 and 10, and the mapping in SolveCore
            // does not follow this order.
            pM.AddNumberParameter(Text.StringTable.GetString586(), Text.StringTable.GetString586(), Text.StringTable.GetString587(), GH_ParamAccess.item, 50);
            pM.AddNumberParameter(Text.StringTable.GetString588(), Text.StringTable.GetString588(), Text.StringTable.GetString589(), GH_ParamAccess.item, 80);
            pM.AddNumberParameter(Text.StringTable.GetString590(), Text.StringTable.GetString590(), Text.StringTable.GetString591(), GH_ParamAccess.item, 10);
            pM.AddNumberParameter(Text.StringTable.GetString592(), Text.StringTable.GetString592(), Text.StringTable.GetString593(), GH_ParamAccess.item, 1);
            pM.AddNumberParameter(Text.StringTable.GetString594(), Text.StringTable.GetString594(), Text.StringTable.GetString595(), GH_ParamAccess.item, 1);
            pM.AddNumberParameter(Text.StringTable.GetString596(), Text.StringTable.GetString596(), Text.StringTable.GetString597(), GH_ParamAccess.item, 4);
            pM.AddNumberParameter(Text.StringTable.GetString598(), Text.StringTable.GetString598(), Text.StringTable.GetString599(), GH_ParamAccess.item, 1);
            pM.AddNumberParameter(Text.StringTable.GetString600(), Text.StringTable.GetString600(), Text.StringTable.GetString601(), GH_ParamAccess.item, 10);
        }
        protected override void DefineOutputs(GH_OutputParamManager pM)
        {
            pM.AddGenericParameter(Text.StringTable.GetString549(), Text.StringTable.GetString549(), Text.StringTable.GetString602(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            double edgInner = 0, edgOuter = 0, trimInner = 0, trimOuter = 0;
            double edgeDeg = 0, trimDeg = 0;
            double overfill = 0;
            double extraValue = 0;

            // Return values are ignored, so a failed read leaves its value at 0.
            DA.GetData(Text.StringTable.GetString586(), ref edgInner);
            DA.GetData(Text.StringTable.GetString588(), ref edgOuter);
            // The third input is multiplied by 10, so its default of 10 becomes 100 in Secondary.
            DA.GetData(Text.StringTable.GetString590(), ref trimInner); trimInner *= 10;
            DA.GetData(Text.StringTable.GetString592(), ref edgeDeg);
            DA.GetData(Text.StringTable.GetString594(), ref trimDeg);
            DA.GetData(Text.StringTable.GetString596(), ref trimOuter);
            DA.GetData(Text.StringTable.GetString598(), ref overfill);
            DA.GetData(Text.StringTable.GetString600(), ref extraValue);

            // Starts from new Tuning(true) and overwrites eight fields. The first input goes to
            // Offset, the second to Primary, and the scaled third to Secondary. The fourth to
            // seventh go to FactorA to FactorD, and the eighth goes to Limit.
            App.Meshing.MeshModel.Tuning opts = new App.Meshing.MeshModel.Tuning(true);
            opts.Primary = edgOuter;
            opts.Secondary = trimInner;
            opts.FactorA = edgeDeg;
            opts.FactorB = trimDeg;
            opts.FactorC = trimOuter;
            opts.FactorD = overfill;
            opts.Limit = extraValue;
            opts.Offset = edgInner;
            DA.SetData(Text.StringTable.GetString549(), opts);

        }
    }

    public class RatioFormatterComponent : LicensedComponent
    {
        public RatioFormatterComponent()
          : base(Text.StringTable.GetString603(), Text.StringTable.GetString603(), Text.StringTable.GetString604(),
                 Core.SettingKeys.SettingKeyFive, new Guid(Text.StringTable.GetString605()), Text.StringTable.GetString606(), null, RegistrationMode.Named) { }

        protected override void DefineInputs(GH_InputParamManager p)
        {
            // Both percentages default to 0.
            p.AddNumberParameter(Text.StringTable.GetString607(), Text.StringTable.GetString607(), Text.StringTable.GetString608(), GH_ParamAccess.item, 0);
            p.AddNumberParameter(Text.StringTable.GetString609(), Text.StringTable.GetString609(), Text.StringTable.GetString610(), GH_ParamAccess.item, 0);

        }

        protected override void DefineOutputs(GH_OutputParamManager p)
            => p.AddTextParameter(Text.StringTable.GetString095(), Text.StringTable.GetString095(), Text.StringTable.GetString611(), GH_ParamAccess.item);

        protected override void SolveCore(IGH_DataAccess DA)
        {
            double innerPct = 0, outerPct = 0;

            // A missing input is an error, and values outside 0 to 100 are rejected with the value
            // shown in the message.
            if (!DA.GetData(Text.StringTable.GetString607(), ref innerPct))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString612());
                return;
            }
            if (!DA.GetData(Text.StringTable.GetString609(), ref outerPct))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString613());
                return;
            }
            if (innerPct < 0 || innerPct > 100)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString614()}{innerPct}{Text.StringTable.GetString054()}"); return; }
            if (outerPct < 0 || outerPct > 100)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{Text.StringTable.GetString615()}{outerPct}{Text.StringTable.GetString054()}"); return; }

            // Each complement plus its percentage is 100, so for accepted inputs sum is always 200
            // and each division halves the fraction. For example, inner 30 and outer 60 give 0.35,
            // 0.2, 0.15 and 0.3, which total 1.
            double innerW = 100.0 - innerPct;   // 0‑100
            double outerW = 100.0 - outerPct;   // 0‑100

            double sum = innerW + outerW + innerPct + outerPct;
            if (sum <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString616());
                return;
            }
            innerW /= sum; outerW /= sum;
            innerPct /= sum; outerPct /= sum;

            // The invariant culture keeps a point as the decimal separator regardless of the
            // machine locale. The values go in as innerW, outerW, innerPct, outerPct.
            string json = string.Format(CultureInfo.InvariantCulture, Text.StringTable.GetString617(), innerW, outerW, innerPct, outerPct);
            DA.SetData(Text.StringTable.GetString095(), json);
        }
    }
}
