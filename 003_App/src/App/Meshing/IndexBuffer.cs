namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// For each vertex of a mesh being cut, the vertex of the original mesh it was copied from.
            /// </summary>
            private struct IndexBuffer
            {
                public int[] Indices;
            }
        }
    }
}
