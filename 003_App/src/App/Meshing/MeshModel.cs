/*
 * Holds the data model for a mesh-processing workflow. The central type is a mesh session that
 * pairs a g4 DMesh3 with a spatial tree, a native handle and many per-vertex and per-loop lists.
 * Smaller containers cover polyline profiles, weight shares, options, tuning values, curve groups
 * and chains of those groups. Assigning a mesh to a session runs a fixed pipeline: it builds the
 * AABB tree and native export, extracts boundary loops, then computes a mask field from the tagged
 * vertices. Most per-vertex setters check the list length against the vertex count, keep their own
 * copy and write it into the mesh metadata. Groups are collected in a registry that splits them
 * into leaf and other lists and records one parent and one child per group, and tuning values are
 * merged with defaults by treating zero as unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Annotations;
using App.Text;
using g4;
using Tomlyn.Model;

namespace App.Meshing;

/// <summary>
/// Serves only as a container for the nested types below; it has no members of its own.
/// </summary>
public class MeshModel
{
	/// <summary>
	/// Fixed defaults kept as static readonly fields. MinRadius, MaxRadius, Saturation, Tolerance,
	/// Ratio and Factor match the initial values given to the MeshSession properties of the same
	/// names.
	/// </summary>
	private class Defaults
	{
		public static readonly double MinRadius = 10;
		public static readonly double MaxRadius = 40;
		public static readonly double Saturation = 0.85;
		public static readonly double Tolerance = 0.01;
		public static readonly double Factor = 1;
		public static readonly double AngleLimit = 60;
		public static readonly double Steps = 4;
		public static readonly double SecondaryAngleLimit = 60;
		public static readonly double OffsetA = 0;
		public static readonly double OffsetB = 0;
		public static readonly double ScaleA = 2.5;
		public static readonly double ScaleB = 1.5;
		public static readonly double ScaleC = 2;
		public static readonly double Ratio = 100;
	}

	/// <summary>
	/// Owns a native handle exported from its mesh, which is why it is disposable. Dispose and
	/// ReleaseNative free that handle, and AfterLoad frees any earlier one before exporting again.
	/// Most lists are indexed by mesh vertex. Assigning Mesh recomputes the tree, the loops and the
	/// mask from scratch.
	/// </summary>
	public class MeshSession : IDisposable
	{
		/// <summary>
		/// Backing field for Mesh. AfterLoad and Split read it directly, so they see a new mesh as
		/// soon as the setter stores it.
		/// </summary>
		DMesh3 mesh;

		public DMesh3 Mesh
		{
			get => this.mesh;
			// Runs the load pipeline in a required order. AfterLoad builds the spatial tree and
			// native handle, Split replaces Loops and two vent lists with the mesh's boundary
			// loops, and Rebuild then reads those loops together with the handle. If Rebuild ran
			// first, it would work from the previous mesh's loops and handle.
			set
			{
				this.mesh = value ?? throw new ArgumentNullException(StringTable.CachedText319());
				this.AfterLoad();
				this.Split();
				this.Rebuild();
			}
		}

		/// <summary>
		/// Built by AfterLoad only for a mesh with at least one vertex; assigning an empty mesh
		/// leaves the previous tree in place.
		/// </summary>
		public DMeshAABBTree3 MeshTree { get; private set; }

		/// <summary>
		/// Handle returned by MeshSolver.ExportMeshToNative; zero means no handle is held. The
		/// session releases it through CoreNative.FreeHeatData and resets it to zero, so it is
		/// never freed twice.
		/// </summary>
		public IntPtr NativeHandle { get; private set; } = IntPtr.Zero;

		/// <summary>
		/// Filled with one entry per mesh vertex by SetWeights or FillVertexWeights; assigning
		/// through the setter skips the length check those methods make.
		/// </summary>
		public List<double> Weights { get; set; } = new List<double>();
		public List<Color> VertexColors { get; set; } = new List<Color>();
		/// <summary>
		/// Groups, Labels and Seams hold vertex indices that Rebuild merges with every loop in
		/// Loops before calling the native field computation.
		/// </summary>
		public List<int> Groups { get; set; } = new List<int>();
		public List<int> Labels { get; set; } = new List<int>();
		public List<int> Seams { get; set; } = new List<int>();
		public List<int> Holes { get; set; } = new List<int>();
		public List<int> VentUpWedgeVertices { get; set; } = new List<int>();
		public Quaterniond Rotation { get; set; } = Quaterniond.Identity;

		/// <summary>
		/// Replaced by Split with the first list returned by GetAllBoundaryIndexLoops; each inner
		/// list is one loop of vertex indices.
		/// </summary>
		public List<List<int>> Loops { get; set; } = [];
		/// <summary>
		/// VentFaceUpVertices and VentFaceDownWedgeVertices are likewise overwritten by Split, with
		/// the second and third returned lists.
		/// </summary>
		public List<List<int>> VentFaceUpVertices { get; set; } = [];
		public List<List<int>> VentFaceDownWedgeVertices { get; set; } = [];
		public List<List<int>> VentFaceDownVertices { get; set; } = [];
		public List<List<int>> VentFaceVertices { get; set; } = [];

		public int Mode { get; set; }
		public List<Vector3d> Normals { get; set; } = new List<Vector3d>();
		public List<Vector3d> VentNormals { get; set; } = new List<Vector3d>();
		public List<double> Distances { get; set; } = new List<double>();
		public List<double> MaskData { get; set; } = new List<double>();
		public List<int> CardOriginalIndices { get; set; } = new List<int>();
		public List<double> PersistenceLandscape { get; set; } = [];

		public double Threshold { get; set; }
		/// <summary>
		/// MinRadius and MaxRadius bound the linear ramp in Rebuild; scores below MinRadius map to
		/// 0 and scores between the two map to a fraction.
		/// </summary>
		public double MinRadius { get; set; } = 10;
		public double MaxRadius { get; set; } = 40;
		public double Saturation { get; set; } = 0.85;
		public double Tolerance { get; set; } = 0.01;
		public double Ratio { get; set; } = 100;

		public List<double> Series1 { get; set; } = [];
		public List<double> Series2 { get; set; } = [];
		public List<double> Series3 { get; set; } = [];
		public List<double> Series4 { get; set; } = [];
		public List<double> Series5 { get; set; } = [];
		public List<double> Series6 { get; set; } = [];
		/// <summary>
		/// Set with one value per vertex by SetRotations; FillRotations requires this list to
		/// already have that length.
		/// </summary>
		public List<double> Rotations { get; set; } = [];
		public List<double> Series7 { get; set; } = [];
		public List<double> Series8 { get; set; } = [];

		public List<TraceData.Marker> Markers { get; set; } = new List<TraceData.Marker>();
		public bool Reversed { get; set; }
		public List<int> DisjointSetData { get; set; } = new List<int>();
		public List<List<int>> DisjointSetPolylines { get; set; } = new List<List<int>>();
		public List<List<Vector3d>> Tiles { get; set; } = new List<List<Vector3d>>();
		public List<List<int>> TileFaceVertices { get; set; } = new List<List<int>>();
		public List<List<int>> TileVertexVertices { get; set; } = new List<List<int>>();
		public List<List<int>> TileEdgeVertices { get; set; } = new List<List<int>>();
		public List<double> TileAreas { get; set; } = [];
		public List<bool> TileEdgesPlanar { get; set; } = [];
		public List<bool> TileVerticesPlanar { get; set; } = [];
		public double Spacing { get; set; } = 0.1;
		public double Factor { get; set; } = 1;

		/// <summary>
		/// Leaves Mesh null, so there is no tree, loop list or native handle until a mesh is
		/// assigned.
		/// </summary>
		public MeshSession()
		{
		}

		/// <summary>
		/// Deep-copy constructor. Inner lists of nested lists are copied as well, and a null list
		/// in the original stays null here. A null original mesh becomes an empty DMesh3.
		/// </summary>
		public MeshSession(MeshSession original)
		{
			// Runs AfterLoad, Split and Rebuild through the setter. At this point Groups, Labels
			// and Seams are still the empty defaults, so Rebuild works only from the loops Split
			// has just produced.
			this.Mesh = original.Mesh != null ? new DMesh3(original.Mesh) : new DMesh3();
			// Drops the tree and frees the handle the setter built, then rebuilds both. For an
			// empty mesh, AfterLoad returns early and leaves the tree null and the handle zero.
			this.MeshTree = null;
			this.ReleaseNative();
			this.AfterLoad();
			this.Weights = original.Weights != null ? new List<double>(original.Weights) : null;
			this.VertexColors = original.VertexColors != null ? new List<Color>(original.VertexColors) : null;
			this.Groups = original.Groups != null ? new List<int>(original.Groups) : null;
			this.Labels = original.Labels != null ? new List<int>(original.Labels) : null;
			this.Seams = original.Seams != null ? new List<int>(original.Seams) : null;
			this.Holes = original.Holes != null ? new List<int>(original.Holes) : null;
			this.VentUpWedgeVertices = original.VentUpWedgeVertices != null ? new List<int>(original.VentUpWedgeVertices) : null;
			this.Rotation = original.Rotation;
			// Copying happens after the setter ran, so these copies replace the loops and vent
			// lists that Split just computed.
			this.Loops = original.Loops != null ? original.Loops.Select(x => new List<int>(x)).ToList() : null;
			this.VentFaceUpVertices = original.VentFaceUpVertices != null ? original.VentFaceUpVertices.Select(x => new List<int>(x)).ToList() : null;
			this.VentFaceDownWedgeVertices = original.VentFaceDownWedgeVertices != null ? original.VentFaceDownWedgeVertices.Select(x => new List<int>(x)).ToList() : null;
			this.VentFaceDownVertices = original.VentFaceDownVertices != null ? original.VentFaceDownVertices.Select(x => new List<int>(x)).ToList() : null;
			this.VentFaceVertices = original.VentFaceVertices != null ? original.VentFaceVertices.Select(x => new List<int>(x)).ToList() : null;
			this.Mode = original.Mode;
			this.Normals = original.Normals != null ? new List<Vector3d>(original.Normals) : null;
			this.VentNormals = original.VentNormals != null ? new List<Vector3d>(original.VentNormals) : null;
			this.Distances = original.Distances != null ? new List<double>(original.Distances) : null;
			this.MaskData = original.MaskData != null ? new List<double>(original.MaskData) : null;
			this.CardOriginalIndices = original.CardOriginalIndices != null ? new List<int>(original.CardOriginalIndices) : null;
			this.PersistenceLandscape = original.PersistenceLandscape != null ? new List<double>(original.PersistenceLandscape) : null;
			this.Threshold = original.Threshold;
			this.MinRadius = original.MinRadius;
			this.MaxRadius = original.MaxRadius;
			this.Series1 = original.Series1 != null ? new List<double>(original.Series1) : null;
			this.Series2 = original.Series2 != null ? new List<double>(original.Series2) : null;
			this.Series3 = original.Series3 != null ? new List<double>(original.Series3) : null;
			this.Series4 = original.Series4 != null ? new List<double>(original.Series4) : null;
			this.Series5 = original.Series5 != null ? new List<double>(original.Series5) : null;
			this.Series6 = original.Series6 != null ? new List<double>(original.Series6) : null;
			this.Rotations = original.Rotations != null ? new List<double>(original.Rotations) : null;
			this.Series7 = original.Series7 != null ? new List<double>(original.Series7) : null;
			this.Markers = original.Markers != null ? new List<TraceData.Marker>(original.Markers) : null;
			this.Saturation = original.Saturation;
			this.Tolerance = original.Tolerance;
			this.Reversed = original.Reversed;
			this.Series8 = original.Series8 != null ? new List<double>(original.Series8) : null;
			this.Ratio = original.Ratio;
			this.Spacing = original.Spacing;
			this.Factor = original.Factor;
			this.DisjointSetData = original.DisjointSetData != null ? new List<int>(original.DisjointSetData) : null;
			this.DisjointSetPolylines = original.DisjointSetPolylines != null
				      ? original.DisjointSetPolylines.Select(x => new List<int>(x)).ToList()
				      : null;
			this.Tiles = original.Tiles != null
				       ? original.Tiles.Select(x => new List<Vector3d>(x)).ToList()
				       : null;
			this.TileFaceVertices = original.TileFaceVertices != null ? original.TileFaceVertices.Select(x => new List<int>(x)).ToList() : null;
			this.TileEdgeVertices = original.TileEdgeVertices != null ? original.TileEdgeVertices.Select(x => new List<int>(x)).ToList() : null;
			this.TileVertexVertices = original.TileVertexVertices != null ? original.TileVertexVertices.Select(x => new List<int>(x)).ToList() : null;
			this.TileAreas = original.TileAreas != null ? new List<double>(original.TileAreas) : null;
			this.TileEdgesPlanar = original.TileEdgesPlanar != null ? new List<bool>(original.TileEdgesPlanar) : null;
			this.TileVerticesPlanar = original.TileVerticesPlanar != null ? new List<bool>(original.TileVerticesPlanar) : null;
		}

		/// <summary>
		/// Does nothing for a null or vertex-less mesh. Otherwise it builds a fresh AABB tree,
		/// frees any handle already held and exports the mesh again.
		/// </summary>
		void AfterLoad()
		{
			if (this.mesh == null || this.mesh.VertexCount == 0)
				return;

			this.MeshTree = new DMeshAABBTree3(this.mesh);
			this.MeshTree.Build();
			// Frees the handle from a previous load first; overwriting it without this step would
			// lose the only reference to that native data.
			if (this.NativeHandle != IntPtr.Zero)
			{
				CoreNative.FreeHeatData(this.NativeHandle);
				this.NativeHandle = IntPtr.Zero; // Mark as disposed/invalidated
			}

			// If the export returns zero, the console message below is the only signal; the
			// session carries on with NativeHandle at zero.
			this.NativeHandle = MeshSolver.ExportMeshToNative(this.mesh);
			if (this.NativeHandle == IntPtr.Zero)
			{
				Console.WriteLine(StringTable.CachedText320());
			}
		}

		/// <summary>
		/// Frees the native data only if a handle is held, then resets it to zero, so any call
		/// after the first does nothing.
		/// </summary>
		public void ReleaseNative()
		{
			if (this.NativeHandle != IntPtr.Zero)
			{
				CoreNative.FreeHeatData(this.NativeHandle);
				this.NativeHandle = IntPtr.Zero; // Mark as disposed/invalidated
			}
		}

		/// <summary>
		/// Collects the indices from Groups, Labels, Seams and every loop in Loops into one list,
		/// skipping null lists and keeping duplicates. It passes that list with the native handle
		/// to MeshSolver.ComputeNormalizedFieldExcept, then maps each returned score to a mask
		/// value. A score below MinRadius gives 0, a score strictly between MinRadius and MaxRadius
		/// gives a linear fraction, and any other score keeps 1. With the defaults 10 and 40, a
		/// score of 25 gives (25 − 10) / 30 = 0.5, and a score of 5 gives 0.
		/// </summary>
		public void Rebuild()
		{
			List<int> renderedVertices = new List<int>();
			if (this.Groups != null)
				renderedVertices.AddRange(this.Groups);
			if (this.Labels != null)
				renderedVertices.AddRange(this.Labels);
			if (this.Seams != null)
				renderedVertices.AddRange(this.Seams);
			if (this.Loops != null && this.Loops.Count > 0)
			{
				foreach (List<int> lyrIndicies in this.Loops)
				{
					renderedVertices.AddRange(lyrIndicies);
				}
			}

			// Only proceed if we found any rendered vertices
			if (renderedVertices.Count > 0)
			{
				// Scores are indexed into a list of VertexCount entries, so the returned list must
				// not be longer than the mesh's vertex count.
				List<double> topologyScores = MeshSolver.ComputeNormalizedFieldExcept(this.NativeHandle, renderedVertices);

				// Initialize all mask scores to 1 (fully masked)
				List<double> calculatedMaskValues = Enumerable.Repeat(1.0, this.Mesh.VertexCount).ToList();

				for (int i = 0; i < topologyScores.Count; i++)
				{
					if (topologyScores[i] < this.MinRadius)
						calculatedMaskValues[i] = 0.0;

					// If MaxRadius is not greater than MinRadius, no score passes both
					// comparisons, so the division below is never reached.
					if (topologyScores[i] > this.MinRadius && topologyScores[i] < this.MaxRadius)
						calculatedMaskValues[i] = (topologyScores[i] - this.MinRadius) / (this.MaxRadius - this.MinRadius);
				}
			}

			this.Series8 = this.Series8;
		}

		/// <summary>
		/// Delegates to DMesh3.CheckValidity on the current mesh, so a mesh must already be
		/// assigned.
		/// </summary>
		public bool IsValid()
		{
			return this.Mesh.CheckValidity();
		}


		/// <summary>
		/// Releases only the native handle; the mesh and lists stay in place, and assigning a mesh
		/// afterwards exports a new handle.
		/// </summary>
		public void Dispose()
		{
			this.ReleaseNative();

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Replaces Loops, VentFaceUpVertices and VentFaceDownWedgeVertices with the three lists
		/// from CurveLib.PolylineTools.GetAllBoundaryIndexLoops for the current mesh. The earlier
		/// contents of those three lists are discarded.
		/// </summary>
		public void Split()
		{
			var (verts, sedges, tilenbr) = CurveLib.PolylineTools.GetAllBoundaryIndexLoops(this.mesh);
			this.Loops = verts;
			this.VentFaceUpVertices = sedges;
			this.VentFaceDownWedgeVertices = tilenbr;
		}

		/// <summary>
		/// Builds a second session by assigning a mesh copy, which runs the load pipeline. It then
		/// copies every list, inner lists included, and calls AfterLoad again, which frees the
		/// handle the setter exported and exports a new one. Unlike the copy constructor, it
		/// expects every list to be non-null, because the List copy constructor and Select throw
		/// ArgumentNullException on null.
		/// </summary>
		public MeshSession Clone()
		{
			var newMesh = new MeshModel.MeshSession();

			// Deep clone all the properties
			newMesh.Mesh = this.Mesh != null ? new DMesh3(this.Mesh) : new DMesh3();

			newMesh.Weights = new List<double>(this.Weights);
			newMesh.VertexColors = new List<Color>(this.VertexColors);
			newMesh.Groups = new List<int>(this.Groups);
			newMesh.Labels = new List<int>(this.Labels);
			newMesh.Seams = new List<int>(this.Seams);
			newMesh.Holes = new List<int>(this.Holes);
			newMesh.VentUpWedgeVertices = new List<int>(this.VentUpWedgeVertices);
			newMesh.Rotation = this.Rotation;
			// Overwrites the loops that the setter's Split computed with copies of this session's
			// loops.
			newMesh.Loops = this.Loops.Select(x => new List<int>(x)).ToList();
			newMesh.VentFaceUpVertices = this.VentFaceUpVertices.Select(x => new List<int>(x)).ToList();
			newMesh.VentFaceDownWedgeVertices = this.VentFaceDownWedgeVertices.Select(x => new List<int>(x)).ToList();
			newMesh.VentFaceDownVertices = this.VentFaceDownVertices.Select(x => new List<int>(x)).ToList();
			newMesh.VentFaceVertices = this.VentFaceVertices.Select(x => new List<int>(x)).ToList();
			newMesh.Mode = this.Mode;
			newMesh.Normals = new List<Vector3d>(this.Normals);
			newMesh.VentNormals = new List<Vector3d>(this.VentNormals);
			newMesh.Distances = new List<double>(this.Distances);
			newMesh.MaskData = new List<double>(this.MaskData);
			newMesh.CardOriginalIndices = new List<int>(this.CardOriginalIndices);
			newMesh.PersistenceLandscape = new List<double>(this.PersistenceLandscape);
			newMesh.Threshold = this.Threshold;
			newMesh.MinRadius = this.MinRadius;
			newMesh.MaxRadius = this.MaxRadius;
			newMesh.Series1 = new List<double>(this.Series1);
			newMesh.Series2 = new List<double>(this.Series2);
			newMesh.Series3 = new List<double>(this.Series3);
			newMesh.Series4 = new List<double>(this.Series4);
			newMesh.Series5 = new List<double>(this.Series5);
			newMesh.Series6 = new List<double>(this.Series6);
			newMesh.Rotations = new List<double>(this.Rotations);
			newMesh.Series7 = new List<double>(this.Series7);
			newMesh.Saturation = this.Saturation;
			newMesh.Tolerance = this.Tolerance;
			newMesh.Reversed = this.Reversed;
			newMesh.Markers = new List<TraceData.Marker>(this.Markers);
			newMesh.Series8 = new List<double>(this.Series8);
			newMesh.Ratio = this.Ratio;
			newMesh.Spacing = this.Spacing;
			newMesh.Factor = this.Factor;
			newMesh.DisjointSetData = new List<int>(this.DisjointSetData);
			newMesh.DisjointSetPolylines = this.DisjointSetPolylines.Select(x => new List<int>(x)).ToList();
			newMesh.Tiles = this.Tiles.Select(x => new List<Vector3d>(x)).ToList();
			newMesh.TileFaceVertices = this.TileFaceVertices.Select(x => new List<int>(x)).ToList();
			newMesh.TileEdgeVertices = this.TileEdgeVertices.Select(x => new List<int>(x)).ToList();
			newMesh.TileVertexVertices = this.TileVertexVertices.Select(x => new List<int>(x)).ToList();
			newMesh.TileAreas = new List<double>(this.TileAreas);
			newMesh.TileEdgesPlanar = new List<bool>(this.TileEdgesPlanar);
			newMesh.TileVerticesPlanar = new List<bool>(this.TileVerticesPlanar);

			// Run AfterLoad to regenerate any derived data
			newMesh.AfterLoad();

			return newMesh;
		}

		/// <summary>
		/// Returns the axis-aligned bounds straight from DMesh3.GetBounds, so the mesh must be set.
		/// </summary>
		public AxisAlignedBox3d GetBounds2()
		{
			return this.Mesh.GetBounds();
		}

		/// <summary>
		/// Removes any value already stored under the key before attaching the new one, so each key
		/// holds only the latest value.
		/// </summary>
		void SetMetadata<T>(string key, T value)
		{
			// Remove existing data if present
			if (GeometryExtensions.HasMetadata(this.Mesh, key))
			{
				this.Mesh.RemoveMetadata(key);
			}

			// Attach new data
			this.Mesh.AttachMetadata(key, value);
		}

		/// <summary>
		/// Sets the per-vertex weight for all vertices in the mesh to a uniform value.
		/// </summary>
		/// <param name="thickness">The value to set for all vertices.</param>
		/// <exception cref="InvalidOperationException">Thrown when the mesh is null or has no vertices.</exception>
		public void FillVertexWeights(double thickness)
		{
			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText321());

			// Create a list with the same value for all vertices
			this.Weights = Enumerable.Repeat(thickness, this.Mesh.VertexCount).ToList();

			// Update the metadata
			this.SetMetadata(StringTable.CachedText322(), this.Weights);
		}

		/// <summary>
		/// Sets the per-vertex weights for all vertices in the mesh using a provided list of values.
		/// </summary>
		/// <param name="thicknesses">A list of values, one per vertex.</param>
		/// <exception cref="ArgumentNullException">Thrown when the list is null.</exception>
		/// <exception cref="InvalidOperationException">Thrown when the mesh is null or has no vertices.</exception>
		/// <exception cref="ArgumentException">Thrown when the number of values doesn't match the vertex count.</exception>
		public void SetWeights(List<double> thicknesses)
		{
			if (thicknesses == null)
				throw new ArgumentNullException(StringTable.CachedText323());

			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText324());

			// A 100-vertex mesh given 99 values fails here before Weights is touched, so a failed
			// call leaves the previous weights in place.
			if (thicknesses.Count != this.Mesh.VertexCount)
				throw new ArgumentException(
					$"{StringTable.CachedText325()}{this.Mesh.VertexCount}{StringTable.CachedText326()}");

			// Store a copy of the list to prevent external modifications
			this.Weights = new List<double>(thicknesses);

			// Update the metadata
			this.SetMetadata(StringTable.CachedText322(), this.Weights);
		}

		/// <summary>
		/// Gets a copy of the current per-vertex weights.
		/// </summary>
		/// <returns>A new list containing the current values.</returns>
		public List<double> CopyWeights()
		{
			// Returns a separate list, so callers can edit it without changing the session; a null
			// Weights makes the List copy constructor throw.
			return new List<double>(this.Weights);
		}

		/// <summary>
		/// Applies the same three checks as SetWeights, then stores a copy of the colors under the
		/// metadata key that SetUniformColor also uses.
		/// </summary>
		public void SetVertexColors(List<Color> colors)
		{
			if (colors == null)
				throw new ArgumentNullException(StringTable.CachedText327());

			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText328());

			if (colors.Count != this.Mesh.VertexCount)
				throw new ArgumentException($"{StringTable.CachedText329()}{this.Mesh.VertexCount}{StringTable.CachedText326()}");

			// Store a copy of the list to prevent external modifications
			this.VertexColors = new List<Color>(colors);

			// Update the metadata
			this.SetMetadata(StringTable.CachedText330(), this.VertexColors);
		}

		/// <summary>
		/// Sets all vertex colors to the same color.
		/// </summary>
		/// <param name="color">The color to set for all vertices.</param>
		/// <exception cref="InvalidOperationException">Thrown when the mesh is null or has no vertices.</exception>
		public void SetUniformColor(Color color)
		{
			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText331());

			// Create a list with the same color for all vertices
			this.VertexColors = Enumerable.Repeat(color, this.Mesh.VertexCount).ToList();

			// Update the metadata
			this.SetMetadata(StringTable.CachedText330(), this.VertexColors);
		}

		/// <summary>
		/// Gets a copy of the current vertex color values.
		/// </summary>
		/// <returns>A new list containing the current color values.</returns>
		public List<Color> CopyColors()
		{
			return new List<Color>(this.VertexColors);
		}

		/// <summary>
		/// Sets the per-vertex rotation values.
		/// </summary>
		/// <param name="scores">A list of values, one per vertex.</param>
		/// <exception cref="ArgumentNullException">Thrown when the list is null.</exception>
		/// <exception cref="InvalidOperationException">Thrown when the mesh is null or has no vertices.</exception>
		/// <exception cref="ArgumentException">Thrown when the number of values doesn't match the vertex count.</exception>
		public void SetRotations(List<double> scores)
		{
			if (scores == null)
				throw new ArgumentNullException(StringTable.CachedText332());

			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText333());

			if (scores.Count != this.Mesh.VertexCount)
				throw new ArgumentException($"{StringTable.CachedText334()}{this.Mesh.VertexCount}{StringTable.CachedText326()}");

			// Store a copy of the list to prevent external modifications
			this.Rotations = new List<double>(scores);

			// Update the metadata
			this.SetMetadata(StringTable.CachedText335(), this.Rotations);
		}

		/// <summary>
		/// Sets all rotation values to the same value.
		/// </summary>
		/// <param name="score">The value to set for all vertices.</param>
		/// <exception cref="InvalidOperationException">Thrown when no matching values exist.</exception>
		public void FillRotations(double score)
		{
			// Requires Rotations to already match the vertex count, for example after
			// SetRotations; a 99-entry list on a 100-vertex mesh throws. It overwrites the values
			// in place and writes no metadata itself.
			if (this.Rotations == null || this.Rotations.Count != this.Mesh.VertexCount)
			{
				throw new InvalidOperationException(StringTable.CachedText336());
			}

			for (int i = 0; i < this.Rotations.Count; i++)
			{
				this.Rotations[i] = score;
			}
		}

		/// <summary>
		/// Gets a copy of the current rotation values.
		/// </summary>
		/// <returns>A new list containing the current values.</returns>
		public List<double> CopyRotations()
		{
			return new List<double>(this.Rotations);
		}

		/// <summary>
		/// Sets the per-vertex distance values for all vertices in the mesh.
		/// </summary>
		/// <param name="values">A list of values, one per vertex.</param>
		/// <exception cref="ArgumentNullException">Thrown when the list is null.</exception>
		/// <exception cref="InvalidOperationException">Thrown when the mesh is null or has no vertices.</exception>
		/// <exception cref="ArgumentException">Thrown when the number of values doesn't match the vertex count.</exception>
		public void SetDistances(List<double> values)
		{
			// Applies the same checks as the other per-vertex setters, but keeps the values only
			// in Distances and writes no metadata entry.
			if (values == null)
				throw new ArgumentNullException(StringTable.CachedText337());

			if (this.Mesh == null || this.Mesh.VertexCount == 0)
				throw new InvalidOperationException(StringTable.CachedText338());

			if (values.Count != this.Mesh.VertexCount)
				throw new ArgumentException(
					$"{StringTable.CachedText339()}" +
					$"{this.Mesh.VertexCount}{StringTable.CachedText37()}",
					StringTable.CachedText337());

			// Store a copy of the list to prevent external modifications
			this.Distances = new List<double>(values);
		}

		/// <summary>
		/// Gets a copy of the current distance values.
		/// </summary>
		/// <returns>A new list containing the current values.</returns>
		public List<double> CopyDistances()
		{
			return new List<double>(this.Distances);
		}
	}

	/// <summary>
	/// A profile made of an outline polyline with derived angle scores and per-vertex factors, plus
	/// extra polylines, a kind and many value lists. Setting Outline recomputes AngleScores and
	/// AngleScore and resets VertexFactors, so those three describe the current outline until
	/// VertexFactors is reassigned.
	/// </summary>
	public class PolyLineSet
	{
		private PolyLine3d outline = new PolyLine3d();

		public List<PolyLine3d> Polylines { get; set; } = new List<PolyLine3d>();

		public PolyLine3d Outline
		{
			get => this.outline;
			set
			{
				// Replaces null with an empty polyline, so IsClosed and Bounds always have an
				// outline to call into.
				this.outline = value ?? new PolyLine3d();
				this.UpdateAngleScores();
			}
		}

		public ProfileKind Kind { get; set; }
		public List<double> Values1 { get; set; } = new List<double>();
		public List<double> Values2 { get; set; } = new List<double>();
		public List<double> Values3 { get; set; } = new List<double>();
		public List<double> Values4 { get; set; } = new List<double>();
		public List<double> Values5 { get; set; } = new List<double>();
		public List<double> Values6 { get; set; } = new List<double>();
		public List<double> Values7 { get; set; } = new List<double>();
		public List<double> Values8 { get; set; } = new List<double>();
		public List<double> Values9 { get; set; } = new List<double>();
		public List<double> Values10 { get; set; } = new List<double>();
		public List<double> Values11 { get; set; } = new List<double>();
		public List<double> Values12 { get; set; } = new List<double>();
		public List<double> Values13 { get; set; } = new List<double>();
		/// <summary>
		/// Written only by UpdateAngleScores and the copy constructor, since the setter is private.
		/// </summary>
		public List<double> AngleScores { get; private set; } = new List<double>();
		public double AngleScore { get; private set; }
		public List<double> Values14 { get; set; } = new List<double>();
		public List<double> Values15 { get; set; } = new List<double>();
		public List<double> Values16 { get; set; } = new List<double>();
		public List<double> Values17 { get; set; } = new List<double>();
		public List<double> Values18 { get; set; } = new List<double>();
		public List<double> Values19 { get; set; } = new List<double>();
		public double Scale { get; set; }
		public List<double> VertexFactors { get; set; } = new List<double>();

		public PolyLineSet()
		{
		}

		/// <summary>
		/// Builds a new Polylines list that holds the same PolyLine3d objects, and takes the same
		/// Outline object, so geometry edits show in both sets; Copy clones them instead. Null
		/// value lists stay null.
		/// </summary>
		public PolyLineSet(PolyLineSet other)
		{
			this.Polylines = other.Polylines != null ? new List<PolyLine3d>(other.Polylines) : null;
			// Assigning Outline recomputes the scores and resets VertexFactors; the lines after it
			// then overwrite both with copies of the other set's stored values.
			this.Outline = other.Outline;
			this.Kind = other.Kind;
			this.Values1 = other.Values1 != null ? new List<double>(other.Values1) : null;
			this.Values2 = other.Values2 != null ? new List<double>(other.Values2) : null;
			this.Values3 = other.Values3 != null ? new List<double>(other.Values3) : null;
			this.Values4 = other.Values4 != null ? new List<double>(other.Values4) : null;
			this.Values5 = other.Values5 != null ? new List<double>(other.Values5) : null;
			this.Values6 = other.Values6 != null ? new List<double>(other.Values6) : null;
			this.Values7 = other.Values7 != null ? new List<double>(other.Values7) : null;
			this.Values8 = other.Values8 != null ? new List<double>(other.Values8) : null;
			this.Values9 = other.Values9 != null ? new List<double>(other.Values9) : null;
			this.Values10 = other.Values10 != null ? new List<double>(other.Values10) : null;
			this.Values11 = other.Values11 != null ? new List<double>(other.Values11) : null;
			this.Values12 = other.Values12 != null ? new List<double>(other.Values12) : null;
			this.Values13 = other.Values13 != null ? new List<double>(other.Values13) : null;
			this.AngleScores = other.AngleScores != null ? new List<double>(other.AngleScores) : null;
			this.AngleScore = other.AngleScore;
			this.Values15 = other.Values15 != null ? new List<double>(other.Values15) : null;
			this.Values14 = other.Values14 != null ? new List<double>(other.Values14) : null;
			this.Values16 = other.Values16 != null ? new List<double>(other.Values16) : null;
			this.Values18 = other.Values18 != null ? new List<double>(other.Values18) : null;
			this.Values17 = other.Values17 != null ? new List<double>(other.Values17) : null;
			this.Values19 = other.Values19 != null ? new List<double>(other.Values19) : null;
			this.Scale = other.Scale;
			this.VertexFactors = other.VertexFactors != null ? new List<double>(other.VertexFactors) : null;
		}

		/// <summary>
		/// Returns what GeometryExtensions.HasNoRepeatedVertices reports for the outline.
		/// </summary>
		public bool IsClosed()
		{
			return GeometryExtensions.HasNoRepeatedVertices(this.Outline);
		}

		public AxisAlignedBox3d Bounds()
		{
			return this.Outline.GetBounds();
		}

		/// <summary>
		/// Clones every polyline and the outline through the PolyLine3d copy constructor.
		/// AngleScores and AngleScore are not copied but recomputed by the Outline setter, and
		/// VertexFactors is then overwritten with a copy of this set's factors. Values2, Values3,
		/// Values14, Values15, Values16 and Values19 may be null; every other list must be
		/// non-null, or the List copy constructor throws.
		/// </summary>
		public PolyLineSet Copy()
		{
			var copy = new PolyLineSet();
			copy.Polylines = this.Polylines.Select(p => new PolyLine3d(p)).ToList();
			copy.Outline = new PolyLine3d(this.Outline);
			copy.Kind = this.Kind;
			copy.Values1 = new List<double>(this.Values1);
			copy.Values2 = this.Values2 != null ? new List<double>(this.Values2) : null;
			copy.Values3 = this.Values3 != null ? new List<double>(this.Values3) : null;
			copy.Values4 = new List<double>(this.Values4);
			copy.Values5 = new List<double>(this.Values5);
			copy.Values6 = new List<double>(this.Values6);
			copy.Values7 = new List<double>(this.Values7);
			copy.Values8 = new List<double>(this.Values8);
			copy.Values9 = new List<double>(this.Values9);
			copy.Values10 = new List<double>(this.Values10);
			copy.Values11 = new List<double>(this.Values11);
			copy.Values12 = new List<double>(this.Values12);
			copy.Values13 = new List<double>(this.Values13);
			copy.Values19 = this.Values19 != null ? new List<double>(this.Values19) : null;
			copy.Values15 = this.Values15 != null ? new List<double>(this.Values15) : null;
			copy.Values14 = this.Values14 != null ? new List<double>(this.Values14) : null;
			copy.Values16 = this.Values16 != null ? new List<double>(this.Values16) : null;
			copy.Values17 = new List<double>(this.Values17);
			copy.Values18 = new List<double>(this.Values18);
			copy.Scale = this.Scale;
			copy.VertexFactors = new List<double>(this.VertexFactors);
			return copy;
		}

		/// <summary>
		/// Takes a score list and a single score from NormalAngleMetrics.ScorePolyline for the
		/// outline. It resets VertexFactors to 1.0 per outline vertex, so a 6-vertex outline gets
		/// six factors of 1.0 and any earlier factors are lost.
		/// </summary>
		private void UpdateAngleScores()
		{
			var (scores, score) = NormalAngleMetrics.ScorePolyline(this.Outline);
			this.VertexFactors = Enumerable.Repeat(1.0, this.Outline.VertexCount).ToList();
			this.AngleScores = scores;
			this.AngleScore = score;
		}

		public enum ProfileKind
		{
			First = 0,
			Second = 1,
			Third = 2,
		}
	}

	/// <summary>
	/// Turns colon-separated entries into four lists of normalized shares; parsing leaves Ratios
	/// and the two flags untouched.
	/// </summary>
	public class WeightSet
	{
		public List<double> Ratios { get; set; } = new List<double>();
		public List<double> FirstShares { get; private set; } = new List<double>();
		public List<double> SecondShares { get; private set; } = new List<double>();
		public List<double> ThirdShares { get; private set; } = new List<double>();
		public List<double> FourthShares { get; private set; } = new List<double>();
		public bool UseAlpha { get; set; } = true;
		public bool UseBeta { get; set; } = true;

		/// <summary>
		/// Clears the four share lists first, so every call starts fresh, and a null sequence
		/// succeeds with all four lists empty. Each entry must hold exactly four non-negative
		/// numbers with a positive sum, and each share is its number divided by that sum: "1:1:2:0"
		/// gives 0.25, 0.25, 0.5 and 0. The first bad entry stops parsing and returns false with an
		/// error text, and the shares of the entries before it stay in the lists.
		/// </summary>
		public bool TryParse(IEnumerable<string> entries, out string error)
		{
			error = null;
			this.FirstShares.Clear();
			this.SecondShares.Clear();
			this.ThirdShares.Clear();
			this.FourthShares.Clear();
			if (entries == null)
			{
				return true;
			}

			foreach (string entry in entries)
			{
				if (string.IsNullOrWhiteSpace(entry))
				{
					error = StringTable.CachedText340();
					return false;
				}

				// StringSplitOptions.None keeps empty parts. So "1::2:3" yields four parts and
				// then fails number parsing on the empty one, while a trailing colon yields five
				// parts and fails the count check.
				string[] parts = entry.Split(':', StringSplitOptions.None);
				if (parts.Length != 4)
				{
					error = StringTable.CachedText341() + entry + StringTable.CachedText342();
					return false;
				}

				// double.TryParse without a format provider uses the current culture, so the
				// decimal separator follows the machine's settings.
				if (!double.TryParse(parts[0], out double first) || !double.TryParse(parts[1], out double second) ||
				    !double.TryParse(parts[2], out double third) || !double.TryParse(parts[3], out double fourth))
				{
					error = StringTable.CachedText343() + entry + StringTable.CachedText344();
					return false;
				}

				if (first < 0 || second < 0 || third < 0 || fourth < 0)
				{
					error = StringTable.CachedText343() + entry + StringTable.CachedText345();
					return false;
				}

				double sum = first + second + third + fourth;
				// Non-negative parts can still sum to zero, as in "0:0:0:0"; rejecting that here
				// keeps the divisions below from producing NaN.
				if (sum <= 0)
				{
					error = StringTable.CachedText343() + entry + StringTable.CachedText346();
					return false;
				}

				this.FirstShares.Add(first / sum);
				this.SecondShares.Add(second / sum);
				this.ThirdShares.Add(third / sum);
				this.FourthShares.Add(fourth / sum);
			}

			return true;
		}
	}

	/// <summary>
	/// A plain settings object. The constructor assigns the same values as the field initializers:
	/// flags false, Enabled false, Scale 1, Tolerance 0.01, one iteration, one pass, Epsilon
	/// 0.0001, Interval 1000 and an empty point list.
	/// </summary>
	public class Options
	{
		public bool FlagA;
		public bool FlagB;
		private bool enabled;
		public bool FlagC;

		public bool Enabled
		{
			get => this.enabled;
			set => this.enabled = value;
		}

		public List<Vec3> Points = new List<Vec3>();
		public double Scale = 1.0;
		public double Tolerance = 0.01;
		public int Iterations = 1;
		public int Passes = 1;
		public double Epsilon = 0.0001;
		public int Interval = 1000;

		public Options()
		{
			FlagA = false;
			FlagB = false;
			Points = new List<Vec3>();
			Scale = 1.0;
			Tolerance = 0.01;
			this.Enabled = false;
			Iterations = 1;
			Passes = 1;
			Epsilon = 0.0001;
			Interval = 1000;
			FlagC = false;
		}
	}

	/// <summary>
	/// Tuning values for code generation. With isDefault false, every property keeps its type
	/// default (0, false and default(StrategyKind)), and Merge reads zero as "not set".
	/// </summary>
	public class Tuning
	{
		public GCodeGenerator.StrategyKind Source { get; set; }
		public double Primary { get; set; }
		public double Secondary { get; set; }
		public double FactorA { get; set; }
		public double FactorB { get; set; }
		public double FactorC { get; set; }
		public double FactorD { get; set; }
		public double Limit { get; set; }
		public bool Flag { get; set; }
		public double Offset { get; set; }
		public double Angle { get; set; }

		public Tuning(bool isDefault = true)
		{
			// Offset is not assigned here, so the default instance carries an Offset of 0.
			if (isDefault)
			{
				this.Source = GCodeGenerator.StrategyKind.Standard;
				this.Flag = false;
				this.Primary = 80;
				this.Secondary = 100;
				this.FactorA = 1;
				this.FactorB = 1;
				this.FactorC = 4;
				this.FactorD = 1;
				this.Limit = 10;
				this.Flag = false;
				this.Angle = 60;
			}
		}
	}

	/// <summary>
	/// Provides functions to overlay user-specified values as overrides to defaults.
	/// </summary>
	public static class TuningDefaults
	{
		/// <summary>
		/// Builds a new Tuning in which each numeric value comes from userOverrides unless it is
		/// exactly 0, in which case the default is used; a user therefore cannot force 0 where the
		/// default is non-zero. With a default Primary of 80, a user Primary of 0 gives 80 and a
		/// user Primary of 50 gives 50. Source is always taken from userOverrides.
		/// </summary>
		public static Tuning Merge(Tuning defaults, Tuning userOverrides)
		{
			var mix = new Tuning(false);

			mix.Source = userOverrides.Source;
			// Both branches yield userOverrides.Flag: when the two differ the user value is
			// chosen, and when they match it equals the default anyway.
			mix.Flag = userOverrides.Flag != defaults.Flag ? userOverrides.Flag : defaults.Flag;
			mix.Offset = userOverrides.Offset != 0 ? userOverrides.Offset : defaults.Offset;
			mix.Angle = userOverrides.Angle != 0 ? userOverrides.Angle : defaults.Angle;
			mix.Primary = userOverrides.Primary != 0 ? userOverrides.Primary : defaults.Primary;
			mix.Secondary = userOverrides.Secondary != 0 ? userOverrides.Secondary : defaults.Secondary;
			mix.FactorA = userOverrides.FactorA != 0 ? userOverrides.FactorA : defaults.FactorA;
			mix.FactorB = userOverrides.FactorB != 0 ? userOverrides.FactorB : defaults.FactorB;
			mix.FactorC = userOverrides.FactorC != 0 ? userOverrides.FactorC : defaults.FactorC;
			mix.FactorD = userOverrides.FactorD != 0 ? userOverrides.FactorD : defaults.FactorD;
			mix.Limit = userOverrides.Limit != 0 ? userOverrides.Limit : defaults.Limit;

			return mix;
		}

		/// <summary>
		/// Returns fresh defaults unchanged for null overrides; otherwise merges them, so Source
		/// then comes from the user even when left at its zero value.
		/// </summary>
		public static Tuning Merge(Tuning userOverrides)
		{
			var defaults = new Tuning(true);

			if (userOverrides == null)
			{
				return defaults;
			}

			return Merge(defaults, userOverrides);
		}
	}

	public class Sample
	{
		public double Value1;
		public double Value2;
		public Vector3d Position;
		public int Index1;
		public int Index2;
		public int Index3;
		public int Index4;
		public int Index5;
	}

	/// <summary>
	/// A curve with a kind, a value, optional per-vertex lists and named attribute lists.
	/// IsConsistent checks the lists' lengths against the curve, and Reverse2 keeps them aligned
	/// when the curve is flipped. Previous and Next link neighbouring groups and are separate from
	/// the parent and child maps kept by Registry.
	/// </summary>
	public class Group
	{
		private PolyLine3d curve = new PolyLine3d();

		public PolyLine3d Curve
		{
			get => this.curve;
			set => this.curve = value;
		}

		public GroupKind Kind { get; set; }
		public double Value { get; set; }
		public List<Vector3d> PrimaryVectors { get; set; }
		public List<Vector3d> SecondaryVectors { get; set; }
		public List<double> PrimaryValues { get; set; }
		public List<double> SecondaryValues { get; set; }
		public List<Color> OutlineColors { get; set; }
		public List<double> TertiaryValues { get; set; }

		/// <summary>
		/// Store user data for any attribute of the vertices
		/// </summary>
		public Dictionary<string, List<double>> Attributes { get; set; }

		public Group Previous { get; set; }
		public Group Next { get; set; }

		/// <summary>
		/// True only for GroupKind.Leaf; every other kind counts as non-leaf.
		/// </summary>
		public bool IsLeaf => this.Kind == GroupKind.Leaf;

		/// <summary>
		/// Creates a group with the specified kind.
		/// </summary>
		/// <param name="eType">The group's kind.</param>
		public Group(GroupKind eType)
		{
			this.Kind = eType;
		}

		/// <summary>
		/// Creates a group from a sequence of points.
		/// </summary>
		/// <param name="points">Points on the created curve.</param>
		/// <param name="eType">The group's kind.</param>
		/// <param name="inputThickness">The initial value of the group.</param>
		public Group(IEnumerable<Vec3> points, GroupKind eType, double inputThickness)
		{
			// Builds the curve through GeometryExtensions.FromVertexSources and leaves the
			// per-vertex lists null.
			this.Kind = eType;
			Curve = GeometryExtensions.FromVertexSources(points);
			this.Value = inputThickness;
		}

		/// <summary>
		/// Creates a group from a sequence of points.
		/// </summary>
		/// <param name="points">Points on the created curve.</param>
		/// <param name="eType">The group's kind.</param>
		/// <param name="inputThickness">The initial value of the group.</param>
		public Group(IEnumerable<Vector3d> points, GroupKind eType, double inputThickness)
		{
			this.Kind = eType;
			Curve = GeometryExtensions.FromVertexSources(points);
			this.Value = inputThickness;
		}

		/// <summary>
		/// Checks if all non-null per-vertex lists of the group have the curve's length.
		/// </summary>
		/// <returns>True if all non-null lists have the same length, false otherwise.</returns>
		public bool IsConsistent()
		{
			// Null lists are skipped, so a group without per-vertex data is consistent. With a
			// 4-vertex curve, a 4-entry PrimaryValues passes and a 3-entry TertiaryValues makes
			// the result false. An empty Attributes dictionary also passes, since All is true for
			// no elements.
			int expectedLength = Curve.VertexCount;
			bool result = true;

			// Check each non-null property

			if (this.PrimaryVectors != null)
				result &= this.PrimaryVectors.Count == expectedLength;

			if (this.SecondaryVectors != null)
				result &= this.SecondaryVectors.Count == expectedLength;

			if (this.PrimaryValues != null)
				result &= this.PrimaryValues.Count == expectedLength;

			if (this.SecondaryValues != null)
				result &= this.SecondaryValues.Count == expectedLength;

			if (this.TertiaryValues != null)
				result &= this.TertiaryValues.Count == expectedLength;
			
			// Check all arrays in the generic attributes dictionary (if set)
			if (Attributes != null)
			    result &= Attributes.Values.All(_ => _.Count == expectedLength);

			return result;
		}

		/// <summary>
		/// Reverses the vertex ordering of the group.
		/// </summary>
		public void Reverse2()
		{
			// Reverses the curve through GeometryExtensions.Reverse and each non-null list in
			// place, attribute lists included, so index i of every list still refers to the same
			// point as before.
			GeometryExtensions.Reverse(Curve);

			if (this.PrimaryVectors != null)
				this.PrimaryVectors.Reverse();

			if (this.SecondaryVectors != null)
				this.SecondaryVectors.Reverse();

			if (this.PrimaryValues != null)
				this.PrimaryValues.Reverse();

			if (this.SecondaryValues != null)
				this.SecondaryValues.Reverse();

			if (this.OutlineColors != null)
				this.OutlineColors.Reverse();

			if (this.TertiaryValues != null)
				this.TertiaryValues.Reverse();

			// Reverse generic attributes dictionary
			if (Attributes != null)
			{
				// The loop runs over a snapshot of the keys; the body reverses list contents
				// without adding or removing keys.
				foreach (var key in Attributes.Keys.ToList())
				{
					Attributes[key].Reverse();
				}
			}
		}
	}

	/// <summary>
	/// Holds all groups with their leaf and non-leaf split, parent and child links, samples, the
	/// whole mesh and several attribute dictionaries. Add keeps Groups, LeafGroups and OtherGroups
	/// in step; adding to the public lists directly bypasses that split.
	/// </summary>
	public class Registry
	{
		public List<Sample> Samples { get; set; } = new List<Sample>();

		public double Spacing { get; set; }

		/// <summary>
		/// All groups of the structure
		/// </summary>
		public List<Group> Groups { get; set; } = new List<Group>();

		/// <summary>
		/// The subset of leaf groups
		/// </summary>
		public List<Group> LeafGroups { get; set; } = new List<Group>();

		/// <summary>
		/// The subset of all other groups
		/// </summary>
		public List<Group> OtherGroups { get; set; } = new List<Group>();

		/// <summary>
		///	For each group, its parent.
		/// </summary>
		public Dictionary<Group, Group> ParentMap { get; set; } = new Dictionary<Group, Group>();

		/// <summary>
		///	For each group, its child.
		/// </summary>
		public Dictionary<Group, Group> ChildMap { get; set; } = new Dictionary<Group, Group>();

		/// <summary>
		/// Starts null; Clear4 skips it and Vertattributes while they are null.
		/// </summary>
		public Dictionary<string, List<double>> Attributes { get; set; }

		public Dictionary<string, List<Vector3d>> Vertattributes { get; set; }

		/// <summary>
		/// Store arbitrary metadata with a given string key.
		/// </summary>
		public Dictionary<string, object> generic_attributes { get; set; }

		/// <summary>
		/// Stores an arbitrary object with a string key.
		/// </summary>
		/// <param name="k"></param>
		/// <param name="o"></param>
		public void SetGeneric(string k, object o)
		{
			// Creates the dictionary on first use; a later call with the same key overwrites the
			// stored object.
			this.generic_attributes ??= new Dictionary<string, object>();

			generic_attributes[k] = o;
		}

		public void Add(Group thisNode)
		{
			// Puts each group in Groups and in exactly one of LeafGroups or OtherGroups, chosen by
			// IsLeaf at call time. Changing Kind later does not move the group, and adding a group
			// twice lists it twice.
			this.Groups.Add(thisNode);
			if (thisNode.IsLeaf)
			{
				this.LeafGroups.Add(thisNode);
			}
			else
			{
				this.OtherGroups.Add(thisNode);
			}
		}

		/// <summary>
		/// Sets the parent of the given group.
		/// </summary>
		/// <param name="thisNode">The group whose parent should be set.</param>
		/// <param name="parent">The group to mark as its parent.</param>
		public void SetParent(Group thisNode, Group parent)
		{
			// Keeps one parent per group, so a second call for the same group replaces the first;
			// a null group throws, since Dictionary keys cannot be null.
			this.ParentMap[thisNode] = parent;
		}

		/// <summary>
		/// Sets the child of the given group.
		/// </summary>
		/// <param name="thisNode">The group whose child should be set</param>
		/// <param name="child">The group to mark as its child.</param>
		public void SetChild(Group thisNode, Group child)
		{
			// Keeps one child per group, so a second call for the same group replaces the earlier
			// child.
			this.ChildMap[thisNode] = child;
		}

		/// <summary>
		/// Gets all parent relationships in this structure.
		/// </summary>
		/// <returns>A sequence of (childNode, parentNode) pairs.</returns>
		public IEnumerable<(Group child, Group parent)> GetParentPairs() => this.ParentMap.Select(x => (child: x.Key, parent: x.Value));

		/// <summary>
		/// Gets all child relationships in this structure.
		/// </summary>
		/// <returns>A sequence of (parentNode, childNode) pairs.</returns>
		public IEnumerable<(Group parent, Group child)> GetChildPairs() => this.ChildMap.Select(x => (parent: x.Key, child: x.Value));

		/// <summary>
		/// Gets or sets the mesh representation of the entire shape.
		/// </summary>
		public DMesh3 Mesh { get; set; }

		/// <summary>
		/// Fits a plane to all vertices of all groups.
		/// </summary>
		public Plane3d Bounds()
		{
			// Gathers every curve vertex of every group, in group order, and returns the plane
			// that CurveLib.PolylineTools.FitPlane computes from them.
			var allVertices = new List<Vector3d>();
			foreach (var edge in this.Groups)
				foreach (var vertex in edge.Curve.Vertices)
					allVertices.Add(vertex);

			return CurveLib.PolylineTools.FitPlane(allVertices);
		}

		/// <summary>
		/// Clears all groups and relationships.
		/// </summary>
		public void Clear4()
		{
			// Clear all groups
			this.Groups.Clear();
			// Empties the group lists, both relationship maps and any attribute dictionaries that
			// exist; Samples, Spacing and Mesh stay as they are.
			this.LeafGroups.Clear();
			this.OtherGroups.Clear();

			// Clear all mappings
			ParentMap.Clear();
			ChildMap.Clear();

			// Clear additional data
			Attributes?.Clear();
			Vertattributes?.Clear();
			generic_attributes?.Clear();
		}
	}

	/// <summary>
	/// An ordered run of groups with an id, the mean and spread of their Value, and a State
	/// describing their kinds. State is -1 while empty, 1 if every member is a leaf, 0 if none is,
	/// and 2 once both kinds are present.
	/// </summary>
	public class Chain
	{
		public int Id { get; private set; }
		public List<Group> Members { get; private set; } = new List<Group>();
		public double AverageValue { get; private set; }
		public double ValueRange { get; private set; }
		public int State { get; private set; } = -1;

		public Chain(int id)
		{
			this.Id = id;
		}

		public void Add(Group group, bool check = true)
		{
			// With check true, a group whose kind does not match a chain in state 0 or 1 is
			// rejected before being added; an empty chain or state 2 accepts any group, and check
			// false lets mixing happen.
			if (check && this.State != -1)
			{
				bool isLeaf = group.IsLeaf;
				if (this.State == 1 && !isLeaf || this.State == 0 && isLeaf)
				{
					throw new InvalidOperationException(StringTable.CachedText251());
				}
			}

			this.Members.Add(group);
			// Recomputes the mean and range over all members on each call: values 2, 5 and 3 give
			// a mean of 10/3 ≈ 3.33 and a range of 5 − 2 = 3.
			this.AverageValue = this.Members.Average(x => x.Value);
			this.ValueRange = this.Members.Max(x => x.Value) - this.Members.Min(x => x.Value);
			if (this.Members.Count == 1)
			{
				// The first member fixes the state from its own kind.
				this.State = group.IsLeaf ? 1 : 0;
				return;
			}

			// Once State is 2, neither test can match again, so it stays 2.
			if (group.IsLeaf && this.State == 0 || !group.IsLeaf && this.State == 1)
			{
				this.State = 2;
			}
		}

		public Vector3d Centroid
		{
			get
			{
				// Averages only the vertices of the last member's curve, not the whole chain; an
				// empty chain gives the zero vector.
				if (this.Members.Count == 0)
				{
					return Vector3d.Zero;
				}

				var vertices = this.Members.Last().Curve.Vertices;
				return vertices.Aggregate(Vector3d.Zero, (sum, v) => sum + v) / vertices.Count;
			}
		}

		public Group Last
		{
			get
			{
				// Returns null for an empty chain rather than throwing, as Members.Last() would.
				if (this.Members.Count == 0)
				{
					return null;
				}

				return this.Members.Last();
			}
		}
	}

	public class Triple
	{
		public double First;
		public double Second;
		public double Third;

		/// <summary>
		/// Three plain public values; the parameterless constructor leaves all three at 0.
		/// </summary>
		public Triple(double valueX, double valueI, double valueG)
		{
			First = valueX;
			Second = valueI;
			Third = valueG;
		}

		public Triple()
		{
		}
	}

	/// <summary>
	/// Three lists of five coefficients each, read and written as TOML through Tomlyn. The explicit
	/// interface property stores the metadata Tomlyn keeps for this object's properties.
	/// </summary>
	public class CurveCoefficients : ITomlMetadataProvider
	{
		/// <summary>
		/// Shared static defaults; the constructors hand out GetRange copies so no instance holds a
		/// static list itself.
		/// </summary>
		private static List<double> DEFAULT_PYRAMID_SMOOTH_Z = new List<double> {
			0.0,
			0.0036,
			-0.1542,
			2.3336,
			2.8374
		};

		private static List<double> DEFAULT_PYRAMID_SMOOTH_XY = new List<double> {
			0.0,
			0.0022,
			-0.0964,
			1.4585,
			1.7734
		};

		private static List<double> DEFAULT_PYRAMID_NONSMOOTH = new List<double> {
			0,
			0.0016,
			-0.0675,
			1.021,
			1.2414
		};

		private TomlPropertiesMetadata propertiesMetadata;

		public CurveCoefficients() {
			// Gives each property its own five-element copy, so editing an instance's coefficients
			// leaves the defaults untouched.
			First = DEFAULT_PYRAMID_NONSMOOTH.GetRange(0, 5);
			Second = DEFAULT_PYRAMID_SMOOTH_XY.GetRange(0, 5);
			Third = DEFAULT_PYRAMID_SMOOTH_Z.GetRange(0, 5);
		}

		//Constructor with exactly 3 vectors
		public CurveCoefficients(List<double> vector1, List<double> vector2, List<double> vector3) {
			// Ensure each vector has exactly 5 elements
			if (vector1.Count > 5) {
				// More than five entries keep only the first five, and fewer than five replace the
				// whole list with the matching default rather than padding it. A list of exactly
				// five is used as the same object the caller passed. For example, a seven-entry
				// list keeps entries 0 to 4, and a three-entry list becomes the default.
				vector1 = vector1.GetRange(0, 5);
			} else if (vector1.Count < 5) {
				vector1 = DEFAULT_PYRAMID_NONSMOOTH.GetRange(0, 5);
			}

			if (vector2.Count > 5) {
				vector2 = vector2.GetRange(0, 5);
			}
			else if (vector2.Count < 5) {
				vector2 = DEFAULT_PYRAMID_SMOOTH_XY.GetRange(0, 5);
			}

			if (vector3.Count > 5) {
				vector3 = vector3.GetRange(0, 5);
			}
			else if (vector3.Count < 5) {
				vector3 = DEFAULT_PYRAMID_SMOOTH_Z.GetRange(0, 5);
			}

			First = vector1;
			Second = vector2;
			Third = vector3;
		}

		[PolynomialValidation.PolynomialRangeAttribute(5, 5, 0.0, 1.0, 0.0, 1.0)]
		public List<double> First { get; set; }

		[PolynomialValidation.PolynomialRangeAttribute(5, 5, 0.0, 1.0, 0.0, 1.0)]
		public List<double> Second { get; set; }

		[PolynomialValidation.PolynomialRangeAttribute(5, 5, 0.0, 1.0, 0.0, 1.0)]
		public List<double> Third { get; set; }

		TomlPropertiesMetadata ITomlMetadataProvider.PropertiesMetadata
		{
			get => this.propertiesMetadata;
			set => this.propertiesMetadata = value;
		}
	}

	/// <summary>
	/// Only Leaf makes Group.IsLeaf true. Every other value, None included, places a group in
	/// Registry's OtherGroups and gives a new Chain state 0.
	/// </summary>
	public enum GroupKind
	{
		None = 0,
		Leaf = 1,
	}
}
