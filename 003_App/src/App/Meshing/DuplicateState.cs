using System.Collections.Generic;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// State of a mesh whose vertices are being duplicated along cut loops: for each current vertex the
            /// original vertex it came from (-1 for none), and for each original vertex the vertex that stands for it
            /// (a current vertex other than that one is a duplicate).
            /// </summary>
            private struct DuplicateState
            {
                public List<int> Ids;
                public Dictionary<int, int> IdMap;
                public g4.DMesh3 Mesh;
            }
        }
    }
}
