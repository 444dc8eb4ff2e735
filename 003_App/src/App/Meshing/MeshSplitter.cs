/*
 * Removes the triangles on both sides of an edge, splits a mesh into pieces along chosen cut
 * edges, welds duplicate or near-duplicate vertices into a rebuilt mesh, and sorts connected
 * pieces into open and closed shells. The welders copy the vertices they keep into a fresh
 * DMesh3Builder mesh. They record each source vertex ID's destination in a remap array and then
 * rebuild the triangles through that array. The tolerance welder runs the exact weld first and
 * keeps the grid weld only when it leaves fewer boundary edges. The shell classifier is used by
 * setting its fields, calling Classify, and then reading ClosedShells and OpenShells.
 */
using System;
using System.Collections.Generic;
using g4;
using gs;

namespace App.Meshing
{
	public class MeshSplitter
	{
		/// <summary>
		/// Deletes the one or two triangles that share an edge. GetEdge holds the edge's two
		/// vertices in a and b and its triangles in c and d, and d is -1 on a boundary edge. Each
		/// removal also drops vertices left with no triangles and does not preserve manifoldness. A
		/// non-Ok result from either removal is returned at once, so a failure on the second
		/// triangle leaves the first one already removed.
		/// </summary>
		public static MeshResult RemoveEdgeTriangles(DMesh3 mesh, int centerEdge)
		{
			if (centerEdge == -1 || !mesh.IsEdge(centerEdge))
			{
				return MeshResult.Failed_NotAnEdge;
			}

			Index4i edge = mesh.GetEdge(centerEdge);
			int firstTriangle = edge.c;
			int secondTriangle = edge.d;

			// An edge with no first triangle is reported as broken topology rather than as
			// success.
			if (firstTriangle == -1)
			{
				return MeshResult.Failed_BrokenTopology;
			}

			bool notContained = secondTriangle == -1;

			MeshResult result = mesh.RemoveTriangle(firstTriangle, true, false);

			if (result != MeshResult.Ok)
			{
				return result;
			}

			// The second triangle is checked again after the first removal and is skipped if it no
			// longer exists.
			if (!notContained && mesh.IsTriangle(secondTriangle))
			{
				result = mesh.RemoveTriangle(secondTriangle, true, false);

				if (result != MeshResult.Ok) return result;
			}

			return MeshResult.Ok;
		}

		/// <summary>
		/// Groups triangles by a breadth-first flood fill across shared edges, where any edge in
		/// cutEdges acts as a wall, and builds each group as its own DMesh3. Example: two triangles
		/// sharing edge 5 give one mesh when cutEdges is empty and two meshes when cutEdges is {5}.
		/// Groups come out in the order in which TriangleIndices first reaches them.
		/// </summary>
		public static List<DMesh3> SplitIntoConnectedMeshes(DMesh3 mesh, IEnumerable<int> cutEdges)
		{
			HashSet<int> hash = new HashSet<int>(cutEdges);
			HashSet<int> used = new HashSet<int>();
			List<DMesh3> groups = new List<DMesh3>();

			foreach (int triID in mesh.TriangleIndices())
			{
				if (used.Contains(triID)) continue;

				List<int> component = new List<int>();
				Queue<int> queue = new Queue<int>();

				queue.Enqueue(triID);
				// Triangles are marked used when they are queued rather than when they are
				// dequeued, so none is queued twice and each one lands in exactly one component.
				used.Add(triID);

				while (queue.Count > 0)
				{
					int currentTriID = queue.Dequeue();
					component.Add(currentTriID);

					Index3i triEdges = mesh.GetTriEdges(currentTriID);

					for (int i = 0; i < 3; i++)
					{
						int e = triEdges[i];

						if (hash.Contains(e)) continue;

						Index2i triangles = mesh.GetEdgeT(e);
						// The neighbour is whichever side is not the current triangle. On a
						// boundary edge that side is -1, and the check below skips it.
						int adjacentTriID = (triangles.a == currentTriID) ? triangles.b : triangles.a;

						if (adjacentTriID != -1 && !used.Contains(adjacentTriID))
						{
							used.Add(adjacentTriID);
							queue.Enqueue(adjacentTriID);
						}
					}
				}

				DSubmesh3 submesh = new DSubmesh3(mesh, component, 0);
				groups.Add(submesh.SubMesh);
			}

			return groups;
		}

