/*
 * Converts curves to simplified polylines and returns them with a status message. Beside this sits
 * a branch, behind two flags, that crosses triangle normals with region directions from
 * MeshSolver.
 */
using g4;

namespace App.Meshing;

public class CurveToolpathBuilder
{
    /* Curve */
    public (string, List<PolyLine3d>) BuildToolpaths(List<DCurve3> lines, DCurve3 srf, bool normal, List<double> vertexcurv, DMesh3 Im)
    {
        var curv = false;
        var norm = false;

        var d2 = new List<PolyLine3d>();
        if (lines == null) return ("No lines", d2);
        if (Im is null) return ("Empty mesh", d2);
        // A curvature list whose length differs from the vertex count keeps both flags off.
        if (vertexcurv.Count != Im.VertexCount)
        {
            norm = false;
            curv = false;
        };

        var bb = new List<PolyLine3d>();
        var pline = lines;

        // Both flags start false and nothing here sets them true, so the else branch does the
        // conversion.
        if (norm && curv)
        {
            var normals = new List<Vector3d>(new Vector3d[Im.TriangleCount]);
            var tNormals = new List<Vector3d>();
            var dirs = new List<Vector3d>();
            dirs = MeshSolver.ClassifyMeshRegions(Im, vertexcurv, true).Item2;
            var tempdirs = CurveLib.PolylineTools.GetTriangleNormals(Im);
            for (var i = 0; i < dirs.Count; i++) normals[i] = Vector3d.Cross(tempdirs[i], dirs[i]);
        }
        else
        {
            var p0 = new PolyLine3d();
            for (int i = 0; i < pline.Count; i++)
            {
                p0 = new PolyLine3d();
                CurveLib.PolylineTools.TryConvertCurve(pline[i], out p0);
                // Each converted curve is simplified with a fixed 0.05 tolerance, and only the
                // polyline from the result is kept.
                const double tolerance = 0.05;
                bool rc;
                var c = CurveLib.PolylineTools.SimplifyPolyline(p0, tolerance, out rc);
                bb.Add(c.Item1);
            }
        }

        return ("Logo", bb);
    }
}
