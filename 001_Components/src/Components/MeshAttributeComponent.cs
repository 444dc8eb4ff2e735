/*
 * Turns each input mesh into a MeshGoo that carries a prepared g4 mesh and optional attribute
 * lists. For mesh i, the attributes are read from branch {i} of each input tree. A per-vertex
 * field is written into the vertex colors, passes through ToolpathBuilder.PrepareMesh, and is read
 * back as Weights. This way the weights follow whatever vertex order the prepared mesh has. A
 * single value in a per-vertex or per-triangle list is repeated to the required count; any other
 * length that doesn't match is an error. Each error return ends the solve before SetDataList, so
 * no list is output for any mesh, including meshes that were already processed.
 */
using System;
using System.Collections.Generic;
using Core;
using g4;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Text;

namespace Components
{
    public class MeshAttributeComponent : LicensedComponent
    {
        public MeshAttributeComponent() : base(StringTable.GetString085(), StringTable.GetString085(), StringTable.GetString086(), SettingKeys.SettingKeyOne, new System.Guid(StringTable.GetString087()), StringTable.GetString088(), null, RegistrationMode.Named)
        {
            this.defaultExposure = GH_Exposure.tertiary;
        }

        protected override void DefineInputs(GH_InputParamManager f)
        {
            // Meshes come in as a flat list. The other inputs are trees, so each mesh can be given
            // its own branch of values.
            f.AddMeshParameter(StringTable.GetString089(), StringTable.GetString089(), StringTable.GetString090()!, GH_ParamAccess.list);
            f.AddNumberParameter(StringTable.GetString091(), StringTable.GetString091(), StringTable.GetString092()!, GH_ParamAccess.tree);
            // Every input after the field values is optional. An attribute is set on the session
            // only when the branch for that mesh yields data.
            int index3 = f.AddNumberParameter(StringTable.GetString093(), StringTable.GetString093(), StringTable.GetString094()!, GH_ParamAccess.tree);
            f[index3].Optional = true;
            int index4 = f.AddTextParameter(StringTable.GetString095(), StringTable.GetString095(), StringTable.GetString096()!, GH_ParamAccess.tree);
            f[index4].Optional = true;
            int index5 = f.AddVectorParameter(StringTable.GetString097(), StringTable.GetString097(), StringTable.GetString098()!, GH_ParamAccess.tree);
            f[index5].Optional = true;
            int index6 = f.AddNumberParameter(StringTable.GetString099(), StringTable.GetString099(), StringTable.GetString100()!, GH_ParamAccess.tree);
            f[index6].Optional = true;
            int index7 = f.AddIntegerParameter(StringTable.GetString101(), StringTable.GetString101(), StringTable.GetString102()!, GH_ParamAccess.tree);
            f[index7].Optional = true;
            int index8 = f.AddIntegerParameter(StringTable.GetString103(), StringTable.GetString103(), StringTable.GetString104()!, GH_ParamAccess.tree);
            f[index8].Optional = true;
            int index9 = f.AddNumberParameter(StringTable.GetString105(), StringTable.GetString105(), StringTable.GetString106()!, GH_ParamAccess.tree);
            f[index9].Optional = true;
            int index10 = f.AddIntegerParameter(StringTable.GetString107(), StringTable.GetString107(), StringTable.GetString108()!, GH_ParamAccess.tree);
            f[index10].Optional = true;
        }

        protected override void DefineOutputs(GH_OutputParamManager f) => f.AddGenericParameter(StringTable.GetString003(), StringTable.GetString003(), StringTable.GetString109()!, GH_ParamAccess.list);

        protected override void SolveCore(IGH_DataAccess f)
        {
            List<Mesh> rl1 = new List<Mesh>();

            f.GetDataList(StringTable.GetString089(), rl1);

            GH_Structure<GH_Number> tree1;
            f.GetDataTree(StringTable.GetString091(), out tree1);

            GH_Structure<GH_Number> tree2;
            f.GetDataTree(StringTable.GetString093(), out tree2);
            GH_Structure<GH_String> tree3;
            f.GetDataTree(StringTable.GetString095(), out tree3);
            GH_Structure<GH_Vector> tree4;
            f.GetDataTree(StringTable.GetString097(), out tree4);
            GH_Structure<GH_Number> tree5;
            f.GetDataTree(StringTable.GetString099(), out tree5);
            GH_Structure<GH_Integer> tree6;
            f.GetDataTree(StringTable.GetString101(), out tree6);
            GH_Structure<GH_Integer> tree7;
            f.GetDataTree(StringTable.GetString103(), out tree7);
            GH_Structure<GH_Number> tree8;
            f.GetDataTree(StringTable.GetString105(), out tree8);
            GH_Structure<GH_Integer> tree9;
            f.GetDataTree(StringTable.GetString107(), out tree9);

            // An empty mesh list stops the solve with an error. All the trees are read before this
            // check.
            if (rl1.Count == 0) 
            { 
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString110()); 
                return;
            }