		public static class VertexWelder
		{
			public enum WeldMode
			{
				Unspecified = 0,
				Exact = 1,
				Grid = 2,
				Tolerance = 3
			}

			/// <summary>
			/// Dispatches to one of the welders. Grid and Tolerance use tolerance as a search
			/// radius in mesh units, and Exact ignores it. Unspecified, like any unlisted value,
			/// returns the input mesh object itself with nothing rebuilt.
			/// </summary>
			public static DMesh3 WeldVerticesWithMode(DMesh3 mesh, WeldMode mode = WeldMode.Tolerance, double tolerance = 1e-6f)
			{
				switch (mode)
				{
					case WeldMode.Tolerance:
						return WeldVerticesWithinTolerance(mesh, tolerance);
					case WeldMode.Grid:
						return WeldVerticesOnGrid(mesh, tolerance);
					case WeldMode.Exact:
						return WeldExactVertices(mesh);
					default:
						return mesh;
				}
			}

			/// <summary>
			/// Starts from the exact weld and tries the grid weld only when some boundary vertices
			/// of the exact result still lie within tolerance of each other. The grid weld runs on
			/// the original mesh, not on the exact result, and is kept only when it has strictly
			/// fewer boundary edges. Example: with 12 boundary edges after the exact weld, a grid
			/// result with 12 or more is discarded and the exact result is returned.
			/// </summary>
			public static DMesh3 WeldVerticesWithinTolerance(DMesh3 mesh, double tolerance = 1e-6f)
			{
				DMesh3 fixedMesh = WeldExactVertices(mesh);

				if (HasNearbyBoundaryVertices(fixedMesh, out int initialInvalidEdges, tolerance))
				{
					DMesh3 refitted = WeldVerticesOnGrid(mesh, tolerance);

					if (CountBoundaryEdges(refitted) < initialInvalidEdges)
					{
						return refitted;
					}

					return fixedMesh;
				}

				return fixedMesh;
			}

			/// <summary>
			/// Merges vertices whose positions are bit-for-bit equal, using Vector3d as a
			/// dictionary key. The first vertex at a position creates the output vertex. Each later
			/// vertex at that position remaps to it and folds its normal and color into a running
			/// mean. Normals and colors are carried over; UVs are not, because the builder mesh is
			/// created without them.
			/// </summary>
			public static DMesh3 WeldExactVertices(DMesh3 mesh)
			{
				DMesh3Builder builder = new DMesh3Builder();
				builder.AppendNewMesh(mesh.HasVertexNormals, mesh.HasVertexColors, false, false);

				int[] remap = new int[mesh.MaxVertexID];
				Dictionary<Vector3d, int> firstTimeVertex = new Dictionary<Vector3d, int>();
				// Counts how many source vertices have already been merged into each output
				// position; this count weights the running average.
				Dictionary<Vector3d, int> numberInteractions = new Dictionary<Vector3d, int>();

				foreach (int index in mesh.VertexIndices())
				{
					Vector3d position = mesh.GetVertex(index);

					if (firstTimeVertex.TryGetValue(position, out int existingID))
					{
						remap[index] = existingID;
						if (mesh.HasVertexNormals)
						{
							// Example: three coincident normals n1, n2, n3 give (n2 + n1) / 2
							// after the second vertex and (n3 + 2 * stored) / 3 after the third,
							// which is their plain mean.
							AverageNormal(mesh, index, builder.Meshes[0], existingID, numberInteractions[position]);
						}
						if (mesh.HasVertexColors)
						{
							AverageColor(mesh, index, builder.Meshes[0], existingID, numberInteractions[position]);
						}
						numberInteractions[position] += 1;
					}
					else
					{
						Vector3d copy = new Vector3d(position.x, position.y, position.z);
						Vector3f normal = mesh.HasVertexNormals ? mesh.GetVertexNormal(index) : Vector3f.Zero;
						Vector3f color = mesh.HasVertexColors ? mesh.GetVertexColor(index) : Vector3f.Zero;

						NewVertexInfo info = new NewVertexInfo(copy, normal, color)
						{
							bHaveN = mesh.HasVertexNormals,
							bHaveC = mesh.HasVertexColors
						};
						int newID = builder.AppendVertex(info);
						firstTimeVertex[position] = newID;
						numberInteractions[position] = 1;
						remap[index] = newID;
					}
				}

				AppendRemappedTriangles(mesh, builder, remap);

				return builder.Meshes[0];
			}

