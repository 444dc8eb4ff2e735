/*
 * Turns tool paths carrying per-point material values into output text lines and preview geometry
 * for one of four machine strategies. BuildPaths packs the raw per-point lists into contours and
 * splits each input value into four fractions. Create picks the PrintStrategy subclass that maps
 * those fractions onto extruder columns. BuildGCode shifts every path, then calls AppendLayer for
 * each contour; that call fills the report's move lines, preview vertices, extents and per-column
 * Histogram totals. Only after all layers does EmitStart write header lines from those totals,
 * putting the start moves at the front of the geometry, and EmitEnd append trailing lines.
 * FormatTime estimates duration from segment lengths.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

using g4;

using App.Text;

namespace App.Meshing {
	/// <summary>
	/// Holds the factory, the strategy classes and the static build helpers that drive them.
	/// </summary>
	public static class GCodeGenerator {

		/// <summary>
		/// Passing this as the extruder makes the strategy constructor fall back to its default
		/// extruder. SupportStrategy also uses it as a layout key.
		/// </summary>
		public const int NoExtruder = -1;

		/// <summary>
		/// These enum numbers are only used to choose a class in Create; the strategies pass their
		/// own Kind numbers (1, 2, 3 and 5) to the base constructor, and ToolLabel prints those.
		/// </summary>
		public enum StrategyKind {
			Standard = 0,
			Support = 1,
			Infill = 2,
			Perimeter = 4,
		}

		// creates the strategy of a given kind, filling in the default extruder names
		public static PrintStrategy Create(StrategyKind kind, int extruder = NoExtruder, string[]? extruders = null) {
			// Of the defined kinds only Infill reaches this branch, and it gets just two names.
			// Its constructor then matches only the Header and Footer labels, so ActiveExtruders
			// holds two entries. A value outside the enum also lands here, then throws at the
			// default case below.
			if (extruders == null && kind != StrategyKind.Standard && kind != StrategyKind.Support && kind != StrategyKind.Perimeter) {
				extruders = new string[2] { TraceData.Messages.Header, TraceData.Messages.Footer };
			}
			else if (extruders == null && kind == StrategyKind.Standard) {
				// Standard gets all four names, so all four of its labels become active.
				extruders = new string[4] { TraceData.Messages.Header, TraceData.Messages.Footer, TraceData.Messages.Title, TraceData.Messages.Caption };
			}
			else if (extruders == null && kind == StrategyKind.Support) {
				// Support gets the three names its three-label layouts use; a name with no label
				// would make the base constructor throw.
				extruders = new string[3] { TraceData.Messages.Header, TraceData.Messages.Footer, TraceData.Messages.Caption };
			}
			else if (extruders == null && kind == StrategyKind.Perimeter) {
				// Perimeter, like Standard, gets all four names.
				extruders = new string[4] { TraceData.Messages.Header, TraceData.Messages.Footer, TraceData.Messages.Title, TraceData.Messages.Caption };
			}
			// When null was passed, every defined kind has a name array by this point, which is
			// why the null-forgiving operator is used below.
			switch (kind) {
				case StrategyKind.Standard:
				return new StandardStrategy(extruder, extruders!);
				case StrategyKind.Support:
				return new SupportStrategy(extruder, extruders!);
				case StrategyKind.Infill:
				return new InfillStrategy(extruder, extruders!);
				case StrategyKind.Perimeter:
				return new PerimeterStrategy(extruder, extruders!);
				default:
				throw new Exception(StringTable.CachedText148() + kind);
			}
		}

		// base class for machines
		public abstract class PrintStrategy {
			/// <summary>
			/// Set by each subclass to its own number and printed by ToolLabel.
			/// </summary>
			public readonly int Kind;
			// the extruding extruder, either given as an input or set to the default
			public readonly int ExtruderIndex;
			/// <summary>
			/// The extruder used when the caller passes NoExtruder.
			/// </summary>
			public readonly int DefaultExtruder;
			// list of all extruders supported on a machine
			public readonly int[] ExtruderIndices;
			/// <summary>
			/// Holds the labels whose Text appeared in the given extruder names, kept in the
			/// subclass's label order. MapWeights relies on that order.
			/// </summary>
			public readonly List<TraceData.Label> ActiveExtruders;
			/// <summary>
			/// One more than the highest Column among active labels, so a column with no active
			/// label still gets a slot. This sizes every value list, and BuildGCode copies it into
			/// the report's Count.
			/// </summary>
			public readonly int ExtruderCount;

			public abstract TraceData.Report EmitStart(TraceData.Report output, TraceData.Options machineData, Vector3d offset);
			public abstract TraceData.Report EmitEnd(TraceData.Report output, TraceData.Options machineData, Vector3d offset);

			/// <summary>
			/// Resolves and checks the extruder, then matches the names against the subclass's
			/// labels. Any name that no label uses is an error.
			/// </summary>
			protected PrintStrategy(int kind, int extruder, int defaultExtruder, int[] extruderIndices, string[] extruderNames, TraceData.Label[] labels) {
				Kind = kind;
				// For example, an InfillStrategy built with NoExtruder resolves to its default 2,
				// which its allowed set {0, 1, 2} contains.
				ExtruderIndex = extruder == GCodeGenerator.NoExtruder ? defaultExtruder : extruder;
				DefaultExtruder = defaultExtruder;
				ExtruderIndices = extruderIndices;
				// An extruder outside the allowed set throws; for example, StandardStrategy
				// accepts only 16. The message shows the argument as passed, not the resolved
				// value.
				if (!ExtruderIndices.Contains(ExtruderIndex)) {
					throw new Exception(StringTable.CachedText252() + extruder + StringTable.CachedText253());
				}
				ActiveExtruders = new List<TraceData.Label>();
				// Each matched name is removed once, so a second label with the same Text finds no
				// copy left and stays inactive. A name given twice needs two labels with that
				// Text.
				List<string> remaining = new List<string>(extruderNames);
				for (int k = 0; k < labels.Length; k++) {
					if (remaining.Remove(labels[k].Text)) {
						ActiveExtruders.Add(labels[k]);
					}
				}
				// Only active labels count, so with Infill's two default names the count comes
				// from the Header and Footer columns alone.
				ExtruderCount = ActiveExtruders.MaxBy((label) => label.Column)!.Column + 1;
				// Names left over after the label pass matched no label. They are joined into the
				// exception message.
				if (remaining.Count > 0) {
					throw new Exception(StringTable.CachedText254() + string.Join(StringTable.CachedText36(), remaining));
				}
			}

			// writes the extrusion values for the start of a path
			public TraceData.Report AppendLinear(TraceData.Report output, TraceData.Contour point, TraceData.Options machineData) {
				// Reads the material values at the path's first vertex, so this line describes the
				// state before the first segment.
				List<double> weights = this.MapWeights(point.Rings[0]);
				List<string> values = new List<string>();
				// Pre-fills every column with a fixed text, so columns with no active label still
				// print and the joined line always has ExtruderCount fields.
				GCodeGenerator.AddRepeated(values, StringTable.CachedText255(), ExtruderCount);
				for (int m = 0; m < ActiveExtruders.Count; m++) {
					TraceData.Label label = ActiveExtruders[m];
					// Only labels without a Limit get a real amount, weight times Thickness.
					// Limited labels print zero, and both Histogram updates below then add
					// nothing.
					double amount = label.Limit == null ? weights[label.Column] * machineData.Thickness : 0;
					values[label.Column] = amount.ToString(StringTable.CachedText256());
					// Histogram keeps a running per-column total across all paths. EmitStart later
					// scales it and prints it.
					output.Histogram[label.Column] += amount;
					if (label.Limit != null) {
						output.Histogram[label.Limit.Value] -= amount;
					}
				}
				// The joined values are added to Warnings as one line, after the fixed lines
				// AppendLayer writes before this call.
				string joined = string.Join(StringTable.CachedText257(), values);
				output.Warnings.Add(StringTable.CachedText258() + joined);
				return output;
			}

			// writes a move with extrusion values and feed rate for each segment of a path
			public TraceData.Report AppendSegments(TraceData.Report output, TraceData.Contour point, TraceData.Options machineData) {
				// Holds one weight list per vertex. Entry l is used for the move that ends at
				// vertex l+1.
				List<List<double>> weights = this.ComputeLayerWeights(point);
				// A path with n vertices gives n-1 moves. The first vertex is not emitted here
				// because AppendLayer has already moved to it.
				for (int l = 0; l < point.Path.VertexCount - 1; l++) {
					List<string> values = new List<string>();
					GCodeGenerator.AddRepeated(values, StringTable.CachedText259(), ExtruderCount);
					for (int n = 0; n < ActiveExtruders.Count; n++) {
						TraceData.Label label = ActiveExtruders[n];
						// Unlike AppendLinear, limited labels print their real scaled weight here,
						// and the same amount is moved out of their Limit column's total.
						values[label.Column] = weights[l][label.Column].ToString(StringTable.CachedText256());
						output.Histogram[label.Column] += weights[l][label.Column];
						if (label.Limit != null) {
							output.Histogram[label.Limit.Value] -= weights[l][label.Column];
						}
					}
					string joined = string.Join(StringTable.CachedText257(), values);
					Vector3d vertex = point.Path[l + 1];
					// The last field is Angles at the target vertex times 60, formatted like the
					// other rate values in this file.
					output.Warnings.Add(StringTable.CachedText260() + vertex.x.ToString(StringTable.CachedText261()) + StringTable.CachedText262() + vertex.y.ToString(StringTable.CachedText261()) + StringTable.CachedText263() + vertex.z.ToString(StringTable.CachedText261()) + StringTable.CachedText264() + joined + StringTable.CachedText265() + (point.Angles[l + 1] * 60).ToString(StringTable.CachedText266()));
					output.Outline.AppendVertex(vertex);
					output.Vertices.Add(new Vector3d(vertex.x, vertex.y, vertex.z));
					// Marks these vertices with 1; the approach, lift and start/end points added
					// elsewhere are marked with 0.
					output.Indices.Add(1);
					// The running extents are kept in oddly named fields: MinValue holds the
					// largest x, MaxValue the largest y, Mean the smallest z and Deviation the
					// largest z. EmitStart prints them.
					output.MinValue = Math.Max(output.MinValue, vertex.x);
					output.MaxValue = Math.Max(output.MaxValue, vertex.y);
					output.Mean = Math.Min(output.Mean, vertex.z);
					output.Deviation = Math.Max(output.Deviation, vertex.z);
				}
				return output;
			}

			// writes the retraction at the end of a path
			public TraceData.Report AppendRetraction(TraceData.Report output, TraceData.Contour point, TraceData.Options machineData) {
				// Reads the material values at the last vertex, the mirror of AppendLinear.
				List<double> weights = this.MapWeights(point.Rings[point.Rings.Count - 1]);
				List<string> values = new List<string>();
				GCodeGenerator.AddRepeated(values, StringTable.CachedText255(), ExtruderCount);
				for (int m = 0; m < ActiveExtruders.Count; m++) {
					TraceData.Label label = ActiveExtruders[m];
					// Amounts are negative, weight times Spacing. Limited labels get zero again,
					// so their Histogram updates change nothing.
					double amount = label.Limit == null ? -1 * weights[label.Column] * machineData.Spacing : 0;
					values[label.Column] = amount.ToString(StringTable.CachedText256());
					output.Histogram[label.Column] += amount;
					if (label.Limit != null) {
						output.Histogram[label.Limit.Value] -= amount;
					}
				}
				string joined = string.Join(StringTable.CachedText257(), values);
				output.Warnings.Add(StringTable.CachedText260() + point.Path.End.x.ToString(StringTable.CachedText261()) + StringTable.CachedText262() + point.Path.End.y.ToString(StringTable.CachedText261()) + StringTable.CachedText263() + point.Path.End.z.ToString(StringTable.CachedText261()) + StringTable.CachedText264() + joined);
				// Only the Outline gets this point; Vertices and Indices are left unchanged here.
				output.Outline.AppendVertex(point.Path.End);
				return output;
			}

			// writes the approach, the path itself and the lift off for one path
			public TraceData.Report AppendLayer(TraceData.Report output, TraceData.Contour point, TraceData.Options machineData) {
				// Raises the running maxima of z, x and y to the path's start point before the
				// approach, so the travel height below is above this start as well.
				if (point.Path[0][2] > output.Deviation) {
					output.Deviation = point.Path[0][2];
				}
				if (point.Path[0][0] > output.MinValue) {
					output.MinValue = point.Path[0][0];
				}
				if (point.Path[0][1] > output.MaxValue) {
					output.MaxValue = point.Path[0][1];
				}
				// Travel line at 10 above the highest z seen so far; for example, with Deviation 5
				// the approach runs at z 15. Its rate is Left times 60.
				output.Warnings.Add(StringTable.CachedText260() + point.Path[0][0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + point.Path[0][1].ToString(StringTable.CachedText261()) + StringTable.CachedText263() + (output.Deviation + 10).ToString(StringTable.CachedText261()) + StringTable.CachedText265() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, point.Path[0][0], point.Path[0][1], output.Deviation + 10);
				output.Vertices.Add(new Vector3d(point.Path[0][0], point.Path[0][1], output.Deviation + 10));
				output.Indices.Add(0);
				// Then a line straight down to the real start point, at the same rate.
				output.Warnings.Add(StringTable.CachedText260() + point.Path[0][0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + point.Path[0][1].ToString(StringTable.CachedText261()) + StringTable.CachedText263() + point.Path[0][2].ToString(StringTable.CachedText261()) + StringTable.CachedText265() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				output.Outline.AppendVertex(point.Path[0]);
				output.Vertices.Add(new Vector3d(point.Path[0]));
				output.Indices.Add(0);
				output.Warnings.Add(StringTable.CachedText267());
				output.Warnings.Add(StringTable.CachedText268());
				// The order here is fixed: the start amounts, a block of settings lines, all
				// segment moves, fixed lines, then the retraction. Moving these steps would change
				// the order of lines in Warnings.
				this.AppendLinear(output, point, machineData);
				output.Warnings.Add(StringTable.CachedText269());
				// Height, Length, Gap, Offset and Top from the options are only printed, not used
				// in any geometry.
				output.Warnings.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText261()));
				output.Warnings.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText261()));
				output.Warnings.Add(StringTable.CachedText272() + machineData.Top.ToString(StringTable.CachedText266()));
				output.Warnings.Add(StringTable.CachedText269());
				this.AppendSegments(output, point, machineData);
				output.Warnings.Add(StringTable.CachedText269());
				output.Warnings.Add(StringTable.CachedText267());
				output.Warnings.Add(StringTable.CachedText268());
				output.Warnings.Add(StringTable.CachedText273());
				this.AppendRetraction(output, point, machineData);
				output.Warnings.Add(StringTable.CachedText269());
				output.Warnings.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText266()));
				output.Warnings.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText266()));
				output.Warnings.Add(StringTable.CachedText274());
				// The first lift goes Inset above the path's end, at Clearance times 60.
				double q = point.Path.End.z + machineData.Inset;
				output.Warnings.Add(StringTable.CachedText260() + point.Path.End.x.ToString(StringTable.CachedText261()) + StringTable.CachedText262() + point.Path.End.y.ToString(StringTable.CachedText261()) + StringTable.CachedText263() + q.ToString(StringTable.CachedText261()) + StringTable.CachedText265() + (machineData.Clearance * 60).ToString(StringTable.CachedText261()));
				output.Vertices.Add(new Vector3d(point.Path.End.x, point.Path.End.y, q));
				output.Indices.Add(0);
				// Computed after AppendSegments has raised Deviation to this path's highest z, so
				// the final lift clears every point printed so far.
				double r = output.Deviation + 10;
				output.Warnings.Add(StringTable.CachedText260() + point.Path.End.x.ToString(StringTable.CachedText261()) + StringTable.CachedText262() + point.Path.End.y.ToString(StringTable.CachedText261()) + StringTable.CachedText263() + r.ToString(StringTable.CachedText261()) + StringTable.CachedText265() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, point.Path.End.x, point.Path.End.y, r);
				output.Vertices.Add(new Vector3d(point.Path.End.x, point.Path.End.y, r));
				output.Indices.Add(0);
				output.Warnings.Add(StringTable.CachedText13());
				return output;
			}

			/// <summary>
			/// Joins the subclass Kind number with the resolved extruder index, so NoExtruder never
			/// appears here.
			/// </summary>
			public string ToolLabel() {
				return this.Kind.ToString() + StringTable.CachedText220() + this.ExtruderIndex.ToString(StringTable.CachedText275());
			}

			// finds the weight of each segment in a path
			public List<double> ComputeSegmentWeights(TraceData.Contour contour) {
				List<double> weights = new List<double>();
				for (int f = 0; f < contour.Heights.Count - 1; f++) {
					weights.Add((contour.Heights[f] * contour.Path[f].Distance(contour.Path[f + 1])) / 50);
				}
				weights.Add(weights.Last());
				return weights;
			}

			/// <summary>
			/// Maps ring g onto columns and scales each active column by segment weight g. This
			/// includes what a Limit added into that column. A final copy of the last entry is
			/// appended, so the list has one entry more than Heights.
			/// </summary>
			public List<List<double>> ComputeLayerWeights(TraceData.Contour contour) {
				List<List<double>> result = new List<List<double>>();
				List<double> segmentWeights = this.ComputeSegmentWeights(contour);
				for (int g = 0; g < segmentWeights.Count; g++) {
					List<double> weights = this.MapWeights(contour.Rings[g]);
					for (int i = 0; i < ActiveExtruders.Count; i++) {
						TraceData.Label label = ActiveExtruders[i];
						weights[label.Column] *= segmentWeights[g];
					}
					result.Add(weights);
				}
				// The appended entry is the same list object as the one before it, not a copy.
				result.Add(result.Last());
				return result;
			}

			// maps the material values onto the extruders
			public List<double> MapWeights(List<double> values) {
				List<double> weights = new List<double>();
				// Columns with no active label stay zero.
				GCodeGenerator.AddRepeated(weights, 0d, this.ExtruderCount);
				for (int f = 0; f < ActiveExtruders.Count; f++) {
					TraceData.Label label = ActiveExtruders[f];
					// This is an assignment, so a label written later replaces anything added
					// earlier to its column. The layouts list Header and Footer before the labels
					// whose Limit points at columns 0 and 1, so the additions come after.
					weights[label.Column] = values[label.Row] * label.Scale;
					if (label.Limit != null) {
						weights[label.Limit.Value] += values[label.Row];
					}
				}
				return weights;
			}

		}



		/// <summary>
		/// Machine kind 1, which accepts only extruder 16 and uses all four labels.
		/// </summary>
		public class StandardStrategy : PrintStrategy {
			public StandardStrategy(int extruder, string[] extruders) : base(1, extruder, 16, new int[] { 16 }, extruders, new TraceData.Label[] {
				new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null),
				new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null),
				new TraceData.Label(TraceData.Messages.Title, 2, 2, 1, 0),
				new TraceData.Label(TraceData.Messages.Caption, 3, 3, 1, 1)
			}) { }


			/// <summary>
			/// Must run once, after every AppendLayer, because it reads the final extents and
			/// Histogram totals.
			/// </summary>
			public override TraceData.Report EmitStart(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Labels.Add(StringTable.CachedText351() + output.MinValue.ToString(StringTable.CachedText261()) + StringTable.CachedText352() + output.MaxValue.ToString(StringTable.CachedText261()) + StringTable.CachedText353() + (1 * output.Mean).ToString(StringTable.CachedText261()));
				// Four scale entries, so output.Count above four would go past the end of this
				// list in the loop.
				List<(string, double)> scales = new List<(string, double)>() {
					(StringTable.CachedText247(), 0.05),
					(StringTable.CachedText248(), 0.05),
					(StringTable.CachedText354(), 0.05),
					(StringTable.CachedText250(), 0.05)
				};
				string header = StringTable.CachedText355();
				// Scales Histogram in place. Calling this method twice would scale the totals
				// twice.
				for (int j = 0; j < output.Count; j++) {
					output.Histogram[j] *= scales[j].Item2;
					if (j > 0) {
						header += StringTable.CachedText36();
					}
					header += output.Histogram[j].ToString(StringTable.CachedText261()) + StringTable.CachedText356() + scales[j].Item1;
				}
				output.Labels.Add(header);
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText357() + ToolLabel() + StringTable.CachedText358());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText359());
				output.Labels.Add(StringTable.CachedText360());
				output.Labels.Add(StringTable.CachedText361());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText362() + ToolLabel() + StringTable.CachedText363());
				output.Labels.Add(StringTable.CachedText364());
				output.Labels.Add(StringTable.CachedText365());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText366());
				output.Labels.Add(StringTable.CachedText367());
				output.Labels.Add(StringTable.CachedText368());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText369() + output.MinValue.ToString(StringTable.CachedText370()) + StringTable.CachedText371());
				output.Labels.Add(StringTable.CachedText372());
				output.Labels.Add(StringTable.CachedText373());
				output.Labels.Add(StringTable.CachedText369() + output.MaxValue.ToString(StringTable.CachedText370()) + StringTable.CachedText374());
				output.Labels.Add(StringTable.CachedText375());
				output.Labels.Add(StringTable.CachedText376());
				output.Labels.Add(StringTable.CachedText369() + output.Mean.ToString(StringTable.CachedText370()) + StringTable.CachedText377());
				output.Labels.Add(StringTable.CachedText378());
				output.Labels.Add(StringTable.CachedText379());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText380());
				output.Labels.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText257() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText257() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText381() + machineData.Top.ToString() + StringTable.CachedText382());
				output.Labels.Add(StringTable.CachedText383());
				output.Labels.Add(StringTable.CachedText384());
				output.Labels.Add(StringTable.CachedText385() + machineData.Depth.ToString(StringTable.CachedText370()));
				output.Labels.Add(StringTable.CachedText386());
				output.Labels.Add(StringTable.CachedText387());
				output.Labels.Add(StringTable.CachedText388());
				output.Labels.Add(StringTable.CachedText389());
				output.Labels.Add(StringTable.CachedText390());
				// The offset is the first path's first vertex, as passed by BuildGCode, so this
				// moves to where the first path starts.
				output.Labels.Add(StringTable.CachedText260() + offset[0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + offset[1].ToString(StringTable.CachedText261()) + StringTable.CachedText391() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText13());
				// Inserted at indices 0 and 1, so the preview starts at the origin, then the
				// offset, ahead of the path geometry added earlier. All four insertions keep
				// Vertices and Indices the same length.
				GeometryExtensions.InsertVertex(output.Outline, 0, new Vector3d(0, 0, 0));
				GeometryExtensions.InsertVertex(output.Outline, 1, new Vector3d(offset[0], offset[1], 0));
				output.Vertices.Insert(0, new Vector3d(0, 0, 0));
				output.Indices.Insert(0, 0);
				output.Vertices.Insert(1, new Vector3d(offset[0], offset[1], 0));
				output.Indices.Insert(1, 0);
				return output;
			}

			/// <summary>
			/// Writes to Notes, not Labels, and adds the offset point, then the origin, at the end
			/// of the geometry. BuildGCode passes the last path's last vertex as offset.
			/// </summary>
			public override TraceData.Report EmitEnd(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Notes.Add(StringTable.CachedText269());
				output.Notes.Add(StringTable.CachedText392());
				output.Notes.Add(StringTable.CachedText393() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, offset.x, offset.y, 0);
				output.Vertices.Add(new Vector3d(offset.x, offset.y, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText394() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, 0);
				output.Vertices.Add(new Vector3d(0, 0, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText267());
				output.Notes.Add(StringTable.CachedText268());
				output.Notes.Add(StringTable.CachedText395());
				output.Notes.Add(StringTable.CachedText386());
				output.Notes.Add(StringTable.CachedText396());
				output.Notes.Add(StringTable.CachedText397());
				output.Notes.Add(StringTable.CachedText269());
				output.Notes.Add(StringTable.CachedText398());
				output.Notes.Add(StringTable.CachedText13());
				output.Notes.Add(StringTable.CachedText399());
				output.Notes.Add(StringTable.CachedText400());
				output.Notes.Add(StringTable.CachedText13());
				return output;
			}
		}



		/// <summary>
		/// Machine kind 2, whose three-label layout is chosen by extruder number.
		/// </summary>
		public class SupportStrategy : PrintStrategy {
			/// <summary>
			/// The keys double as the allowed extruders. Layouts 13 and 14 differ only in the third
			/// label's scale factor, and the NoExtruder entry matches 14.
			/// </summary>
			private static Dictionary<int, TraceData.Label[]> ExtruderLayouts = new Dictionary<int, TraceData.Label[]>() {
				{ 13,
					new TraceData.Label[] { new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null), new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null), new TraceData.Label(TraceData.Messages.Caption, 3, 2, 1.6666666666666667, 1) } },
				{ 14,
					new TraceData.Label[] { new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null), new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null), new TraceData.Label(TraceData.Messages.Caption, 3, 2, 1, 1) } },
				{ GCodeGenerator.NoExtruder,
					new TraceData.Label[] { new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null), new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null), new TraceData.Label(TraceData.Messages.Caption, 3, 2, 1, 1) } }
			};

			/// <summary>
			/// The layout is looked up with the raw argument, before the base resolves it.
			/// NoExtruder therefore takes the -1 entry, and a key not in the table throws
			/// KeyNotFoundException before the base check runs.
			/// </summary>
			public SupportStrategy(int extruder, string[] extruders) : base(2, extruder, 14, ExtruderLayouts.Keys.ToArray(), extruders, ExtruderLayouts[extruder]) { }


			/// <summary>
			/// ExtruderIndex is resolved here, 14 when NoExtruder was passed, so the lookup below
			/// always finds a key.
			/// </summary>
			public override TraceData.Report EmitStart(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Labels.Add(StringTable.CachedText351() + output.MinValue.ToString(StringTable.CachedText261()) + StringTable.CachedText352() + output.MaxValue.ToString(StringTable.CachedText261()) + StringTable.CachedText353() + (1 * output.Mean).ToString(StringTable.CachedText261()));
				// Only three scale entries, so output.Count above three would go past the end of
				// this list. The third factor divides 0.05 by the layout's third scale: 0.05 /
				// 1.6666666666666667 = 0.03 for extruder 13, and 0.05 for 14.
				List<(string, double)> scales = new List<(string, double)>() {
					(StringTable.CachedText247(), 0.05),
					(StringTable.CachedText248(), 0.05),
					(StringTable.CachedText250(), 0.05 / ExtruderLayouts[ExtruderIndex][2].Scale)
				};
				string header = StringTable.CachedText355();
				for (int j = 0; j < output.Count; j++) {
					output.Histogram[j] *= scales[j].Item2;
					if (j > 0) {
						header += StringTable.CachedText36();
					}
					header += output.Histogram[j].ToString(StringTable.CachedText261()) + StringTable.CachedText356() + scales[j].Item1;
				}
				output.Labels.Add(header);
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText357() + ToolLabel() + StringTable.CachedText401());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText359());
				output.Labels.Add(StringTable.CachedText360());
				output.Labels.Add(StringTable.CachedText361());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText402());
				output.Labels.Add(StringTable.CachedText403());
				output.Labels.Add(StringTable.CachedText404());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText362() + ToolLabel() + StringTable.CachedText363());
				output.Labels.Add(StringTable.CachedText364());
				output.Labels.Add(StringTable.CachedText365());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText366());
				output.Labels.Add(StringTable.CachedText367());
				output.Labels.Add(StringTable.CachedText368());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText369() + output.MinValue.ToString(StringTable.CachedText370()) + StringTable.CachedText371());
				output.Labels.Add(StringTable.CachedText372());
				output.Labels.Add(StringTable.CachedText373());
				output.Labels.Add(StringTable.CachedText369() + output.MaxValue.ToString(StringTable.CachedText370()) + StringTable.CachedText374());
				output.Labels.Add(StringTable.CachedText375());
				output.Labels.Add(StringTable.CachedText376());
				output.Labels.Add(StringTable.CachedText369() + output.Mean.ToString(StringTable.CachedText370()) + StringTable.CachedText377());
				output.Labels.Add(StringTable.CachedText378());
				output.Labels.Add(StringTable.CachedText379());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText405());
				output.Labels.Add(StringTable.CachedText406());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText407());
				output.Labels.Add(StringTable.CachedText408());
				output.Labels.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText257() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText257() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText383());
				output.Labels.Add(StringTable.CachedText384());
				output.Labels.Add(StringTable.CachedText385() + machineData.Depth.ToString(StringTable.CachedText370()));
				output.Labels.Add(StringTable.CachedText390());
				output.Labels.Add(StringTable.CachedText260() + offset[0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + offset[1].ToString(StringTable.CachedText261()) + StringTable.CachedText391() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText13());
				GeometryExtensions.InsertVertex(output.Outline, 0, new Vector3d(0, 0, 0));
				GeometryExtensions.InsertVertex(output.Outline, 1, new Vector3d(offset[0], offset[1], 0));
				output.Vertices.Insert(0, new Vector3d(0, 0, 0));
				output.Indices.Insert(0, 0);
				output.Vertices.Insert(1, new Vector3d(offset[0], offset[1], 0));
				output.Indices.Insert(1, 0);
				return output;
			}

			/// <summary>
			/// Same return moves as the other strategies, with a different set of closing lines.
			/// </summary>
			public override TraceData.Report EmitEnd(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Notes.Add(StringTable.CachedText269());
				output.Notes.Add(StringTable.CachedText409());
				output.Notes.Add(StringTable.CachedText393() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, offset.x, offset.y, 0);
				output.Vertices.Add(new Vector3d(offset.x, offset.y, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText394() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, 0);
				output.Vertices.Add(new Vector3d(0, 0, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText267());
				output.Notes.Add(StringTable.CachedText268());
				output.Notes.Add(StringTable.CachedText395());
				output.Notes.Add(StringTable.CachedText269());
				output.Notes.Add(StringTable.CachedText13());
				output.Notes.Add(StringTable.CachedText399());
				output.Notes.Add(StringTable.CachedText410());
				output.Notes.Add(StringTable.CachedText411());
				output.Notes.Add(StringTable.CachedText412());
				output.Notes.Add(StringTable.CachedText413());
				// This extra point goes into Outline only, not into Vertices or Indices.
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, -1);
				return output;
			}
		}



		/// <summary>
		/// Machine kind 3, with extruders 0, 1 and 2 and default 2.
		/// </summary>
		public class InfillStrategy : PrintStrategy {
			public InfillStrategy(int extruder, string[] extruders) : base(3, extruder, 2, new int[] { 0, 1, 2 }, extruders, new TraceData.Label[] {
				new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null),
				new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null),
				new TraceData.Label(TraceData.Messages.Title, 2, 2, 1, 0),
				new TraceData.Label(TraceData.Messages.Caption, 3, 3, 1, 1)
			}) { }


			public override TraceData.Report EmitStart(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Labels.Add(StringTable.CachedText351() + output.MinValue.ToString(StringTable.CachedText261()) + StringTable.CachedText352() + output.MaxValue.ToString(StringTable.CachedText261()) + StringTable.CachedText353() + (1 * output.Mean).ToString(StringTable.CachedText261()));
				List<(string, double)> scales = new List<(string, double)>() {
					(StringTable.CachedText247(), 0.05),
					(StringTable.CachedText248(), 0.05),
					(StringTable.CachedText249(), 0.05),
					(StringTable.CachedText250(), 0.05)
				};
				string header = StringTable.CachedText355();
				for (int j = 0; j < output.Count; j++) {
					output.Histogram[j] *= scales[j].Item2;
					if (j > 0) {
						header += StringTable.CachedText36();
					}
					header += output.Histogram[j].ToString(StringTable.CachedText261()) + StringTable.CachedText356() + scales[j].Item1;
				}
				output.Labels.Add(header);
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText357() + ToolLabel() + StringTable.CachedText414());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText359());
				output.Labels.Add(StringTable.CachedText360());
				output.Labels.Add(StringTable.CachedText361());
				output.Labels.Add(StringTable.CachedText13());
				// Extruder 2 skips this block and the matching ones below; extruders 0 and 1
				// include them.
				if (ExtruderIndex != 2) {
					output.Labels.Add(StringTable.CachedText402());
					output.Labels.Add(StringTable.CachedText403());
					output.Labels.Add(StringTable.CachedText404());
					output.Labels.Add(StringTable.CachedText13());
				}
				output.Labels.Add(StringTable.CachedText362() + ToolLabel() + StringTable.CachedText363());
				output.Labels.Add(StringTable.CachedText364());
				output.Labels.Add(StringTable.CachedText365());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText366());
				output.Labels.Add(StringTable.CachedText367());
				output.Labels.Add(StringTable.CachedText368());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText369() + output.MinValue.ToString(StringTable.CachedText370()) + StringTable.CachedText371());
				output.Labels.Add(StringTable.CachedText372());
				output.Labels.Add(StringTable.CachedText373());
				output.Labels.Add(StringTable.CachedText369() + output.MaxValue.ToString(StringTable.CachedText370()) + StringTable.CachedText374());
				output.Labels.Add(StringTable.CachedText375());
				output.Labels.Add(StringTable.CachedText376());
				output.Labels.Add(StringTable.CachedText369() + output.Mean.ToString(StringTable.CachedText370()) + StringTable.CachedText377());
				output.Labels.Add(StringTable.CachedText378());
				output.Labels.Add(StringTable.CachedText379());
				output.Labels.Add(StringTable.CachedText13());
				// Only extruders 0 and 1 get a line here, and each gets a different one; extruder
				// 2 gets none.
				if (ExtruderIndex == 0) {
					output.Labels.Add(StringTable.CachedText415());
				}
				else if (ExtruderIndex == 1) {
					output.Labels.Add(StringTable.CachedText416());
				}
				if (ExtruderIndex != 2) {
					output.Labels.Add(StringTable.CachedText406());
					output.Labels.Add(StringTable.CachedText13());
					output.Labels.Add(StringTable.CachedText407());
				}
				output.Labels.Add(StringTable.CachedText408());
				output.Labels.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText383());
				output.Labels.Add(StringTable.CachedText384());
				output.Labels.Add(StringTable.CachedText385() + machineData.Depth.ToString(StringTable.CachedText370()));
				output.Labels.Add(StringTable.CachedText390());
				output.Labels.Add(StringTable.CachedText260() + offset[0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + offset[1].ToString(StringTable.CachedText261()) + StringTable.CachedText391() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText13());
				GeometryExtensions.InsertVertex(output.Outline, 0, new Vector3d(0, 0, 0));
				GeometryExtensions.InsertVertex(output.Outline, 1, new Vector3d(offset[0], offset[1], 0));
				output.Vertices.Insert(0, new Vector3d(0, 0, 0));
				output.Indices.Insert(0, 0);
				output.Vertices.Insert(1, new Vector3d(offset[0], offset[1], 0));
				output.Indices.Insert(1, 0);
				return output;
			}

			public override TraceData.Report EmitEnd(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				// As in EmitStart, extruder 2 drops these lines and the closing block below.
				if (ExtruderIndex != 2) {
					output.Notes.Add(StringTable.CachedText269());
					output.Notes.Add(StringTable.CachedText409());
				}
				output.Notes.Add(StringTable.CachedText393() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, offset.x, offset.y, 0);
				output.Vertices.Add(new Vector3d(offset.x, offset.y, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText394() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, 0);
				output.Vertices.Add(new Vector3d(0, 0, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText267());
				output.Notes.Add(StringTable.CachedText268());
				output.Notes.Add(StringTable.CachedText395());
				output.Notes.Add(StringTable.CachedText13());
				if (ExtruderIndex != 2) {
					output.Notes.Add(StringTable.CachedText269());
					output.Notes.Add(StringTable.CachedText13());
					output.Notes.Add(StringTable.CachedText399());
					output.Notes.Add(StringTable.CachedText410());
					output.Notes.Add(StringTable.CachedText411());
					// Within the non-2 block, extruder 0 gets one closing line; extruder 1 falls
					// to the else.
					if (ExtruderIndex == 0) {
						output.Notes.Add(StringTable.CachedText417());
					}
					else {
						output.Notes.Add(StringTable.CachedText418());
					}
					output.Notes.Add(StringTable.CachedText413());
				}
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, -1);
				return output;
			}
		}



		/// <summary>
		/// Machine kind 5, with extruders 0, 2 and 3 and default 2.
		/// </summary>
		public class PerimeterStrategy : PrintStrategy {
			public PerimeterStrategy(int extruder, string[] extruders) : base(5, extruder, 2, new int[] { 0, 2, 3 }, extruders, new TraceData.Label[] {
				new TraceData.Label(TraceData.Messages.Header, 0, 0, 1, null),
				new TraceData.Label(TraceData.Messages.Footer, 1, 1, 1, null),
				new TraceData.Label(TraceData.Messages.Title, 2, 2, 1, 0),
				new TraceData.Label(TraceData.Messages.Caption, 3, 3, 1, 1)
			}) { }


			public override TraceData.Report EmitStart(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Labels.Add(StringTable.CachedText351() + output.MinValue.ToString(StringTable.CachedText261()) + StringTable.CachedText352() + output.MaxValue.ToString(StringTable.CachedText261()) + StringTable.CachedText353() + (1 * output.Mean).ToString(StringTable.CachedText261()));
				List<(string, double)> scales = new List<(string, double)>() {
					(StringTable.CachedText247(), 0.05),
					(StringTable.CachedText248(), 0.05),
					(StringTable.CachedText249(), 0.05),
					(StringTable.CachedText250(), 0.05)
				};
				string header = StringTable.CachedText355();
				for (int j = 0; j < output.Count; j++) {
					output.Histogram[j] *= scales[j].Item2;
					if (j > 0) {
						header += StringTable.CachedText36();
					}
					header += output.Histogram[j].ToString(StringTable.CachedText261()) + StringTable.CachedText356() + scales[j].Item1;
				}
				output.Labels.Add(header);
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText357() + ToolLabel() + StringTable.CachedText419());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText359());
				output.Labels.Add(StringTable.CachedText360());
				output.Labels.Add(StringTable.CachedText361());
				output.Labels.Add(StringTable.CachedText13());
				// Only extruder 0 gets this block.
				if (ExtruderIndex == 0) {
					output.Labels.Add(StringTable.CachedText402());
					output.Labels.Add(StringTable.CachedText403());
					output.Labels.Add(StringTable.CachedText404());
					output.Labels.Add(StringTable.CachedText13());
				}
				output.Labels.Add(StringTable.CachedText362() + ToolLabel() + StringTable.CachedText363());
				output.Labels.Add(StringTable.CachedText364());
				output.Labels.Add(StringTable.CachedText365());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText366());
				output.Labels.Add(StringTable.CachedText367());
				output.Labels.Add(StringTable.CachedText368());
				output.Labels.Add(StringTable.CachedText13());
				output.Labels.Add(StringTable.CachedText369() + output.MinValue.ToString(StringTable.CachedText370()) + StringTable.CachedText371());
				output.Labels.Add(StringTable.CachedText372());
				output.Labels.Add(StringTable.CachedText373());
				output.Labels.Add(StringTable.CachedText369() + output.MaxValue.ToString(StringTable.CachedText370()) + StringTable.CachedText374());
				output.Labels.Add(StringTable.CachedText375());
				output.Labels.Add(StringTable.CachedText376());
				output.Labels.Add(StringTable.CachedText369() + output.Mean.ToString(StringTable.CachedText370()) + StringTable.CachedText377());
				output.Labels.Add(StringTable.CachedText378());
				output.Labels.Add(StringTable.CachedText379());
				output.Labels.Add(StringTable.CachedText13());
				if (ExtruderIndex == 0) {
					output.Labels.Add(StringTable.CachedText415());
					output.Labels.Add(StringTable.CachedText406());
					output.Labels.Add(StringTable.CachedText13());
					output.Labels.Add(StringTable.CachedText407());
				}
				output.Labels.Add(StringTable.CachedText408());
				output.Labels.Add(StringTable.CachedText270() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Height.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Gap.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText271() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText262() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText263() + machineData.Length.ToString(StringTable.CachedText266()) + StringTable.CachedText264() + machineData.Offset.ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText383());
				output.Labels.Add(StringTable.CachedText384());
				output.Labels.Add(StringTable.CachedText385() + machineData.Depth.ToString(StringTable.CachedText370()));
				// Of the allowed extruders, 0 and 2 take the first branch and 3 takes the two-line
				// branch.
				if (ExtruderIndex <= 2) {
					output.Labels.Add(StringTable.CachedText390());
				}
				else {
					output.Labels.Add(StringTable.CachedText420());
					output.Labels.Add(StringTable.CachedText421());
				}
				output.Labels.Add(StringTable.CachedText260() + offset[0].ToString(StringTable.CachedText261()) + StringTable.CachedText262() + offset[1].ToString(StringTable.CachedText261()) + StringTable.CachedText391() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				output.Labels.Add(StringTable.CachedText13());
				GeometryExtensions.InsertVertex(output.Outline, 0, new Vector3d(0, 0, 0));
				GeometryExtensions.InsertVertex(output.Outline, 1, new Vector3d(offset[0], offset[1], 0));
				output.Vertices.Insert(0, new Vector3d(0, 0, 0));
				output.Indices.Insert(0, 0);
				output.Vertices.Insert(1, new Vector3d(offset[0], offset[1], 0));
				output.Indices.Insert(1, 0);
				return output;
			}

			/// <summary>
			/// Mirrors EmitStart: extruder 0 gets the extra lines, and extruder 3 gets its own line
			/// below.
			/// </summary>
			public override TraceData.Report EmitEnd(TraceData.Report output, TraceData.Options machineData, Vector3d offset) {
				output.Notes.Add(StringTable.CachedText269());
				if (ExtruderIndex == 0) {
					output.Notes.Add(StringTable.CachedText409());
				}
				output.Notes.Add(StringTable.CachedText393() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, offset.x, offset.y, 0);
				output.Vertices.Add(new Vector3d(offset.x, offset.y, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText394() + (machineData.Left * 60).ToString(StringTable.CachedText266()));
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, 0);
				output.Vertices.Add(new Vector3d(0, 0, 0));
				output.Indices.Add(0);
				output.Notes.Add(StringTable.CachedText267());
				output.Notes.Add(StringTable.CachedText268());
				if (ExtruderIndex <= 2) {
					output.Notes.Add(StringTable.CachedText395());
				}
				else {
					output.Notes.Add(StringTable.CachedText422());
				}
				output.Notes.Add(StringTable.CachedText269());
				output.Notes.Add(StringTable.CachedText13());
				if (ExtruderIndex == 0) {
					output.Notes.Add(StringTable.CachedText399());
					output.Notes.Add(StringTable.CachedText410());
					output.Notes.Add(StringTable.CachedText411());
					output.Notes.Add(StringTable.CachedText417());
					output.Notes.Add(StringTable.CachedText413());
				}
				GeometryExtensions.AppendCoordinates(output.Outline, 0, 0, -1);
				return output;
			}
		}



		// builds the G-code for a series of paths
		public static TraceData.Report BuildGCode(PrintStrategy machine, List<TraceData.Contour> path, double toolDistanceScale = 80, double loopDeltaTime = 100,
			double loopDeltaZ = 0, double glueTemp = 2.5, double extruderTemp = 1.5, double glueTipPulse = 4, double glueTipPuldeDelay = 2) {
			// find the bounding box of paths
			if (path.Count == 0) {
				// An empty path list returns a fresh empty report; the strategy is never called.
				return new TraceData.Report();
			}
			// Despite its name, minZ tracks the highest Max.z over all paths, while minX and minY
			// track the lowest corner.
			AxisAlignedBox3d BoundingBox = path[0].Path.GetBounds();
			double minX = BoundingBox.Min.x;
			double minY = BoundingBox.Min.y;
			double minZ = BoundingBox.Max.z;
			for (int i = 0; i < path.Count; i++) {
				AxisAlignedBox3d Column1 = path[i].Path.GetBounds();
				if (Column1.Min.x < minX)
					minX = Column1.Min.x;
				if (Column1.Min.y < minY)
					minY = Column1.Min.y;
				if (Column1.Max.z > minZ)
					minZ = Column1.Max.z;
			}
			// apply bounding box for visually centering
			TransformSequence TranslateTransform = new TransformSequence();
			// Moves the lowest x and y to 0 and puts the highest point at z = -10. For example, x
			// from 5, y from -3 and top z 12 give the shift (-5, 3, -22).
			TranslateTransform.AppendTranslation(-1 * minX, -1 * minY, -1 * minZ - 10);
			for (int i = 0; i < path.Count; i++) {
				GeometryExtensions.Transform(path[i].Path, TranslateTransform);
			}
			// package the machineData
			TraceData.Options machineData = new TraceData.Options(toolDistanceScale, loopDeltaTime, loopDeltaZ, glueTemp, extruderTemp, glueTipPulse, glueTipPuldeDelay);
			// process the points
			TraceData.Report output = new TraceData.Report();
			// Seeds the running top z with the shifted first start point, so the first approach
			// height is at least that plus 10.
			output.Deviation = path[0].Path[0][2];
			// Sets how many Histogram columns EmitStart will scale and print.
			output.Count = machine.ExtruderCount;
			// print the toolpaths
			for (int i = 0; i < path.Count; i++) {
				// The same report is threaded through each contour, so its lines and extents build
				// up in path order.
				output = machine.AppendLayer(output, path[i], machineData);
			}
			// Header and footer come last because they need the finished totals and extents.
			// EmitStart inserts its start moves at the front of the geometry, while EmitEnd
			// appends its moves.
			machine.EmitStart(output, machineData, path[0].Path[0]);
			machine.EmitEnd(output, machineData, path[path.Count - 1].Path.Last());
			return output;
		}


		/// <summary>
		/// All lists are parallel and indexed by path i and point j. Each input list needs at least
		/// as many entries as ToolPaths, and each inner list as many as the input values.
		/// </summary>
		public static List<TraceData.Contour> BuildPaths(List<PolyLine3d> ToolPaths, List<List<double>> ToolPointsEENames, List<List<double>> ToolPointsEEValuesInput,
			List<List<double>> ToolPointsEEValuesGlueTip, List<List<double>> ToolPointsRelativeSpeed, List<List<double>> ToolPointsProgramSignal) {
			// split the extruder coefficients
			List<List<List<double>>> ToolPointsEEValuesConvertd = new List<List<List<double>>>();
			for (int i = 0; i < ToolPointsEEValuesInput.Count; i++) {
				ToolPointsEEValuesConvertd.Add(new List<List<double>>());
				for (int j = 0; j < ToolPointsEEValuesInput[i].Count; j++) {
					ToolPointsEEValuesConvertd[i].Add(new List<double>());
					// With v = ToolPointsEEValuesInput[i][j], v/(v+1) and 1/(v+1) split 1. Glue
					// tip percent splits the first part and relative speed percent the second, so
					// the four values add up to 1. For example, v=3, glue tip 20, speed 50 gives
					// 0.6, 0.125, 0.15 and 0.125. v = -1 divides by zero.
					double tmpVar1 = ToolPointsEEValuesInput[i][j] / (ToolPointsEEValuesInput[i][j] + 1) * (1 - 1e-2 * ToolPointsEEValuesGlueTip[i][j]);
					double tmpVar2 = 1.0 / (ToolPointsEEValuesInput[i][j] + 1) * (1 - 1e-2 * ToolPointsRelativeSpeed[i][j]);
					double tmpVar3 = ToolPointsEEValuesInput[i][j] / (ToolPointsEEValuesInput[i][j] + 1) * (1e-2 * ToolPointsEEValuesGlueTip[i][j]);
					double tmpVar4 = 1.0 / (ToolPointsEEValuesInput[i][j] + 1) * (1e-2 * ToolPointsRelativeSpeed[i][j]);
					ToolPointsEEValuesConvertd[i][j].Add(tmpVar1);
					ToolPointsEEValuesConvertd[i][j].Add(tmpVar2);
					ToolPointsEEValuesConvertd[i][j].Add(tmpVar3);
					ToolPointsEEValuesConvertd[i][j].Add(tmpVar4);
				}
			}
			// package the paths
			List<TraceData.Contour> ToolPaths_PL3D = new List<TraceData.Contour>();
			for (int i = 0; i < ToolPaths.Count; i++) {
				// Each contour gets its own polyline, names list, four-part values and program
				// signal list, all taken by the path index.
				ToolPaths_PL3D.Add(new TraceData.Contour(ToolPaths[i], ToolPointsEENames[i], ToolPointsEEValuesConvertd[i], ToolPointsProgramSignal[i]));
			}
			return ToolPaths_PL3D;
		}


		// formats the total path time
		public static string FormatTime(List<TraceData.Contour> output) {
			// initialize the elapsed time
			double ElapsedTime = 0;
			// Adds segment length divided by Angles at the segment's end vertex. A zero there
			// makes the total infinite.
			for (int i = 0; i < output.Count; i++) {
				for (int j = 1; j < output[i].Path.Count(); j++) {
					ElapsedTime += (PolyLineExtensions.DistanceTo(output[i].Path[j], output[i].Path[j - 1]) / output[i].Angles[j]);
				}
			}
			string gcode = StringTable.CachedText13();
			// convert seconds to hours
			if (ElapsedTime / 3600 >= 1) {
				// (t − t mod 3600) / 3600 gives whole hours, and the remainder carries on. For
				// example, 5000 gives 1 hour with 1400 left, then 23 minutes with 20 left, then 20
				// seconds.
				gcode = gcode + (((ElapsedTime - ElapsedTime % 3600) / 3600).ToString(StringTable.CachedText149()) + StringTable.CachedText150());
				ElapsedTime = ElapsedTime % 3600;
			}
			// convert seconds to minutes
			if (ElapsedTime / 60 >= 1) {
				gcode = gcode + (((ElapsedTime - ElapsedTime % 60) / 60).ToString(StringTable.CachedText149()) + StringTable.CachedText151());
				ElapsedTime = ElapsedTime % 60;
			}
			// leave seconds remaining in seconds
			if (ElapsedTime > 0) {
				// The leftover seconds are rounded but not carried, so 59.6 prints as 60 seconds
				// rather than adding a minute. A total of zero adds no parts.
				gcode += (Math.Round(ElapsedTime).ToString(StringTable.CachedText149()) + StringTable.CachedText152());
			}
			return gcode;
		}

		// adds the same value a given number of times
		public static void AddRepeated<T>(this List<T> list, T value, int count) {
			// A count of zero or less adds nothing; for a reference type the same object is added
			// count times.
			for (int g = 0; g < count; g++) {
				list.Add(value);
			}
		}

	}
}
