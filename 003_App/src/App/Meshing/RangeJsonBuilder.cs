/*
 * Turns a center value and a width into lower and upper bounds. They are returned both as
 * serialized Min/Max JSON and as a two-element array, e.g. 5 and 2 give [4, 6].
 */
using Clipper2Lib;
using System.Text.Json;

namespace App.Meshing;

public class RangeJsonBuilder
{
	public (string, double[]) BuildRange(
		double ptsValue,
		double width
		)
	{
		var lowerB = ptsValue - width / 2; // lower boundary
		var upperB = ptsValue + width / 2; // upper boundary

		var range = new MinMax();
		range.Min = lowerB;
		range.Max = upperB;

		var result = new double[2];
		result[0] = lowerB;
		result[1] = upperB;

		return (JsonSerializer.Serialize(range), result);
	}

	public class CenterWidthValues
	{
		public double Width { get; set; }

		public double Center { get; set; }
	}

	public class MinMax
	{
		public double Min { get; set; }

		public double Max { get; set; }
	}
}
