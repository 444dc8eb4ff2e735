using System.Collections.Generic;
using g4;
using PolyLineSet = App.Meshing.MeshModel.PolyLineSet;

namespace Core.am
{
    /// <summary>
    /// The kinds that the components give polyline data (<see cref="PolyLineSet.Kind"/>): the first three are the core's
    /// own kinds, the others follow them by number.
    /// </summary>
    public static class LineMode
    {
        public const PolyLineSet.ProfileKind Unspecified = PolyLineSet.ProfileKind.First, Standard = PolyLineSet.ProfileKind.Second,
            Extended = PolyLineSet.ProfileKind.Third, Cut = (PolyLineSet.ProfileKind)3, area = (PolyLineSet.ProfileKind)4,
            set = (PolyLineSet.ProfileKind)5, thickness = (PolyLineSet.ProfileKind)6, velocity = (PolyLineSet.ProfileKind)7,
            B = (PolyLineSet.ProfileKind)8, f = (PolyLineSet.ProfileKind)9;
    }

    /// <summary>
    /// Further parts that PolylineComponent reads (by these names) besides the polyline and its angles: no data of the
    /// plug-in holds them and nothing of the first commit sets them, so each reads as none and the component leaves that
    /// output empty.
    /// </summary>
    public static class PolyLineSetExtensions
    {
        public static List<Vector3d> GetDirectVertices(this PolyLineSet data) => null;
        public static List<Vector3d> GetTeleportVertices(this PolyLineSet data) => null;
        public static List<double> GetTapers(this PolyLineSet data) => null;
        public static List<System.Drawing.Color> GetColors(this PolyLineSet data) => null;
        public static List<double> GetSumAngles(this PolyLineSet data) => null;
        public static object GetModuleFrame(this PolyLineSet data) => null;
        public static object GetCutPlaneFrame(this PolyLineSet data) => null;
        public static object GetFabricationDocument(this PolyLineSet data) => null;
    }
}