            var outputMsValues = new List<MeshGoo>();

            for (int meshIndex = 0; meshIndex < rl1.Count; ++meshIndex)
            {
                var rm = rl1[meshIndex];
                // The path {meshIndex} picks this mesh's branch in every tree. For example, mesh 2
                // reads branch {2}.
                var curPath = new GH_Path(meshIndex);
                DMesh3 dMesh = null;
                // A failed conversion, a null result or a mesh with no vertices ends the solve
                // with an error.
                try { dMesh = GeometryConverter.MeshToDMesh3(rm); if (dMesh == null || dMesh.VertexCount == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString111()); return; } }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString112() + ex.Message); return; }

                // The field must hold either one value or one value per vertex. For example, a
                // single 0.5 on a 120-vertex mesh becomes 120 copies of 0.5, while 119 values is
                // an error.
                List<double> fv = DataTreeConverter.GetDoubleItemsByPath(tree1, curPath, StringTable.GetString091(), out bool hasFieldValues);
                if (fv.Count == 1) fv = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(fv[0], dMesh.VertexCount));
                else if (fv.Count != dMesh.VertexCount) 
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString113()}{fv.Count}{StringTable.GetString114()}{dMesh.VertexCount}{StringTable.GetString115()}");
                    return;
                }

                try 
                {
                    // Vertex colors are enabled as zero, then each existing vertex ID gets its
                    // field value in all three channels. The loop runs up to MaxVertexID and skips
                    // unused IDs. A failure here gives only a warning, and the mesh continues
                    // without the field.
                    dMesh.EnableVertexColors(g4.Vector3f.Zero);
                    for (int vi = 0; vi < dMesh.MaxVertexID; ++vi)
                    {
                        if (dMesh.IsVertex(vi))
                        {
                            float v = (float)fv[vi];
                            g4.Vector3f c = new g4.Vector3f(v, v, v); dMesh.SetVertexColor(vi, c);
                        }
                    }
                }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString116() + ex.Message); }

                var compactDMesh = new DMesh3(true, false, false, false);
                // The empty mesh built above is replaced by PrepareMesh's result. If PrepareMesh
                // throws, the solve ends with an error.
                try { compactDMesh = App.Meshing.ToolpathBuilder.PrepareMesh(dMesh); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString117() + ex.Message); return; }

                App.Meshing.MeshModel.MeshSession ma = new App.Meshing.MeshModel.MeshSession(); 
                ma.Mesh = compactDMesh;

                List<double> vals = new List<double>(ma.Mesh.MaxVertexID); 
                // Only the x channel is read back, in VertexIndices order. This makes Weights line
                // up with the prepared mesh, which can differ from the input.
                foreach (int vi in ma.Mesh.VertexIndices()) { var c = ma.Mesh.GetVertexColor(vi); vals.Add((double)c.x); } 
                ma.Weights = vals;

                // The session rotation starts as the identity.
                ma.Rotation = Quaterniond.Identity;

                // The length of this optional per-vertex list is checked against the vertex count
                // of the mesh before preparation. A single value is repeated before the list is
                // stored.
                List<double> fs = DataTreeConverter.GetDoubleItemsByPath(tree2, curPath, StringTable.GetString093(), out bool hasNormScale); 
                if (hasNormScale)
                {
                    ma.Rotations = fs;
                    if (fs.Count == 1) fs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(fs[0], dMesh.VertexCount));
                    else if (fs.Count != dMesh.VertexCount) 
                    { 
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString118()}{fs.Count}{StringTable.GetString119()}{dMesh.VertexCount}{StringTable.GetString115()}"); 
                        return; 
                    }
                }
                if (hasNormScale) { ma.Rotations = fs; }

                // The text input is parsed by WeightSet.TryParse into four numeric series, and a
                // parse failure reports the parser's message. All four series must have the same
                // length, and that length must be 1 or the vertex count.
                List<string> transVals = DataTreeConverter.GetDoubleItemsByPath(tree3, curPath, StringTable.GetString095(), out bool hasTransform);
                if (hasTransform)
                {
                    var helper = new App.Meshing.MeshModel.WeightSet(); 
                    string helperMsg = "";
                    if (!helper.TryParse(transVals, out helperMsg)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, helperMsg); return; }
                    List<double> rfs = helper.FirstShares, 
                        uts = helper.SecondShares, rtos = helper.ThirdShares, 
                        uvos = helper.FourthShares; 
                    if (rfs.Count != uts.Count 
                        || rfs.Count != rtos.Count 
                        || rfs.Count != uvos.Count) 
                    { 
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString120()); 
                        return; 
                    }
                    // One parsed entry is repeated across every vertex in each of the four series
                    // together, so the series stay the same length.
                    if (rfs.Count == 1) 
                    { 
                        rfs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(rfs[0], dMesh.VertexCount)); 
                        uts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(uts[0], dMesh.VertexCount)); 
                        rtos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(rtos[0], dMesh.VertexCount)); 
                        uvos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(uvos[0], dMesh.VertexCount)); 
                    }
                    else if (rfs.Count != dMesh.VertexCount) 
                    { 
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString121()}{rfs.Count}{StringTable.GetString119()}{dMesh.VertexCount}{StringTable.GetString115()}"); 
                        return; 
                    }
                    ma.Series3 = rfs; 
                    ma.Series4 = uts; 
                    ma.Series5 = rtos; 
                    ma.Series6 = uvos;
                }

                // Vectors are per triangle, not per vertex: one vector is repeated to
                // TriangleCount, and any other mismatch is an error. They are converted from Rhino
                // vectors to g4 vectors before being stored.
                List<Rhino.Geometry.Vector3d> urts = DataTreeConverter.GetDoubleItemsByPath(tree4, curPath, StringTable.GetString097(), out bool hasVectors); 
                if (hasVectors)
                {
                    if (urts.Count == 1) 
                    {
                        urts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(urts[0], dMesh.TriangleCount));
                    }
                    else if (urts.Count != dMesh.TriangleCount) 
                    { 
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString122()}{urts.Count}{StringTable.GetString123()}{dMesh.TriangleCount}{StringTable.GetString115()}"); 
                        return; 
                    }
                    ma.VentNormals = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(urts, u => new g4.Vector3d(u.X, u.Y, u.Z)));
                }

                // This optional per-vertex list follows the same rule of one value or one per
                // vertex, checked against the vertex count before preparation.
                List<double> sacinefmturvds = DataTreeConverter.GetDoubleItemsByPath(tree5, curPath, StringTable.GetString099(), out bool hasDrivingScale); 
                if (hasDrivingScale)
                {
                    ma.Distances = sacinefmturvds;
                    if (sacinefmturvds.Count == 1) sacinefmturvds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(sacinefmturvds[0], dMesh.VertexCount));
                    else if (sacinefmturvds.Count != dMesh.VertexCount) 
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString124()}{sacinefmturvds.Count}{StringTable.GetString119()}{dMesh.VertexCount}{StringTable.GetString115()}"); 
                        return; 
                    }
                }
                if (hasDrivingScale) { ma.Distances = sacinefmturvds; }

                // These integer and real lists are stored as they are read, without a length check
                // against the mesh.
                List<int> sc = DataTreeConverter.GetDoubleItemsByPath(tree6, curPath, StringTable.GetString101(), out bool hasFirstIndexValues); 
                if (hasFirstIndexValues) { ma.CardOriginalIndices = sc; }
                if (hasFirstIndexValues) { ma.CardOriginalIndices = sc; }

                List<int> bc = DataTreeConverter.GetDoubleItemsByPath(tree7, curPath, StringTable.GetString103(), out bool hasSecondIndexValues); 
                if (hasSecondIndexValues) { ma.DisjointSetData = bc; }
                if (hasSecondIndexValues) { ma.DisjointSetData = bc; }

                List<double> rc = DataTreeConverter.GetDoubleItemsByPath(tree8, curPath, StringTable.GetString105(), out bool hasRealValues); 
                if (hasRealValues) { ma.TileAreas = rc; }
                if (hasRealValues) { ma.TileAreas = rc; }

                // This input is read as a list of integer lists for the mesh index, not from the
                // single path {meshIndex}.
                List<List<int>> nc = DataTreeConverter.GetIntegerBranchesByFirstIndex(tree9, meshIndex, out bool hasNestedIndices);
                if (hasNestedIndices) ma.DisjointSetPolylines = nc;

                // An attribute counts as present only when its list is non-null and non-empty.
                bool hasCvci = ma.DisjointSetData != null && ma.DisjointSetData.Count > 0,
                    hasRvci = ma.TileAreas != null && ma.TileAreas.Count > 0,
                    hasPalbi = ma.DisjointSetPolylines != null && ma.DisjointSetPolylines.Count > 0;

                // The three lists are compared only when all three are present. Their counts must
                // be equal; for example, 5, 5 and 4 fails with an error that gives all three
                // counts.
                if (hasCvci && hasRvci && hasPalbi)
                {
                    int j = ma.DisjointSetData.Count, k = ma.TileAreas.Count, l = ma.DisjointSetPolylines.Count;
                    if (j != k || k != l) 
                    { 
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                            $"{StringTable.GetString125()}{StringTable.GetString126()}{j}{StringTable.GetString127()}{StringTable.GetString128()}{k}{StringTable.GetString127()}{StringTable.GetString129()}{l}{StringTable.GetString130()}" 
                            + StringTable.GetString131()
                        ); 
                        return; 
                    }
                }
                // The mesh is added to the output only after every check has passed.
                outputMsValues.Add(new MeshGoo(ma));
            }
            // All sessions are output as one list, in the same order as the input meshes.
            f.SetDataList(StringTable.GetString003(), outputMsValues);
        }
    }
}
