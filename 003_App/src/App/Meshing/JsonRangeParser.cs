/*
 * Reads intervals from JSON with System.Text.Json. ParseRange intersects the first two
 * {LowerBound, UpperBound} objects in an array. ParseCenterWidth turns a {Center, Width} object
 * into Min/Max bounds and returns them both as JSON and as a two-element array.
 */
using System.Text.Json;
				
namespace App.Meshing;

public class JsonRangeParser
{
	public (string, double[]) ParseRange(string json)
	{
		var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true }; //不区分大小写
		// Each dictionary is copied with a case-insensitive comparer, so a key written as
		// lowerbound still matches; the serializer option does not affect dictionary keys.
		var result = JsonSerializer.Deserialize<List<Dictionary<string, double>>>(json, options)?.Select(d => new Dictionary<string, double>(d, StringComparer.OrdinalIgnoreCase)).ToList();
		var result2 = new double[2];
		if (result.Count < 2)
		{
			result2 = null;
			return ("At least two intervals are required.", result2);
		}

		// Only the first two intervals are compared; any later entries are ignored.
		var common_lower = System.Math.Max(result[0]["LowerBound"], result[1]["LowerBound"]);
        var common_upper = System.Math.Min(result[0]["UpperBound"], result[1]["UpperBound"]);

		if(common_lower <= common_upper)
		{
			result2[0] = common_lower;
			result2[1] = common_upper;
			return ($"The common interval is [{common_lower}, {common_upper}]", result2);
		}
		else 
		{
			result2 = null;
			return ($"The two input intervals are not overlapped.", result2);
		}
	}
	
	public (string, double[]) ParseCenterWidth(string json)
	{
		var option = new JsonSerializerOptions { PropertyNameCaseInsensitive = true }; //不区分大小写
		var result = JsonSerializer.Deserialize<CenterWidth>(json, option);
		// Width is split evenly around Center, e.g. Center 10 and Width 4 give [8, 12].
		var lowerB = result.Center - result.Width / 2;
		var upperB = result.Center + result.Width / 2;
		var solution = new MinMaxRange { Min = lowerB, Max = upperB };
		

		var result2 = new double[2];
		result2[0] = lowerB;
		result2[1] = upperB;
		return (JsonSerializer.Serialize(solution), result2);
	}

	public class CenterWidth
	{
		public double Width { get; set; }

		public double Center { get; set; }
	}

	public class MinMaxRange
	{
		public double Min { get; set; }

		public double Max { get; set; }
	}
}
