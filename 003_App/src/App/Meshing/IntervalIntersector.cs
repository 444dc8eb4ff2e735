/*
 * Intersects [lower, upper] pairs by keeping the largest lower and smallest upper bound. It
 * returns a message with the common interval, or null.
 */
using App.Text;

namespace App.Meshing;

public class IntervalIntersector
{
	public (string, double[]) IntersectIntervals(double[][] intervals)
	{
		var result = new double[2];
		if (intervals == null || intervals.Length < 2)
		{
			result = null;
			return (StringTable.CachedText111(), result);
		}

		var lower = intervals[0][0];
		var upper = intervals[0][1];
		for (var i = 1; i < intervals.Length; i++)
		{
			lower = System.Math.Max(lower, intervals[i][0]);
			upper = System.Math.Min(upper, intervals[i][1]);
			// Stops at the first empty overlap: [0,5] and [6,9] give lower 6 > upper 5.
			if (lower > upper)
			{
				result = null;
				return (StringTable.CachedText115(), result);
			}
		}

		result[0] = lower;
		result[1] = upper;
		return ($"{StringTable.CachedText114()}{lower}{StringTable.CachedText36()}{upper}{StringTable.CachedText37()}", result);
	}
}
