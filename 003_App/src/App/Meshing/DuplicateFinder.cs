using System.Text.Json;
using App.Text;

namespace App.Meshing;

public class DuplicateFinder
{
	public (string, HashSet<double>, List<bool>) FindDuplicates(List<double> allVertexButts)
	{
		//Create a HashSet to store unique elements
		var uniqueItems = new HashSet<double>(allVertexButts);

		//Create a list to store booleans indicating whether each element is repeated
		var isRepeated = new List<bool>();

		//Create a set to track seen elements
		var seenItems = new HashSet<double>();

		foreach (var item in allVertexButts)
		{
			if (seenItems.Contains(item))
			{
				isRepeated.Add(true);
			}
			else
			{
				seenItems.Add(item);
				isRepeated.Add(false);
			}
		}
		return ("Unique values: [" + string.Join(StringTable.CachedText36(), uniqueItems)
				+ @"], IsRepeated: [" + string.Join(StringTable.CachedText36(), isRepeated) + "]", uniqueItems, isRepeated);
	}


}
