/*
 * Turns each input mesh into a MeshSession carrying per-vertex values, runs the toolpath routines
 * on it, and outputs one MeshGoo per mesh together with a coloured viewport preview. Each mesh is
 * cleaned, checked to be manifold and converted to a DMesh3. Its per-vertex series are then stored
 * as vertex colours so that PrepareMesh carries them onto its own output vertices, three series
 * per pass over two passes. PreSolve empties the preview lists, SolveCore appends to them for each
 * mesh, and the two Draw overrides read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;

using Eto.Forms;

using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Render;
using Rhino.DocObjects;
using Rhino.Display;

using Core;
using ColorChannels = App.Meshing.MeshModel.WeightSet;
using MeshData = App.Meshing.MeshModel.MeshSession;

namespace Components
{
	/// <summary>
	/// Builds on LicensedComponent, whose constructor takes the names, description, setting key,
	/// component id and registration mode passed below.
	/// </summary>
	public  class         VertexColorComponent 		             :
	              LicensedComponent
	{
		private List<Mesh> previewMeshes = new List<Mesh>();
		/// <summary>
		/// Palette keyed 0 to 4 that is handed to BuildColoredMesh for colouring the preview.
		/// </summary>
		private Dictionary<int, System.Drawing.Color> channelColors = new Dictionary<int, System.Drawing.Color>
		{
			{ 0, System.Drawing.Color.FromArgb(6,105,156) },
			{ 1, System.Drawing.Color.FromArgb(249,150,99) },
			{ 2, System.Drawing.Color.FromArgb(115,29,216) },
			{ 3, System.Drawing.Color.FromArgb(140,226,39) },
			{ 4, System.Drawing.Color.FromArgb(28,12,224) }
		};
		/// <summary>
		/// Point and polyline lists are appended in step with their colour lists, so index i in one
		/// matches index i in the other.
		/// </summary>
		private List<Point3d> previewPoints = new List<Point3d>();
		private List<System.Drawing.Color> previewPointColors = new List<System.Drawing.Color>();
		private List<List<Point3d>> previewPolylines = new List<List<Point3d>>();
		private List<System.Drawing.Color> previewPolylineColors = new List<System.Drawing.Color>();
		
		public              VertexColorComponent()
		:
		base(Text.StringTable.GetString198(), Text.StringTable.GetString198(), Text.StringTable.GetString199(), Core.SettingKeys.SettingKeyOne, new Guid(Text.StringTable.GetString200()), Text.StringTable.GetString201(), null, LicensedComponent.RegistrationMode.Named)
		{
			this.defaultExposure = GH_Exposure.primary;
		}

		/// <summary>
		/// SolveCore only appends to the preview lists, so without this reset each new solution
		/// would draw on top of the previous ones.
		/// </summary>
		protected override void PreSolve()
		{
			this.previewMeshes.Clear();
			this.previewPoints.Clear();
			this.previewPointColors.Clear();
			this.previewPolylines.Clear();
			this.previewPolylineColors.Clear();
		}

		/// <summary>
		/// Draws every stored mesh shaded with a default DisplayMaterial, skipping null entries and
		/// doing nothing while the component is hidden or locked.
		/// </summary>
		public override void DrawViewportMeshes(IGH_PreviewArgs args)
		{
			if (this.Hidden || this.Locked) return;
			if (this.previewMeshes.Count == 0) return;

			var material = new DisplayMaterial();
			
			foreach (var previewMesh in this.previewMeshes)
			{
				if (previewMesh != null)
				{
					args.Display.DrawMeshShaded(previewMesh, material);
				}
			}
		}

		/// <summary>
		/// Polylines are drawn 2 pixels wide and points 6 pixels wide, each with the colour at the
		/// same index in its parallel list.
		/// </summary>
		public override void DrawViewportWires(IGH_PreviewArgs args)
		{
			base.DrawViewportWires(args);
			for (int i = 0; i < this.previewPolylines.Count; i++)
				args.Display.DrawPolyline(this.previewPolylines[i], this.previewPolylineColors[i], 2);

			for (int i = 0; i < this.previewPoints.Count; i++)
			{
				args.Display.DrawPoint(this.previewPoints[i], PointStyle.RoundActivePoint, 6, this.previewPointColors[i]);
			}
		}
        /// <summary>
        /// SolveCore fetches these inputs by the same name strings, so a name changed here must
        /// also change there.
        /// </summary>
        protected override void DefineInputs(GH_InputParamManager pManager)
        {
	        pManager.AddMeshParameter(Text.StringTable.GetString089(), Text.StringTable.GetString089(), Text.StringTable.GetString090(), GH_ParamAccess.list);
	        pManager.AddNumberParameter(Text.StringTable.GetString091(), Text.StringTable.GetString091(), Text.StringTable.GetString092(), GH_ParamAccess.tree);
	        int channelsIndex = pManager.AddGenericParameter(Text.StringTable.GetString202(), Text.StringTable.GetString202(), Text.StringTable.GetString203(), GH_ParamAccess.list);
	        pManager[channelsIndex].Optional = true;
		}

        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
	        pManager.AddGenericParameter(Text.StringTable.GetString003(), Text.StringTable.GetString003(), Text.StringTable.GetString204(), GH_ParamAccess.list);
        }

        /// <summary>
        /// Any failed check returns from the whole solve, so no output list is set for that run,
        /// even for meshes already processed.
        /// </summary>
        protected override void SolveCore(IGH_DataAccess DA)
        {
	        var meshes = new List<Mesh>();
	        if (!DA.GetDataList(Text.StringTable.GetString089(), meshes) || meshes.Count == 0)
	        {
		        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString110());
		        return;
	        }

	        // Branch {k} of this tree supplies the values for mesh k.
	        DA.GetDataTree(Text.StringTable.GetString091(), out GH_Structure<GH_Number> valueTree);
	        
	        var channelInputs = new List<ColorChannels>();
	        DA.GetDataList(Text.StringTable.GetString202(), channelInputs);

	        var results = new List<MeshGoo>();
	        
	        for (var k = 0; k < meshes.Count; k++)
	        {
		        var mesh = meshes[k];
		        var path = new GH_Path(k);
		        if (!mesh.IsValid)
		        {
			        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString205());
			        return;
		        }
		        
		        // Cleanup before conversion: a weld angle of π welds across every edge, then
		        // duplicate vertices are merged, unused ones culled, normals recomputed and the
		        // arrays compacted. The per-vertex counts below are checked against the cleaned
		        // mesh, not the input.
		        mesh.Weld(Math.PI);   
		        mesh.Vertices.CombineIdentical(true, true);
		        mesh.Vertices.CullUnused();
		        mesh.Normals.ComputeNormals();
		        mesh.Compact();
		        // A non-manifold mesh stops the solve with an error.
		        var isMesh = mesh.IsManifold(true, out var isOriented, out var hasBoundary);
		        if (!isMesh)
		        {
			        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString206());
			        return;
		        }

		        var dmesh = GeometryConverter.MeshToDMesh3(mesh);

		        var meshData = new MeshData();
		        meshData.Mesh = dmesh;
		        
		        var values = DataTreeConverter.GetDoubleItemsByPath(valueTree, path, Text.StringTable.GetString091(), out var valuesFound);
		        // A single value is broadcast to all vertices, so 0.5 on a 200-vertex mesh becomes
		        // 200 copies. Any other count, including an empty branch, must equal VertexCount.
		        if (values.Count == 1) values = Enumerable.Repeat(values[0], dmesh.VertexCount).ToList();
		        else if (values.Count != dmesh.VertexCount)
		        {
			        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString113() + $"{values.Count}" + Text.StringTable.GetString114() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
			        return;
		        }

		        ColorChannels channels;
		        // With no channel input a default set is used, and a single set is shared by all
		        // meshes. A list as long as the mesh list gives mesh k the set at k, and any other
		        // length is an error, for example 2 sets for 3 meshes.
		        if (channelInputs.Count == 0) channels = new ColorChannels();
		        else if (channelInputs.Count == 1) channels = channelInputs[0];
		        else if (channelInputs.Count == meshes.Count) channels = channelInputs[k];
		        else
		        {
			        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString207() + $"{channelInputs.Count}" + Text.StringTable.GetString208() + $"{meshes.Count}" + Text.StringTable.GetString115());
			        return;
		        }

		        // Each of the five series is optional: null or empty means absent, one value is
		        // broadcast, and otherwise the count must match the vertex count.
		        var channelOne = channels.Ratios;
		        var channelOneValues = new List<double>();
		        var hasChannelOne = channelOne != null && channelOne.Count > 0;
		        if (hasChannelOne)
		        {
			        if (channelOne.Count == 1) channelOne = Enumerable.Repeat(channelOne[0], dmesh.VertexCount).ToList();
			        else if (channelOne.Count != dmesh.VertexCount)
			        {
				        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString118() + $"{channelOne.Count}" + Text.StringTable.GetString119() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
				        return;
			        }
		        }

		        var channelTwo = channels.FirstShares;
		        var hasChannelTwo = channelTwo != null && channelTwo.Count > 0;
		        var channelTwoValues = new List<double>();
		        if (hasChannelTwo)
		        {
			        if (channelTwo.Count == 1) channelTwo = Enumerable.Repeat(channelTwo[0], dmesh.VertexCount).ToList();
			        else if (channelTwo.Count != dmesh.VertexCount)
			        {
				        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString209() + $"{channelTwo.Count}" + Text.StringTable.GetString119() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
				        return;
			        }
		        }

		        var channelThree = channels.SecondShares;
		        var hasChannelThree = channelThree != null && channelThree.Count > 0;
		        var channelThreeValues = new List<double>();
		        if (hasChannelThree)
		        {
			        if (channelThree.Count == 1) channelThree = Enumerable.Repeat(channelThree[0], dmesh.VertexCount).ToList();
			        else if (channelThree.Count != dmesh.VertexCount)
			        {
				        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString210() + $"{channelThree.Count}" + Text.StringTable.GetString119() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
				        return;
			        }
		        }

		        var channelFour = channels.ThirdShares;
		        var hasChannelFour = channelFour != null && channelFour.Count > 0;
		        var channelFourValues = new List<double>();
		        if (hasChannelFour)
		        {
			        if (channelFour.Count == 1) channelFour = Enumerable.Repeat(channelFour[0], dmesh.VertexCount).ToList();
			        else if (channelFour.Count != dmesh.VertexCount)
			        {
				        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString211() + $"{channelFour.Count}" + Text.StringTable.GetString119() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
				        return;
			        }
		        }

		        var channelFive = channels.FourthShares;
		        var hasChannelFive = channelFive != null && channelFive.Count > 0;
		        var channelFiveValues = new List<double>();
		        if (hasChannelFive)
		        {
			        if (channelFive.Count == 1) channelFive = Enumerable.Repeat(channelFive[0], dmesh.VertexCount).ToList();
			        else if (channelFive.Count != dmesh.VertexCount)
			        {
				        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Text.StringTable.GetString212() + $"{channelFive.Count}" + Text.StringTable.GetString119() + $"{dmesh.VertexCount}" + Text.StringTable.GetString115());
				        return;
			        }
		        }

		        // Colours start at zero, so an absent series is carried as 0.
		        dmesh.EnableVertexColors(g4.Vector3f.Zero);

		        for (var i = 0; i < dmesh.MaxVertexID; ++i)
		        {
			        if (!dmesh.IsVertex(i)) continue;
			        
			        // First pass packs the values into red, Ratios into green and FirstShares into
			        // blue. The float casts mean the read-back values keep only single precision.
			        var r = (float)values[i];
			        var g = 0.0f;
			        var b = 0.0f;
			        if (hasChannelOne) g = (float)channelOne[i];
			        if (hasChannelTwo) b = (float)channelTwo[i];
			        var c = new g4.Vector3f(r, g, b);
			        dmesh.SetVertexColor(i, c);
		        }
		        
		        // PrepareMesh returns a new mesh, and the values are recovered from its vertex
		        // colours in VertexIndices order rather than from the input lists.
		        var processed = App.Meshing.ToolpathBuilder.PrepareMesh(dmesh);
		        meshData.Mesh = processed;

		        var processedValues = new List<double>(processed.VertexCount);
		        foreach (var i in processed.VertexIndices())
		        {
			        var color = processed.GetVertexColor(i);
			        processedValues.Add((double)color.x);
			        channelOneValues.Add((double)color.y);
			        channelTwoValues.Add((double)color.z);
		        }
                
		        // Weights is always set, while Rotations is set only when Ratios was supplied.
		        meshData.Weights = processedValues; if (hasChannelOne) meshData.Rotations = channelOneValues;

		        // Second pass overwrites the colours of the same dmesh with the remaining three
		        // series, which are then recovered from a second PrepareMesh result.
		        for (var i = 0; i < dmesh.VertexCount; ++i)
		        {
			        if (!dmesh.IsVertex(i)) continue;
			        
			        var r = 0.0f;
			        var g = 0.0f;
			        var b = 0.0f;
			        if (hasChannelThree) r = (float)channelThree[i];
			        if (hasChannelFour) g = (float)channelFour[i];
			        if (hasChannelFive) b = (float)channelFive[i];
			        
			        var c = new g4.Vector3f(r, g, b);
			        dmesh.SetVertexColor(i, c);
		        }

		        var reprocessed = App.Meshing.ToolpathBuilder.PrepareMesh(dmesh);

		        foreach (var i in reprocessed.VertexIndices())
		        {
			        var color = reprocessed.GetVertexColor(i);
			        channelThreeValues.Add((double)color.x);
			        channelFourValues.Add((double)color.y);
			        channelFiveValues.Add((double)color.z);
		        }
		        
		        // Only supplied series are stored; the others keep whatever the MeshSession
		        // already holds.
		        if (hasChannelTwo) meshData.Series3 = channelTwoValues;
		        if (hasChannelThree) meshData.Series4 = channelThreeValues;
		        if (hasChannelFour) meshData.Series5 = channelFourValues;
		        if (hasChannelFive) meshData.Series6 = channelFiveValues;
		      
		        meshData.Rotation = g4.Quaterniond.Identity;
		        
		        // Toolpaths are built with a fixed convex angle of 45 and concave set to false.
		        // UseAlpha selects the fill-path pass, and UseBeta adds a contour pass only when
		        // UseAlpha is also set.
		        var convexAngle = 45.0;
		        var concaveAngle = false;
		        var applyCreases = channels.UseAlpha;
		        var repeatCreases = channels.UseBeta;
		        if (applyCreases)
		        {
			        App.Meshing.PathPlanner.GenerateFillPaths(meshData, convexAngle);
			        // Whether creases exist is judged from TileVertexVertices as filled by the
			        // preceding path generation.
			        var hasCreases = meshData.TileVertexVertices.Count > 0;
			        App.Meshing.ToolpathBuilder2.BuildToolpaths(meshData, hasCreases, concaveAngle, convexAngle);

			        if (repeatCreases)
			        {
				        App.Meshing.PathPlanner.GenerateContourPaths(meshData, convexAngle);
				        hasCreases = meshData.TileVertexVertices.Count > 0;
				        App.Meshing.ToolpathBuilder2.BuildToolpaths(meshData, hasCreases, concaveAngle, convexAngle);
			        }
		        }
		        else
		        {
			        App.Meshing.ToolpathBuilder2.BuildToolpaths(meshData, false, concaveAngle, convexAngle);
		        }

		        // Throws when every VentNormals vector has squared length below 1e-12, that is
		        // length below 1e-6. Because All is true on an empty sequence, an empty
		        // VentNormals also throws.
		        if (meshData.VentNormals.All(vertex => vertex.LengthSquared < 0.000000000001))
		        {
			        throw new InvalidOperationException(Text.StringTable.GetString213());
		        }

		        var coloredMesh = DataTreeConverter.BuildColoredMesh(meshData, channelColors);
		        // When no preview mesh is produced, a warning naming index k is raised and the
		        // data is still output, but nothing is added to the preview.
		        if (coloredMesh.Mesh == null)
		        {
			        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Text.StringTable.GetString214() + $"{k}" + Text.StringTable.GetString215());
			        results.Add(new MeshGoo(meshData));
		        }
		        else
		        {
			        // Appends this mesh's preview geometry, keeping each colour list aligned with
			        // its geometry list.
			        previewMeshes.Add(coloredMesh.Mesh);
			        previewPoints.AddRange(coloredMesh.Points);
			        previewPointColors.AddRange(coloredMesh.PointColors);
			        previewPolylines.AddRange(coloredMesh.CurvePointLists);
			        previewPolylineColors.AddRange(coloredMesh.CurveColors);
			        results.Add(new MeshGoo(meshData));
		        }
	        }
	        // Outputs one MeshGoo per input mesh, in input order.
	        DA.SetDataList(Text.StringTable.GetString003(), results);
        }
	}
}
