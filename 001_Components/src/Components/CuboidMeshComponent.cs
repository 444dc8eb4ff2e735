/*
 * Checks a list of meshes for cuboids, rebuilds each accepted one with a fixed vertex and face
 * order, and reports the rest by their input index. A cuboid here has eight vertices, six quad
 * faces, and each corner of one face joined by an edge to exactly one corner of the face across
 * from it. SolveCore sorts the inputs by mean vertex height and filters them. It rebuilds them
 * through TryBuildCuboid, which uses BuildAdjacency and BuildCuboidMesh, then joins the results
 * and finds faces that no other face matches by coordinates. Accepted and rejected meshes are kept
 * in two fields that PreSolve empties, SolveCore fills and DrawViewportMeshes draws.
 */
using Core;
using Text;

using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

using Rhino;
using Grasshopper;
using Grasshopper.Kernel;

using Rg = Rhino.Geometry;
using Rd = Rhino.Display;
using Dd = System.Drawing;


namespace Components {
	public class CuboidMeshComponent : LicensedComponent {

		/// <summary>
		/// Rebuilt cuboids and rejected cleaned meshes from SolveCore, used only for the viewport
		/// preview; PreSolve empties both and SolveCore only appends.
		/// </summary>
		private readonly List<Rg.Mesh> validCuboids = new();
		private readonly List<Rg.Mesh> invalidMeshes = new();

		public CuboidMeshComponent() : base(
			Text.StringTable.GetString162(),
			Text.StringTable.GetString162(),
			Text.StringTable.GetString163(),
			global::Core.SettingKeys.SettingKeyThree,
			new Guid(Text.StringTable.GetString164()),
			Text.StringTable.GetString165(),
			null,
			LicensedComponent.RegistrationMode.Named
			) { }
		
		protected override void PreSolve() {
			validCuboids.Clear();
			invalidMeshes.Clear();
		}

		public override void DrawViewportMeshes(IGH_PreviewArgs args) {
			
			// Nothing is drawn while the component is hidden or locked.
			if (Hidden || Locked) {
				return;
			}

			// Accepted cuboids draw light grey at 0.7 transparency and rejected meshes red at 0.3,
			// so rejects stand out; both get black wires.
			var validMaterial = new Rd.DisplayMaterial(Dd.Color.FromArgb(220, 220, 220));
			validMaterial.Transparency = 0.7;

			var invalidMaterial = new Rd.DisplayMaterial(Dd.Color.FromArgb(220, 0, 0));
			invalidMaterial.Transparency = 0.3;

			foreach(var mesh in validCuboids) {
				if(mesh is not null) {
					args.Display.DrawMeshShaded(
						mesh,
						validMaterial
						);
					args.Display.DrawMeshWires(
						mesh,
						Dd.Color.Black
						);
				}
			}

			foreach(var mesh in invalidMeshes) {
				if(mesh is not null) {
					args.Display.DrawMeshShaded(
						mesh,
						invalidMaterial
						);
					args.Display.DrawMeshWires(
						mesh,
						Dd.Color.Black
						);
				}
			}
		}

		protected override void DefineInputs(GH_InputParamManager inputs) {
			inputs.AddMeshParameter(
				StringTable.GetString166(),
				StringTable.GetString166(),
				StringTable.GetString167(),
				GH_ParamAccess.list
				);
		}

		/// <summary>
		/// SolveCore sets these five outputs by name: the joined mesh as one item, then the cuboid
		/// list, and integer lists for rejected input indices, sorted order and unshared face
		/// numbers.
		/// </summary>
		protected override void DefineOutputs(GH_OutputParamManager outputs) {
			outputs.AddMeshParameter(
				StringTable.GetString168(),
				StringTable.GetString168(),
				StringTable.GetString169(),
				GH_ParamAccess.item
				);
			outputs.AddMeshParameter(
				StringTable.GetString170(),
				StringTable.GetString170(),
				StringTable.GetString171(),
				GH_ParamAccess.list
				);
			outputs.AddIntegerParameter(
				StringTable.GetString172(),
				StringTable.GetString172(),
				StringTable.GetString173(),
				GH_ParamAccess.list
				);
			outputs.AddIntegerParameter(
				StringTable.GetString174(),
				StringTable.GetString174(),
				StringTable.GetString175(),
				GH_ParamAccess.list
				);
			outputs.AddIntegerParameter(
				StringTable.GetString176(),
				StringTable.GetString176(),
				StringTable.GetString177(),
				GH_ParamAccess.list
				);
		}