			/// <summary>
			/// Merges each vertex into the nearest already-kept vertex within tolerance, found
			/// through a hash grid sized from the mesh bounds. The result depends on vertex order,
			/// because a vertex can only join vertices that came before it. UVs are copied here,
			/// but only from the first vertex of each merged group.
			/// </summary>
			public static DMesh3 WeldVerticesOnGrid(DMesh3 mesh, double tolerance = 1e-6f)
			{
				DMesh3Builder builder = new DMesh3Builder();
				builder.AppendNewMesh(mesh.HasVertexNormals, mesh.HasVertexColors, mesh.HasVertexUVs, false);

				int vertexCount = mesh.VertexCount;
				int[] remap = new int[mesh.MaxVertexID];
				AxisAlignedBox3d bounds = AxisAlignedBox3d.Empty;

				foreach (Vector3d vertex in mesh.Vertices())
				{
					bounds.Contain(vertex);
				}

				// The number of grid cells along the largest bounding dimension grows with vertex
				// count. Example: 150000 vertices select 512 cells, so a mesh 10 units across gets
				// cells about 0.0195 units wide.
				int cellDivisions = 256;

				if (vertexCount > 100000)
				{
					cellDivisions = 512;
				}
				if (vertexCount > 1000000)
				{
					cellDivisions = 1024;
				}
				if (vertexCount > 2000000)
				{
					cellDivisions = 2048;
				}
				if (vertexCount > 5000000)
				{
					cellDivisions = 4096;
				}

				PointHashGrid3d<int> grid = new PointHashGrid3d<int>(bounds.MaxDim / (float)cellDivisions, -1);
				Dictionary<Vector3d, int> mergeCounts = new Dictionary<Vector3d, int>();
				// Indexed by output vertex ID. Output IDs start at zero and at most one is created
				// per source vertex, so vertexCount entries are enough.
				Vector3d[] positions = new Vector3d[vertexCount];

				foreach (int index in mesh.VertexIndices())
				{
					Vector3d position = mesh.GetVertex(index);

					// The grid stores only IDs, so the distance callback looks up each kept
					// vertex's position in the positions array.
					KeyValuePair<int, double> nearest = grid.FindNearestInRadius(position, tolerance, (vid) => position.Distance(positions[vid]), null);

					if (nearest.Key == -1)
					{
						Vector3d copy = new Vector3d(position.x, position.y, position.z);
						Vector3f normal = mesh.HasVertexNormals ? mesh.GetVertexNormal(index) : Vector3f.Zero;
						Vector3f color = mesh.HasVertexColors ? mesh.GetVertexColor(index) : Vector3f.Zero;

						NewVertexInfo info = new NewVertexInfo(copy, normal, color)
						{
							bHaveN = mesh.HasVertexNormals,
							bHaveC = mesh.HasVertexColors,
							uv = mesh.HasVertexUVs ? mesh.GetVertexUV(index) : Vector2f.Zero,
							bHaveUV = mesh.HasVertexUVs
						};
						int newID = builder.AppendVertex(info);
						grid.InsertPoint(newID, position);
						mergeCounts[position] = 1;
						remap[index] = newID;
						positions[newID] = position;
					}
					else
					{
						remap[index] = nearest.Key;
						// The merge count is keyed by the kept vertex's stored position, which is
						// the same position recorded in mergeCounts when that vertex was created.
						Vector3d stored = builder.Meshes[0].GetVertex(nearest.Key);
						if (mesh.HasVertexNormals)
						{
							AverageNormal(mesh, index, builder.Meshes[0], nearest.Key, mergeCounts[stored]);
						}
						if (mesh.HasVertexColors)
						{
							AverageColor(mesh, index, builder.Meshes[0], nearest.Key, mergeCounts[stored]);
						}
						mergeCounts[stored] += 1;
					}
				}

				AppendRemappedTriangles(mesh, builder, remap);

				return builder.Meshes[0];
			}

