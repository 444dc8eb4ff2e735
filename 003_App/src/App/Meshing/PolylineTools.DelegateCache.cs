/*
 * Provides one shared object whose small instance methods are selectors, projections and
 * comparisons for LINQ queries and list sorts over vectors, polylines, trace graphs, strokes,
 * meshes and edge loops. Static delegate fields, typed to match those methods, can hold bound
 * delegates so that a delegate is built once and then reused. Rank shows the pattern: it fills
 * WeightSelector on first use with `??` and reads the same field afterwards. The file also holds
 * single-field helper classes, each pairing a value with one method that reads it, so the field
 * must be set before the method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// Every method reads only its arguments, the static fields or ComponentSelectors,
            /// never per-instance state, so a single instance is enough.
            /// </summary>
            [Serializable]
            sealed class DelegateCache
            {
                /// <summary>
                /// The one instance that the delegate fields are bound to; Rank uses it to build
                /// WeightSelector.
                /// </summary>
                public static readonly DelegateCache ComponentSelectors = new DelegateCache();

                /// <summary>
                /// Static fields start null, and nothing here fills them except WeightSelector
                /// inside Rank. A caller using the `field ?? (field = new ...)` pattern builds each
                /// delegate on first use.
                /// </summary>
                public static Func<g4.Vector3d, double> XSelector;
                public static Func<g4.Vector3d, double> YSelector;
                public static Func<g4.Vector3d, double> ZSelector;
                public static Func<Vec3, double> Vec3XSelector;
                public static Func<Vec3, double> Vec3YSelector;
                public static Func<Vec3, double> Vec3ZSelector;
                public static Func<g4.PolyLine3d, double> LengthSelector;
                public static Func<double, double> IdentitySelector;
                public static Func<TraceData.Graph, double> ToleranceSelector;
                public static Func<TraceData.Node, IEnumerable<g4.Vector3d>> VerticesSelector;
                /// <summary>
                /// The numbered groups (1 to 4) have the same types and bodies. Count, Score and
                /// Key split a ((int, int, int), double) pair or size a triple list, and
                /// First/Second/Third pick the triple's components, for example in OrderBy/ThenBy
                /// chains.
                /// </summary>
                public static Func<List<(int, int, int)>, int> CountSelector1;
                public static Func<((int, int, int), double), double> ScoreSelector1;
                public static Func<((int, int, int), double), (int, int, int)> KeySelector1;
                public static Func<(int, int, int), int> FirstSelector1;
                public static Func<(int, int, int), int> SecondSelector1;
                public static Func<(int, int, int), int> ThirdSelector1;
                public static Func<((int, int, int), double), double> ScoreSelector2;
                public static Func<((int, int, int), double), (int, int, int)> KeySelector2;
                public static Func<(int, int, int), int> FirstSelector2;
                public static Func<(int, int, int), int> SecondSelector2;
                public static Func<(int, int, int), int> ThirdSelector2;
                public static Func<List<(int, int, int)>, int> CountSelector2;
                public static Func<((int, int, int), double), double> ScoreSelector3;
                public static Func<((int, int, int), double), (int, int, int)> KeySelector3;
                public static Func<(int, int, int), int> FirstSelector3;
                public static Func<(int, int, int), int> SecondSelector3;
                public static Func<(int, int, int), int> ThirdSelector3;
                public static Func<((int, int, int), double), double> ScoreSelector4;
                public static Func<((int, int, int), double), (int, int, int)> KeySelector4;
                public static Func<(int, int, int), int> FirstSelector4;
                public static Func<(int, int, int), int> SecondSelector4;
                public static Func<(int, int, int), int> ThirdSelector4;
                public static Func<TraceData.Graph, IEnumerable<TraceData.Node>> RootsSelector;
                public static Func<List<g4.Vector3d>, g4.PolyLine3d> PolyLineSelector;
                public static Func<TraceData.Node, g4.PolyLine3d> ShapeSelector1;
                public static Func<TraceData.Node, g4.PolyLine3d> ShapeSelector2;
                public static Func<TraceData.Node, double> WeightSelector;
                public static Func<TraceData.Stroke, int, Triple<TraceData.Stroke, double, int>> RankSelector;
                public static Func<Triple<TraceData.Stroke, double, int>, TraceData.Stroke> StrokeSelector;
                public static Func<TraceData.Stroke, int> SideSelector1;
                public static Func<TraceData.Stroke, int> SideSelector2;
                public static Func<g4.PolyLine3d, double> LengthSelector2;
                public static Func<g4.Vector3d, double> ZSelector2;
                public static Func<g4.Vector3d, double> ZSelector3;
                public static Func<g4.Vector3d, double> MagnitudeSelector;
                public static Func<double, double> ReciprocalSelector;
                public static Func<int, int> IntIdentitySelector;
                public static Func<g4.Vector3d, double> MagnitudeSelector2;
                public static Func<g4.DMesh3, double> AreaSelector;
                public static Func<List<int>, IEnumerable<int>> IndexSelector;
                public static Func<g4.DMesh3, bool> OpenMeshSelector;
                /// <summary>
                /// Comparison delegates are in the form List&lt;T&gt;.Sort takes, unlike the Func
                /// selectors used by LINQ.
                /// </summary>
                public static Comparison<g4.DMesh3> AreaComparison;
                public static Comparison<(g4.EdgeLoop, double)> LoopComparison1;
                public static Func<(g4.EdgeLoop, double), g4.EdgeLoop> LoopSelector1;
                public static Comparison<(g4.EdgeLoop, double)> LoopComparison2;
                public static Func<(g4.EdgeLoop, double), g4.EdgeLoop> LoopSelector2;

                internal double GetX(g4.Vector3d v) { return v.x; }
                internal double GetY(g4.Vector3d v) { return v.y; }
                internal double GetZ(g4.Vector3d v) { return v.z; }
                internal double GetX(Vec3 v) { return v.X; }
                internal double GetY(Vec3 v) { return v.Y; }
                internal double GetZ(Vec3 v) { return v.Z; }
                internal double GetLength(g4.PolyLine3d v) { return GeometryExtensions.GetLength(v); }
                internal double Identity(double v) { return v; }
                internal double GetLevel(TraceData.Graph v) { return v.GetLevel(); }
                internal IEnumerable<g4.Vector3d> GetVertices(TraceData.Node v) { return v.Shape.Vertices; }
                internal int CountOf1(List<(int, int, int)> x) { return x.Count; }
                internal double ScoreOf1(((int, int, int), double) x) { return x.Item2; }
                internal (int, int, int) KeyOf1(((int, int, int), double) x) { return x.Item1; }
                internal int FirstOf1((int, int, int) s) { return s.Item1; }
                internal int SecondOf1((int, int, int) s) { return s.Item2; }
                internal int ThirdOf1((int, int, int) s) { return s.Item3; }
                internal double ScoreOf2(((int, int, int), double) x) { return x.Item2; }
                internal (int, int, int) KeyOf2(((int, int, int), double) x) { return x.Item1; }
                internal int FirstOf2((int, int, int) s) { return s.Item1; }
                internal int SecondOf2((int, int, int) s) { return s.Item2; }
                internal int ThirdOf2((int, int, int) s) { return s.Item3; }
                internal int CountOf2(List<(int, int, int)> x) { return x.Count; }
                internal double ScoreOf3(((int, int, int), double) x) { return x.Item2; }
                internal (int, int, int) KeyOf3(((int, int, int), double) x) { return x.Item1; }
                internal int FirstOf3((int, int, int) s) { return s.Item1; }
                internal int SecondOf3((int, int, int) s) { return s.Item2; }
                internal int ThirdOf3((int, int, int) s) { return s.Item3; }
                internal double ScoreOf4(((int, int, int), double) x) { return x.Item2; }
                internal (int, int, int) KeyOf4(((int, int, int), double) x) { return x.Item1; }
                internal int FirstOf4((int, int, int) s) { return s.Item1; }
                internal int SecondOf4((int, int, int) s) { return s.Item2; }
                internal int ThirdOf4((int, int, int) s) { return s.Item3; }
                internal IEnumerable<TraceData.Node> GetRoots(TraceData.Graph v) { return v.GetRoots(); }
                internal g4.PolyLine3d ToPolyLine(List<g4.Vector3d> v) { return GeometryExtensions.FromVertexSources(v); }
                internal g4.PolyLine3d GetShape(TraceData.Node v) { return v.Shape; }
                internal g4.PolyLine3d GetShape2(TraceData.Node v) { return v.Shape; }
                /// <summary>
                /// Packs a stroke, the smallest GetWeight over its nodes, and w. The int parameter
                /// fits the indexed overload of Enumerable.Select, so w is the position in the
                /// source. An empty node list gives NaN, because Min on an empty sequence throws.
                /// Example: weights 3.2 and 1.5 at index 4 give (stroke, 1.5, 4).
                /// </summary>
                internal Triple<TraceData.Stroke, double, int> Rank(TraceData.Stroke v, int w) => new Triple<TraceData.Stroke, double, int>(v, v.GetNodes().Count > 0 ? v.GetNodes().Min(WeightSelector ?? (WeightSelector = new Func<TraceData.Node, double>(ComponentSelectors.GetWeight))) : double.NaN, w);
                internal double GetWeight(TraceData.Node v) { return v.GetWeight(); }
                internal TraceData.Stroke GetStroke(Triple<TraceData.Stroke, double, int> v) { return v.First(); }
                internal int GetSide(TraceData.Stroke v) { return v.GetSide(); }
                internal int GetSide2(TraceData.Stroke v) { return v.GetSide(); }
                internal double GetLength2(g4.PolyLine3d v) { return GeometryExtensions.GetLength(v); }
                internal double GetZ2(g4.Vector3d v) { return v.z; }
                internal double GetZ3(g4.Vector3d v) { return v.z; }
                internal double GetMagnitude(g4.Vector3d v) { return v.Length; }
                /// <summary>
                /// `!(v &gt; 1e-8)` is true for zero, negatives and NaN, so all of them return 1
                /// instead of an infinite or negative reciprocal. Example: 0.5 gives 2, 0 gives 1,
                /// -3 gives 1.
                /// </summary>
                internal double Reciprocal(double v) { if (!(v > .00000001)) return 1; return 1 / v; }
                internal int Identity(int v) { return v; }
                internal double GetMagnitude2(g4.Vector3d v) { return v.Length; }
                internal double GetTotalArea(g4.DMesh3 v) { return GeometryExtensions.GetTotalArea(v); }
                /// <summary>
                /// Returns the list itself typed as a sequence, which suits SelectMany. No copy is
                /// made.
                /// </summary>
                internal IEnumerable<int> AsEnumerable(List<int> v) { return v; }
                /// <summary>
                /// True when the mesh's cached closed flag is false.
                /// </summary>
                internal bool IsOpen(g4.DMesh3 v) { return !v.CachedIsClosed; }
                /// <summary>
                /// Compares w to v, in reverse, so Sort puts larger total area first. Example:
                /// areas 4 and 9 give 9.CompareTo(4) = 1, so the area-4 mesh sorts after. Area is
                /// recomputed on every comparison.
                /// </summary>
                internal int CompareByArea(g4.DMesh3 v, g4.DMesh3 w) { return GeometryExtensions.GetTotalArea(w).CompareTo(GeometryExtensions.GetTotalArea(v)); }
                /// <summary>
                /// Reversed operands sort loops by descending score. CompareByScore2 behaves the
                /// same.
                /// </summary>
                internal int CompareByScore((g4.EdgeLoop, double) a, (g4.EdgeLoop, double) b) { return b.Item2.CompareTo(a.Item2); }
                internal g4.EdgeLoop GetLoop((g4.EdgeLoop, double) x) { return x.Item1; }
                internal int CompareByScore2((g4.EdgeLoop, double) a, (g4.EdgeLoop, double) b) { return b.Item2.CompareTo(a.Item2); }
                internal g4.EdgeLoop GetLoop2((g4.EdgeLoop, double) x) { return x.Item1; }
            }

            sealed class ProjectionState
            {
                public List<double> Values;
                /// <summary>
                /// True when v is within 1e-6 of Values[0]. Values must be non-null and non-empty,
                /// or the index throws. Example: Values[0] = 2.0 and v = 2.0000005 give true.
                /// </summary>
                internal bool MatchesFirst(double v) { return Math.Abs(v - Values[0]) < .000001; }
            }

            sealed class TangentSampler
            {
                public g4.PolyLine3d Polyline;
                /// <summary>
                /// Passes v to PointAtVertexParameter on the stored Polyline, which must be set
                /// first.
                /// </summary>
                internal g4.Vector3d Sample(double v) { return PolyLineExtensions.PointAtVertexParameter(Polyline, v); }
            }

            sealed class PolylineState
            {
                public List<g4.Vector3d> Vertices;
                /// <summary>
                /// Plain index into Vertices. An index outside 0..Count-1 throws.
                /// </summary>
                internal g4.Vector3d GetVertex(int v) { return Vertices[v]; }
            }

            sealed class NormalScaler
            {
                public double Scale;
                /// <summary>
                /// Multiplies each component by Scale. Example: Scale 2 turns (1, 0, -3) into (2,
                /// 0, -6).
                /// </summary>
                internal g4.Vector3d Apply(g4.Vector3d v) { return new g4.Vector3d(v.x * Scale, v.y * Scale, v.z * Scale); }
            }

            sealed partial class HeightSlicer
            {
                public List<double> Heights;
                /// <summary>
                /// Slices is an array of line lists, sized and filled outside this declaration. The
                /// three fields carry no per-instance logic here.
                /// </summary>
                public List<g4.Line3d>[] Slices;
                public g4.DMesh3 Mesh;
            }
        }
    }
}
