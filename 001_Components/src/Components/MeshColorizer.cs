/*
 * Turns a list of Rhino meshes into colored preview meshes and session outputs, with optional
 * weight-set items that supply per-vertex channels. SolveCore cleans each mesh, converts it to a
 * g4 DMesh3 and refines it into a MeshData session. It then copies the weight-set channels into
 * that session, builds toolpaths and asks DataTreeConverter for a colored mesh with points and
 * polylines. PreSolve empties the preview lists, SolveCore appends to them, and the two Draw
 * overrides read them back. Any error or warning that returns ends the whole solve, so no output
 * list is set for that run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using g4;
using Core;
using ColorChannels = App.Meshing.MeshModel.WeightSet;
using MeshData = App.Meshing.MeshModel.MeshSession;
using Text;


namespace Components
{
	/// <summary>
	/// Grasshopper component whose preview state lives in instance lists shared between the solve
	/// and the draw overrides.
	/// </summary>
	public class MeshColorizer : LicensedComponent
	{

		/// <summary>
		/// Colored meshes collected during the last solve, drawn shaded by DrawViewportMeshes.
		/// </summary>
		private List<Rhino.Geometry.Mesh> mesh_output_list = new List<Mesh>();

		#region Draw Stuff
		/// <summary>
		/// Palette keyed by index and handed to DataTreeConverter.BuildColoredMesh.
		/// </summary>
		private Dictionary<int, Color> idx_to_surface_color = new Dictionary<int, Color>()
		{
			{ 0,Color.FromArgb(6, 105, 156)},
			{ 1,Color.FromArgb(249, 150, 99)},
			{ 2,Color.FromArgb(115, 29, 216)},
			{ 3,Color.FromArgb(140, 226, 39)},
			{ 4,Color.FromArgb(28, 12, 224)},
		};
		/// <summary>
		/// Point list with a parallel color list: entry i of projections_colors colors entry i of
		/// projections_points.
		/// </summary>
		private List<Rhino.Geometry.Point3d> projections_points = new List<Point3d>();
		private List<Color> projections_colors = new List<Color>();
		/// <summary>
		/// Polyline point lists with a parallel color list, filled in the same order and drawn
		/// together by index.
		/// </summary>
		private List<List<Point3d>> end_pt_curves = new List<List<Point3d>>();
		private List<Color> end_pt_curves_colors = new List<Color>();
		#endregion

		public MeshColorizer() : base(StringTable.GetString216(), StringTable.GetString216(), StringTable.GetString217(), SettingKeys.SettingKeyOne, new Guid(StringTable.GetString218()), StringTable.GetString219(), null, LicensedComponent.RegistrationMode.Named)
		{
			defaultExposure = GH_Exposure.primary;
		}

		/// <summary>
		/// Runs before solving, so previews from an earlier solve do not pile up with new ones.
		/// </summary>
		protected override void PreSolve()
		{
			this.mesh_output_list.Clear();
			this.projections_points.Clear();
			this.projections_colors.Clear();
			this.end_pt_curves.Clear();
			this.end_pt_curves_colors.Clear();
		}

		/// <summary>
		/// Skips drawing when the component is hidden or locked, or when nothing was produced, and
		/// otherwise shades every non-null mesh with a default material.
		/// </summary>
		public override void DrawViewportMeshes(IGH_PreviewArgs args)
		{
			if (this.Hidden || this.Locked) { return; }
			if (this.mesh_output_list.Count == 0) { return; }

			Rhino.Display.DisplayMaterial material = new Rhino.Display.DisplayMaterial();

			foreach (Mesh mesh in this.mesh_output_list)
			{
				if (mesh != null) { args.Display.DrawMeshShaded(mesh, material); }
			}
		}

		/// <summary>
		/// Both loops index a color list by the length of its partner list, so each pair must be
		/// appended together, as SolveCore does.
		/// </summary>
		public override void DrawViewportWires(IGH_PreviewArgs args)
		{
			base.DrawViewportWires(args);

			for (int i = 0; i < this.end_pt_curves.Count; i++)
			{
				args.Display.DrawPolyline(this.end_pt_curves[i], this.end_pt_curves_colors[i], 2);
			}

			for (int i = 0; i < projections_points.Count; i++)
			{
				args.Display.DrawPoint(this.projections_points[i], PointStyle.ActivePoint, 6, this.projections_colors[i]);
			}

		}
		/// <summary>
		/// The mesh list is required; the weight-set list is optional and may stay empty.
		/// </summary>
		protected override void DefineInputs(GH_InputParamManager pManager)
		{
			pManager.AddMeshParameter(StringTable.GetString089(), StringTable.GetString089(), StringTable.GetString220(), GH_ParamAccess.list);
			int intensity_rod_hint_idx = pManager.AddGenericParameter(StringTable.GetString202(), StringTable.GetString202(), StringTable.GetString203(), GH_ParamAccess.list);
			pManager[intensity_rod_hint_idx].Optional = true;
		}
		protected override void DefineOutputs(GH_OutputParamManager pManager)
		{
			pManager.AddGenericParameter(StringTable.GetString003(), StringTable.GetString003(), StringTable.GetString204(), GH_ParamAccess.list);
		}

		/// <summary>
		/// Processes meshes in input order and writes one MeshGoo per mesh only if every mesh gets
		/// through without an early return.
		/// </summary>
		protected override void SolveCore(IGH_DataAccess DA)
		{
			List<Mesh> Rh_Meshes = new List<Mesh>();

			// A failed read and an empty list both count as missing input.
			if (!DA.GetDataList<Rhino.Geometry.Mesh>(StringTable.GetString089(), Rh_Meshes) || Rh_Meshes.Count == 0)
			{
				this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString111());
				return;
			}

			List<ColorChannels> intensityRod = new List<ColorChannels>();

			// The result is not checked because the input is optional; on no data the list stays
			// empty and a default weight set is used below.
			DA.GetDataList<ColorChannels>(StringTable.GetString202(), intensityRod);


			List<MeshGoo> output = new List<MeshGoo>();
			for (int i = 0; i < Rh_Meshes.Count; i++)
			{
				//get each mesh and collect all the data form it

				Rhino.Geometry.Mesh rh_mesh = Rh_Meshes[i];
				// Returning here stops the whole solve, so meshes already processed produce no
				// output either.
				if (!rh_mesh.IsValid)
				{
					this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString205());
					return;
				}
				int vert_initial_count = rh_mesh.Vertices.Count;
				int top_vert_initial_count = rh_mesh.TopologyVertices.Count;
				rh_mesh.Weld(Math.PI); //welds all edges
				// Merges vertices that share a position whatever their normals or colors, drops
				// unreferenced vertices, then recomputes normals and compacts, all on the input
				// mesh object.
				rh_mesh.Vertices.CombineIdentical(true, true);
				rh_mesh.Vertices.CullUnused();
				rh_mesh.Normals.ComputeNormals();
				rh_mesh.Compact();

				bool isManifold, hasBoundary;
				// The topological manifold test returns false for non-manifold meshes; open
				// boundaries are allowed and only reported through hasBoundary.
				bool isOk = rh_mesh.IsManifold(true, out isManifold, out hasBoundary);

				if (!isOk)
				{
					this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString206());
					return;
				}

				DMesh3 g4_mesh = App.Meshing.ToolpathBuilder.PrepareMesh(GeometryConverter.MeshToDMesh3(rh_mesh));

				MeshData global_sender_obj = new MeshData();
				global_sender_obj.Mesh = g4_mesh;
				global_sender_obj.Rotation = Quaterniond.Identity;
				// Refinement must fill Weights, because the coloring loop below reads one weight
				// per vertex index.
				App.Meshing.ToolpathBuilder.RefineMeshWithChannels(global_sender_obj);
				if (global_sender_obj.Weights.Count == 0)
				{
					this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString221());
					return;
				}

				// Initialize all vertex colors from the per-vertex values
				global_sender_obj.Mesh.EnableVertexColors(g4.Vector3f.Zero);
				// DMesh3 vertex indices can have gaps, so IsVertex skips indices with no vertex.
				for (int j = 0; j < global_sender_obj.Mesh.VertexCount; j++)
				{
					if (global_sender_obj.Mesh.IsVertex(j))
					{
						// A weight becomes a gray color, for example 0.25 gives (0.25, 0.25,
						// 0.25).
						float value = (float)global_sender_obj.Weights[j];
						global_sender_obj.Mesh.SetVertexColor(j, new g4.Vector3f(value, value, value));
					}
				}

				//Reset the frame back to identity
				global_sender_obj.Rotation = Quaterniond.Identity;

				ColorChannels intensityrod_data;

				// Weight sets are matched to meshes: none gives a default set, one is shared by
				// all meshes, and exactly one per mesh is used by index; for example 3 meshes with
				// 2 sets is an error.
				if (intensityRod.Count == 0)
				{
					intensityrod_data = new ColorChannels();
				}
				else if (intensityRod.Count == 1)
				{
					intensityrod_data = intensityRod[0];
				}
				else if (intensityRod.Count == Rh_Meshes.Count)
				{
					intensityrod_data = intensityRod[i];
				}
				else
				{
					this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString207()}{intensityRod.Count}{StringTable.GetString208()}{Rh_Meshes.Count}{StringTable.GetString115()}");
					return;
				}

				var sdfIntensitiesList = intensityrod_data.Ratios;
				bool seedIntensities_bool = sdfIntensitiesList != null && sdfIntensitiesList.Count > 0;

				if (seedIntensities_bool)
				{

					// A single value is broadcast to every vertex, for example one value on a
					// 400-vertex mesh becomes 400 copies; any other count must equal VertexCount.
					if (sdfIntensitiesList.Count == 1)
					{
						sdfIntensitiesList = Enumerable.Repeat(sdfIntensitiesList[0], global_sender_obj.Mesh.VertexCount).ToList();
					}
					else if (sdfIntensitiesList.Count != global_sender_obj.Mesh.VertexCount)
					{
						this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString118()}{sdfIntensitiesList.Count}{StringTable.GetString119()}{global_sender_obj.Mesh.VertexCount}{StringTable.GetString115()}");
						return;
					}
				}

				// Same rule as above, applied to the FirstShares channel.
				var seedIntensitiesList = intensityrod_data.FirstShares;
				bool sdfIntensities_bool = seedIntensitiesList != null && seedIntensitiesList.Count > 0;

				if (sdfIntensities_bool)
				{
					if (seedIntensitiesList.Count == 1)
					{
						seedIntensitiesList = Enumerable.Repeat(seedIntensitiesList[0], global_sender_obj.Mesh.VertexCount).ToList();
					}
					else if (seedIntensitiesList.Count != global_sender_obj.Mesh.VertexCount)
					{
						this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString209()}{seedIntensitiesList.Count}{StringTable.GetString119()}{global_sender_obj.Mesh.VertexCount}{StringTable.GetString115()}");
						return;
					}
				}

				// Same rule, applied to the SecondShares channel.
				var sdfSeedMultsList = intensityrod_data.SecondShares;
				bool seedMults_bool = sdfSeedMultsList != null && sdfSeedMultsList.Count > 0;

				if (seedMults_bool)
				{
					if (sdfSeedMultsList.Count == 1)
					{
						sdfSeedMultsList = Enumerable.Repeat(sdfSeedMultsList[0], global_sender_obj.Mesh.VertexCount).ToList();
					}
					else if (sdfSeedMultsList.Count != global_sender_obj.Mesh.VertexCount)
					{
						this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString210()}{sdfSeedMultsList.Count}{StringTable.GetString119()}{global_sender_obj.Mesh.VertexCount}{StringTable.GetString115()}");
						return;
					}
				}

				// Same rule, applied to the ThirdShares channel.
				var seedMultsList = intensityrod_data.ThirdShares;
				bool seedMult_bool = seedMultsList != null && seedMultsList.Count > 0;

				if (seedMult_bool)
				{
					if (seedMultsList.Count == 1)
					{
						seedMultsList = Enumerable.Repeat(seedMultsList[0], global_sender_obj.Mesh.VertexCount).ToList();
					}
					else if (seedMultsList.Count != global_sender_obj.Mesh.VertexCount)
					{
						this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString211()}{seedMultsList.Count}{StringTable.GetString119()}{global_sender_obj.Mesh.VertexCount}{StringTable.GetString115()}");
						return;
					}
				}

				// Same rule, applied to the FourthShares channel.
				var blendWeightsList = intensityrod_data.FourthShares;
				bool blendWeights_bool = blendWeightsList != null && blendWeightsList.Count > 0;

				if (blendWeights_bool)
				{
					if (blendWeightsList.Count == 1)
					{
						blendWeightsList = Enumerable.Repeat(blendWeightsList[0], global_sender_obj.Mesh.VertexCount).ToList();
					}
					else if (blendWeightsList.Count != global_sender_obj.Mesh.VertexCount)
					{
						this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{StringTable.GetString212()}{blendWeightsList.Count}{StringTable.GetString119()}{global_sender_obj.Mesh.VertexCount}{StringTable.GetString115()}");
						return;
					}
				}

				// The session is written only after all five channels pass their checks; channels
				// that were not supplied keep whatever the session already holds.
				if (seedIntensities_bool)
				{
					global_sender_obj.Rotations = sdfIntensitiesList;
				}

				if (sdfIntensities_bool)
				{
					global_sender_obj.Series3 = seedIntensitiesList;
				}

				if (seedMults_bool)
				{
					global_sender_obj.Series4 = sdfSeedMultsList;
				}

				if (seedMult_bool)
				{
					global_sender_obj.Series5 = seedMultsList;
				}

				if (blendWeights_bool)
				{
					global_sender_obj.Series6 = blendWeightsList;
				}

				// The same 45.0 value goes to every path-planning and toolpath-building call
				// below.
				var crossFreq = 45.0;
				var customBool = false;
				bool useCreases = intensityrod_data.UseAlpha;
				bool useSecondPass = intensityrod_data.UseBeta;

				// With UseAlpha, fill paths run first and their TileVertexVertices decide
				// hasCreases. UseBeta then adds a contour pass and rebuilds the toolpaths with
				// hasCreases recomputed.
				if (useCreases)
				{
					App.Meshing.PathPlanner.GenerateFillPaths(global_sender_obj, crossFreq);
					bool hasCreases = global_sender_obj.TileVertexVertices.Count > 0;
					App.Meshing.ToolpathBuilder2.BuildToolpaths(global_sender_obj, hasCreases, customBool, crossFreq);
					if (useSecondPass)
					{
						App.Meshing.PathPlanner.GenerateContourPaths(global_sender_obj, crossFreq);
						hasCreases = global_sender_obj.TileVertexVertices.Count > 0;
						App.Meshing.ToolpathBuilder2.BuildToolpaths(global_sender_obj, hasCreases, customBool, crossFreq);
					}
				}
				else
				{
					bool hasCreases = false;
					App.Meshing.ToolpathBuilder2.BuildToolpaths(global_sender_obj, hasCreases, customBool, crossFreq);
				}

				// Throws if every vent normal has length under 1e-6 (squared under 1e-12); All is
				// true on an empty list, so no vent normals throws too.
				if (new List<g4.Vector3d>(global_sender_obj.VentNormals).All(v => v.LengthSquared < 1e-12))
				{
					throw new InvalidOperationException(StringTable.GetString213());
				}

				var slice_data = DataTreeConverter.BuildColoredMesh(global_sender_obj, idx_to_surface_color);

				// A null mesh only gives a warning naming index i, and the session is still
				// output, but nothing is added to the previews.
				if (slice_data.Mesh == null)
				{

					this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{StringTable.GetString214()}{i}{StringTable.GetString215()}");
					output.Add(new MeshGoo(global_sender_obj));
				}
				else
				{
					// The mesh, points, polylines and their colors are added together so the
					// parallel preview lists stay aligned.
					this.mesh_output_list.Add(slice_data.Mesh);

					this.projections_points.AddRange(slice_data.Points);
					this.projections_colors.AddRange(slice_data.PointColors);
					this.end_pt_curves.AddRange(slice_data.CurvePointLists);
					this.end_pt_curves_colors.AddRange(slice_data.CurveColors);

					output.Add(new MeshGoo(global_sender_obj));
				}
			}

			// Runs only when every mesh finished, giving one MeshGoo per input mesh in input
			// order.
			DA.SetDataList(StringTable.GetString003(), output);
		}
	}
}
