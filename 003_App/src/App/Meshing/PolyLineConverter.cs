/*
 * Checks the curves, then the mesh, then the search sizes. At the first null it returns that
 * check's table message with an empty list. Otherwise it projects the curves onto the mesh with
 * CurveLib.PolylineTools and returns the resulting polylines with the default message.
 */
using System.Collections.Generic;
using g4;
using App.Text;

namespace App.Meshing
{
    public class PolyLineConverter
    {
        public (string message, List<PolyLine3d> out_cutting_polylines) ConvertCurves(DMesh3 _outMesh, List<DCurve3> _curves, List<double> _searchSize, double len_to_search = 0.3, int min_count = 2)
        {
            // Initialize the output list of polylines
            List<PolyLine3d> out_cutting_polylines = new List<PolyLine3d>();
            string message = StringTable.CachedText59();

            // Check for null inputs and return appropriate messages
            if (_curves == null)
            {
                message = StringTable.CachedText107();
                return (message, out_cutting_polylines);
            }
            else if (_outMesh is null)
            {
                message = StringTable.CachedText108();
                return (message, out_cutting_polylines);
            }
            else if (_searchSize is null)
            {
                message = StringTable.CachedText125();
                return (message, out_cutting_polylines);
            }

            // Compute cutting polylines using the polyline tools
            out_cutting_polylines = CurveLib.PolylineTools.ProjectCurvesOntoMesh(_outMesh, _curves, _searchSize, len_to_search, min_count);
            return (message, out_cutting_polylines);
        }
    }
}