		protected override void SolveCore(IGH_DataAccess access) {
			var meshes = new List<Rg.Mesh>();
			if(!access.GetDataList(StringTable.GetString166(), meshes)) {
				return;
			}
			// Each mesh is ranked by mean vertex Z, and null or vertex-less meshes get
			// double.MaxValue so they sort last. LINQ orderby is stable, so equal heights keep
			// input order. For example, inputs with mean Z 5, null and 2 give the order 2, 0, 1.
			var ranked = (from entry in meshes.Select((mesh, index) => new Annotations.Triple<Rg.Mesh, int, double>(
				mesh,
				index,
				mesh is null || mesh.Vertices.Count == 0
					? double.MaxValue
					: mesh.Vertices.Select(vertex => (double)vertex.Z).Average()
				)) orderby entry.Third() select entry).ToList();
			meshes = (from entry in ranked select entry.First()).ToList();
			// sortedIndices[i] is the input index of the mesh now at position i; every warning and
			// the rejected index list use it, so reports refer to input positions.
			var sortedIndices = (from entry in ranked select entry.Second()).ToArray();

			var cuboids = new List<Rg.Mesh>();
			var invalidIndices = new List<int>();
			// Rejected indices are collected in sorted order, not in input order.
			for (int index = 0; index < meshes.Count; index++) {
				var mesh = meshes[index];
				if (mesh is null) {
					invalidIndices.Add(sortedIndices[index]);
					AddRuntimeMessage(
						GH_RuntimeMessageLevel.Warning,
						Text.StringTable.GetString178() + sortedIndices[index] + Text.StringTable.GetString179()
						);
					continue;
				}

				// Works on a copy where identical vertices are merged and unused ones dropped, so
				// a box whose faces each carry their own corners (24 vertices) can reduce to 8
				// before the count test.
				var cleaned = mesh.DuplicateMesh();
				cleaned.Vertices.CombineIdentical(true, true);
				cleaned.Vertices.CullUnused();
				cleaned.Compact();

				// An empty but non-null mesh is rejected here, since it cannot have 8 vertices and
				// 6 faces.
				if(cleaned.Vertices.Count != 8 || cleaned.Faces.Count != 6) {
					invalidIndices.Add(sortedIndices[index]);
					invalidMeshes.Add(cleaned);
					AddRuntimeMessage(
						GH_RuntimeMessageLevel.Warning,
						Text.StringTable.GetString178() + sortedIndices[index] + Text.StringTable.GetString180() + Text.StringTable.GetString181() + cleaned.Vertices.Count + Text.StringTable.GetString182() + cleaned.Faces.Count + Text.StringTable.GetString183()
						);
					continue;
				}
				// Only the first non-quad face gets a warning before the mesh is rejected.
				bool hasNonQuad = false;
				for (int faceIndex = 0; faceIndex < cleaned.Faces.Count; faceIndex++) {
					var face = cleaned.Faces[faceIndex];
					if (!face.IsQuad) {
						hasNonQuad = true;
						AddRuntimeMessage(
							GH_RuntimeMessageLevel.Warning,
							Text.StringTable.GetString178() + sortedIndices[index] + Text.StringTable.GetString184() + faceIndex + Text.StringTable.GetString185()
							);
						break;
					}
				}
				if(hasNonQuad) {
					invalidIndices.Add(sortedIndices[index]);
					invalidMeshes.Add(cleaned);
					continue;
				}

				if (!TryBuildCuboid(cleaned, out var cuboid, out var corners, out var message)) {
					invalidIndices.Add(sortedIndices[index]);
					invalidMeshes.Add(cleaned);
					AddRuntimeMessage(
						GH_RuntimeMessageLevel.Warning,
						Text.StringTable.GetString178() + sortedIndices[index] + Text.StringTable.GetString186() + message
						);
					continue;
				}
				else {
					cuboids.Add(cuboid);
					// The same rebuilt mesh also goes to validCuboids for the preview.
					validCuboids.Add(cuboid);
				}
			}

			// Cuboids are appended in list order, so cuboid j's faces follow those of every
			// earlier cuboid.
			var joined = new Rg.Mesh();
			foreach(var cuboid in cuboids) {
				joined.Append(cuboid);
			}
			joined.Normals.ComputeNormals();
			joined.Compact();

			// Faces are keyed by their corner coordinates rounded to six decimals and sorted as
			// text, so vertex order and winding do not matter. faceCounter runs across all
			// cuboids, giving cuboid j's face k the number 6*j + k. A key seen once marks an
			// unshared face, so two stacked boxes sharing one face give 12 faces and 10 unshared.
			var faceGroups = new Dictionary<string, List<int>>();
			int faceCounter = 0;
			foreach(var cuboid in cuboids) {
				for(int index = 0; index < cuboid.Faces.Count; index++) {
					var face = cuboid.Faces[index];
					var faceVertices = face.IsQuad
						? new[] { face.A, face.B, face.C, face.D }
						: new[] { face.A, face.B, face.C };
					var key = string.Join(Text.StringTable.GetString187(),
						faceVertices
							.Select(vertexIndex => cuboid.Vertices.Point3dAt(vertexIndex))
							.Select(point => $"{Math.Round(point.X, 6)}{Text.StringTable.GetString748()}{Math.Round(point.Y, 6)}{Text.StringTable.GetString748()}{Math.Round(point.Z, 6)}")
							.OrderBy(text => text));
					if(!faceGroups.TryGetValue(key, out var group)) {
						group = new List<int>();
						faceGroups[key] = group;
					}
					group.Add(faceCounter);
					faceCounter++;
				}
			}
			var unsharedFaces = (
				from entry in faceGroups where entry.Value.Count == 1 select entry.Value[0]
				).ToList();
			
			access.SetData(StringTable.GetString168(), joined);
			access.SetDataList(StringTable.GetString170(), cuboids);
			access.SetDataList(StringTable.GetString172(), invalidIndices);
			access.SetDataList(StringTable.GetString174(), sortedIndices);
			access.SetDataList(StringTable.GetString176(), unsharedFaces);
		}

