/*
 * Builds layered offsets of a planar outline with Clipper2 and returns them as joined polylines.
 * Both overloads read only the first strip. From it they find the lowest z and the greatest
 * distance from the vertex centroid. They get a spacing and a layer count from a size passed to
 * EvaluatePolynomial and offset the outline layer by layer. The longest loop of each layer is kept
 * and lowered below the outline before joining. The first overload takes the size from width; the
 * second uses the mean of per-vertex values on a mesh, or 2.
 */
using g4;
using Clipper2Lib;

namespace App.Meshing;

public class OffsetPolyLines
{
	public List<PolyLine3d> OffsetCurves(
		List<PolyLine3d> strips,
		double width,
		double count = 10,
		bool flipLines = true )// inputs
	{
		var polylines = new List<PolyLine3d>();
		var zvalues = new List<double>(); // 每条polyline的z值（理应是相同的）
		// The lowest z among the first strip's vertices becomes the base height for every output
		// line.
		foreach (var v in strips[0])
		{
			zvalues.Add(v.z);
		}

		var zvalue = zvalues.Min();

		var extent = CurveLib.EvaluatePolynomial(width);
		//Find a proper diagonalLength of the plane
		var diagonalLength = 0.0;
		var center = GeometryExtensions.GetVertexCentroid(strips[0]);
		// The greatest centroid-to-vertex distance limits how far the layers may reach.
		foreach (var v in strips[0])
		{
			var dis = PolyLineExtensions.DistanceTo(center, v);
			if (dis > diagonalLength) diagonalLength = dis;
		}

		// Layer spacing is width over the extent's height, and the drop below the outline is twice
		// width over its depth.
		var thickU = width / extent.Depth;
		var thickV = width / extent.Height;
		var offsetThickS = 2.0f * thickU;
		// The count is count / spacing truncated, at least 1, then cut so that layers times
		// spacing stays within that distance. For example, count 10 and thickV 2 give 5 layers,
		// reduced to 3 when the distance is 7.
		var offsetThickC = System.Math.Max(1, (int)(count / thickV));
		if (offsetThickC * thickV > diagonalLength) offsetThickC = (int)(diagonalLength / thickV);

		var outPlane = PolyLineExtensions.ToPath64(strips[0], true, 1d);
		Paths64 thisPlane = new() { outPlane };
		var inPlane = PolyLineExtensions.ToPathD(strips[0]);
		PathsD ipPlane = new() { inPlane };

		var UV_P = CurveLib.PolylineTools.OffsetLayers(ipPlane, thickV, offsetThickC, TraceData.Priority.Low);

		var comb = new List<PolyLine3d>();

		foreach (var item in UV_P)
		{
			var candidates = new List<PolyLine3d>();
			foreach (var line in item)
			{
				var eachl = PolyLineExtensions.FromPathD(line);
				candidates.Add(eachl);
			}

			if (candidates.Any())
			{
				// When a layer yields several loops, only the one with the greatest length is
				// kept.
				var finalp = candidates.OrderByDescending((pl) => GeometryExtensions.GetLength(pl)).First();//按长度降序排序，取最长的线
				comb.Add(finalp);
			}
		}

		var resultList = new List<PolyLine3d>();
		foreach (var ss in comb)
		{
			for (int i = 0; i < ss.Count(); i++)
			{
				var v = ss[i];
				// Every point goes to the base height minus 2 × thickU, so all layers lie in one
				// plane below the outline.
				v.z = zvalue - offsetThickS;
				ss[i] = v;
			}

			PolyLineExtensions.Simplify(ss, 0.05);

			resultList.Add(ss);
		}

		return IsoCurveBuilder.JoinAndOrientPolylines(comb, true, false);
	}

	public List<PolyLine3d> OffsetCurves(
		DMesh3 boundary,
		List<double> input_UVs,
		List<PolyLine3d> strip,
		double count = 10,
		bool flipLines = true)
	{
		var resultLines = new List<PolyLine3d>();

		var UV_mults = 2.0;

		if (boundary == null) return  resultLines;
		// The mean sets the size only when there is one value per mesh vertex; otherwise the size
		// stays 2.0.
		if (input_UVs.Count == boundary.VertexCount)
		{
			UV_mults = input_UVs.Average();
		}

		var zvalues = new List<double>(); // 每条polyline的z值（理应是相同的）
		foreach(var v in strip[0])
		{
			zvalues.Add(v.z);
		}
		var zvalue = zvalues.Min();

		var extent = CurveLib.EvaluatePolynomial(UV_mults);
		//Find a proper diagonalLength of the plane
		var diagonalLength = 0.0;
		var center = GeometryExtensions.GetVertexCentroid(strip[0]);
		foreach (var v in strip[0])
		{
			var dis = PolyLineExtensions.DistanceTo(center, v);
			if (dis > diagonalLength) diagonalLength = dis;
		}

		var thickU = UV_mults / extent.Depth;
		// Spacing and count follow the same rules as the width overload, with the mean value in
		// place of width.
		var thickV = UV_mults / extent.Height;
		var offsetThickS = 2.0f * thickU;
		var offsetThickC = System.Math.Max(1, (int)(count / thickV));
		if (offsetThickC * thickV > diagonalLength) offsetThickC = (int)(diagonalLength / thickV);

		var inPlane = PolyLineExtensions.ToPathD(strip[0]);
		PathsD ipPlane = new() { inPlane };

		var uv_pl = CurveLib.PolylineTools.OffsetLayers(ipPlane, thickV, offsetThickC, TraceData.Priority.Low);
		
		var combined_Ls = new List<PolyLine3d>();

		foreach (var item in uv_pl)
		{
			var candidates = new List<PolyLine3d>();
			foreach (var line in item)
			{
				var eachl = PolyLineExtensions.FromPathD(line);
				candidates.Add(eachl);
			}

			if (candidates.Any())
			{
				var finalp = candidates.OrderByDescending((pl) => GeometryExtensions.GetLength(pl)).First();//按长度降序排序，取最长的线
				combined_Ls.Add(finalp);
			}
		}

		var adjustedLines = new List<PolyLine3d>();
		foreach (var item in combined_Ls)
		{
			for (int i = 0; i < item.Count(); i++)
			{
				var v = item[i];
				v.z = zvalue - offsetThickS;
				item[i] = v;
			}

			PolyLineExtensions.Simplify(item, 0.05);

			adjustedLines.Add(item);
		}

		resultLines = IsoCurveBuilder.JoinAndOrientPolylines(combined_Ls, true, false);
		return resultLines;
	}
}
