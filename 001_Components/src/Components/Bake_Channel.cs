/*
 * Copies every polyline item of an input tree into a 3D grid of translated instances. SolveCore
 * makes two passes over the tree. The first pass finds the combined bounding box of all polyline
 * outlines. The second pass places a copy of every item in each grid cell, offset by the box size
 * plus a spacing. Each cell's copies go under output paths that start with that cell's instance
 * number. Clamp picks the default X and Y spacing from the box height, and PolylineConverter
 * builds a g4 curve from a Rhino polyline.
 */
using System.Collections.Generic;
using Core;
using CurveConverter = App.Meshing.CurveMeshQueries;
using g4;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Text;

namespace Components
{
    internal class PolylineConverter
    {
        /// <summary>
        /// Returns null when the polyline is null or has fewer than two points. Otherwise it copies
        /// each point, in order, into a new DCurve3 as a g4 vector.
        /// </summary>
        public static DCurve3 ToCurve(Polyline b) 
        {
            if (b == null || b.Count < 2) return null;
            var dc = new DCurve3();
            for (int j = 0; j < b.Count; j++)
                dc.AppendVertex(new g4.Vector3d(b[j].X, b[j].Y, b[j].Z));
            return dc;
        }
    }

    public class CurveArrayComponent : LicensedComponent
    {
        public CurveArrayComponent() : base(StringTable.GetString062(), StringTable.GetString062(), StringTable.GetString063(), SettingKeys.SettingKeyFive, new System.Guid(StringTable.GetString064()), StringTable.GetString065(), null, RegistrationMode.Named)
        {
            // Sets the ribbon exposure level for the component.
            this.defaultExposure = GH_Exposure.tertiary;
        }

        protected override void DefineInputs(GH_InputParamManager f)
        {
            // The geometry comes in as a whole tree, so branch paths can be kept and prefixed in
            // the output. The three integer counts default to 1, which gives a single instance per
            // axis.
            f.AddGenericParameter(StringTable.GetString021(), StringTable.GetString021(), StringTable.GetString066(), GH_ParamAccess.tree);
            f.AddIntegerParameter(StringTable.GetString067(), StringTable.GetString067(), StringTable.GetString068(), GH_ParamAccess.item, 1);
            f.AddIntegerParameter(StringTable.GetString069(), StringTable.GetString069(), StringTable.GetString070(), GH_ParamAccess.item, 1);
            f.AddIntegerParameter(StringTable.GetString071(), StringTable.GetString071(), StringTable.GetString072(), GH_ParamAccess.item, 1);
            // The X and Y spacings are optional and have no default. SolveCore checks whether
            // GetData succeeded and, if not, derives a value from the geometry.
            int index3 = f.AddNumberParameter(StringTable.GetString073(), StringTable.GetString073(), StringTable.GetString074(), GH_ParamAccess.item);
            f[index3].Optional = true;
            int index4 = f.AddNumberParameter(StringTable.GetString075(), StringTable.GetString075(), StringTable.GetString076(), GH_ParamAccess.item);
            f[index4].Optional = true;
            // The Z spacing is optional and defaults to 10.
            int index5 = f.AddNumberParameter(StringTable.GetString077(), StringTable.GetString077(), StringTable.GetString078(), GH_ParamAccess.item, 10.0);
            f[index5].Optional = true;
        }

        protected override void DefineOutputs(GH_OutputParamManager f)
        {
            f.AddGenericParameter(StringTable.GetString021(), StringTable.GetString021(), StringTable.GetString079(), GH_ParamAccess.tree);
        }

        protected override void SolveCore(IGH_DataAccess f)
        {
            GH_Structure<IGH_Goo> tree;
            if (!f.GetDataTree(StringTable.GetString021(), out tree)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString080()); return; }

            int numAlongX = 1, numAlongY = 1, numAlongZ = 1;
            // NaN marks an X or Y spacing that was not supplied. If GetData succeeds, the NaN is
            // overwritten.
            double xSpacing = double.NaN, ySpacing = double.NaN, zSpacing = 10.0;

            f.GetData(StringTable.GetString067(), ref numAlongX);
            f.GetData(StringTable.GetString069(), ref numAlongY);
            f.GetData(StringTable.GetString071(), ref numAlongZ);
            bool xSpacingSupplied = f.GetData(StringTable.GetString073(), ref xSpacing);
            bool ySpacingSupplied = f.GetData(StringTable.GetString075(), ref ySpacing);
            bool zSpacingSupplied = f.GetData(StringTable.GetString077(), ref zSpacing);

            // A count below 1 on any axis stops the solve with an error and sets no output.
            if (numAlongX < 1 || numAlongY < 1 || numAlongZ < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString081());
                return;
            }

            var outputStructure = new GH_Structure<IGH_Goo>();

            // The running min and max start at opposite infinities, so the first vertex seen sets
            // both bounds.
            double processedMinX = double.PositiveInfinity, processedMinY = double.PositiveInfinity, processedMinZ = double.PositiveInfinity;
            double processedMaxX = double.NegativeInfinity, processedMaxY = double.NegativeInfinity, processedMaxZ = double.NegativeInfinity;
            bool anyVertexInAnyCurveProcessed = false;

            for (int pathIndex = 0; pathIndex < tree.PathCount; pathIndex++)
            {
                var path = tree.Paths[pathIndex];
                List<IGH_Goo> curveGooList = tree.Branches[pathIndex];
                if (curveGooList == null || curveGooList.Count == 0) { continue; }

                for (int itemIdx = 0; itemIdx < curveGooList.Count; itemIdx++)
                {
                    // Items that are not PolylineGoo, or whose Value is null, are skipped here and
                    // again in the copy pass.
                    App.Meshing.MeshModel.PolyLineSet polylineData = (curveGooList[itemIdx] as PolylineGoo)?.Value;
                    if (polylineData == null) { continue; }
                    // An outline with fewer than two vertices stops the whole solve. The error
                    // names the branch path and item index.
                    if (polylineData.Outline == null || polylineData.Outline.VertexCount < 2)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString082()}{path}{StringTable.GetString083()}{itemIdx}{StringTable.GetString084()}");
                        return;
                    }