		/// <summary>
		/// faces[0] is the base, and the opposite face is the first face sharing no vertex index
		/// with it. Each base corner is matched to its single edge neighbour on that face. On
		/// failure cuboid and corners stay null and message holds the reason; on success corners
		/// lists the base points, then their matches.
		/// </summary>
		private static bool TryBuildCuboid(Rg.Mesh mesh, out Rg.Mesh cuboid, out List<Rg.Point3d> corners, out string message) {

			cuboid = null;
			corners = null;

			if (mesh.Vertices.Count != 8) {
				message = Text.StringTable.GetString188() + mesh.Vertices.Count;
				return false;
			}
			if (mesh.Faces.Count != 6) {
				message = Text.StringTable.GetString189() + mesh.Faces.Count;
				return false;
			}
			for(int index = 0; index < mesh.Faces.Count; index++) {
				if(!mesh.Faces[index].IsQuad) {
					message = Text.StringTable.GetString190() + index + Text.StringTable.GetString191();
					return false;
				}
			}

			var faces = new List<int[]>();
			for (int index = 0; index < mesh.Faces.Count; index++) {
				var face = mesh.Faces[index];
				faces.Add(new[] { face.A, face.B, face.C, face.D });
			}

			var baseFace = faces[0];
			// Only the face across from the base can avoid all its indices; if every face touches
			// the base, no cuboid is built.
			var oppositeFace = faces.FirstOrDefault(candidate => candidate.Intersect(baseFace).Count() == 0);
			if(oppositeFace is null) {
				message = Text.StringTable.GetString192();
				return false;
			}

			var adjacency = BuildAdjacency(faces);

			var oppositeVertices = new HashSet<int>(oppositeFace);
			var matchedVertices = new List<int>();
			foreach (int vertex in baseFace) {
				// A base corner with zero or several edges into the opposite face means the faces
				// are not joined like a box's sides.
				var neighbours = adjacency[vertex].Where(neighbour => oppositeVertices.Contains(neighbour)).ToList();
				if(neighbours.Count != 1) {
					message = Text.StringTable.GetString193() + vertex + Text.StringTable.GetString194() + neighbours.Count + Text.StringTable.GetString195();
					return false;
				}
				matchedVertices.Add(neighbours[0]);
			}

			// Two base corners matched to the same opposite corner would leave fewer than four
			// distinct top corners.
			if(matchedVertices.Distinct().Count() != 4) {
				message = Text.StringTable.GetString196();
				return false;
			}

			// Corner i+4 is the match of base corner i, which the side faces in BuildCuboidMesh
			// depend on.
			var orderedVertices = baseFace.Concat(matchedVertices).ToList();
			corners = orderedVertices.Select(vertexIndex => new Rg.Point3d(mesh.Vertices[vertexIndex])).ToList();

			cuboid = BuildCuboidMesh(corners);

			message = Text.StringTable.GetString197();
			return true;
		}

		/// <summary>
		/// Maps each vertex index to the vertices it shares a face edge with, walking each quad's
		/// four edges cyclically and storing both directions. The eight sets cover every index,
		/// since the mesh has exactly eight vertices.
		/// </summary>
		private static List<HashSet<int>> BuildAdjacency(List<int[]> faces) {
			var adjacency = new List<HashSet<int>>();
			for (int index = 0; index < 8; index++) {
				adjacency.Add(new HashSet<int>());
			}
			foreach (var face in faces) {
				for(int index = 0; index < 4; index++) {
					var current = face[index];
					var next = face[(index + 1) % 4];
					adjacency[current].Add(next);
					adjacency[next].Add(current);
				}
			}
			return adjacency;
		}

		private static Rg.Mesh BuildCuboidMesh(List<Rg.Point3d> corners) {
			var result = new Rg.Mesh();
			foreach (var corner in corners) {
				result.Vertices.Add(corner);
			}

			// The base is listed in reverse of its input order, so it winds against the top face
			// 4,5,6,7. Each side face joins one base edge to its matching top edge; for example
			// 1,2,6,5 joins edge 1-2 to edge 5-6.
			result.Faces.AddFace(0, 3, 2, 1);
			result.Faces.AddFace(4, 5, 6, 7);
			result.Faces.AddFace(0, 1, 5, 4);
			result.Faces.AddFace(2, 3, 7, 6);
			result.Faces.AddFace(1, 2, 6, 5);
			result.Faces.AddFace(0, 4, 7, 3);

			result.Normals.ComputeNormals();
			result.Compact();
			return result;
		}

	}
}
