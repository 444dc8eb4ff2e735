/*
 * Merges, orients and orders groups of mesh elements held in an AttributeStore. ReduceGraph
 * compares every pair of groups through topology lookups and links pairs that share neighbours
 * without overlapping. It then prunes that link graph and rewrites the store so each component
 * becomes one group, returning a component adjacency with it. BuildResult makes each mutual
 * adjacency one-way, keeping the direction with more overlap records and collecting the other
 * direction's records. GreedyOrder reorders groups: one is taken only when its whole adjacency set
 * passes IsInRangeAndUnflagged, and ties and deadlocks are broken by an averaged value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Meshing
{
    public static partial class CellMesher
    {
        /// <summary>
        /// Returns the same store instance, changed in place: VertexLists, Count, VertexIds and
        /// FaceIds are replaced by the merged grouping, and adjacency goes unchanged into
        /// BuildComponentGraph to produce the reduced graph.
        /// </summary>
        public static (App.Meshing.MeshData.AttributeStore, List<HashSet<int>>) ReduceGraph(App.Meshing.MeshData.AttributeStore store, App.Meshing.MeshData.TopologyStore topology, List<HashSet<int>> adjacency)
        {
            // The lookup holds the topology arrays so its bound methods can serve as LINQ
            // selectors and as the HasCommonNeighbor test below.
            var lookup = new AdjacencyLookup();
            lookup.AdjacencySets = adjacency;
            lookup.FaceNeighborLists = topology.FacePaths;
            int groupCount = store.Count;
            var groups = store.VertexLists;
            lookup.SecondaryEdges = topology.FaceLabels;
            lookup.SecondaryVertices = topology.EdgeLabels;
            lookup.PrimaryEdges = topology.VertexWeights;
            lookup.PrimaryVertices = topology.FaceWeights;
            lookup.PrimaryFaces = topology.EdgeWeights;
            lookup.SecondaryFaces = topology.VertexOrder;
            var groupIds = store.VertexIds;
            var groupOffsets = store.FaceIds;
            // source is materialized with ToList before groups is cleared, so the per-group data
            // survives and groups can be refilled with merged lists later.
            var source = groups.Select(DelegateCache.Instance.IsNonEmptyList).ToList();
            groups.Clear();
            var linkedPairs = new List<int[]>();
            var touchingPairs = new List<int[]>();

            // Each unordered pair with i < j is visited once, so no pair list holds both (i, j)
            // and (j, i); cost grows with the square of groupCount.
            for (int i = 0; i < groupCount; i++)
            {
                for (int j = i + 1; j < groupCount; j++)
                {
                    var first = source[i].Where(DelegateCache.Instance.HasItems).SelectMany(DelegateCache.Instance.AsEnumerable).ToList();
                    var second = source[j].Where(DelegateCache.Instance.HasAnyItems).SelectMany(DelegateCache.Instance.ToSequence).ToList();
                    var firstFaces = first.Select(lookup.PrimaryFaceA).ToList();
                    var secondFaces = second.Select(lookup.PrimaryFaceB).ToList();
                    var firstAltFaces = first.Select(lookup.SecondaryFaceA).ToList();
                    var secondAltFaces = second.Select(lookup.SecondaryFaceB).ToList();
                    var firstNeighbors = first.SelectMany(lookup.PrimaryNeighborsA).ToList();
                    var secondNeighbors = second.SelectMany(lookup.PrimaryNeighborsB).ToList();
                    var firstAltNeighbors = first.SelectMany(lookup.SecondaryNeighborsA).ToList();
                    var secondAltNeighbors = second.SelectMany(lookup.SecondaryNeighborsB).ToList();
                    var firstEdges = first.Select(lookup.PrimaryEdgeA).Distinct().ToList();
                    var firstVertices = first.Select(lookup.PrimaryVertexA).Distinct().ToList();
                    var firstAltEdges = first.Select(lookup.SecondaryEdgeA).Distinct().ToList();
                    var firstAltVertices = first.Select(lookup.SecondaryVertexA).Distinct().ToList();
                    var secondEdges = second.Select(lookup.PrimaryEdgeB).Distinct().ToList();
                    var secondVertices = second.Select(lookup.PrimaryVertexB).Distinct().ToList();
                    var secondAltEdges = second.Select(lookup.SecondaryEdgeB).Distinct().ToList();
                    var secondAltVertices = second.Select(lookup.SecondaryVertexB).Distinct().ToList();
                    var firstElements = firstEdges.Concat(firstVertices).Concat(firstAltEdges).Concat(firstAltVertices).Distinct().ToList();
                    var secondElements = secondEdges.Concat(secondVertices).Concat(secondAltEdges).Concat(secondAltVertices).Distinct().ToList();
                    // Face values of one group are matched against the edge and vertex values of
                    // the other, in both directions; a single hit marks the pair as touching.
                    var firstFaceHits = firstFaces.Intersect(secondElements).ToList();
                    var firstAltFaceHits = firstAltFaces.Intersect(secondElements).ToList();
                    var secondFaceHits = secondFaces.Intersect(firstElements).ToList();
                    var secondAltFaceHits = secondAltFaces.Intersect(firstElements).ToList();
                    var overlap = firstFaceHits.Concat(firstAltFaceHits).Concat(secondFaceHits).Concat(secondAltFaceHits).Distinct().ToList();
                    if (overlap.Count != 0)
                    {
                        touchingPairs.Add(new[] { i, j });
                    }
                    var sharedNeighbors = firstNeighbors.Intersect(secondNeighbors).ToList();
                    var sharedAltNeighbors = firstAltNeighbors.Intersect(secondAltNeighbors).ToList();
                    // Linking needs more than one shared primary neighbour, more than one shared
                    // secondary neighbour and no overlap, e.g. 2 and 2 shared with overlap 0
                    // links, while 1 and 5 shared does not.
                    if (sharedNeighbors.Count > 1 && sharedAltNeighbors.Count > 1 && overlap.Count == 0)
                    {
                        linkedPairs.Add(new[] { i, j });
                    }
                }
            }

            // Undirected graph over group indices; only groups in a linked pair get a node, and
            // nodes left without neighbours are removed as edges are dropped.
            var graph = new Dictionary<int, HashSet<int>>();
            foreach (var pair in linkedPairs)
            {
                if (!graph.ContainsKey(pair[0])) { graph[pair[0]] = new HashSet<int>(); }
                if (!graph.ContainsKey(pair[1])) { graph[pair[1]] = new HashSet<int>(); }
                graph[pair[0]].Add(pair[1]);
                graph[pair[1]].Add(pair[0]);
            }

            // Within each component, an edge is dropped when HasCommonNeighbor finds a common
            // neighbour of its ends inside that component; components are computed once up front,
            // so removals here do not change which components are visited.
            foreach (var component in FindConnectedComponents(graph))
            {
                var filter = new ComponentFilter();
                filter.AllowedVertices = new HashSet<int>(component);
                foreach (var pair in linkedPairs.Where(filter.IsEdgeAllowed).ToList())
                {
                    int from = pair[0];
                    int to = pair[1];
                    if (lookup.HasCommonNeighbor(from, to, filter.AllowedVertices))
                    {
                        graph[from].Remove(to);
                        graph[to].Remove(from);
                        if (graph[from].Count == 0) { graph.Remove(from); }
                        if (graph.ContainsKey(to) && graph[to].Count == 0) { graph.Remove(to); }
                    }
                }
            }

            // Runs until FilterReachablePairs returns no touching pair for the current graph; each
            // round cuts edges around one hub, which is what lets the loop end.
            var searching = true;
            while (searching)
            {
                var factory = new IntersectionFactory();
                FindConnectedComponents(graph);
                var reachable = FilterReachablePairs(touchingPairs, graph);
                if (reachable.Count == 0)
                {
                    searching = false;
                    break;
                }
                // Degree counts how many reachable touching pairs each group is in, e.g. pairs
                // (1,2), (1,3), (2,4) give 1→2, 2→2, 3→1, 4→1; the hub is the first entry after
                // ordering by KeyOfSetPair.
                var degrees = new Dictionary<int, int>();
                foreach (var pair in reachable)
                {
                    if (!degrees.ContainsKey(pair[0])) { degrees[pair[0]] = 0; }
                    if (!degrees.ContainsKey(pair[1])) { degrees[pair[1]] = 0; }
                    degrees[pair[0]]++;
                    degrees[pair[1]]++;
                }
                var top = degrees.OrderByDescending(DelegateCache.Instance.KeyOfSetPair).First();
                int hub = top.Key;
                factory.SharedFilter = graph.ContainsKey(hub) ? graph[hub].ToList() : new List<int>();
                // Edges are cut on a copy so the hub's neighbourhood can be examined without
                // changing graph until the members to detach are known.
                var trimmed = graph.ToDictionary(DelegateCache.Instance.KeyOfSetPair, DelegateCache.Instance.CopySetOfPair);
                foreach (int neighbor in factory.SharedFilter)
                {
                    trimmed[hub].Remove(neighbor);
                    trimmed[neighbor].Remove(hub);
                }
                if (trimmed[hub].Count == 0) { trimmed.Remove(hub); }
                // Each component of the trimmed graph becomes a record through the factory, whose
                // SharedFilter holds the hub's former neighbours; only records with entries
                // contribute members.
                var records = FindConnectedComponents(trimmed).Select(factory.BuildFaceRecord).Where(DelegateCache.Instance.HasEntries).ToList();
                // Only hub–member edges are cut in the real graph, and a node left without
                // neighbours is removed so later component searches see no empty nodes.
                foreach (int member in records.SelectMany(DelegateCache.Instance.EntryItems).Distinct().ToList())
                {
                    if (graph.ContainsKey(hub)) { graph[hub].Remove(member); }
                    graph[member].Remove(hub);
                    if (graph.ContainsKey(hub) && graph[hub].Count == 0) { graph.Remove(hub); }
                    if (graph[member].Count == 0) { graph.Remove(member); }
                }
            }

            // Groups with no remaining edge are added as single-element components, so no index
            // from 0 to groupCount-1 is left out.
            List<List<int>> components = FindConnectedComponents(graph);
            var allGroups = new HashSet<int>(Enumerable.Range(0, groupCount));
            var covered = new HashSet<int>(components.SelectMany(DelegateCache.Instance.ListAsSequenceF));
            var isolated = allGroups.Except(covered).ToList();
            foreach (int single in isolated)
            {
                components.Add(new List<int> { single });
            }

            // Linked pairs whose groups both ended up isolated are merged back; FindIndex finds
            // their current components, which earlier merges may have grown, and a pair already in
            // one component is skipped.
            foreach (var pair in linkedPairs)
            {
                var checker = new ContainsChecker();
                checker.TargetIndexA = pair[0];
                checker.TargetIndexB = pair[1];
                if (isolated.Contains(checker.TargetIndexA) && isolated.Contains(checker.TargetIndexB))
                {
                    int firstIndex = components.FindIndex(checker.ContainsTargetA);
                    int secondIndex = components.FindIndex(checker.ContainsTargetB);
                    if (firstIndex != -1 && secondIndex != -1 && firstIndex != secondIndex)
                    {
                        components[firstIndex].AddRange(components[secondIndex]);
                        components.RemoveAt(secondIndex);
                    }
                }
            }

            // Position i in this MinOfList order becomes the new group id; ordered is the same
            // list object as components.
            components = components.OrderBy(DelegateCache.Instance.MinOfList).ToList();
            var ordered = components;
            for (int i = 0; i < ordered.Count; i++)
            {
                var merged = new List<List<int>>();
                foreach (int member in ordered[i])
                {
                    // Ids and offsets are written before this member's lists are appended, so
                    // merged.Count counts lists from earlier members only.
                    foreach (int item in source[member].Where(DelegateCache.Instance.NonEmptyListG).SelectMany(DelegateCache.Instance.ListSequenceG).ToList())
                    {
                        groupIds[item] = i;
                        // E.g. if group 3 with two lists precedes group 5 in a component, items of
                        // group 3 get +0 and items of group 5 get +2; groupIds and groupOffsets
                        // are the store's own arrays, changed in place.
                        groupOffsets[item] += merged.Count;
                    }
                    foreach (var list in source[member].Where(DelegateCache.Instance.NonEmptyListH))
                    {
                        // Each list is copied, so new groups share no list instances with source.
                        merged.Add(new List<int>(list));
                    }
                }
                groups.Add(merged);
            }

            groupCount = groups.Count;
            store.VertexLists = groups;
            store.Count = groupCount;
            store.VertexIds = groupIds;
            store.FaceIds = groupOffsets;
            var reduced = BuildComponentGraph(lookup.AdjacencySets, ordered);
            return (store, reduced);
        }

        /// <summary>
        /// VertexSets is the given adjacency object itself while EdgeSets starts as copies; every
        /// mutual edge i↔j is then made one-way in EdgeSets only.
        /// </summary>
        public static App.Meshing.MeshData.SetStore BuildResult(App.Meshing.MeshData.AttributeStore store, App.Meshing.MeshData.TopologyStore topology, List<HashSet<int>> adjacency, bool keepAll = true)
        {
            CellMeshData data = default;
            data.Anchor = topology;
            var result = new App.Meshing.MeshData.SetStore();
            result.VertexSets = adjacency;
            result.EdgeSets = adjacency.Select(DelegateCache.Instance.CopySet).ToList();
            for (int i = 0; i < result.VertexSets.Count; i++)
            {
                foreach (int j in result.VertexSets[i])
                {
                    // Only mutual adjacency is recorded, once per pair with the smaller index
                    // first.
                    if (j > i && result.VertexSets[j].Contains(i))
                    {
                        result.FaceIndexLists.Add(new[] { i, j });
                    }
                }
            }
            data.Stacks = store.VertexLists;
            data.Rings = data.Anchor.FaceSegments;
            data.Lanes = data.Anchor.FacePaths;
            data.Cells = data.Anchor.EdgeSegments;
            // data is passed by ref to FindOverlapRecords, carrying the topology arrays set here
            // and the 1e-06 weight.
            data.Weight = 1e-06;
            foreach (int[] pair in result.FaceIndexLists)
            {
                int first = pair[0];
                int second = pair[1];
                var forward = FindOverlapRecords(first, second, ref data);
                var backward = FindOverlapRecords(second, first, ref data);
                List<App.Meshing.MeshData.CountersB> chosen;
                // The direction with more records is kept and ties keep first→second, e.g. forward
                // 3, backward 1: first is removed from EdgeSets[second] and the one backward
                // record is chosen.
                if (forward.Count >= backward.Count)
                {
                    result.EdgeSets[second].Remove(first);
                    chosen = backward;
                }
                else
                {
                    result.EdgeSets[first].Remove(second);
                    chosen = forward;
                }
                // With keepAll false, at most one record per pair is added, the first in chosen;
                // an empty chosen adds nothing.
                if (keepAll)
                {
                    result.BlockList.AddRange(chosen);
                }
                else if (chosen.Count > 0)
                {
                    result.BlockList.Add(chosen[0]);
                }
            }
            return result;
        }

        /// <summary>
        /// Reorders groups on the store in place and remaps VertexIds to new positions; adjacency
        /// needs an entry for every group index.
        /// </summary>
        public static App.Meshing.MeshData.AttributeStore GreedyOrder(App.Meshing.MeshData.AttributeStore store, App.Meshing.MeshData.TopologyStore topology, List<HashSet<int>> adjacency)
        {
            var context = new GreedyContext();
            var groups = store.VertexLists;
            context.ValueMatrix = topology.VertexPositions;
            context.ValidCount = groups.Count;
            context.Values = new double[context.ValidCount];
            for (int i = 0; i < context.ValidCount; i++)
            {
                var members = groups[i].SelectMany(DelegateCache.Instance.SequenceOfList).ToList();
                // An empty group gets double.MaxValue, so it sorts after any group with a real
                // average.
                context.Values[i] = members.Count > 0 ? members.Average(context.ColumnTwoAt) : double.MaxValue;
            }
            // Flags[i] true means group i is not yet placed.
            context.Flags = Enumerable.Repeat(true, context.ValidCount).ToArray();
            var order = new List<int>();
            // Exactly one group is placed per round, so the loop runs once per group, each round
            // scanning every group's adjacency set.
            while (order.Count < context.ValidCount)
            {
                var available = new List<int>();
                for (int i = 0; i < context.ValidCount; i++)
                {
                    if (context.Flags[i])
                    {
                        if (adjacency[i].All(context.IsInRangeAndUnflagged)) available.Add(i);
                    }
                }
                // Among qualifying groups the lowest ValueAt wins; if none qualifies, the lowest
                // ValueAtB among unplaced groups is taken so progress continues. OrderBy is
                // stable, so equal values keep the lower index.
                int chosen = available.Count > 0
                    ? available.OrderBy(context.ValueAt).First()
                    : Enumerable.Range(0, context.ValidCount).Where(context.FlagAt).OrderBy(context.ValueAtB).First();
                order.Add(chosen);
                context.Flags[chosen] = false;
            }
            var faces = store.VertexLists;
            var newFaces = new List<List<List<int>>>();
            var newIds = new int[store.VertexIds.Length];
            for (int i = 0; i < order.Count; i++)
            {
                int index = order[i];
                newFaces.Add(faces[index]);
            }
            for (int i = 0; i < store.VertexIds.Length; i++)
            {
                int groupId = store.VertexIds[i];
                // The new id is the group's position in order, found by linear IndexOf, e.g. order
                // [2,0,1] maps old id 0 to 1.
                newIds[i] = order.IndexOf(groupId);
            }
            store.VertexLists = newFaces;
            store.VertexIds = newIds;
            store.Count = newFaces.Count;
            return store;
        }
    }
}
