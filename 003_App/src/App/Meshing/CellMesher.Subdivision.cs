/*
 * Refines a cell grid by splitting each listed cell into eight children, doubling the grid's
 * resolution along every axis. Each cell index in the coordinate arrays names one cell of the
 * nested grid. A zero-filled grid twice as large on each axis is built first. Then each cell
 * writes its eight child indices into that grid and into new coordinate arrays, which replace the
 * originals on the same store.
 */
using System.Collections.Generic;

namespace App.Meshing
{
	public static partial class CellMesher
	{
		public static MeshData.AttributeStore Subdivide(MeshData.AttributeStore store, int level)
		{
			int cx = 0; int cy = 0; int cz = 0;
			List<List<List<int>>> grid = store.VertexLists;
			int[] xs = store.VertexIds;
			int[] ys = store.FaceIds;
			int[] zs = store.EdgeIds;
			List<List<List<int>>> refined = new List<List<List<int>>>();
			// Each source plane becomes two planes, and each source row becomes two rows of twice
			// its length. A 2×3×4 grid therefore becomes 4×6×8.
			foreach (List<List<int>> plane in grid)
			{
				List<List<int>> lowerPlane = new List<List<int>>();
				List<List<int>> upperPlane = new List<List<int>>();
				foreach (List<int> row in plane)
				{
					List<int> lowerRow = new List<int>();
					List<int> upperRow = new List<int>();
					foreach (int cell in row)
					{
						lowerRow.Add(0);
						lowerRow.Add(0);
						upperRow.Add(0);
						upperRow.Add(0);
					}
					// Each row and plane is added as a fresh copy, so that no list is shared. A
					// write through one index would otherwise also show up in a sibling row or
					// plane.
					lowerPlane.Add(new List<int>(lowerRow));
					lowerPlane.Add(new List<int>(upperRow));
					upperPlane.Add(new List<int>(lowerRow));
					upperPlane.Add(new List<int>(upperRow));
				}
				refined.Add(new List<List<int>>(lowerPlane));
				refined.Add(new List<List<int>>(upperPlane));
			}
			// The coordinate arrays are indexed in parallel by cell, so they should all share the
			// length of xs.
			int[] newXs = new int[xs.Length * 8];
			int[] newYs = new int[ys.Length * 8];
			int[] newZs = new int[zs.Length * 8];
			for (int cellIndex = 0; cellIndex < xs.Length; cellIndex++)
			{
				cx = xs[cellIndex];
				cy = ys[cellIndex];
				cz = zs[cellIndex];
				int baseIndex = cellIndex;
				// The children of cell i take indices 8i to 8i+7, each at twice the parent's
				// coordinates plus an offset of 0 or 1 per axis. For example, cell 3 at (1,2,0)
				// puts index 24 at (2,4,0) and index 30 at (3,5,1).
				for (int corner = 1; corner <= 8; corner++)
				{
					if (corner == 1)
					{
						refined[2 * cx][2 * cy][2 * cz] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx;
						newYs[8 * baseIndex + corner - 1] = 2 * cy;
						newZs[8 * baseIndex + corner - 1] = 2 * cz;
					}
					else if (corner == 2)
					{
						refined[2 * cx][2 * cy][2 * cz + 1] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx;
						newYs[8 * baseIndex + corner - 1] = 2 * cy;
						newZs[8 * baseIndex + corner - 1] = 2 * cz + 1;
					}
					else if (corner == 3)
					{
						refined[2 * cx][2 * cy + 1][2 * cz + 1] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx;
						newYs[8 * baseIndex + corner - 1] = 2 * cy + 1;
						newZs[8 * baseIndex + corner - 1] = 2 * cz + 1;
					}
					else if (corner == 4)
					{
						refined[2 * cx][2 * cy + 1][2 * cz] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx;
						newYs[8 * baseIndex + corner - 1] = 2 * cy + 1;
						newZs[8 * baseIndex + corner - 1] = 2 * cz;
					}
					else if (corner == 5)
					{
						refined[2 * cx + 1][2 * cy][2 * cz] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx + 1;
						newYs[8 * baseIndex + corner - 1] = 2 * cy;
						newZs[8 * baseIndex + corner - 1] = 2 * cz;
					}
					else if (corner == 6)
					{
						refined[2 * cx + 1][2 * cy][2 * cz + 1] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx + 1;
						newYs[8 * baseIndex + corner - 1] = 2 * cy;
						newZs[8 * baseIndex + corner - 1] = 2 * cz + 1;
					}
					else if (corner == 7)
					{
						refined[2 * cx + 1][2 * cy + 1][2 * cz + 1] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx + 1;
						newYs[8 * baseIndex + corner - 1] = 2 * cy + 1;
						newZs[8 * baseIndex + corner - 1] = 2 * cz + 1;
					}
					else
					{
						refined[2 * cx + 1][2 * cy + 1][2 * cz] = 8 * baseIndex + corner - 1;
						newXs[8 * baseIndex + corner - 1] = 2 * cx + 1;
						newYs[8 * baseIndex + corner - 1] = 2 * cy + 1;
						newZs[8 * baseIndex + corner - 1] = 2 * cz;
					}
				}
			}
			// The store passed in is updated in place and returned, so the caller's reference sees
			// the refined data.
			store.VertexIds = newXs;
			store.FaceIds = newYs;
			store.EdgeIds = newZs;
			store.VertexLists = refined;
			return store;
		}
	}
}
