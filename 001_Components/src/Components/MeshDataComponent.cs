/*
 * Unpacks a list of mesh sessions into ten Grasshopper outputs: one Rhino mesh per session, plus
 * nine data trees built from the session's per-element arrays. Each input item at position i
 * writes its data to branch {i} of every tree. DisjointSetPolylines is the exception: it gets one
 * branch per inner list, at {i;group}. Arrays that are null add nothing, so a tree can lack branch
 * {i} even when other trees have it. Downstream consumers should therefore match branches by path,
 * not by position. The four Series arrays are merged into one text label per element before
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

using g4;
using Core;
using MeshData = App.Meshing.MeshModel.MeshSession;
using Text;

namespace Components
{
    public class MeshDataComponent : LicensedComponent
    {
        // Constructor for the Component
        public MeshDataComponent()
          : base(StringTable.GetString435(), StringTable.GetString435(), StringTable.GetString436(),
          SettingKeys.SettingKeyOne,
          /* GUID */ new Guid(StringTable.GetString437()),
          StringTable.GetString438(),
          null,
          RegistrationMode.Named
            )
        {
            // Sets which toolbar section Grasshopper places the component in; here it is the third
            // tier.
            defaultExposure = GH_Exposure.tertiary;
        }

        protected override void DefineInputs(GH_Component.GH_InputParamManager pManager)
        {
            // List access delivers every session in a single SolveCore call, which lets the loop
            // number them into branch paths.
            pManager.AddGenericParameter(StringTable.GetString003(), StringTable.GetString003(), StringTable.GetString439(), GH_ParamAccess.list);
        }

        protected override void DefineOutputs(GH_Component.GH_OutputParamManager pManager)
        {
            // The registration order fixes the output indices used by the SetData calls at the end
            // of SolveCore. Only the meshes are a flat list; all other outputs are trees, so
            // per-session grouping is kept.
            pManager.AddMeshParameter(StringTable.GetString089(), StringTable.GetString089(), StringTable.GetString440(), GH_ParamAccess.list);
            pManager.AddNumberParameter(StringTable.GetString091(), StringTable.GetString091(), StringTable.GetString441(), GH_ParamAccess.tree);
            pManager.AddNumberParameter(StringTable.GetString442(), StringTable.GetString442(), StringTable.GetString443(), GH_ParamAccess.tree);
            pManager.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString444(), GH_ParamAccess.tree);
            pManager.AddVectorParameter(StringTable.GetString097(), StringTable.GetString097(), StringTable.GetString098(), GH_ParamAccess.tree);
            pManager.AddNumberParameter(StringTable.GetString099(), StringTable.GetString099(), StringTable.GetString100(), GH_ParamAccess.tree);
            pManager.AddIntegerParameter(StringTable.GetString101(), StringTable.GetString101(), StringTable.GetString102(), GH_ParamAccess.tree);
            pManager.AddIntegerParameter(StringTable.GetString103(), StringTable.GetString103(), StringTable.GetString445(), GH_ParamAccess.tree);
            pManager.AddNumberParameter(StringTable.GetString105(), StringTable.GetString105(), StringTable.GetString106(), GH_ParamAccess.tree);
            pManager.AddIntegerParameter(StringTable.GetString107(), StringTable.GetString107(), StringTable.GetString108(), GH_ParamAccess.tree);
        }

        // This is the method that actually does the work.
        protected override void SolveCore(IGH_DataAccess DA)
        {
            List<MeshData> items = new List<MeshData>();

            // When GetDataList fails, the method returns with no message. An input that is present
            // but empty is treated differently and reported as an error below.
            if (!DA.GetDataList(StringTable.GetString003(), items))
                return;

            if (items.Count == 0)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, StringTable.GetString353());
                return;
            }

            List<Rhino.Geometry.Mesh> meshes = new List<Rhino.Geometry.Mesh>();
            // Each structure is filled across all sessions and emitted once after the loop.
            GH_Structure<GH_Number> primaryValues = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> secondaryValues = new GH_Structure<GH_Number>();
            GH_Structure<GH_String> labels = new GH_Structure<GH_String>();
            GH_Structure<GH_Vector> vectors = new GH_Structure<GH_Vector>();
            GH_Structure<GH_Number> scalars = new GH_Structure<GH_Number>();
            GH_Structure<GH_Integer> indices = new GH_Structure<GH_Integer>();
            GH_Structure<GH_Integer> counts = new GH_Structure<GH_Integer>();
            GH_Structure<GH_Number> factors = new GH_Structure<GH_Number>();
            GH_Structure<GH_Integer> groups = new GH_Structure<GH_Integer>();

            for (int index = 0; index < items.Count; index++)
            {
                MeshData item = items[index];
                // For example, the third session (index 2) writes to branch {2} in every tree.
                GH_Path path = new GH_Path(index);

                // The mesh list grows once per session, so mesh i lines up with branch {i} of the
                // trees.
                Rhino.Geometry.Mesh mesh = GeometryConverter.DMesh3ToMesh(item.Mesh);
                meshes.Add(mesh);

                // A null array skips the append, so that session leaves no branch in this tree.
                if (item.Weights != null)
                    primaryValues.AppendRange(item.Weights.Select(v => new GH_Number(v)), path);
                if (item.Rotations != null)
                    secondaryValues.AppendRange(item.Rotations.Select(v => new GH_Number(v)), path);

                List<string> itemLabels = new List<string>();
                // Series3 alone decides how many labels are built; a null Series3 yields zero
                // labels.
                int labelCount = item.Series3 != null ? item.Series3.Count : 0;
                for (int i = 0; i < labelCount; i++)
                {
                    // Series4, Series5 and Series6 are read at the same index, so each must have
                    // at least as many entries as Series3.
                    double first = item.Series3[i];
                    double second = item.Series4[i];
                    double third = item.Series5[i];
                    double fourth = item.Series6[i];
                    // The format and separator are the same on every iteration, so every label has
                    // the same layout.
                    string format = StringTable.GetString446();
                    string separator = StringTable.GetString447();
                    // Each label is four formatted numbers joined by three separators, in the
                    // order Series3, Series4, Series5, Series6.
                    itemLabels.Add(first.ToString(format) + separator
                        + second.ToString(format) + separator
                        + third.ToString(format) + separator
                        + fourth.ToString(format));
                }
                if (item.Series3 != null)
                    labels.AppendRange(itemLabels.Select(v => new GH_String(v)), path);

                if (item.VentNormals != null)
                    vectors.AppendRange(item.VentNormals.Select(v => new GH_Vector(new Rhino.Geometry.Vector3d(v.x, v.y, v.z))), path);
                if (item.Distances != null)
                    scalars.AppendRange(item.Distances.Select(v => new GH_Number(v)), path);
                if (item.CardOriginalIndices != null)
                    indices.AppendRange(item.CardOriginalIndices.Select(v => new GH_Integer(v)), path);
                if (item.DisjointSetData != null)
                    counts.AppendRange(item.DisjointSetData.Select(v => new GH_Integer(v)), path);
                if (item.TileAreas != null)
                    factors.AppendRange(item.TileAreas.Select(v => new GH_Number(v)), path);

                // Nested lists need a second path level so that each inner list stays a separate
                // branch.
                if (item.DisjointSetPolylines != null)
                {
                    for (int group = 0; group < item.DisjointSetPolylines.Count; group++)
                    {
                        GH_Path groupPath = new GH_Path(index, group);
                        // For example, if session 1 holds two inner lists, they land on {1;0} and
                        // {1;1}.
                        groups.AppendRange(item.DisjointSetPolylines[group].Select(v => new GH_Integer(v)), groupPath);
                    }
                }
            }

            // The output indices here must match the registration order in DefineOutputs.
            DA.SetDataList(0, meshes);
            DA.SetDataTree(1, primaryValues);
            DA.SetDataTree(2, secondaryValues);
            DA.SetDataTree(3, labels);
            DA.SetDataTree(4, vectors);
            DA.SetDataTree(5, scalars);
            DA.SetDataTree(6, indices);
            DA.SetDataTree(7, counts);
            DA.SetDataTree(8, factors);
            DA.SetDataTree(9, groups);
        }
    }
}
