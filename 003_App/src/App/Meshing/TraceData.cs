using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using g4;
using Newtonsoft.Json;

namespace App.Meshing;

/// <summary>
/// Records passed between the slicing, path and G-code steps. The contour records mirror the
/// <see cref="MeshModel"/> types and derive from them (a node is a group, a graph a registry,
/// a stroke a chain); the structures read from the native core live in TraceData.Native.cs.
/// </summary>
public static partial class TraceData
{
	/// <summary>
	/// How a node's curve was found: not closed, a closed root curve, or an open curve.
	/// The root kind has the value of <see cref="MeshModel.GroupKind.Leaf"/>.
	/// </summary>
	public enum NodeKind
	{
		None = 0,
		Root = 1,
		Open = 2,
	}

	/// <summary>
	/// One contour curve at a level.
	/// </summary>
	public class Node : MeshModel.Group
	{
		public Node(IEnumerable<Vector3d> points, NodeKind kind, double level)
			: base(points, (MeshModel.GroupKind)kind, level)
		{
		}

		public PolyLine3d Shape => this.Curve;

		public double GetWeight() => this.Value;

		public IReadOnlyList<Vector3d> GetPositions() => this.Curve.Vertices;

		public List<Vector3d> GetTargets() => this.PrimaryVectors;
	}

	/// <summary>
	/// The contour nodes of one level, with the edge crossings they were built from.
	/// </summary>
	public class Graph : MeshModel.Registry, IEnumerable<Node>
	{
		public void SetLevel(double level) => this.Spacing = level;

		public double GetLevel() => this.Spacing;

		public void AddNode(Node node) => this.Add(node);

		public void SetRegions(List<CurveLib.PolylineTools.EdgeCrossing> crossings) { }

		public IEnumerable<Node> GetRoots() => this.LeafGroups.OfType<Node>();

		public IEnumerator<Node> GetEnumerator() => this.Groups.OfType<Node>().GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
	}

	/// <summary>
	/// Nodes of successive levels joined into one sequence.
	/// </summary>
	public class Stroke : MeshModel.Chain
	{
		public Stroke(int id) : base(id)
		{
		}

		public double ZLevel => this.AverageValue;

		public void Append(Node node, bool check = true) => this.Add(node, check);

		public List<Node> GetNodes() => this.Members.OfType<Node>().ToList();

		public int GetState() => this.State;

		public int GetSide() => this.Id;
	}

	/// <summary>
	/// Joins the root nodes of successive levels into strokes: a node goes to the stroke whose last
	/// node lies at most one and a half level steps away and is nearest to it; otherwise it starts a stroke.
	/// </summary>
	public class Stitcher
	{
		private readonly double step;
		private readonly int? limit;
		private readonly List<Stroke> groups;

		/// <param name="step">The level step between successive graphs.</param>
		/// <param name="limit">The most nodes one stroke takes; no limit when null.</param>
		/// <param name="groups">Strokes to continue; a new list when null.</param>
		public Stitcher(double step, int? limit, List<Stroke> groups)
		{
			this.step = Math.Abs(step);
			this.limit = limit;
			this.groups = groups ?? new List<Stroke>();
		}

		public void Place(Node node)
		{
			Vector3d center = Center(node);
			Stroke best = null;
			double bestDistance = double.MaxValue;
			foreach (Stroke stroke in this.groups)
			{
				if (stroke.Last is not Node last || (this.limit.HasValue && stroke.Members.Count >= this.limit.Value))
				{
					continue;
				}

				double gap = Math.Abs(node.GetWeight() - last.GetWeight());
				if (gap == 0 || gap > 1.5 * this.step)
				{
					continue;
				}

				double distance = (Center(last) - center).Length;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = stroke;
				}
			}

			if (best == null)
			{
				best = new Stroke(this.groups.Count);
				this.groups.Add(best);
			}

			best.Append(node, false);
		}

		public List<Stroke> GetGroups() => this.groups;

		public void SortGroups() => this.groups.Sort((a, b) => a.ZLevel != b.ZLevel ? a.ZLevel.CompareTo(b.ZLevel) : a.Id.CompareTo(b.Id));

