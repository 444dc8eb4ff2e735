using System.Collections.Generic;
using System.Linq;
using Annotations;

namespace App.Meshing;

public static partial class CellMesher
{
    /// <summary>
    /// The state of <see cref="BuildMesh"/>: the cells' faces, the faces after merging, and per cell its level
    /// (<see cref="Counters"/>), sub-index (<see cref="Indices"/>), order (<see cref="Hits"/>) and whether it is placed.
    /// </summary>
    private sealed class MeshState
    {
        public int TargetValue;
        public int ExpectedIndex;
        public int ExpectedHit;
        public List<List<int>> Rows;
        public int[] Scores;
        public List<Vec3> Items;
        public List<List<int>> Groups;
        public List<int> Offsets;
        public int[] Counters;
        public int[] Indices;
        public int[] Hits;
        public int[] Flags;

        internal int GetOffset(int k) => Offsets[k];

        internal Vec3 GetItem(int k) => Items[k];

        internal List<int> GetGroup(int k) => Groups[k];

        internal IEnumerable<double> ProjectScores(List<int> k) => k.Select(node => Items[node].Z);

        internal int GetIndex(int k) => Indices[k];

        internal int GetHit(int k) => Hits[k];

        internal bool MatchesTarget(Twin<int, int> k) => k.First() == TargetValue;

        internal bool IsExpectedIndex(int k) => Indices[k] == ExpectedIndex;

        internal bool IsExpectedHit(int k) => Hits[k] == ExpectedHit;

        // the cells added on the faces of a cell are numbered after the cells that were there before
        internal int ShiftByRowCount(int k) => k + Rows.Count;

        internal bool IsFlagged(int k) => Flags[k] == 1;

        internal void BumpCounter(int k) => Counters[k]++;
        internal void BumpHit(int k) => Hits[k]++;
    }

    private sealed class Candidate
    {
        public int Target;

        internal bool Matches(int k) => k == Target;
    }

    /// <summary>
    /// Which cells move when a cell is added next to <see cref="Start"/>: the cells that were there before
    /// (not the added ones) from its level on, or those after its sub-index <see cref="Threshold"/>.
    /// </summary>
    private sealed class RangeFilter
    {
        public MeshState Context;
        public int Start;
        public int Threshold;

        internal bool IsRowInRangeAtOrAbove(Twin<int, int> k) => k.Second() < Context.Rows.Count && k.First() >= Context.Counters[Start];

        internal bool IsRowInRangeAbove(Twin<int, int> k) => k.Second() < Context.Rows.Count && k.First() > Context.Counters[Start];

        internal bool ScoreExceedsThreshold(int k) => Context.Scores[k] > Threshold;

        internal bool ScoreReachesThreshold(int k) => Context.Scores[k] >= Threshold;
    }
}