                    anyVertexInAnyCurveProcessed = true;
                    foreach (var v in CurveConverter.PolylineToCurve(polylineData.Outline).Vertices)
                    {
                        processedMinX = System.Math.Min(processedMinX, v.x); processedMaxX = System.Math.Max(processedMaxX, v.x);
                        processedMinY = System.Math.Min(processedMinY, v.y); processedMaxY = System.Math.Max(processedMaxY, v.y);
                        processedMinZ = System.Math.Min(processedMinZ, v.z); processedMaxZ = System.Math.Max(processedMaxZ, v.z);
                    }
                }
            }

            // When no usable polyline was found, an empty tree is output.
            if (!anyVertexInAnyCurveProcessed || double.IsInfinity(processedMinX))
            {
                f.SetDataTree(0, outputStructure); return;
            }

            // These extents are of the combined box of all items, so every instance in the grid
            // moves as one group.
            double objectWidthX = (processedMaxX - processedMinX);
            double objectDepthY = (processedMaxY - processedMinY);
            double objectHeightZ = (processedMaxZ - processedMinZ);

            // The height is limited to the range 10 to 150. For example, a height of 4 gives 10, a
            // height of 60 gives 60, and a height of 200 gives 150.
            double autoCalculatedZ = Clamp(objectHeightZ, 10.0, 150.0);
            if (!zSpacingSupplied)
            {
                // When no Z spacing is supplied, the gap between layers is 10.
                zSpacing = 10.0;
            }

            // An X or Y spacing that was not supplied takes the clamped height, so flat and tall
            // objects both get a usable gap.
            if (!xSpacingSupplied) 
            {
                xSpacing = autoCalculatedZ; 
            }
            if (!ySpacingSupplied) ySpacing = autoCalculatedZ; 

            // A stride is the object's extent plus the gap. For example, a width of 30 with a
            // spacing of 10 gives a stride of 40, so the instance at ix = 2 moves 80 in X.
            double strideX = objectWidthX + xSpacing;
            double strideY = objectDepthY + ySpacing;
            double strideZ = objectHeightZ + zSpacing;

            // Counts grid cells in loop order, with iz changing fastest. The value for a cell is
            // (ix*numAlongY + iy)*numAlongZ + iz, and it becomes the first index of that cell's
            // output paths.
            int globalInstenceCounter = 0; 

            for (int ix = 0; ix < numAlongX; ix++)
            {
                for (int iy = 0; iy < numAlongY; iy++)
                {
                    for (int iz = 0; iz < numAlongZ; iz++)
                    {
                        g4.Vector3d overallTranslationToApply = new g4.Vector3d(
                            ix * strideX,
                            iy * strideY,
                            iz * strideZ
                        );

                        for (int pathIndex = 0; pathIndex < tree.PathCount; pathIndex++)
                        {
                            List<IGH_Goo> curveGooList = tree.Branches[pathIndex];
                            if (curveGooList == null || curveGooList.Count == 0) continue;

                            GH_Path originalPath = tree.Paths[pathIndex];
                            // originalBranchId is used only when the input path has no indices. In
                            // that case the branch position pathIndex stands in for it.
                            int originalBranchId = originalPath.Indices.Length > 0 ? originalPath.Indices[0] : pathIndex;
                            // An input path such as {0;1} becomes {k;0;1} for instance k. This
                            // keeps the branches of different instances apart.
                            GH_Path outputBranchPath = originalPath.Indices.Length > 0 ? originalPath.PrependElement(globalInstenceCounter) : new GH_Path(globalInstenceCounter, originalBranchId);

                            for (int itemIndex = 0; itemIndex < curveGooList.Count; itemIndex++)
                            {
                                App.Meshing.MeshModel.PolyLineSet originalData = (curveGooList[itemIndex] as PolylineGoo)?.Value;

                                if (originalData != null)
                                {
                                    // The goo's data is copied before its Outline is replaced, so
                                    // the new outline goes on the copy.
                                    App.Meshing.MeshModel.PolyLineSet newTranslatedData = originalData.Copy();
                                    DCurve3 originalG4Curve = CurveConverter.PolylineToCurve(newTranslatedData.Outline);

                                    // Each vertex is moved by the cell's offset and added to a new
                                    // PolyLine3d, which replaces the copy's outline.
                                    PolyLine3d translatedG4Curve = new PolyLine3d();
                                    foreach (var vertex in originalG4Curve.Vertices)
                                    {
                                        translatedG4Curve.AppendVertex(vertex + overallTranslationToApply);
                                    }
                                    newTranslatedData.Outline = translatedG4Curve;
                                    outputStructure.Append(new PolylineGoo(newTranslatedData), outputBranchPath);
                                }
                            }
                        }
                        // The counter moves once per grid cell, after all branches of that cell
                        // have been appended.
                        globalInstenceCounter++;
                    }
                }
            }

            f.SetDataTree(0, outputStructure);
        }

        /// <summary>
        /// Limits dc to the range cc to ec. The minimum is applied last, so if cc is larger than ec
        /// the result is cc.
        /// </summary>
        internal static double Clamp(double dc, double cc, double ec) 
        { 
            return System.Math.Max(cc, System.Math.Min(ec, dc)); 
        }

    }
}
