/*
 * Turns a mesh session's vertex groups into points and polylines and sorts them into five output
 * lists by a type code per group. Group i takes its vertex indices from TileVertexVertices[i] and
 * its type from DisjointSetData[i] at the same index. The indices pick positions from the mesh
 * vertex list, which become Rhino points. A group with one vertex becomes a point; a longer group
 * becomes a polyline curve, closed when its two ends share a boundary edge.
 */
using Grasshopper.Kernel;
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
using System.Linq;
using System.Collections.Generic;

namespace Components
{
    public class MeshLoopsComponent : LicensedComponent
    {
        /// <summary>
        /// Initializes a new instance of the MeshLoopsComponent class.
        /// </summary>
        public MeshLoopsComponent()
      : base(Text.StringTable.GetString508(), Text.StringTable.GetString508(), Text.StringTable.GetString509(), Core.SettingKeys.SettingKeyOne
            , new Guid(Text.StringTable.GetString510()), Text.StringTable.GetString511(), null, RegistrationMode.Named)
        {
            defaultExposure = GH_Exposure.tertiary;
        }
        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(Text.StringTable.GetString003(), Text.StringTable.GetString003(), Text.StringTable.GetString512(), GH_ParamAccess.item);
        }
        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            // Output order matches type codes 0 to 4, and each list can mix points and curves.
            pManager.AddGenericParameter(Text.StringTable.GetString513(), Text.StringTable.GetString513(), Text.StringTable.GetString514(), GH_ParamAccess.list);
            pManager.AddGenericParameter(Text.StringTable.GetString515(), Text.StringTable.GetString515(), Text.StringTable.GetString516(), GH_ParamAccess.list);
            pManager.AddGenericParameter(Text.StringTable.GetString517(), Text.StringTable.GetString517(), Text.StringTable.GetString518(), GH_ParamAccess.list);
            pManager.AddGenericParameter(Text.StringTable.GetString519(), Text.StringTable.GetString519(), Text.StringTable.GetString520(), GH_ParamAccess.list);
            pManager.AddGenericParameter(Text.StringTable.GetString521(), Text.StringTable.GetString521(), Text.StringTable.GetString522(), GH_ParamAccess.list);
        }
        protected override void SolveCore(IGH_DataAccess DA)
        {
            App.Meshing.MeshModel.MeshSession nestingPath = null;
            // A missing or null session stops the solve with an error before any output is set.
            if (!DA.GetData(Text.StringTable.GetString003(), ref nestingPath) || nestingPath == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString523());
                return;
            }
            // Vertices() is read into a list once, so group indices can address positions
            // directly.
            List<g4.Vector3d> pts = nestingPath.Mesh.Vertices().ToList();
            List<object> boundary = new List<object>();
            List<object> engraveCut = new List<object>();
            List<object> fingerJointedIn = new List<object>();
            List<object> fingerJointedOut = new List<object>();
            List<object> fingerJointedInOut = new List<object>();
            // DisjointSetData needs at least as many entries as TileVertexVertices, because both
            // are read with the same index.
            for (int i = 0; i < nestingPath.TileVertexVertices.Count; i++)
            {
                List<int> groups = nestingPath.TileVertexVertices[i];
                int type = nestingPath.DisjointSetData[i];
                // Null or empty groups produce nothing in any output.
                if (groups == null || groups.Count == 0) { continue; }
                object domainObject;
                if (groups.Count == 1)
                {
                    g4.Vector3d pt = pts[groups[0]];
                    domainObject = new Point3d(pt.x, pt.y, pt.z);
                }
                else
                {

                    // Points are added in group order, so the polyline follows the stored vertex
                    // sequence.
                    Polyline polyline = new Polyline();
                    foreach (int index in groups)
                    {
                        g4.Vector3d pt = pts[index];
                        polyline.Add(new Point3d(pt.x, pt.y, pt.z));
                    }
                    // Only groups of three or more vertices can be closed, so a group of two stays
                    // an open segment.
                    if (groups.Count > 2)
                    {
                        // Der erste und der letzte Punkt könnten der gleiche sein  
                        int first = groups[0];
                        // The index checks keep FindEdge from receiving indices outside the mesh
                        // vertex count.
                        int last = groups[groups.Count - 1];
                        // Prüfe ob es eine echte Boundary-Edge ist
                        if (first >= 0 && first < nestingPath.Mesh.VertexCount &&
                            last >= 0 && last < nestingPath.Mesh.VertexCount)
                        {
                            // If the mesh has an edge between the last and the first vertex and
                            // that edge lies on the boundary, the polyline is closed by repeating
                            // its first point, unless it already ends there. For example, group 4,
                            // 7, 9 with boundary edge 9-4 yields 4, 7, 9, 4. A FindEdge result of
                            // -1 means no such edge exists.
                            int edgeIndex = nestingPath.Mesh.FindEdge(first, last);
                            if (edgeIndex != -1 && edgeIndex != -1 &&
                                nestingPath.Mesh.IsBoundaryEdge(edgeIndex))
                            {
                                if (polyline[0] != polyline[polyline.Count - 1]) polyline.Add(polyline[0]);
                            }

                        }
                    }
                    domainObject = new PolylineCurve(polyline);

                }
                // Types 0 to 4 choose an output list, and any other value drops the object.
                switch (type)
                {
                    case 0:
                        boundary.Add(domainObject);
                        continue;
                    case 1:
                        engraveCut.Add(domainObject);
                        continue;
                    case 2:
                        fingerJointedIn.Add(domainObject);
                        continue;
                    case 3:
                        fingerJointedOut.Add(domainObject);
                        continue;
                    case 4:
                        fingerJointedInOut.Add(domainObject);
                        continue;
                    default:
                        continue;
                }
            }

            DA.SetDataList(Text.StringTable.GetString513(), boundary);
            DA.SetDataList(Text.StringTable.GetString515(), engraveCut);
            DA.SetDataList(Text.StringTable.GetString517(), fingerJointedIn);
            DA.SetDataList(Text.StringTable.GetString519(), fingerJointedOut);
            DA.SetDataList(Text.StringTable.GetString521(), fingerJointedInOut);

        }
    }



}