			/// <summary>
			/// Reports whether any two boundary vertices lie within tolerance of each other, and
			/// returns the number of boundary edges through boundaryEdgeCount. The count is
			/// finished before any early return, so it is complete for both results. Each boundary
			/// vertex is tested against those already inserted and is then inserted itself, so the
			/// first close pair ends the scan.
			/// </summary>
			public static bool HasNearbyBoundaryVertices(DMesh3 mesh, out int boundaryEdgeCount, double tolerance = 1e-6f)
			{
				boundaryEdgeCount = 0;
				MeshVertexSelection boundaryVertices = new MeshVertexSelection(mesh);

				foreach (int edgeID in mesh.BoundaryEdgeIndices())
				{
					Index2i edge = mesh.GetEdgeV(edgeID);
					boundaryVertices.Select(edge.a);
					boundaryVertices.Select(edge.b);
					boundaryEdgeCount++;
				}

				if (boundaryVertices.Count == 0)
				{
					return false;
				}

				AxisAlignedBox3d bounds = mesh.CachedBounds;
				// The cell size, one 128th of the largest bounding dimension, affects only lookup
				// speed; the tolerance radius decides which vertices match.
				PointHashGrid3d<int> grid = new PointHashGrid3d<int>(bounds.MaxDim / 128d, -1);

				foreach (int vertexID in boundaryVertices)
				{
					Vector3d position = mesh.GetVertex(vertexID);

					if (grid.FindNearestInRadius(position, tolerance, (other) => position.Distance(mesh.GetVertex(other)), null).Key != -1)
					{
						return true;
					}

					grid.InsertPoint(vertexID, position);
				}

				return false;
			}

			private static int CountBoundaryEdges(DMesh3 mesh)
			{
				int count = 0;
				foreach (int index in mesh.BoundaryEdgeIndices())
				{
					count++;
				}

				return count;
			}

			/// <summary>
			/// Rebuilds each source triangle with output vertex IDs and drops any triangle whose
			/// corners were welded together, since that triangle would be degenerate.
			/// </summary>
			private static void AppendRemappedTriangles(DMesh3 mesh, DMesh3Builder builder, int[] remap)
			{
				foreach (Index3i triangle in mesh.Triangles())
				{
					int u = remap[triangle.a];
					int v = remap[triangle.b];
					int w = remap[triangle.c];

					if (u != v && u != w && v != w)
					{
						builder.AppendTriangle(u, v, w);
					}
				}
			}

			/// <summary>
			/// Sets the target normal to a weighted mean, where amount is how many source values
			/// the stored normal already averages; AverageColor does the same for colors.
			/// </summary>
			private static void AverageNormal(DMesh3 source, int index, DMesh3 target, int vertexID, int amount)
			{
				Vector3f original = source.GetVertexNormal(index);
				Vector3f stored = target.GetVertexNormal(vertexID);
				Vector3f normalized = (original + stored * (float)amount) / (float)(amount + 1);
				target.SetVertexNormal(vertexID, normalized);
			}

			private static void AverageColor(DMesh3 source, int index, DMesh3 target, int vertexID, int amount)
			{
				Vector3f original = source.GetVertexColor(index);
				Vector3f stored = target.GetVertexColor(vertexID);
				Vector3f normalized = (original + stored * (float)amount) / (float)(amount + 1);
				target.SetVertexColor(vertexID, normalized);
			}
		}

		/// <summary>
		/// Splits Mesh into connected components and sorts them by whether each one is closed. Open
		/// components go to OpenShells. Closed components go to ClosedShells, either as separate
		/// meshes or combined into one mesh, depending on KeepSeparateShells.
		/// </summary>
		public class MeshShellClassifier
		{
			// Mesh original a ser processada
			public DMesh3 Mesh;

