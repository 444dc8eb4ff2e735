/*
 * Checks the mesh, the per-vertex scalars and the strength list, then delegates to
 * ChooseSampleCount and returns its count and values with a log string. A failed check appends a
 * note to the log and returns 0 with an empty list.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using g4;
using App.Text;

namespace App.Meshing;

public class MeshSampler
{
	public (string, int, List<double>) SampleMesh(
		DMesh3 mesh,
		List<double> scalars, //每个顶点的标量
		List<double> strength,
		double weight,
		int key = 0,
		double gridsize = 1d)
	{
		var log = StringTable.CachedText116(); // Debug logging: initialise a string for logging text notes.
		int outsideY = 0;
		var d1 = new List<double>();
		if (mesh == null) { log += StringTable.CachedText117(); return (log, outsideY, d1); }
		if (scalars == null) { log += StringTable.CachedText118(); return (log, outsideY, d1); }
		// There must be exactly one scalar for each mesh vertex.
		if (scalars.Count != mesh.VertexCount) { log += StringTable.CachedText119(); return (log, outsideY, d1); } 
		if (strength == null) { log += StringTable.CachedText120(); return (log, outsideY, d1); } 

		var inFrame = CurveLib.PolylineTools.ChooseSampleCount(mesh, scalars, strength, weight, key, gridsize);
		//return value
		outsideY = inFrame.Item1;
		d1 = inFrame.Item2;


		return (log, outsideY, d1);
	}
}
