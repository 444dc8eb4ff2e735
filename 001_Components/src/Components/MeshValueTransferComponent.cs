/*
 * Transfers per-vertex values from one mesh onto the vertices of a second mesh and outputs one
 * value per target vertex, in the target's vertex order. The inputs are checked in turn, and the
 * first missing or invalid one ends the solve with a warning. A single value is copied to every
 * target vertex. A list that matches the source vertex count is sampled at each target vertex's
 * closest point on the source by blending the values at that face's corners.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Components
{
    public class MeshValueTransferComponent : LicensedComponent
    {
        public MeshValueTransferComponent()
          : base(Text.StringTable.GetString752(), Text.StringTable.GetString752(), Text.StringTable.GetString753(), Core.SettingKeys.SettingKeyOne, new Guid(Text.StringTable.GetString754()), Text.StringTable.GetString755(), null, RegistrationMode.Named)
        {
        }

        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter(Text.StringTable.GetString529(), Text.StringTable.GetString529(), Text.StringTable.GetString530(), GH_ParamAccess.item);
            pManager.AddNumberParameter(Text.StringTable.GetString531(), Text.StringTable.GetString531(), Text.StringTable.GetString532(), GH_ParamAccess.list);
            pManager.AddMeshParameter(Text.StringTable.GetString533(), Text.StringTable.GetString533(), Text.StringTable.GetString534(), GH_ParamAccess.item);
        }

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(Text.StringTable.GetString535(), Text.StringTable.GetString535(), Text.StringTable.GetString536(), GH_ParamAccess.list);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            Mesh original = null;
            Mesh toMap = null;
            var values = new List<double>();
            //  Daten abfragen

            if (!DA.GetData(Text.StringTable.GetString529(), ref original))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString537());
                return;
            }
            if (!original.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString538());
                return;
            }
            if (!DA.GetDataList(Text.StringTable.GetString531(), values))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString539());
                return;
            }
            if (!DA.GetData(Text.StringTable.GetString533(), ref toMap))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString540());
                return;
            }
            if (!toMap.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString541());
                return;
            }

            var mapped = new List<double>();
            // An empty list is an error. Any count other than 1 or the source vertex count is also
            // rejected, for example 5 values for a 4-vertex mesh.
            if (values.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString542()); return; }
            if (values.Count != 1 && values.Count != original.Vertices.Count) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString543()); return; }

            // Falls nur ein Wert vorhanden ist, wird dieser auf alle gemapped
            if (values.Count == 1)
            {
                // In the constant case the target vertex positions are not used, only their count.
                for (int i = 0; i < toMap.Vertices.Count; i++)
                {
                    mapped.Add(values[0]);
                }
            }
            else if (original != null && original.Vertices.Count == values.Count)
            {
                //  Mesh-Mapping
                for (int i = 0; i < toMap.Vertices.Count; i++)
                {
                    // A maximum distance of double.MaxValue ensures that every target vertex gets
                    // a closest point, however far it is from the source.
                    var closestPt = original.ClosestMeshPoint(toMap.Vertices[i], double.MaxValue);
                    var face = original.Faces[closestPt.FaceIndex];
                    // T holds one weight per face corner, and for a triangle face the fourth
                    // corner index repeats the third. For example, weights 0.5, 0.5, 0, 0 over
                    // corner values 2 and 4 give 3.
                    var t = closestPt.T;
                    // Interpolation der Values
                    double interpolatedValue = t[0] * values[face[0]] +
                                               t[1] * values[face[1]] +
                                               t[2] * values[face[2]] +
                                               t[3] * values[face[3]];
                    mapped.Add(interpolatedValue);
                }

            }
            //  Set data
            DA.SetDataList(Text.StringTable.GetString535(), mapped);
        }
    }
}
