using System.Collections.Generic;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// The triangle being cut by the seams: its vertices, its (unnormalised) normal and, for each of its
            /// edges, the edge's two vertices, taken before the triangle is removed from the mesh.
            /// </summary>
            private struct TriangleSnapshot
            {
                public g4.Index3i Index;
                public g4.Vector3d Normal;
                public Dictionary<int, (int, int)> VertexMap;
            }
        }
    }
}