			/// <summary>
			/// When true, closed components are returned as separate meshes; when false, they are
			/// merged into a single mesh with one triangle group per component.
			/// </summary>
			public bool KeepSeparateShells;

			public List<DMesh3> ClosedShells;

			/// <summary>
			/// Open components are appended to this list, so repeated Classify calls accumulate
			/// entries from every run.
			/// </summary>
			public List<DMesh3> OpenShells;

			public MeshShellClassifier(DMesh3 mesh)
			{
				// Inicializa a mesh original com a mesh fornecida
				this.Mesh = mesh;

				// Inicializa a lista de meshes fechadas como vazia
				this.ClosedShells = new List<DMesh3>();

				this.OpenShells = new List<DMesh3>();
			}

			/// <summary>
			/// When Mesh is open, it is repaired in place, so the caller's mesh object is modified;
			/// a closed mesh is split without repair.
			/// </summary>
			public void Classify(bool removeDups = true, bool prepareFacesCollapse = false)
			{
				ApplyBoolean_WithClosing(removeDups, prepareFacesCollapse);
			}

			private void ApplyBoolean_WithClosing(bool removeDups = true, bool prepareFacesCollapse = false)
			{
				DMesh3 target = Mesh; // Obtém a mesh original que será processada

				// Verifica se a mesh não está fechada
				if (!target.CachedIsClosed)
				{
					// Se removeDups for verdadeiro, remove triângulos duplicados da mesh
					if (removeDups)
					{
						var repairer = new RemoveDuplicateTriangles(target); // Cria um objeto para remover duplicados
						repairer.Apply();
					}

					// Se prepareFacesCollapse for verdadeiro, mescla bordas coincidentes
					if (prepareFacesCollapse)
					{
						var merger = new MergeCoincidentEdges(target) { OnlyUniquePairs = true }; // Cria um objeto para mesclar bordas coincidentes
						merger.Apply();
					}
				}

				DMesh3[] meshes = GeometryExtensions.SplitConnectedComponents(target); // Separa a mesh em componentes conectados

				List<DMesh3> processedMeshes = new List<DMesh3>(); // Lista para armazenar as meshes processadas

				// Processa cada mesh separada
				foreach (var aMesh in meshes)
				{
					// Closedness is checked for each component, so an open input can still yield
					// closed shells once its open parts are separated.
					if (!aMesh.CachedIsClosed)
					{
						OpenShells.Add(aMesh);
					}
					else
					{
						processedMeshes.Add(aMesh); // Adiciona a mesh fechada à lista de processadas
					}
				}

				// Se a lista de meshes processadas estiver vazia, retorna sem fazer mais nada
				if (processedMeshes.Count == 0)
				{
					// With no closed components, ClosedShells keeps its previous contents, which
					// is an empty list on a fresh instance.
					return;
				}

				// Se há apenas uma mesh processada, define-a como a única mesh fechada
				if (processedMeshes.Count == 1)
				{
					ClosedShells = new List<DMesh3>() { processedMeshes[0] };
				}

				if (KeepSeparateShells)
				{
					ClosedShells = KeepInternalHoles(processedMeshes);
					return;
				}
				else
				{
					ClosedShells = CloseBoundaryHoles(processedMeshes);
				}
			}

			/// <summary>
			/// Each closed component gets a newly allocated triangle group in the combined mesh, so
			/// the components stay distinguishable by group ID. The combined mesh has the source
			/// mesh's components plus face groups.
			/// </summary>
			private List<DMesh3> CloseBoundaryHoles(List<DMesh3> processedMeshes)
			{
				DMesh3 booleanMesh = new DMesh3(Mesh.Components | MeshComponents.FaceGroups);
				MeshEditor meshEditor = new MeshEditor(booleanMesh); // Cria um editor de mesh

				// Itera sobre cada mesh processada e adiciona ao editor de mesh
				foreach (var mesh in processedMeshes)
				{
					meshEditor.AppendMesh((IMesh)mesh, booleanMesh.AllocateTriangleGroup());
				}

				return new List<DMesh3>() { booleanMesh };
			}

			private List<DMesh3> KeepInternalHoles(List<DMesh3> meshes)
			{
				return meshes;
			}
		}
	}
}
