/*
 * Helper classes that carry the values which LINQ selectors and predicates in CellMesher read,
 * plus one geometric occlusion test. DelegateCache holds stateless projections, filters and copy
 * helpers; where one of its methods feeds a query, the delegate is built on first use with ??= and
 * reused afterwards. The other classes each keep a small piece of context (a target value, index
 * tables, bounds, neighbour tables) in fields that must be set before their methods are called.
 * The methods only read that state, except LoopCounter.AdvanceOffset, which moves a cursor.
 * AdjacencyState.IsOccluded decides whether any cell of one group lies above a cell of another
 * group in Z at the same XY position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using g4;

namespace App.Meshing;

public static partial class CellMesher
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Returns a deep copy: a new outer list whose inner lists are each copied through
        /// CopyList, so later edits to an inner list of the result leave q unchanged. The selector
        /// delegate is created on the first call and stored for reuse.
        /// </summary>
        internal List<List<int>> IsNonEmptyList(List<List<int>> q)
        {
            return q.Select(CloneIntListB ??= new Func<List<int>, List<int>>(Instance.CopyList)).ToList();
        }

        /// <summary>
        /// Shallow copy of the ints; the new list can be changed without touching q.
        /// </summary>
        internal List<int> CopyList(List<int> q)
        {
            return new List<int>(q);
        }

        /// <summary>
        /// Filter used to drop empty lists before they are flattened or reduced.
        /// </summary>
        internal bool HasItems(List<int> q)
        {
            return q.Count > 0;
        }

        /// <summary>
        /// Flattening selector for SelectMany; it hands back the list itself, not a copy.
        /// </summary>
        internal IEnumerable<int> AsEnumerable(List<int> q)
        {
            return q;
        }

        internal bool HasAnyItems(List<int> q)
        {
            return q.Count > 0;
        }

        internal IEnumerable<int> ToSequence(List<int> q)
        {
            return q;
        }

        /// <summary>
        /// This overload returns the pair's value, while the overload for set pairs just below
        /// returns the key.
        /// </summary>
        internal int KeyOfSetPair(KeyValuePair<int, int> q)
        {
            return q.Value;
        }

        internal int KeyOfSetPair(KeyValuePair<int, HashSet<int>> q)
        {
            return q.Key;
        }

        /// <summary>
        /// Copies the set so that edits made by the caller do not reach the set held in the source
        /// dictionary.
        /// </summary>
        internal HashSet<int> CopySetOfPair(KeyValuePair<int, HashSet<int>> q)
        {
            return new HashSet<int>(q.Value);
        }

        /// <summary>
        /// Works on (key, list) records of the shape BuildFaceRecord produces; true when the list
        /// part has at least one entry.
        /// </summary>
        internal bool HasEntries(Twin<int, List<int>> q)
        {
            return q.Second().Count > 0;
        }

        internal int KeyOfEntry(Twin<int, List<int>> q)
        {
            return q.First();
        }

        internal IEnumerable<int> EntryItems(Twin<int, List<int>> q)
        {
            return q.Second();
        }

        internal IEnumerable<int> ListAsSequenceF(List<int> q)
        {
            return q;
        }

        /// <summary>
        /// Enumerable.Min throws InvalidOperationException on an empty int sequence, so empty lists
        /// have to be filtered out before this selector runs.
        /// </summary>
        internal int MinOfList(List<int> q)
        {
            return q.Min();
        }

        internal bool NonEmptyListG(List<int> q)
        {
            return q.Count > 0;
        }

        internal IEnumerable<int> ListSequenceG(List<int> q)
        {
            return q;
        }

        internal bool NonEmptyListH(List<int> q)
        {
            return q.Count > 0;
        }

        internal HashSet<int> CopySet(HashSet<int> q)
        {
            return new HashSet<int>(q);
        }

        internal IEnumerable<int> SequenceOfList(List<int> q)
        {
            return q;
        }

        /// <summary>
        /// Despite its name, this overload returns a bool: true when the pair's value is exactly 1.
        /// PairKey below then reads the key of the pairs that pass.
        /// </summary>
        internal bool CopySetOfPair(KeyValuePair<int, int> q)
        {
            return q.Value == 1;
        }

        internal int PairKey(KeyValuePair<int, int> q)
        {
            return q.Key;
        }

        internal IEnumerable<int> ListSequenceI(List<int> q)
        {
            return q;
        }

        /// <summary>
        /// Ignores its argument and returns a fresh list on each call. Projecting a range of n ints
        /// through it gives n separate lists rather than n references to one list.
        /// </summary>
        internal List<int> NewEmptyList(int q)
        {
            return new List<int>();
        }

        /// <summary>
        /// Ascending copy via the identity key; q keeps its order. OrderBy is stable, though for
        /// plain ints that makes no visible difference.
        /// </summary>
        internal List<int> SortedCopy(List<int> q)
        {
            return q.OrderBy(IdentityKeySelector ??= new Func<int, int>(Instance.Identity)).ToList();
        }

        internal int Identity(int q)
        {
            return q;
        }

        internal IEnumerable<int> ListSequenceJ(List<int> q)
        {
            return q;
        }

        /// <summary>
        /// Its (int, int) signature fits the indexed Select overload, so it can pair an element
        /// with its position.
        /// </summary>
        internal Twin<int, int> MakePairA(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        /// <summary>
        /// True when the first item is 0; DoublePairSecond then takes the second item of the pairs
        /// that pass.
        /// </summary>
        internal bool DoublePairFirst(Twin<int, int> q)
        {
            return q.First() == 0;
        }

        internal int DoublePairSecond(Twin<int, int> q)
        {
            return q.Second();
        }

        internal Twin<int, int> MakePairB(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        /// <summary>
        /// Same test as DoublePairFirst but for a first item of 1; PairSecond reads the second item
        /// of the pairs that pass.
        /// </summary>
        internal bool IsPairOne(Twin<int, int> q)
        {
            return q.First() == 1;
        }

        internal int PairSecond(Twin<int, int> q)
        {
            return q.Second();
        }

        /// <summary>
        /// Drops null lists so the following flattening selector never gets a null sequence.
        /// </summary>
        internal bool IsNotNullA(List<int> q)
        {
            return q != null;
        }

        internal IEnumerable<int> ListSequenceK(List<int> q)
        {
            return q;
        }

        internal Twin<int, int> MakePairC(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        /// <summary>
        /// Returns the second item, like the PairFirst helpers further down.
        /// </summary>
        internal int PairFirstC(Twin<int, int> q)
        {
            return q.Second();
        }

        internal Twin<int, int> MakePairD(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal bool IsPairOneC(Twin<int, int> q)
        {
            return q.First() == 1;
        }

        internal int PairSecondD(Twin<int, int> q)
        {
            return q.Second();
        }

        internal bool IsNotNullB(List<int> q)
        {
            return q != null;
        }

        internal IEnumerable<int> ListSequenceL(List<int> q)
        {
            return q;
        }

        internal Twin<int, int> MakePairE(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal int PairFirstD(Twin<int, int> q)
        {
            return q.Second();
        }

        internal bool IsNotNullC(List<int> q)
        {
            return q != null;
        }

        internal IEnumerable<int> ListSequenceM(List<int> q)
        {
            return q;
        }

        internal Twin<int, int> MakePairF(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal bool IsPairOneD(Twin<int, int> q)
        {
            return q.First() == 1;
        }

        internal int PairFirstE(Twin<int, int> q)
        {
            return q.Second();
        }

        internal bool IsNotNullD(List<int> q)
        {
            return q != null;
        }

        internal IEnumerable<int> ListSequenceN(List<int> q)
        {
            return q;
        }

        internal Twin<int, int> MakePairG(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal bool IsPairOneE(Twin<int, int> q)
        {
            return q.First() == 1;
        }

        internal int PairFirstF(Twin<int, int> q)
        {
            return q.Second();
        }

        internal Twin<int, int> MakePairH(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal bool IsPairOneF(Twin<int, int> q)
        {
            return q.First() == 1;
        }

        internal int PairFirstG(Twin<int, int> q)
        {
            return q.Second();
        }

        internal IEnumerable<int> ListSequenceO(List<int> q)
        {
            return q;
        }

        internal Twin<int, int> MakePairI(int q, int r)
        {
            return new Twin<int, int>(q, r);
        }

        internal int PairFirstH(Twin<int, int> q)
        {
            return q.Second();
        }

        /// <summary>
        /// Same deep copy as IsNonEmptyList, with its own cached selector built on first use.
        /// </summary>
        internal List<List<int>> CopyNestedListsA(List<List<int>> q)
        {
            return q.Select(CloneIntListD ??= new Func<List<int>, List<int>>(Instance.CopyListB)).ToList();
        }

        internal List<int> CopyListB(List<int> q)
        {
            return new List<int>(q);
        }

        internal bool NonEmptyListB(List<int> q)
        {
            return q.Count > 0;
        }

        /// <summary>
        /// Pairs a double with an int so a sequence can be ordered by the double and the int read
        /// back from Second.
        /// </summary>
        internal Twin<double, int> MakeDoublePair(double q, int r)
        {
            return new Twin<double, int>(q, r);
        }

        internal double DoublePairFirst(Twin<double, int> q)
        {
            return q.First();
        }

        internal int DoublePairSecond(Twin<double, int> q)
        {
            return q.Second();
        }

        internal bool NonEmptyListC(List<int> q)
        {
            return q.Count > 0;
        }

        internal List<List<int>> CopyNestedListsB(List<List<int>> q)
        {
            return q.Select(CloneIntListE ??= new Func<List<int>, List<int>>(Instance.CopyListC)).ToList();
        }

        internal List<int> CopyListC(List<int> q)
        {
            return new List<int>(q);
        }

        internal bool NonEmptyListD(List<int> q)
        {
            return q.Count > 0;
        }

        /// <summary>
        /// Selector yielding the length of a g4 segment.
        /// </summary>
        internal double SegmentLength(Segment3d q)
        {
            return q.Length;
        }

        /// <summary>
        /// -1 is what List.IndexOf returns when an item is missing. Pairs built by EdgeEndsPair
        /// whose target was not found are dropped here.
        /// </summary>
        internal bool IsValidPair(Twin<int, int> q)
        {
            return !(q.Second() == -1);
        }

        internal int PairLeft(Twin<int, int> q)
        {
            return q.First();
        }

        internal int PairRight(Twin<int, int> q)
        {
            return q.Second();
        }

        internal bool IsValidPairB(Twin<int, int> q)
        {
            return !(q.Second() == -1);
        }

        internal int PairLeftB(Twin<int, int> q)
        {
            return q.First();
        }

        internal int PairRightB(Twin<int, int> q)
        {
            return q.Second();
        }

        /// <summary>
        /// Maps 0 to 1, 1 to 0 and 2 to 1, so it flips a 0/1 value.
        /// </summary>
        internal int AbsMinusOneA(int q)
        {
            return Math.Abs(q - 1);
        }

        internal int AbsMinusOneB(int q)
        {
            return Math.Abs(q - 1);
        }
    }

    /// <summary>
    /// Rounding and index-remapping context. Points are snapped to a fixed number of decimals so
    /// nearly equal ones compare equal, and index lists are rewritten through lookup tables.
    /// </summary>
    private sealed class DedupState
    {
        /// <summary>
        /// Passed to Math.Round as the number of decimals; Math.Round(double, int) throws
        /// ArgumentOutOfRangeException outside 0 to 15.
        /// </summary>
        public int RoundDigits;
        public int[] FirstIndexTable;
        public int[] SecondIndexTable;
        public Func<int, int> ListSelector;
        public Func<int, int> IntSelector;

        /// <summary>
        /// Rounds each coordinate separately. With RoundDigits 3, 0.12349 becomes 0.123 and 0.12351
        /// becomes 0.124, so points differing only beyond the third decimal end up equal.
        /// </summary>
        internal Vec3 RoundPoint(Vec3 k)
        {
            return new Vec3(Math.Round(k.X, RoundDigits), Math.Round(k.Y, RoundDigits), Math.Round(k.Z, RoundDigits));
        }

        /// <summary>
        /// Rewrites each index through FirstIndexTable; the table {0, 0, 1} turns [0, 1, 2] into
        /// [0, 0, 1]. An index at or beyond the table's length throws IndexOutOfRangeException.
        /// </summary>
        internal List<int> MapList(List<int> k)
        {
            return k.Select(ListSelector ??= new Func<int, int>(LookupA)).ToList();
        }

        internal int LookupA(int k)
        {
            return FirstIndexTable[k];
        }

        /// <summary>
        /// Same lookup, but through SecondIndexTable.
        /// </summary>
        internal int LookupB(int k)
        {
            return SecondIndexTable[k];
        }
    }

    /// <summary>
    /// Reads consecutive slices of a flat buffer, one slice per polyline, using ReadOffset as a
    /// cursor.
    /// </summary>
    private sealed class LoopCounter
    {
        public List<double> SampleBuffer;
        public int ReadOffset;

        /// <summary>
        /// Takes VertexCount values starting at ReadOffset without moving the cursor. AdvanceOffset
        /// must follow before the next polyline is read. With polylines of 4 and 3 vertices, the
        /// reads cover 0 to 3 and then 4 to 6. GetRange throws ArgumentException if fewer values
        /// remain.
        /// </summary>
        internal List<double> ReadSegment(PolyLine3d k)
        {
            return SampleBuffer.GetRange(ReadOffset, k.VertexCount);
        }

        /// <summary>
        /// Advances the cursor by the slice length and passes the slice through unchanged, so it
        /// can be chained right after ReadSegment.
        /// </summary>
        internal List<double> AdvanceOffset(List<double> k)
        {
            ReadOffset += k.Count;
            return k;
        }
    }

    private sealed class EdgeEndsPair
    {
        public int TargetA;
        public int TargetB;

        /// <summary>
        /// Builds (position l, index of TargetA in k); the second item is -1 when k lacks TargetA,
        /// which IsValidPair filters out.
        /// </summary>
        internal Twin<int, int> IndexOfTargetA(List<int> k, int l)
        {
            return new Twin<int, int>(l, k.IndexOf(TargetA));
        }

        internal Twin<int, int> IndexOfTargetB(List<int> k, int l)
        {
            return new Twin<int, int>(l, k.IndexOf(TargetB));
        }
    }

    /// <summary>
    /// Per-group sample tables. SampleGroups lists sample indices per group, and the other arrays
    /// are read by index in PatchCursor and the AngleSpan methods.
    /// </summary>
    private sealed class PatchTables
    {
        public List<List<int>> SampleGroups;
        public List<Vec3> SamplePoints;
        public List<int>[] NeighborsA;
        public List<int>[] NeighborsB;
        public List<int>[] NeighborsC;
        public List<int>[] NeighborsD;
        public double[] ChordLengths;
        public double[] AngleDeltasA;
        public double[] AngleDeltasB;
        public Func<int, double> XSelector;
        public Func<int, IEnumerable<double>> XGroupSelector;
        public Func<int, double> YSelector;
        public Func<int, IEnumerable<double>> YGroupSelector;
        public Func<int, double> ZSelector;
        public Func<int, IEnumerable<double>> ZGroupSelector;
        public Func<int, double> WeightSelector;
        public Func<int, double> DepthSelector;

        /// <summary>
        /// Lazy projection of the X coordinates of the group's samples; it is evaluated only when
        /// enumerated, so later changes to SamplePoints show up.
        /// </summary>
        internal IEnumerable<double> XsOfGroup(int k)
        {
            return SampleGroups[k].Select(XSelector ??= new Func<int, double>(XOf));
        }

        internal double XOf(int k)
        {
            return SamplePoints[k].X;
        }

        internal IEnumerable<double> YsOfGroup(int k)
        {
            return SampleGroups[k].Select(YSelector ??= new Func<int, double>(YOf));
        }

        internal double YOf(int k)
        {
            return SamplePoints[k].Y;
        }

        internal IEnumerable<double> ZsOfGroup(int k)
        {
            return SampleGroups[k].Select(ZSelector ??= new Func<int, double>(ZOf));
        }

        internal double ZOf(int k)
        {
            return SamplePoints[k].Z;
        }

        /// <summary>
        /// Distance of the angle from 0 or 180, whichever is nearer. 170 gives min(170, 10) = 10
        /// and -10 gives min(10, 190) = 10, so an angle and its reversal score alike.
        /// </summary>
        internal double AngleSpanA(int k)
        {
            return Math.Min(Math.Abs(AngleDeltasA[k]), Math.Abs(180d - AngleDeltasA[k]));
        }

        internal double AngleSpanB(int k)
        {
            return Math.Min(Math.Abs(AngleDeltasB[k]), Math.Abs(180d - AngleDeltasB[k]));
        }
    }

    private sealed class PatchCursor
    {
        public int ProfileIndex;
        public PatchTables Samples;

        /// <summary>
        /// Gathers sample k's entry l from the four neighbour tables at ProfileIndex, together with
        /// ChordLengths[k]. The chord is indexed by k, not l. ProfileIndex must be set before the
        /// call.
        /// </summary>
        internal Sextet<int, int, int, int, int, double> BuildProfile(int k, int l)
        {
            return new Sextet<int, int, int, int, int, double>(
                k,
                Samples.NeighborsA[ProfileIndex][l],
                Samples.NeighborsB[ProfileIndex][l],
                Samples.NeighborsC[ProfileIndex][l],
                Samples.NeighborsD[ProfileIndex][l],
                Samples.ChordLengths[k]);
        }
    }

    private sealed class EdgePair
    {
        public int FirstExcluded;
        public int SecondExcluded;

        /// <summary>
        /// True unless k equals either excluded index.
        /// </summary>
        internal bool IsAllowedIndex(int k)
        {
            return k != FirstExcluded && !(k == SecondExcluded);
        }
    }

    private sealed class AdjacencyState
    {
        public List<List<int>> FaceIndicesA;
        public List<List<int>> FaceIndicesB;
        public List<Vec3> Vertices;
        public double[] MinX;
        public double[] MaxX;
        public double Tolerance;
        public double[] MinY;
        public double[] MaxY;
        public double[] MinZ;
        public double[] MaxZ;
        public List<List<List<int>>> TriangleGroups;
        public global::App.Meshing.MeshData.TopologyStore Topology;
        public Func<int, IEnumerable<int>> FaceNeighborsA;
        public Func<int, IEnumerable<int>> FaceNeighborsB;
        public Func<int, Vec3> VertexSelector;

        internal IEnumerable<int> IndicesOfFaceA(int k)
        {
            return FaceIndicesA[k];
        }

        internal IEnumerable<int> IndicesOfFaceB(int k)
        {
            return FaceIndicesB[k];
        }

        internal Vec3 VertexAt(int k)
        {
            return Vertices[k];
        }

        /// <summary>
        /// Checks only X and Y; Z is tested separately in IsOccluded. Tolerance widens each box:
        /// with MaxX[k] = 1, MinX[l] = 1.05 and Tolerance 0.1, 1 &lt; 0.95 is false, so the boxes
        /// still count as overlapping.
        /// </summary>
        internal bool BoundsOverlap(int k, int l)
        {
            return !(MaxX[k] < MinX[l] - Tolerance)
                && !(MinX[k] > MaxX[l] + Tolerance)
                && !(MaxY[k] < MinY[l] - Tolerance)
                && !(MinY[k] > MaxY[l] + Tolerance);
        }

        /// <summary>
        /// True as soon as a probe point of some cell of group k lies more than Tolerance above the
        /// surface of a different cell of group l at the same XY position. The two cheap bounding
        /// checks come first so the nested loops only run for plausible pairs.
        /// </summary>
        internal bool IsOccluded(int k, int l)
        {
            if (!BoundsOverlap(k, l))
            {
                return false;
            }
            // If the lowest point of l is above the highest point of k, no probe of k can be above
            // l.
            if (MinZ[l] > MaxZ[k] + Tolerance)
            {
                return false;
            }

            // Each face index of group k yields up to five cell indices from the topology arrays;
            // Distinct keeps a cell from being tested twice.
            foreach (int face in TriangleGroups[k].SelectMany(group => group))
            {
                var cells = new int[]
                {
                    Topology.VertexOrder[face],
                    Topology.VertexWeights[face],
                    Topology.FaceWeights[face],
                    Topology.EdgeLabels[face],
                    Topology.FaceLabels[face]
                };

                foreach (int cell in cells.Distinct())
                {
                    // Cells are treated as quads, so each corner list needs at least four entries.
                    List<int> corners = FaceIndicesB[cell];
                    Vec3 c0 = Vertices[corners[0]];
                    Vec3 c1 = Vertices[corners[1]];
                    Vec3 c2 = Vertices[corners[2]];
                    Vec3 c3 = Vertices[corners[3]];

                    // The centroid, plus each corner pulled 2% toward the mean of the other three.
                    // With c0 at (0, 0) and the others averaging (1, 1), the probe is (0.02,
                    // 0.02). This keeps shared corners and edges from deciding the test.
                    Vec3[] probes = new Vec3[]
                    {
                        new Vec3((c0.X + c1.X + c2.X + c3.X) / 4d, (c0.Y + c1.Y + c2.Y + c3.Y) / 4d, (c0.Z + c1.Z + c2.Z + c3.Z) / 4d),
                        new Vec3(c0.X * 0.98 + (c1.X + c2.X + c3.X) / 3d * 0.02, c0.Y * 0.98 + (c1.Y + c2.Y + c3.Y) / 3d * 0.02, c0.Z * 0.98 + (c1.Z + c2.Z + c3.Z) / 3d * 0.02),
                        new Vec3(c1.X * 0.98 + (c0.X + c2.X + c3.X) / 3d * 0.02, c1.Y * 0.98 + (c0.Y + c2.Y + c3.Y) / 3d * 0.02, c1.Z * 0.98 + (c0.Z + c2.Z + c3.Z) / 3d * 0.02),
                        new Vec3(c2.X * 0.98 + (c0.X + c1.X + c3.X) / 3d * 0.02, c2.Y * 0.98 + (c0.Y + c1.Y + c3.Y) / 3d * 0.02, c2.Z * 0.98 + (c0.Z + c1.Z + c3.Z) / 3d * 0.02),
                        new Vec3(c3.X * 0.98 + (c0.X + c1.X + c2.X) / 3d * 0.02, c3.Y * 0.98 + (c0.Y + c1.Y + c2.Y) / 3d * 0.02, c3.Z * 0.98 + (c0.Z + c1.Z + c2.Z) / 3d * 0.02)
                    };

                    foreach (int otherFace in TriangleGroups[l].SelectMany(group => group))
                    {
                        // A cell is never compared with itself, even when it appears in both
                        // groups.
                        foreach (int otherCell in FaceIndicesA[otherFace])
                        {
                            if (otherCell == cell)
                            {
                                continue;
                            }

                            List<int> otherCorners = FaceIndicesB[otherCell];
                            Vec3 o0 = Vertices[otherCorners[0]];
                            Vec3 o1 = Vertices[otherCorners[1]];
                            Vec3 o2 = Vertices[otherCorners[2]];
                            Vec3 o3 = Vertices[otherCorners[3]];
                            // The other quad is split along its o0-o2 diagonal into two triangles
                            // that together cover it.
                            var triangles = new (Vec3, Vec3, Vec3)[] { (o0, o1, o2), (o0, o2, o3) };

                            foreach (Vec3 probe in probes)
                            {
                                foreach (var triangle in triangles)
                                {
                                    double px = probe.X;
                                    double py = probe.Y;
                                    double ax = triangle.Item1.X;
                                    double ay = triangle.Item1.Y;
                                    double bx = triangle.Item2.X;
                                    double by = triangle.Item2.Y;
                                    double cx = triangle.Item3.X;
                                    double cy = triangle.Item3.Y;

                                    // Twice the signed XY area of the triangle; near zero means
                                    // the triangle is collapsed or seen edge-on from above, so it
                                    // is skipped rather than divided by.
                                    double denominator = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                                    if (Math.Abs(denominator) < Tolerance)
                                    {
                                        continue;
                                    }

                                    // Barycentric weights of the probe in XY. For a = (0,0), b =
                                    // (1,0), c = (0,1) and probe (0.25, 0.25): denominator 1, u =
                                    // 0.5, v = 0.25, w = 0.25. All three at or above -Tolerance
                                    // means inside, with edges included.
                                    double u = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / denominator;
                                    double v = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / denominator;
                                    double w = 1d - u - v;
                                    if (!(u < -Tolerance) && !(v < -Tolerance) && !(w < -Tolerance))
                                    {
                                        // Interpolates the triangle's height at the probe; a probe
                                        // above it by more than Tolerance ends the whole search.
                                        double surfaceZ = u * triangle.Item1.Z + v * triangle.Item2.Z + w * triangle.Item3.Z;
                                        if (probe.Z > surfaceZ + Tolerance)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // No probe of any cell in k was found above any cell in l.
            return false;
        }
    }

    private sealed class AdjacencyLookup
    {
        public List<HashSet<int>> AdjacencySets;
        public int[] PrimaryFaces;
        public int[] SecondaryFaces;
        public List<List<int>> FaceNeighborLists;
        public int[] PrimaryEdges;
        public int[] PrimaryVertices;
        public int[] SecondaryEdges;
        public int[] SecondaryVertices;
        public Func<int, int> PrimaryFaceMapper;
        public Func<int, int> PrimaryEdgeMapper;
        public Func<int, int> PrimaryVertexMapper;
        public Func<int, int> SecondaryFaceMapper;
        public Func<int, IEnumerable<int>> PrimaryNeighborMapper;
        public Func<int, IEnumerable<int>> PrimaryNeighborListMapper;
        public Func<int, IEnumerable<int>> SecondaryNeighborMapper;
        public Func<int, IEnumerable<int>> SecondaryNeighborListMapper;
        public Func<int, int> EdgeMapperA;
        public Func<int, int> EdgeMapperB;
        public Func<int, int> EdgeMapperC;
        public Func<int, int> EdgeMapperD;
        public Func<int, int> EdgeMapperE;
        public Func<int, int> EdgeMapperF;
        public Func<int, int> EdgeMapperG;
        public Func<int, int> EdgeMapperH;

        /// <summary>
        /// Looks for some n other than k and l, and not in m, that links them in two steps, k to n
        /// to l or l to n to k. Both directions are checked because the adjacency sets may not be
        /// symmetric. It scans every node, so cost grows with AdjacencySets.Count.
        /// </summary>
        internal bool HasCommonNeighbor(int k, int l, HashSet<int> m)
        {
            for (int n = 0; n < AdjacencySets.Count; n++)
            {
                if (n != k && n != l && !m.Contains(n))
                {
                    if (AdjacencySets[k].Contains(n) && AdjacencySets[n].Contains(l))
                    {
                        return true;
                    }
                    if (AdjacencySets[l].Contains(n) && AdjacencySets[n].Contains(k))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal int PrimaryFaceA(int k)
        {
            return PrimaryFaces[k];
        }

        internal int PrimaryFaceB(int k)
        {
            return PrimaryFaces[k];
        }

        internal int SecondaryFaceA(int k)
        {
            return SecondaryFaces[k];
        }

        internal int SecondaryFaceB(int k)
        {
            return SecondaryFaces[k];
        }

        /// <summary>
        /// Two-step lookup: k is mapped to a face through PrimaryFaces, and that face's neighbour
        /// list is returned itself, not a copy.
        /// </summary>
        internal IEnumerable<int> PrimaryNeighborsA(int k)
        {
            return FaceNeighborLists[PrimaryFaces[k]];
        }

        internal IEnumerable<int> PrimaryNeighborsB(int k)
        {
            return FaceNeighborLists[PrimaryFaces[k]];
        }

        internal IEnumerable<int> SecondaryNeighborsA(int k)
        {
            return FaceNeighborLists[SecondaryFaces[k]];
        }

        internal IEnumerable<int> SecondaryNeighborsB(int k)
        {
            return FaceNeighborLists[SecondaryFaces[k]];
        }

        internal int PrimaryEdgeA(int k)
        {
            return PrimaryEdges[k];
        }

        internal int PrimaryVertexA(int k)
        {
            return PrimaryVertices[k];
        }

        internal int SecondaryEdgeA(int k)
        {
            return SecondaryEdges[k];
        }

        internal int SecondaryVertexA(int k)
        {
            return SecondaryVertices[k];
        }

        internal int PrimaryEdgeB(int k)
        {
            return PrimaryEdges[k];
        }

        internal int PrimaryVertexB(int k)
        {
            return PrimaryVertices[k];
        }

        internal int SecondaryEdgeB(int k)
        {
            return SecondaryEdges[k];
        }

        internal int SecondaryVertexB(int k)
        {
            return SecondaryVertices[k];
        }
    }

    private sealed class ComponentFilter
    {
        public HashSet<int> AllowedVertices;

        /// <summary>
        /// The edge's first two entries are its endpoints; both must be allowed, and any further
        /// entries are ignored.
        /// </summary>
        internal bool IsEdgeAllowed(int[] k)
        {
            return AllowedVertices.Contains(k[0]) && AllowedVertices.Contains(k[1]);
        }
    }

    private sealed class IntersectionFactory
    {
        public List<int> SharedFilter;

        /// <summary>
        /// Pairs position l with the entries of k that also appear in SharedFilter. Intersect
        /// returns distinct values in the order of their first appearance in k.
        /// </summary>
        internal Twin<int, List<int>> BuildFaceRecord(List<int> k, int l)
        {
            return new Twin<int, List<int>>(l, k.Intersect(SharedFilter).ToList());
        }
    }

    private sealed class ContainsChecker
    {
        public int TargetIndexA;
        public int TargetIndexB;

        internal bool ContainsTargetA(List<int> k)
        {
            return k.Contains(TargetIndexA);
        }

        internal bool ContainsTargetB(List<int> k)
        {
            return k.Contains(TargetIndexB);
        }
    }

    private sealed class GreedyContext
    {
        public double[,] ValueMatrix;
        public int ValidCount;
        public bool[] Flags;
        public double[] Values;
        public Func<int, double> ValueSelectorA;
        public Func<int, bool> FlagSelectorA;
        public Func<int, double> ValueSelectorB;
        public Func<int, bool> FlagSelectorB;
        public Func<int, double> ValueSelectorC;

        /// <summary>
        /// Reads the third column of row k.
        /// </summary>
        internal double ColumnTwoAt(int k)
        {
            return ValueMatrix[k, 2];
        }

        /// <summary>
        /// The range check runs first, and &amp;&amp; stops before Flags is read, so a negative or
        /// too-large k returns false instead of throwing. ValidCount can be smaller than
        /// Flags.Length.
        /// </summary>
        internal bool IsInRangeAndUnflagged(int k)
        {
            return k >= 0 && k < ValidCount && !Flags[k];
        }

        internal double ValueAt(int k)
        {
            return Values[k];
        }

        internal bool FlagAt(int k)
        {
            return Flags[k];
        }

        internal double ValueAtB(int k)
        {
            return Values[k];
        }
    }

    private sealed class MeshHolder
    {
        /// <summary>
        /// The topology graph shared by SubsetChecker instances through this holder.
        /// </summary>
        public global::App.Meshing.MeshData.TopologyStore SourceGraph;
    }

    private sealed class SubsetChecker
    {
        public HashSet<int> ExcludedSet;
        public MeshHolder MeshHolderRef;

        /// <summary>
        /// True when every entry of FacePaths[k] is in ExcludedSet; an empty entry list also
        /// returns true.
        /// </summary>
        internal bool AllNeighborsExcluded(int k)
        {
            return MeshHolderRef.SourceGraph.FacePaths[k].All(ExcludedSet.Contains);
        }
    }
}
