/*
 * Adds a flat cell on every marked face and files all cells into ordered buckets. The first cell
 * listing a marked face gets a child whose two opposite sides both lie on that face, with an
 * orientation one bit away from its parent's. Faces of old and new cells are then merged by node
 * set. Each new cell takes a counter, index and hit copied or shifted from its parent's group or
 * row. Cells are then bucketed by counter and index in hit order, optionally resorted by score,
 * and reversed for some orientations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Text;

namespace App.Meshing
{
    public static partial class CellMesher
    {
        /// <summary>
        /// Adds a new cell on every marked face, merges duplicate faces and assigns level, sub-index and order to every cell.
        /// </summary>
        public static (MeshData.AttributeStore, MeshData.TopologyStore) BuildMesh(MeshData.AttributeStore attributes, MeshData.TopologyStore topology, int level, bool sortByScore)
        {
            // MeshState holds the working arrays together with the loop counters TargetValue,
            // ExpectedIndex and ExpectedHit. Its methods serve as filters below and can read those
            // counters, so every loop resets its counter before it starts.
            MeshState state = new MeshState();
            // Read as group, then row, then cell indices: a cell's input level picks its group and
            // its input score picks the row.
            List<List<List<int>>> cellGroups = attributes.VertexLists;
            state.TargetValue = 0;
            state.ExpectedIndex = 0;
            state.ExpectedHit = 0;
            state.Rows = topology.LoopSegments;
            List<List<int>> faceNodes = topology.LoopPaths;
            // One value from 0 to 7 per original cell; new cells get theirs by toggling one bit of
            // their parent's.
            List<int> orientations = topology.ShellFlags.ToList();
            // The marked faces, as indices into faceNodes.
            List<int> splitFaces = topology.ShellIndices.ToList();
            // levels, state.Scores and orders are the start values of each original cell's
            // counter, index and hit.
            int[] levels = attributes.VertexIds;
            state.Scores = attributes.FaceIds;
            int[] orders = attributes.EdgeIds;
            state.Items = topology.LoopRecords;
            // Eight node ids per cell; the new cells' nodes are appended to this list further
            // down.
            List<int> nodeIds = attributes.Order;
            List<Vec3> vertices = topology.VertexRecords;

            int splitCount = splitFaces.Count;
            // Sized for one new cell per marked face. New cells are packed after the original
            // ones, so slots of marked faces that no cell lists stay 0 at the end.
            int[] cellOrientations = new int[splitCount + state.Rows.Count];
            state.TargetValue = 0;
            while (state.TargetValue < orientations.Count)
            {
                cellOrientations[state.TargetValue] = orientations[state.TargetValue];
                state.TargetValue++;
            }

            state.TargetValue = 0;
            List<int> splitSides = new List<int>();
            List<int> splitFaceIds = new List<int>();
            List<int> parentCells = new List<int>();
            // childCells[c] collects the new-cell ordinals of c's children. These count from 0
            // among new cells only; ShiftByRowCount later turns them into full indices.
            List<List<int>> childCells = Enumerable.Range(0, state.Rows.Count).Select(_ => new List<int>()).ToList();
            List<List<int>> newCellFaces = new List<List<int>>();
            List<List<int>> newFaceNodes = new List<List<int>>();
            List<List<int>> newCellNodes = new List<List<int>>();

            // one new cell for every marked face, attached to the first cell that owns the face
            for (int splitIndex = 0; splitIndex < splitCount; splitIndex++)
            {
                Candidate candidate = new Candidate();
                candidate.Target = splitFaces[splitIndex];
                for (int cell = 0; cell < state.Rows.Count; cell++)
                {
                    // side is the position of the marked face in the cell's face list, found
                    // through candidate.Matches; only positions 0 to 5 count.
                    int side = state.Rows[cell].FindIndex(candidate.Matches);
                    if (side != -1 && side >= 0 && side < 6)
                    {
                        splitSides.Add(side);
                        splitFaceIds.Add(candidate.Target);
                        parentCells.Add(cell);
                        childCells[cell].Add(state.TargetValue);
                        // Sides come in opposite pairs (0,1), (2,3) and (4,5); baseSide is the
                        // even side of the pair.
                        int baseSide = side % 2 == 1 ? side - 1 : side;
                        List<int> doubledNodes = new List<int>();
                        // The marked face's nodes are listed twice so that both faces of the pair
                        // receive them.
                        doubledNodes.AddRange(faceNodes[candidate.Target]);
                        doubledNodes.AddRange(faceNodes[candidate.Target]);
                        int[,] hexFaces = new int[,] { { 0, 1, 2, 3 }, { 4, 5, 6, 7 }, { 0, 1, 5, 4 }, { 3, 2, 6, 7 }, { 1, 2, 6, 5 }, { 0, 3, 7, 4 } };
                        // Flattening the face table and taking eight entries from baseSide's row
                        // gives the corners of that face followed by those of its opposite.
                        // Example, baseSide 2: slots 0,1,5,4,3,2,6,7, so face nodes a,b,c,d go to
                        // corners 0,1,5,4 and again to 3,2,6,7. Faces 2 and 3 both become a,b,c,d,
                        // which gives a cell of zero thickness on the marked face.
                        int[] slots = hexFaces.Cast<int>().Skip(baseSide * 4).Take(8).ToArray();
                        int[] cellNodes = new int[doubledNodes.Count];
                        for (int slot = 0; slot < slots.Length; slot++)
                        {
                            cellNodes[slots[slot]] = doubledNodes[slot];
                        }
                        // Each new cell's six faces take positions 6·TargetValue to
                        // 6·TargetValue+5 among the new faces, in the order of hexFaces.
                        int faceBase = 6 * state.TargetValue;
                        for (int face = 0; face < hexFaces.GetLength(0); face++)
                        {
                            List<int> nodes = new List<int>();
                            for (int corner = 0; corner < hexFaces.GetLength(1); corner++)
                            {
                                nodes.Add(cellNodes[hexFaces[face, corner]]);
                            }
                            if (faceBase + face >= newFaceNodes.Count)
                            {
                                newFaceNodes.Add(nodes);
                            }
                            else
                            {
                                newFaceNodes[faceBase + face] = nodes;
                            }
                        }
                        // Indices past all original faces, pointing into the combined face list
                        // that allFaceNodes forms below.
                        newCellFaces.Add(Enumerable.Range(faceNodes.Count + 6 * state.TargetValue, 6).ToList());
                        newCellNodes.Add(cellNodes.ToList());
                        // The child's orientation is the parent's with one bit toggled: the 4 bit
                        // for sides 0 and 1, the 2 bit for sides 2 and 3, and the 1 bit for sides
                        // 4 and 5. Example: a parent of orientation 5 gives 1 on side 0, 7 on side
                        // 3 and 4 on side 4.
                        if (side == 0 || side == 1)
                        {
                            cellOrientations[state.Rows.Count + state.TargetValue] = orientations[cell] < 4 ? orientations[cell] + 4 : orientations[cell] - 4;
                        }
                        else if (side == 2 || side == 3)
                        {
                            if (orientations[cell] == 0 || orientations[cell] == 1 || orientations[cell] == 4 || orientations[cell] == 5)
                            {
                                cellOrientations[state.Rows.Count + state.TargetValue] = orientations[cell] + 2;
                            }
                            else
                            {
                                cellOrientations[state.Rows.Count + state.TargetValue] = orientations[cell] - 2;
                            }
                        }
                        else if (side == 4 || side == 5)
                        {
                            if (orientations[cell] == 0 || orientations[cell] == 2 || orientations[cell] == 4 || orientations[cell] == 6)
                            {
                                cellOrientations[state.Rows.Count + state.TargetValue] = orientations[cell] + 1;
                            }
                            else
                            {
                                cellOrientations[state.Rows.Count + state.TargetValue] = orientations[cell] - 1;
                            }
                        }
                        state.TargetValue++;
                        // A face listed by several cells therefore gets a single new cell,
                        // attached to the lowest-numbered of them.
                        break;
                    }
                }
            }

            List<List<int>> allCellFaces = new List<List<int>>(state.Rows);
            List<List<int>> allFaceNodes = new List<List<int>>(faceNodes);
            allCellFaces.AddRange(newCellFaces);
            allFaceNodes.AddRange(newFaceNodes);
            // Sorted copies serve only as keys, so faces with the same nodes in any order match;
            // Groups keeps each face's node order as first seen.
            List<List<int>> sortedFaces = allFaceNodes.Select(x => x.OrderBy(v => v).ToList()).ToList();

            // merge faces that share the same nodes
            List<int> uniqueFaceNodes = new List<int>();
            state.Groups = new List<List<int>>();
            state.Offsets = new List<int>();
            Dictionary<string, int> faceKeys = new Dictionary<string, int>();
            state.TargetValue = 0;
            while (state.TargetValue < sortedFaces.Count)
            {
                // The key joins the sorted node ids with the separator from StringTable.
                string key = string.Join(StringTable.CachedText196(), sortedFaces[state.TargetValue]);
                if (!faceKeys.ContainsKey(key))
                {
                    // The stored value is four times the distinct face's number, because four
                    // nodes are appended per distinct face. Dividing by 4 gives the number back;
                    // for example, the third distinct face stores 8 and maps to 2.
                    faceKeys.Add(key, uniqueFaceNodes.Count);
                    state.Groups.Add(allFaceNodes[state.TargetValue]);
                    uniqueFaceNodes.Add(allFaceNodes[state.TargetValue][0]);
                    uniqueFaceNodes.Add(allFaceNodes[state.TargetValue][1]);
                    uniqueFaceNodes.Add(allFaceNodes[state.TargetValue][2]);
                    uniqueFaceNodes.Add(allFaceNodes[state.TargetValue][3]);
                }
                // One entry per face of the combined list, original faces first, giving its merged
                // number. A new cell's two flat faces carry the marked face's nodes, so they map
                // to that original face.
                state.Offsets.Add(faceKeys[key] / 4);
                state.TargetValue++;
            }

            int newFaceCount = newFaceNodes.Count;
            int facesPerCell = 6;
            // Every cell's six face indices, original cells first, turned into merged face numbers
            // through state.GetOffset.
            List<int> mappedFaces = allCellFaces.SelectMany(x => x).ToList().Select(state.GetOffset).ToList();
            List<List<int>> cellUniqueFaces = new List<List<int>>();
            state.TargetValue = 0;
            // newFaceCount / 6 is the number of new cells, so this runs once per cell and cuts
            // mappedFaces back into groups of six.
            while (state.TargetValue < state.Rows.Count + newFaceCount / facesPerCell)
            {
                List<int> cellFaces = new List<int>();
                state.ExpectedIndex = 0;
                while (state.ExpectedIndex < facesPerCell)
                {
                    cellFaces.Add(mappedFaces[state.TargetValue * facesPerCell + state.ExpectedIndex]);
                    state.ExpectedIndex++;
                }
                cellUniqueFaces.Add(cellFaces);
                state.TargetValue++;
            }

            // addedCells counts only the marked faces that found an owning cell, so it can be
            // smaller than the number of marked faces.
            int totalCells = state.Rows.Count + splitFaceIds.Count;
            int addedCells = splitFaceIds.Count;
            int originalCells = state.Rows.Count;
            int cellTotal = totalCells;
            state.Counters = new int[totalCells];
            state.Indices = new int[totalCells];
            state.Hits = new int[totalCells];
            // New cells start with counter, index and hit 0 until the placing loop sets them.
            Array.Copy(levels.ToArray(), 0, state.Counters, 0, state.Rows.Count);
            Array.Copy(state.Scores.ToArray(), 0, state.Indices, 0, state.Rows.Count);
            Array.Copy(orders.ToArray(), 0, state.Hits, 0, state.Rows.Count);
            // pending[i] becomes 1 once new cell i has its numbers; Flags marks the same thing by
            // full cell index.
            int[] pending = new int[totalCells - state.Rows.Count];
            state.Flags = new int[totalCells];

            // place every new cell next to its parent, according to the side it was added on
            while (pending.Sum() != totalCells - state.Rows.Count)
            {
                RangeFilter filter = new RangeFilter();
                filter.Context = state;
                List<int> open = pending.Select(DelegateCache.Instance.MakePairA).Where(DelegateCache.Instance.DoublePairFirst).Select(DelegateCache.Instance.DoublePairSecond).ToList();
                // From here TargetValue is a full cell index. The parent's group and row come from
                // the input levels and state.Scores, not from the counters and indices changed in
                // earlier passes.
                state.TargetValue = open[0] + state.Rows.Count;
                filter.Start = parentCells[state.TargetValue - state.Rows.Count];
                int groupIndex = levels[filter.Start];
                filter.Threshold = state.Scores[filter.Start];

                // Side 0 keeps the child on its parent's counter and raises, by one through
                // BumpCounter, the counters that filter.IsRowInRangeAtOrAbove picks. It also
                // raises those of children already placed under cells whose counter is at or above
                // the parent's.
                if (splitSides[state.TargetValue - state.Rows.Count] == 0)
                {
                    List<int> flagged = new List<int>();
                    state.ExpectedHit = 0;
                    while (state.ExpectedHit < state.Rows.Count)
                    {
                        if (state.Counters[state.ExpectedHit] >= state.Counters[filter.Start])
                        {
                            List<int> shifted = childCells[state.ExpectedHit].Select(state.ShiftByRowCount).ToList();
                            List<int> matches = shifted.Where(state.IsFlagged).ToList();
                            flagged.AddRange(matches);
                        }
                        state.ExpectedHit++;
                    }
                    // Every row of the group is walked, and null rows are skipped.
                    foreach (int member in cellGroups[groupIndex].Where(x => x != null).SelectMany(x => x).ToList())
                    {
                        int counter = state.Counters[member];
                        int index = state.Indices[member];
                        int hit = state.Hits[member];
                        foreach (int child in childCells[member].Select(state.ShiftByRowCount).ToList())
                        {
                            // Only children split on the picked cell's side are set here; the
                            // others wait for their own pass.
                            if (splitSides[child - state.Rows.Count] == splitSides[state.TargetValue - state.Rows.Count])
                            {
                                pending[child - state.Rows.Count] = 1;
                                state.Flags[child] = 1;
                                state.Counters[child] = counter;
                                state.Indices[child] = index;
                                state.Hits[child] = hit;
                            }
                        }
                    }
                    List<int> raised = state.Counters.Select(DelegateCache.Instance.MakePairC).Where(filter.IsRowInRangeAtOrAbove).Select(DelegateCache.Instance.PairFirstC).ToList();
                    raised.ForEach(state.BumpCounter);
                    flagged.ForEach(state.BumpCounter);
                }
                // Side 1 works one step higher than side 0: children take counter + 1, and only
                // cells strictly above the parent's counter have their placed children bumped.
                if (splitSides[state.TargetValue - state.Rows.Count] == 1)
                {
                    List<int> flagged = new List<int>();
                    state.ExpectedHit = 0;
                    while (state.ExpectedHit < state.Rows.Count)
                    {
                        if (state.Counters[state.ExpectedHit] > state.Counters[filter.Start])
                        {
                            List<int> shifted = childCells[state.ExpectedHit].Select(state.ShiftByRowCount).ToList();
                            List<int> matches = shifted.Where(state.IsFlagged).ToList();
                            flagged.AddRange(matches);
                        }
                        state.ExpectedHit++;
                    }
                    foreach (int member in cellGroups[groupIndex].Where(x => x != null).SelectMany(x => x).ToList())
                    {
                        int counter = state.Counters[member];
                        int index = state.Indices[member];
                        int hit = state.Hits[member];
                        foreach (int child in childCells[member].Select(state.ShiftByRowCount).ToList())
                        {
                            if (splitSides[child - state.Rows.Count] == splitSides[state.TargetValue - state.Rows.Count])
                            {
                                pending[child - state.Rows.Count] = 1;
                                state.Flags[child] = 1;
                                state.Counters[child] = counter + 1;
                                state.Indices[child] = index;
                                state.Hits[child] = hit;
                            }
                        }
                    }
                    List<int> raised = state.Counters.Select(DelegateCache.Instance.MakePairE).Where(filter.IsRowInRangeAbove).Select(DelegateCache.Instance.PairFirstD).ToList();
                    raised.ForEach(state.BumpCounter);
                    flagged.ForEach(state.BumpCounter);
                }
                else if (splitSides[state.TargetValue - state.Rows.Count] == 2)
                {
                    List<int> following = cellGroups[groupIndex].Where(x => x != null).SelectMany(x => x).ToList().Where(filter.ScoreExceedsThreshold).ToList();
                    List<int> flagged = new List<int>();
                    foreach (int member in following)
                    {
                        List<int> shifted = childCells[member].Select(state.ShiftByRowCount).ToList();
                        List<int> matches = shifted.Where(state.IsFlagged).ToList();
                        flagged.AddRange(matches);
                    }
                    foreach (int member in cellGroups[groupIndex][filter.Threshold].ToList())
                    {
                        int counter = state.Counters[member];
                        int index = state.Indices[member];
                        int hit = state.Hits[member];
                        foreach (int child in childCells[member].Select(state.ShiftByRowCount).ToList())
                        {
                            if (splitSides[child - state.Rows.Count] == splitSides[state.TargetValue - state.Rows.Count])
                            {
                                pending[child - state.Rows.Count] = 1;
                                state.Flags[child] = 1;
                                state.Counters[child] = counter;
                                state.Hits[child] = hit;
                                state.Indices[child] = index + 1;
                            }
                        }
                    }
                    foreach (int member in following)
                    {
                        state.Indices[member]++;
                    }
                    foreach (int member in flagged)
                    {
                        state.Indices[member]++;
                    }
                }
                else if (splitSides[state.TargetValue - state.Rows.Count] == 3)
                {
                    List<int> following = cellGroups[groupIndex].Where(x => x != null).SelectMany(x => x).ToList().Where(filter.ScoreReachesThreshold).ToList();
                    List<int> flagged = new List<int>();
                    foreach (int member in following)
                    {
                        List<int> shifted = childCells[member].Select(state.ShiftByRowCount).ToList();
                        List<int> matches = shifted.Where(state.IsFlagged).ToList();
                        flagged.AddRange(matches);
                    }
                    foreach (int member in cellGroups[groupIndex][filter.Threshold].ToList())
                    {
                        int counter = state.Counters[member];
                        int index = state.Indices[member];
                        int hit = state.Hits[member];
                        foreach (int child in childCells[member].Select(state.ShiftByRowCount).ToList())
                        {
                            if (splitSides[child - state.Rows.Count] == splitSides[state.TargetValue - state.Rows.Count])
                            {
                                pending[child - state.Rows.Count] = 1;
                                state.Flags[child] = 1;
                                state.Counters[child] = counter;
                                state.Hits[child] = hit;
                                state.Indices[child] = index;
                            }
                        }
                    }
                    foreach (int member in following)
                    {
                        state.Indices[member]++;
                    }
                    foreach (int member in flagged)
                    {
                        state.Indices[member]++;
                    }
                }
                // Side 4 places only the picked cell, with the parent's counter and index and hit
                // + 1, so that it sorts after the parent within their bucket.
                if (splitSides[state.TargetValue - state.Rows.Count] == 4)
                {
                    int counter = state.Counters[filter.Start];
                    int index = state.Indices[filter.Start];
                    int hit = state.Hits[filter.Start];
                    pending[state.TargetValue - state.Rows.Count] = 1;
                    state.Flags[state.TargetValue] = 1;
                    state.Counters[state.TargetValue] = counter;
                    state.Indices[state.TargetValue] = index;
                    state.Hits[state.TargetValue] = hit + 1;
                }
                else if (splitSides[state.TargetValue - state.Rows.Count] == 5)
                {
                    int counter = state.Counters[filter.Start];
                    int index = state.Indices[filter.Start];
                    int hit = state.Hits[filter.Start];
                    List<int> siblings = cellGroups[groupIndex][filter.Threshold].ToList();
                    List<int> flagged = new List<int>();
                    foreach (int member in siblings)
                    {
                        List<int> shifted = childCells[member].Select(state.ShiftByRowCount).ToList();
                        List<int> matches = shifted.Where(state.IsFlagged).ToList();
                        flagged.AddRange(matches);
                    }
                    pending[state.TargetValue - state.Rows.Count] = 1;
                    state.Flags[state.TargetValue] = 1;
                    state.Counters[state.TargetValue] = counter;
                    state.Indices[state.TargetValue] = index;
                    state.Hits[state.TargetValue] = hit;
                    siblings.ForEach(state.BumpHit);
                    flagged.ForEach(state.BumpHit);
                }
            }

            // Each new cell's eight nodes become positions through state.GetItem and follow the
            // original corner positions, keeping eight entries per cell.
            List<int> newNodes = newCellNodes.SelectMany(x => x).ToList();
            List<Vec3> newVertices = newNodes.Select(state.GetItem).ToList();
            List<Vec3> allVertices = new List<Vec3>(vertices);
            allVertices.AddRange(newVertices);
            // cornerOrder is the identity, so the copy keeps each cell's corners as they are. Any
            // other permutation here would reorder the corners of every cell in the same way.
            int[] cornerOrder = new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };
            List<Vec3> orderedVertices = new List<Vec3>(new Vec3[allVertices.Count]);
            nodeIds.AddRange(newNodes);
            // The copy steps by eight and reads nodeIds at the same positions as allVertices, so
            // both lists need eight entries per cell and the same length.
            List<int> orderedNodeIds = new List<int>(new int[nodeIds.Count]);
            int cornerCount = 8;
            state.TargetValue = 0;
            while (state.TargetValue < allVertices.Count)
            {
                state.ExpectedIndex = 0;
                while (state.ExpectedIndex < cornerCount)
                {
                    int source = state.TargetValue + cornerOrder[state.ExpectedIndex];
                    int destination = state.TargetValue + state.ExpectedIndex;
                    orderedVertices[destination] = allVertices[source];
                    orderedNodeIds[destination] = nodeIds[source];
                    state.ExpectedIndex++;
                }
                state.TargetValue = state.TargetValue + cornerCount;
            }

            // group cells by counter and index, ordered by hit
            int maxCounter = state.Counters.Max();
            int maxIndex = state.Indices.Max();
            List<List<List<int>>> layout = new List<List<List<int>>>();
            state.TargetValue = 0;
            while (state.TargetValue <= maxCounter)
            {
                layout.Add(new List<List<int>>());
                state.ExpectedIndex = 0;
                while (state.ExpectedIndex <= maxIndex)
                {
                    layout[state.TargetValue].Add(new List<int>());
                    state.ExpectedIndex++;
                }
                state.TargetValue++;
            }
            state.TargetValue = 0;
            while (state.TargetValue <= maxCounter)
            {
                // members are the cells that state.MatchesTarget keeps for the current
                // TargetValue; the nested loops then fill buckets in rising hit order, with ties
                // kept in cell order.
                List<int> members = state.Counters.Select(DelegateCache.Instance.MakePairI).Where(state.MatchesTarget).Select(DelegateCache.Instance.PairFirstH).ToList();
                int indexLimit;
                if (members.Count <= 0)
                {
                    indexLimit = 0;
                }
                else
                {
                    indexLimit = members.Select(state.GetIndex).Max();
                }
                state.ExpectedIndex = 0;
                while (state.ExpectedIndex <= indexLimit)
                {
                    List<int> atIndex = members.Where(state.IsExpectedIndex).ToList();
                    int hitLimit;
                    if (atIndex.Count <= 0)
                    {
                        hitLimit = 0;
                    }
                    else
                    {
                        hitLimit = atIndex.Select(state.GetHit).Max();
                    }
                    state.ExpectedHit = 0;
                    while (state.ExpectedHit <= hitLimit)
                    {
                        List<int> atHit = atIndex.Where(state.IsExpectedHit).ToList();
                        layout[state.TargetValue][state.ExpectedIndex].AddRange(atHit);
                        state.ExpectedHit++;
                    }
                    state.ExpectedIndex++;
                }
                state.TargetValue++;
            }
            List<List<List<int>>> orderedLayout = layout.Select(x => x.Select(y => y.ToList()).ToList()).ToList();

            // Within each counter layer, the filled buckets are reordered by the average score of
            // their cells. A cell's score is the mean of the values state.ProjectScores gives for
            // the node lists, fetched with state.GetGroup, of its merged faces.
            if (sortByScore)
            {
                List<double> averages = new List<double>();
                double total = 0d;
                double average = 0d;
                List<List<int>> sortedOrder = new List<List<int>>();
                List<List<int>> ranks = new List<List<int>>();
                state.TargetValue = 0;
                while (state.TargetValue < orderedLayout.Count)
                {
                    averages = new List<double>();
                    // Only the first filled buckets of a layer are scored and moved, so this step
                    // relies on a layer's non-empty buckets coming before its empty ones.
                    int filled = orderedLayout[state.TargetValue].Count(x => x.Count > 0);
                    state.ExpectedIndex = 0;
                    while (state.ExpectedIndex < filled)
                    {
                        total = 0d;
                        average = 0d;
                        state.ExpectedHit = 0;
                        while (state.ExpectedHit < orderedLayout[state.TargetValue][state.ExpectedIndex].Count)
                        {
                            int cell = orderedLayout[state.TargetValue][state.ExpectedIndex][state.ExpectedHit];
                            double score = cellUniqueFaces[cell].Select(state.GetGroup).ToList().SelectMany(state.ProjectScores).Average();
                            total += score;
                            state.ExpectedHit++;
                        }
                        average = total / orderedLayout[state.TargetValue][state.ExpectedIndex].Count;
                        averages.Add(average);
                        state.ExpectedIndex++;
                    }
                    List<int> order = averages.Select(DelegateCache.Instance.MakeDoublePair).OrderBy(DelegateCache.Instance.DoublePairFirst).Select(DelegateCache.Instance.DoublePairSecond).ToList();
                    sortedOrder.Add(order);
                    state.TargetValue++;
                }
                foreach (List<int> order in sortedOrder)
                {
                    // ranks starts as a copy of order only to get lists of the right length; the
                    // next loop overwrites each entry.
                    List<int> rank = new List<int>(order);
                    ranks.Add(rank);
                }
                state.TargetValue = 0;
                while (state.TargetValue < orderedLayout.Count)
                {
                    int filled = orderedLayout[state.TargetValue].Count(x => x.Count > 0);
                    state.ExpectedIndex = 0;
                    while (state.ExpectedIndex < filled)
                    {
                        // ranks inverts order: ranks[t][order[i]] = i. Example: order 1, 2, 0
                        // gives ranks 2, 0, 1, so bucket 0 moves to position 2 and bucket 1 to
                        // position 0.
                        ranks[state.TargetValue][sortedOrder[state.TargetValue][state.ExpectedIndex]] = state.ExpectedIndex;
                        state.ExpectedIndex++;
                    }
                    state.TargetValue++;
                }
                List<List<List<int>>> previousLayout = orderedLayout.Select(x => x.Select(y => y.ToList()).ToList()).ToList();
                state.TargetValue = 0;
                while (state.TargetValue < previousLayout.Count)
                {
                    int filled = previousLayout[state.TargetValue].Count(x => x.Count > 0);
                    state.ExpectedIndex = 0;
                    while (state.ExpectedIndex < filled)
                    {
                        int target = ranks[state.TargetValue][state.ExpectedIndex];
                        // Buckets are read from the snapshot so that a move cannot overwrite a
                        // bucket that has yet to be read.
                        orderedLayout[state.TargetValue][target] = new List<int>(previousLayout[state.TargetValue][state.ExpectedIndex]);
                        state.ExpectedIndex++;
                    }
                    state.TargetValue++;
                }
                int[] previousIndices = state.Indices.Clone() as int[];
                state.TargetValue = 0;
                while (state.TargetValue < state.Indices.Length)
                {
                    // Each cell's index is renumbered through the same ranks, so Indices keeps
                    // naming the bucket the cell now sits in.
                    state.Indices[state.TargetValue] = ranks[state.Counters[state.TargetValue]][previousIndices[state.TargetValue]];
                    state.TargetValue++;
                }
            }

            // flipped cells are listed in reverse order
            state.TargetValue = 0;
            while (state.TargetValue < orderedLayout.Count)
            {
                state.ExpectedIndex = 0;
                while (state.ExpectedIndex < orderedLayout[state.TargetValue].Count)
                {
                    if (orderedLayout[state.TargetValue][state.ExpectedIndex].Count > 0)
                    {
                        List<int> bucket = orderedLayout[state.TargetValue][state.ExpectedIndex];
                        // A bucket's direction follows the orientation of its first cell.
                        // Orientations 2, 3, 6 and 7 have the 2 bit set, the bit that sides 2 and
                        // 3 toggle; so a side 2 child of an orientation-0 parent has orientation 2
                        // and, when first in its bucket, reverses it.
                        int orientation = cellOrientations[orderedLayout[state.TargetValue][state.ExpectedIndex][0]];
                        if (orientation == 2 || orientation == 3 || orientation == 6 || orientation == 7)
                        {
                            bucket.Reverse();
                        }
                    }
                    state.ExpectedIndex++;
                }
                state.TargetValue++;
            }

            // Both input objects are updated in place and returned as the same objects.
            attributes.VertexLists = orderedLayout;
            // Keeps the array sized for every marked face, so it can be longer than FaceCount when
            // some marked faces had no owner.
            topology.ShellOrder = cellOrientations;
            topology.FaceRecords = orderedVertices;
            topology.IndexList = orderedNodeIds;
            topology.VertexCount = originalCells;
            topology.EdgeCount = addedCells;
            topology.FaceCount = cellTotal;
            // The final counter, index and hit of each cell, old and new, by full cell index.
            attributes.VertexTags = state.Counters;
            attributes.FaceTags = state.Indices;
            attributes.EdgeTags = state.Hits;
            // IndexBuffer gives each new cell's parent by new-cell ordinal. PathBuffer gives each
            // original cell its children's ordinals, which become full cell indices once
            // VertexCount is added.
            topology.IndexBuffer = parentCells;
            topology.PathBuffer = childCells;
            return (attributes, topology);
        }
    }
}