		private static Vector3d Center(Node node)
		{
			IReadOnlyList<Vector3d> vertices = node.GetPositions();
			return vertices.Count == 0 ? Vector3d.Zero : vertices.Aggregate(Vector3d.Zero, (sum, v) => sum + v) / vertices.Count;
		}
	}

	/// <summary>
	/// The three values of the coefficient polynomials at one point (see <see cref="MeshModel.Triple"/>).
	/// </summary>
	public class Extent : MeshModel.Triple
	{
		public Extent(double width, double height, double depth) : base(width, height, depth)
		{
		}

		public double Width => this.First;
		public double Height => this.Second;
		public double Depth => this.Third;
	}

	/// <summary>
	/// The coefficient polynomials (see <see cref="MeshModel.CurveCoefficients"/>).
	/// </summary>
	public class Profile : MeshModel.CurveCoefficients
	{
		public List<double> Samples => this.First;
		public List<double> Weights => this.Second;
		public List<double> Offsets => this.Third;
	}

	/// <summary>
	/// A critical point of a scalar field on a mesh: its value, its vertex and its kind.
	/// </summary>
	public class Marker
	{
		public double Value { get; set; }
		public int Vertex { get; set; }
		public int Kind { get; set; }

		public Marker(double value, int vertex, int kind)
		{
			this.Value = value;
			this.Vertex = vertex;
			this.Kind = kind;
		}
	}

	public enum Anchor
	{
		Start = 0,
		Middle = 1,
		End = 2,
		Outer = 3,
	}

	/// <summary>
	/// Which offsets a layer takes: both sides (the default), outward only, or inward only.
	/// </summary>
	public enum Priority
	{
		Low = 0,
		Normal = 1,
		High = 2,
	}

	/// <summary>
	/// Lowest, highest and core bounds of a list of values.
	/// </summary>
	public class Frame
	{
		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
	}

	/// <summary>
	/// A point of a record polyline.
	/// </summary>
	public class Scale3
	{
		[JsonProperty] private double scaleX;
		[JsonProperty] private double scaleY;
		[JsonProperty] private double scaleZ;

		public double GetScaleX() => this.scaleX;
		public double GetScaleY() => this.scaleY;
		public double GetScaleZ() => this.scaleZ;
		public void SetScaleX(double value) => this.scaleX = value;
		public void SetScaleY(double value) => this.scaleY = value;
		public void SetScaleZ(double value) => this.scaleZ = value;
	}

	/// <summary>
	/// A record polyline: its points, whether it is closed and whether it repeats no vertex.
	/// </summary>
	public class Layer
	{
		[JsonProperty] private List<Scale3> channels = new List<Scale3>();
		[JsonProperty] private bool isLocked;
		[JsonProperty] private bool isHidden;

		public List<Scale3> GetChannels() => this.channels;
		public void SetChannels(List<Scale3> value) => this.channels = value;
		public void SetIsLocked(bool value) => this.isLocked = value;
		public void SetIsHidden(bool value) => this.isHidden = value;
	}

	/// <summary>
	/// Three values stored as a record (a point or a minimum, maximum and mean).
	/// </summary>
	public class Range
	{
		public double Minimum { get; set; }
		public double Maximum { get; set; }
		public double Average { get; set; }
	}

	/// <summary>
	/// The record of a mesh session's settings.
	/// </summary>
	public class Grid
	{
		public List<List<int>> Faces { get; set; } = new List<List<int>>();
		public List<List<int>> Edges { get; set; } = new List<List<int>>();
		public List<int> Vertices { get; set; } = new List<int>();
		public List<bool> Flags { get; set; } = new List<bool>();
		public List<List<int>> Loops { get; set; } = new List<List<int>>();
		public int Count { get; set; }
		public List<int> Ids { get; set; } = new List<int>();
		public List<int> Order { get; set; } = new List<int>();
		public List<int> Ranks { get; set; } = new List<int>();
		public List<Range> Ranges { get; set; } = new List<Range>();
		public List<double> Weights { get; set; } = new List<double>();
		public List<double> Offsets { get; set; } = new List<double>();
		public double Lower { get; set; }
		public double Upper { get; set; }
		public List<List<int>> Triangles { get; set; } = new List<List<int>>();
		public List<int> Borders { get; set; } = new List<int>();
	}

	/// <summary>
	/// The record of a polyline set.
	/// </summary>
	public class Model2
	{
		public List<Layer> Layers { get; set; } = new List<Layer>();
		public Layer ActiveLayer { get; set; } = new Layer();
		public List<double> Heights { get; set; } = new List<double>();
		public List<double> Widths { get; set; } = new List<double>();
		public List<double> Depths { get; set; } = new List<double>();
		public List<double> Offsets { get; set; } = new List<double>();
		public List<double> Normals { get; set; } = new List<double>();
		public List<double> Tangents { get; set; } = new List<double>();
		public List<double> Samples { get; set; } = new List<double>();
		public List<double> Ranges { get; set; } = new List<double>();
		public List<double> Ids { get; set; } = new List<double>();
		public List<double> Labels { get; set; } = new List<double>();
		public List<double> Weights { get; set; } = new List<double>();
		public double Threshold { get; set; }
		public List<double> Lows { get; set; } = new List<double>();
		public List<double> Highs { get; set; } = new List<double>();
		public List<double> Starts { get; set; } = new List<double>();
		public List<double> Ends { get; set; } = new List<double>();
		public List<double> Mids { get; set; } = new List<double>();
		public List<double> Spans { get; set; } = new List<double>();
		public double Scale { get; set; }
		public List<double> Extras { get; set; } = new List<double>();
	}

	/// <summary>
	/// A G-code result: its time text, the extents of the moves, the material used per extruder
	/// and the points travelled with their move kinds.
	/// </summary>
	public class Tile
	{
		public string Label { get; set; }
		public Range Span { get; set; }
		public List<double> Values { get; set; } = new List<double>();
		public List<Vector3d> Vertices { get; private set; } = new List<Vector3d>();
		public List<int> Indices { get; private set; } = new List<int>();

		public void SetIndices(List<Vector3d> vertices) => this.Vertices = vertices;

		public void SetIndices(List<int> indices) => this.Indices = indices;
	}

	/// <summary>
	/// Boundary loops, labelled triangle groups and the sink and source regions of a mesh to slice.
	/// </summary>
	public class Mapping
	{
		public List<List<int>> Forward { get; set; } = new List<List<int>>();
		public List<List<int>> Backward { get; set; } = new List<List<int>>();
		public int Count { get; set; }
		public List<Range> Ranges { get; set; } = new List<Range>();
		public List<int> Primary { get; set; } = new List<int>();
		public List<int> Secondary { get; set; } = new List<int>();
		public List<int> Tertiary { get; set; } = new List<int>();
	}

	/// <summary>
	/// The fields of one toolpath layer computed on a mesh.
	/// </summary>
	public class Transform
	{
		public List<List<int>> Rows { get; set; } = new List<List<int>>();
		public List<List<int>> Columns { get; set; } = new List<List<int>>();
		public int Size { get; set; }
		public List<Range> Ranges { get; set; } = new List<Range>();
		public List<double> Starts { get; set; } = new List<double>();
		public List<double> Ends { get; set; } = new List<double>();
		public List<int> Indices { get; set; } = new List<int>();
		public List<double> Mins { get; set; } = new List<double>();
		public List<double> Maxs { get; set; } = new List<double>();
		public double Scale { get; set; }
		public double Shift { get; set; }
		public double Pitch { get; set; }
		public double Yaw { get; set; }
	}

	/// <summary>
	/// The extrusion path of a layer with its per-vertex values.
	/// </summary>
	public class Reading
	{
		public Layer Source { get; set; } = new Layer();
		public List<double> Rates { get; set; } = new List<double>();
		public List<double> Gains { get; set; } = new List<double>();
		public List<double> Biases { get; set; } = new List<double>();
		public List<double> Noises { get; set; } = new List<double>();
		public double Bias { get; set; }
		public double Gain { get; set; }
		public List<double> Baselines { get; set; } = new List<double>();
	}

	/// <summary>
	/// The brim path with its per-vertex values.
	/// </summary>
	public class Sensor
	{
		public Layer Primary { get; set; } = new Layer();
		public List<double> Longitudes { get; set; } = new List<double>();
		public List<double> Latitudes { get; set; } = new List<double>();
		public List<double> Altitudes { get; set; } = new List<double>();
		public List<double> Headings { get; set; } = new List<double>();
	}

	/// <summary>
	/// A path appended after a layer, with its per-vertex extrusion values and feed rates.
	/// </summary>
	public class Calibration
	{
		public Layer Reference { get; set; } = new Layer();
		public List<double> Shifts { get; set; } = new List<double>();
		public List<double> Rotations { get; set; } = new List<double>();
	}

	/// <summary>
	/// The names of the extruders a print strategy drives.
	/// </summary>
	public static class Messages
	{
		public static readonly string Header = "0";
		public static readonly string Footer = "1";
		public static readonly string Title = "2";
		public static readonly string Caption = "3";
	}

	/// <summary>
	/// An extruder of a print strategy: its name, the material value it takes (row), the output
	/// column it writes, the scale of the value and the column it draws the value from, if any.
	/// </summary>
	public class Label
	{
		public string Text { get; }
		public int Row { get; }
		public int Column { get; }
		public double Scale { get; }
		public int? Limit { get; }

		public Label(string text, int row, int column, double scale, int? limit)
		{
			this.Text = text;
			this.Row = row;
			this.Column = column;
			this.Scale = scale;
			this.Limit = limit;
		}
	}

	/// <summary>
	/// One toolpath to print: its points, the extrusion amount per point, the material values
	/// per point and the feed rate per point.
	/// </summary>
	public class Contour
	{
		public PolyLine3d Path { get; set; }
		public List<double> Heights { get; set; }
		public List<List<double>> Rings { get; set; }
		public List<double> Angles { get; set; }

		public Contour(PolyLine3d path, List<double> heights, List<List<double>> rings, List<double> angles)
		{
			this.Path = path;
			this.Heights = heights;
			this.Rings = rings;
			this.Angles = angles;
		}
	}

	/// <summary>
	/// The machine values a G-code program is written with. The constructor's seven values fill
	/// <see cref="Left"/> (travel feed), <see cref="Top"/>, <see cref="Inset"/> (lift at a path's end),
	/// <see cref="Height"/>, <see cref="Length"/>, <see cref="Gap"/> and <see cref="Offset"/> in that order;
	/// the lift moves at the travel feed (<see cref="Clearance"/>); <see cref="Thickness"/> and
	/// <see cref="Spacing"/> scale a path's first extrusion and its retraction; <see cref="Depth"/> is
	/// written in the header.
	/// </summary>
	public class Options
	{
		public double Left { get; set; }
		public double Top { get; set; }
		public double Inset { get; set; }
		public double Height { get; set; }
		public double Length { get; set; }
		public double Gap { get; set; }
		public double Offset { get; set; }
		public double Clearance { get; set; }
		public double Thickness { get; set; } = 1;
		public double Spacing { get; set; } = 1;
		public double Depth { get; set; }

		public Options(double left, double top, double inset, double height, double length, double gap, double offset)
		{
			this.Left = left;
			this.Top = top;
			this.Inset = inset;
			this.Height = height;
			this.Length = length;
			this.Gap = gap;
			this.Offset = offset;
			this.Clearance = left;
		}
	}

	/// <summary>
	/// The G-code written for a set of paths: header (labels), moves (warnings) and footer (notes)
	/// lines, the path travelled, the material per extruder and the extents of the moves.
	/// </summary>
	public class Report
	{
		private int count;

		public List<string> Labels { get; set; } = new List<string>();
		public List<string> Warnings { get; set; } = new List<string>();
		public List<string> Notes { get; set; } = new List<string>();
		public PolyLine3d Outline { get; set; } = new PolyLine3d();
		public List<Vector3d> Vertices { get; set; } = new List<Vector3d>();
		public List<int> Indices { get; set; } = new List<int>();
		public List<double> Histogram { get; set; } = new List<double>();
		public double MinValue { get; set; }
		public double MaxValue { get; set; }
		public double Mean { get; set; }
		public double Deviation { get; set; }

		/// <summary>
		/// The number of extruders; setting it sizes <see cref="Histogram"/>.
		/// </summary>
		public int Count
		{
			get => this.count;
			set
			{
				this.count = value;
				while (this.Histogram.Count < value)
				{
					this.Histogram.Add(0);
				}
			}
		}
	}
}
