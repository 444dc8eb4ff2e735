using g4;
using System.Collections.Concurrent;
using Clipper2Lib;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
        }
    }
}
