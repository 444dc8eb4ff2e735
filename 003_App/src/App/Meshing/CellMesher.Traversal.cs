/*
 * Sweeps a mesh whose cells have paired opposite faces and groups the cells into blocks of rows
 * and columns. It then derives each cell's six face roles and eight corner vertices, and relates
 * blocks to one another through their bounding boxes. Traverse walks from a seed across opposite
 * faces to build a row in both directions, steps the seed sideways to start further rows, and
 * opens a new block from the lowest unvisited cell when no row can be added. It shares an
 * EdgeIndexData value with the GetEdgeVertex and SetEdgeVertices helpers, which fill the Starts,
 * Ends, Prev, Next and Parents arrays per cell. BuildAdjacency consumes the block row lists that
 * Traverse stores in the attribute store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using AttributeStore = App.Meshing.MeshData.AttributeStore;
using ElementKind = App.Meshing.MeshData.ElementKind;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace App.Meshing
{
    public static partial class CellMesher
    {
        /// <summary>
        /// Returns per-cell block, row and column indices, the row lists of each block and the
        /// per-cell corners, together with the topology carrying new per-cell face-role arrays.
        /// FaceSegments, TriangleGroups and VertexFlags are indexed by cell, and FacePaths by
        /// global face id. A face shared by two cells appears in both cells' face lists, which is
        /// how neighbours are found.
        /// </summary>
        public static (AttributeStore, TopologyStore) Traverse(int startCell, ElementKind kind, TopologyStore topology)
        {
            // state is passed by ref to every helper, so their writes to Starts and to the
            // orientation arrays stay visible here.
            EdgeIndexData state = default;
            state.Source = kind;
            state.Boundary = topology;
            var cellFaces = state.Boundary.FaceSegments;
            var faceVertices = state.Boundary.FacePaths;
            int i = 0;
            int processed = 0;
            int f = 0;
            // One slot per cell, filled through SetEdgeVertices and read by the kind switch near
            // the end.
            state.Ends = new int[cellFaces.Count];
            state.Prev = new int[cellFaces.Count];
            state.Next = new int[cellFaces.Count];
            state.Parents = new int[cellFaces.Count];
            // Nested as block, then row, then cell ids.
            var blockRows = new List<List<List<int>>>();
            var cellBlock = new int[cellFaces.Count];
            var cellRow = new int[cellFaces.Count];
            var cellColumn = new int[cellFaces.Count];
            // Nothing in this method sets an entry to false, so every cell counts as active and
            // the loop runs until all cells have been processed.
            var active = Enumerable.Repeat(true, cellFaces.Count).ToArray();
            var visited = new int[cellFaces.Count];
            int rowIndex = -1;
            processed = 0;

            int cell = startCell;
            int seed = cell;
            int blockSeed = cell;

            // Starts[c] is the index into TriangleGroups[c] of the face the next cell is matched
            // against; the start cell uses index 0.
            state.Starts = new int[cellFaces.Count];
            state.Starts[cell] = 0;
            int startEdge = GetEdgeVertex(seed, ref state);
            int blockCount = 0;

            var forwardRows = new List<int>();
            var backwardRows = new List<int>();
            var blockRowOrders = new List<List<int>>();
            var rowOrder = new List<int>();
            var currentBlockRows = new List<List<int>>();
            var currentRow = new List<int>();
            // rowSide 1 means rows are being added on the first side of the block seed and 2 means
            // the other side; side plays the same role for cells within one row.
            int rowSide = 1;
            bool matched = false;
            var blockRowCounts = new List<int>();
            var forwardCells = new List<int>();
            var backwardCells = new List<int>();
            // processed grows by one each time a cell is placed in a row, and a cell is marked
            // visited when it is placed.
            while (processed < active.Count(va => va == true))
            {
                int edge, sharedFace, side;
                // Entered when the previous step left no usable seed; the lowest-numbered
                // unvisited cell becomes both the seed and the block seed.
                if (seed < 0 || visited[seed] == 1 || !active[seed])
                {
                    if (seed < 0 || visited[seed] == 1)
                    {
                        seed = -1;
                        blockSeed = -1;
                        rowSide = 1;
                    }
                    else
                    {
                        visited[seed] = 1;
                        seed = -1;
                    }
                    // Collects unvisited cell ids in ascending order, then trims the array to the
                    // number found.
                    var unvisited = new int[cellFaces.Count];
                    int found = 0;
                    for (i = 0; i < visited.Length; i++)
                        if (visited[i] == 0)
                        {
                            unvisited[found] = i;
                            found++;
                        }
                    Array.Resize(ref unvisited, found);
                    seed = unvisited.Length != 0 ? unvisited[0] : -1;
                    blockSeed = unvisited.Length != 0 ? unvisited[0] : -1;
                    if (seed != -1)
                    {
                        state.Starts[seed] = 0;
                        if (active[seed])
                        {
                            startEdge = GetEdgeVertex(seed, ref state);
                        }
                    }
                    rowSide = 1;
                    // A usable new seed means the previous block is finished. Its row order
                    // (backward rows reversed, then forward rows) and its rows are stored, its row
                    // count is rowIndex + 1, and the per-block lists reset. For the start cell
                    // this branch is not reached because it begins unvisited.
                    if (seed >= 0 && visited[seed] == 0 && active[seed])
                    {
                        rowOrder = backwardRows.AsEnumerable().Reverse().Concat(forwardRows).ToList();
                        blockRowOrders.Add(rowOrder);
                        forwardRows = new List<int>();
                        backwardRows = new List<int>();
                        blockCount++;
                        if (currentRow.Count > 0)
                            currentBlockRows.Add(currentRow);
                        currentRow = new List<int>();
                        blockRows.Add(currentBlockRows);
                        currentBlockRows = new List<List<int>>();
                        blockRowCounts.Add(rowIndex + 1);
                        rowIndex = -1;
                    }
                }
                // startEdge is the local face index through which the row leaves the seed on side
                // 1.
                if (seed != -1)
                    startEdge = GetEdgeVertex(seed, ref state);
                edge = startEdge;
                cell = seed;
                sharedFace = 0;
                side = 1;
                // Starts a new row. rowIndex counts rows in discovery order within the block, and
                // the row id goes to the forward or backward list by rowSide.
                if (visited[cell] == 0 && active[cell])
                {
                    forwardCells = new List<int>();
                    backwardCells = new List<int>();
                    rowIndex++;
                    if (rowSide == 1)
                        forwardRows.Add(rowIndex);
                    else
                        backwardRows.Add(rowIndex);
                    // The scan keeps the last cell listing this face, which may be the current
                    // cell itself, so nextCell is not -1 and the walk loop runs at least once.
                    int face = cellFaces[cell][edge];
                    int nextCell = -1;
                    int nextEdge = -1;
                    for (int c = 0; c < cellFaces.Count; c++)
                        for (int k = 0; k < cellFaces[c].Count; k++)
                            if (cellFaces[c][k] == face)
                            {
                                nextCell = c;
                                nextEdge = k;
                            }
                    // Each pass places cell in the row, then moves to the cell across the opposite
                    // face; the loop ends when nextCell is set to -1 after both directions are
                    // exhausted.
                    while (nextCell != -1)
                    {
                        visited[cell] = 1;
                        cellBlock[cell] = blockCount;
                        cellRow[cell] = rowIndex;
                        int from;
                        int to;
                        // Local faces pair as opposites, 0 with 1, 2 with 3, and so on. For
                        // example edge 3 gives from 3 and to 2, and edge 4 gives from 4 and to 5.
                        if (edge % 2 == 1)
                        {
                            from = edge;
                            to = edge - 1;
                        }
                        else
                        {
                            from = edge;
                            to = edge + 1;
                        }
                        // On the second side the row runs the other way, so the pair is reversed
                        // to keep each cell's direction consistent along the row.
                        if (side == 2)
                        {
                            int temp = from;
                            from = to;
                            to = temp;
                        }
                        SetEdgeVertices(cell, from, to, ref state);
                        processed++;
                        currentRow.Add(cell);
                        if (side == 1)
                            forwardCells.Add(cell);
                        else
                            backwardCells.Add(cell);
                        int previousCell = cell;
                        nextCell = -1;
                        nextEdge = -1;
                        // Finds the other cell listing the same face. For a boundary face no other
                        // cell lists it, so nextCell stays -1.
                        for (int c = 0; c < cellFaces.Count; c++)
                            for (int k = 0; k < cellFaces[c].Count; k++)
                                if (cellFaces[c][k] == face && c != cell)
                                {
                                    nextCell = c;
                                    nextEdge = k;
                                }
                        edge = nextEdge;
                        cell = nextCell;
                        sharedFace = face;
                        // Chooses which of the first VertexFlags[cell] entries of the neighbour's
                        // TriangleGroups matches the previous cell's reference face. The candidate
                        // must share exactly two vertices with the crossed face and exactly two
                        // with that reference face, and the first such candidate becomes the
                        // neighbour's Starts entry. When this loop does not run, matched keeps its
                        // earlier value.
                        if (cell >= 0 && visited[cell] == 0)
                        {
                            for (f = 0; f < state.Boundary.VertexFlags[cell]; f++)
                            {
                                List<int> shared = faceVertices[sharedFace];
                                List<int> candidate = faceVertices[state.Boundary.TriangleGroups[cell][f]];
                                List<int> previous = faceVertices[state.Boundary.TriangleGroups[previousCell][state.Starts[previousCell]]];
                                List<int> withShared = new List<int>(shared.Intersect(candidate));
                                List<int> withPrevious = new List<int>(previous.Intersect(candidate));
                                if (withShared.Count != 2 || withPrevious.Count != 2)
                                {
                                    matched = false;
                                }
                                else
                                {
                                    matched = true;
                                    state.Starts[cell] = f;
                                    break;
                                }
                            }
                        }
                        // The walk is blocked by a boundary, a visited cell or a failed match. On
                        // side 1 it restarts from the seed through the face opposite startEdge;
                        // for example startEdge 2 gives edge 3.
                        if (cell < 0 || !matched || visited[cell] == 1 || !active[cell])
                        {
                            if (side == 1)
                            {
                                cell = seed;
                                previousCell = cell;
                                edge = startEdge % 2 == 1 ? startEdge - 1 : startEdge + 1;
                                face = cellFaces[cell][edge];
                                nextCell = -1;
                                nextEdge = -1;
                                for (int c = 0; c < cellFaces.Count; c++)
                                    for (int k = 0; k < cellFaces[c].Count; k++)
                                        if (cellFaces[c][k] == face && c != cell)
                                        {
                                            nextCell = c;
                                            nextEdge = k;
                                        }
                                edge = nextEdge;
                                cell = nextCell;
                                side++;
                                sharedFace = face;
                                if (cell >= 0 && visited[cell] == 0)
                                {
                                    for (f = 0; f < state.Boundary.VertexFlags[cell]; f++)
                                    {
                                        List<int> shared = faceVertices[sharedFace];
                                        List<int> candidate = faceVertices[state.Boundary.TriangleGroups[cell][f]];
                                        List<int> previous = faceVertices[state.Boundary.TriangleGroups[previousCell][state.Starts[previousCell]]];
                                        List<int> withShared = new List<int>(shared.Intersect(candidate));
                                        List<int> withPrevious = new List<int>(previous.Intersect(candidate));
                                        if (withShared.Count != 2 || withPrevious.Count != 2)
                                        {
                                            matched = false;
                                        }
                                        else
                                        {
                                            matched = true;
                                            state.Starts[cell] = f;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Blocked on side 2 as well, so the row is complete; nextCell -1 ends the
                        // walk loop after this pass.
                        if (cell < 0 || !matched || visited[cell] == 1 || !active[cell])
                        {
                            if (side == 2)
                            {
                                cell = -1;
                                nextCell = -1;
                            }
                        }
                        // edge is the face the walk entered through, so its partner is the face to
                        // cross next.
                        if (cell != -1)
                        {
                            edge = edge % 2 == 1 ? edge - 1 : edge + 1;
                            face = cellFaces[cell][edge];
                        }
                        // Row complete: the seed steps to the neighbour across a face from
                        // GetEdgeVertexSwapped on side 1 or GetEdgeVertexRotated on side 2. The
                        // new seed is matched against the old one the same way cells are matched
                        // within a row.
                        if (cell < 0 || !matched)
                        {
                            int seedEdge = rowSide == 1 ? GetEdgeVertexSwapped(seed, ref state) : GetEdgeVertexRotated(seed, ref state);
                            int seedFace = cellFaces[seed][seedEdge];
                            sharedFace = seedFace;
                            int neighbor = -1;
                            for (int c = 0; c < cellFaces.Count; c++)
                                for (int k = 0; k < cellFaces[c].Count; k++)
                                    if (cellFaces[c][k] == seedFace && c != seed)
                                        neighbor = c;
                            // previousCell holds the old seed, so the match compares against the
                            // old seed's reference face.
                            cell = seed;
                            previousCell = cell;
                            seed = neighbor;
                            cell = seed;
                            if (cell >= 0 && visited[cell] == 0)
                            {
                                for (f = 0; f < state.Boundary.VertexFlags[cell]; f++)
                                {
                                    List<int> shared = faceVertices[sharedFace];
                                    List<int> candidate = faceVertices[state.Boundary.TriangleGroups[cell][f]];
                                    List<int> previous = faceVertices[state.Boundary.TriangleGroups[previousCell][state.Starts[previousCell]]];
                                    List<int> withShared = new List<int>(shared.Intersect(candidate));
                                    List<int> withPrevious = new List<int>(previous.Intersect(candidate));
                                    if (withShared.Count != 2 || withPrevious.Count != 2)
                                    {
                                        matched = false;
                                    }
                                    else
                                    {
                                        matched = true;
                                        state.Starts[cell] = f;
                                        break;
                                    }
                                }
                            }
                            // If the step fails on side 1, rows switch to the other side of the
                            // block: the step restarts from blockSeed through its rotated face,
                            // and rowSide becomes 2.
                            if (cell < 0 || !matched || visited[cell] == 1 || !active[cell])
                            {
                                if (rowSide == 1)
                                {
                                    cell = blockSeed;
                                    previousCell = cell;
                                    seedEdge = GetEdgeVertexRotated(blockSeed, ref state);
                                    face = cellFaces[cell][seedEdge];
                                    neighbor = -1;
                                    for (int c = 0; c < cellFaces.Count; c++)
                                        for (int k = 0; k < cellFaces[c].Count; k++)
                                            if (cellFaces[c][k] == face && c != cell)
                                                neighbor = c;
                                    seed = neighbor;
                                    cell = seed;
                                    rowSide++;
                                    sharedFace = face;
                                    if (cell >= 0 && visited[cell] == 0)
                                    {
                                        for (f = 0; f < state.Boundary.VertexFlags[cell]; f++)
                                        {
                                            List<int> shared = faceVertices[sharedFace];
                                            List<int> candidate = faceVertices[state.Boundary.TriangleGroups[cell][f]];
                                            List<int> previous = faceVertices[state.Boundary.TriangleGroups[previousCell][state.Starts[previousCell]]];
                                            List<int> withShared = new List<int>(shared.Intersect(candidate));
                                            List<int> withPrevious = new List<int>(previous.Intersect(candidate));
                                            if (withShared.Count != 2 || withPrevious.Count != 2)
                                            {
                                                matched = false;
                                            }
                                            else
                                            {
                                                matched = true;
                                                state.Starts[cell] = f;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            // A failure on side 2 as well means the block has no more rows; seed
                            // -1 makes the next outer pass open a new block.
                            if (cell < 0 || !matched || visited[cell] == 1 || !active[cell])
                            {
                                if (rowSide == 2)
                                {
                                    cell = -1;
                                    seed = -1;
                                }
                            }
                        }
                    }
                    // Columns count from the far end of side 2 to the far end of side 1. For
                    // example backwardCells [a, b] and forwardCells [s, c] give b 0, a 1, s 2 and
                    // c 3.
                    for (f = 0; f < backwardCells.Count; f++)
                        cellColumn[backwardCells[f]] = backwardCells.Count - f - 1;
                    for (f = 0; f < forwardCells.Count; f++)
                        cellColumn[forwardCells[f]] = backwardCells.Count + f;
                }
                // The row is stored in the same column order, replacing the discovery-order list
                // that currentRow.Add built.
                currentRow = backwardCells.AsEnumerable().Reverse().Concat(forwardCells).ToList();
                if (currentRow.Count > 0)
                    currentBlockRows.Add(currentRow);
                currentRow = new List<int>();
            }

            // Closes the last block, which the loop never closes because no seed follows it.
            blockRows.Add(currentBlockRows);
            blockRowCounts.Add(rowIndex + 1);

            rowOrder = backwardRows.AsEnumerable().Reverse().Concat(forwardRows).ToList();
            blockRowOrders.Add(rowOrder);
            blockCount++;
            var rowRanks = new List<List<int>>();

            // rowRanks starts as a copy only to get lists of the right length; the loop below
            // overwrites them with the inverse of each row order. For example forwardRows [0, 1]
            // and backwardRows [2, 3] give order [3, 2, 0, 1], so row 0 ranks 2, row 1 ranks 3,
            // row 2 ranks 1 and row 3 ranks 0.
            foreach (var block in blockRowOrders)
            {
                var blockCopy = new List<int>(block);
                rowRanks.Add(blockCopy);
            }
            for (i = 0; i < blockCount; i++)
                for (int j = 0; j < blockRowCounts[i]; j++)
                    rowRanks[i][blockRowOrders[i][j]] = j;

            // Shallow copy of each block's row list, so rows can be written to their rank slot
            // without reading a slot that was already overwritten.
            var rowsCopy = blockRows.Select(va => new List<List<int>>(va)).ToList();
            for (i = 0; i < blockCount; i++)
            {
                int rowTotal = rowsCopy[i].Count(va => va != null);
                for (int j = 0; j < rowTotal; j++)
                {
                    int rank = rowRanks[i][j];
                    blockRows[i][rank] = new List<int>(rowsCopy[i][j]);
                }
            }

            // Maps each cell's discovery row index to its rank, reading the old values from a
            // copy.
            var oldRows = cellRow.Clone() as int[];
            for (i = 0; i < cellFaces.Count; i++)
            {
                cellRow[i] = rowRanks[cellBlock[i]][oldRows[i]];
            }

            // Per-cell arrays holding the face roles and the global face ids at those roles, all
            // written onto the topology at the end.
            var edgeGroups = new int[cellFaces.Count];
            var vertexLabels = new int[cellFaces.Count];
            var vertexGroups = new int[cellFaces.Count];
            var faceGroups = new int[cellFaces.Count];
            var edgeFlags = new int[cellFaces.Count];
            var faceFlags = new int[cellFaces.Count];
            var edgeWeights = new int[cellFaces.Count];
            var vertexOrder = new int[cellFaces.Count];
            var vertexWeights = new int[cellFaces.Count];
            var faceWeights = new int[cellFaces.Count];
            var edgeLabels = new int[cellFaces.Count];
            var faceLabels = new int[cellFaces.Count];
            var corners = new int[cellFaces.Count][];
            for (i = 0; i < cellFaces.Count; i++)
            {
                // The cell's matched index Starts[i] selects its entries from VertexNeighbors,
                // EdgeFaces, TriangleGroups and NeighborGroups.
                edgeGroups[i] = state.Boundary.VertexNeighbors[i][state.Starts[i]];
                vertexLabels[i] = state.Boundary.EdgeFaces[i][state.Starts[i]];
                // The element kind decides which orientation array supplies each of the four side
                // roles. Each case uses all four arrays once, in a different permutation, and any
                // other kind throws.
                switch (state.Source)
                {
                    case ElementKind.Vertex:
                        faceFlags[i] = state.Prev[i];
                        edgeFlags[i] = state.Ends[i];
                        vertexGroups[i] = state.Parents[i];
                        faceGroups[i] = state.Next[i];
                        break;
                    case ElementKind.None:
                        faceFlags[i] = state.Ends[i];
                        edgeFlags[i] = state.Prev[i];
                        vertexGroups[i] = state.Next[i];
                        faceGroups[i] = state.Parents[i];
                        break;
                    case ElementKind.Face:
                        faceFlags[i] = state.Parents[i];
                        edgeFlags[i] = state.Next[i];
                        vertexGroups[i] = state.Ends[i];
                        faceGroups[i] = state.Prev[i];
                        break;
                    case ElementKind.Edge:
                        faceFlags[i] = state.Next[i];
                        edgeFlags[i] = state.Parents[i];
                        vertexGroups[i] = state.Prev[i];
                        faceGroups[i] = state.Ends[i];
                        break;
                    default: throw new ArgumentOutOfRangeException(StringTable.CachedText204());
                }

                edgeWeights[i] = state.Boundary.TriangleGroups[i][state.Starts[i]];
                vertexOrder[i] = state.Boundary.NeighborGroups[i][state.Starts[i]];
                // The four side roles are local indices turned into global face ids through the
                // cell's face list, while bottom and top come straight from TriangleGroups and
                // NeighborGroups.
                vertexWeights[i] = cellFaces[i][vertexGroups[i]];
                faceWeights[i] = cellFaces[i][faceGroups[i]];
                faceLabels[i] = cellFaces[i][faceFlags[i]];
                edgeLabels[i] = cellFaces[i][edgeFlags[i]];
                List<int> left = faceVertices[vertexWeights[i]];
                List<int> right = faceVertices[faceWeights[i]];
                List<int> front = faceVertices[edgeLabels[i]];
                List<int> back = faceVertices[faceLabels[i]];
                List<int> bottom = faceVertices[edgeWeights[i]];
                List<int> top = faceVertices[vertexOrder[i]];
                // A corner is the vertex common to three mutually adjacent faces, and First throws
                // if a triple shares no vertex. Corners 0 to 3 lie on top and 4 to 7 on bottom,
                // each going back-left, front-left, front-right, back-right.
                int corner0 = back.Intersect(top).Intersect(left).First();
                int corner1 = front.Intersect(top).Intersect(left).First();
                int corner2 = front.Intersect(top).Intersect(right).First();
                int corner3 = back.Intersect(top).Intersect(right).First();
                int corner4 = back.Intersect(bottom).Intersect(left).First();
                int corner5 = front.Intersect(bottom).Intersect(left).First();
                int corner6 = front.Intersect(bottom).Intersect(right).First();
                int corner7 = back.Intersect(bottom).Intersect(right).First();
                corners[i] = new[] { corner0, corner1, corner2, corner3, corner4, corner5, corner6, corner7 };
            }

            // Count is the number of blocks, because blockCount was incremented once per closed
            // block.
            var attributes = new AttributeStore();
            attributes.Count = blockCount;
            attributes.VertexIds = cellBlock;
            attributes.FaceIds = cellRow;
            attributes.EdgeIds = cellColumn;
            attributes.VertexLists = blockRows;
            attributes.Blocks = corners;
            // The face-role arrays are written onto the topology, which is returned alongside the
            // attributes.
            state.Boundary.EdgeGroups = edgeGroups;
            state.Boundary.VertexLabels = vertexLabels;
            state.Boundary.VertexGroups = vertexGroups;
            state.Boundary.FaceGroups = faceGroups;
            state.Boundary.EdgeFlags = edgeFlags;
            state.Boundary.FaceFlags = faceFlags;
            state.Boundary.EdgeWeights = edgeWeights;
            state.Boundary.VertexOrder = vertexOrder;
            state.Boundary.VertexWeights = vertexWeights;
            state.Boundary.FaceWeights = faceWeights;
            state.Boundary.EdgeLabels = edgeLabels;
            state.Boundary.FaceLabels = faceLabels;
            return (attributes, state.Boundary);
        }

        /// <summary>
        /// Returns, for each block in attributes.VertexLists, the set of other block indices x for
        /// which IsOccluded holds. Pairs are tested in both orders, so the relation need not be
        /// symmetric.
        /// </summary>
        public static List<HashSet<int>> BuildAdjacency(AttributeStore attributes, TopologyStore topology)
        {
            var state = new AdjacencyState();
            state.Topology = topology;
            state.TriangleGroups = attributes.VertexLists;
            state.FaceIndicesA = state.Topology.FaceSegments;
            state.FaceIndicesB = state.Topology.FacePaths;
            state.Vertices = state.Topology.EdgeSegments;
            int count = state.TriangleGroups.Count;

            int x;
            // Tolerance is set on the shared state before any pair test runs.
            state.Tolerance = 0.000001;

            var result = new List<HashSet<int>>();
            for (x = 0; x < count; x++)
            {
                result.Add(new HashSet<int>());
            }

            state.MaxX = new double[count];
            state.MinX = new double[count];
            state.MaxY = new double[count];
            state.MinY = new double[count];
            state.MinZ = new double[count];
            state.MaxZ = new double[count];
            // Builds each block's axis-aligned bounding box from every vertex of every face of
            // every cell in its rows. A vertex reached through several faces is visited more than
            // once, which does not change the min and max.
            for (x = 0; x < count; x++)
            {
                var points =
                    state.TriangleGroups[x]
                        .SelectMany(row => row)
                        .SelectMany(c => state.IndicesOfFaceA(c))
                        .SelectMany(face => state.IndicesOfFaceB(face))
                        .Select(vertex => state.VertexAt(vertex))
                        .ToList();
                // Min and Max throw on an empty sequence, so a block with no cells fails here.
                state.MinX[x] = points.Min(a => a.X);
                state.MaxX[x] = points.Max(a => a.X);
                state.MinY[x] = points.Min(a => a.Y);
                state.MaxY[x] = points.Max(a => a.Y);
                state.MinZ[x] = points.Min(a => a.Z);
                state.MaxZ[x] = points.Max(a => a.Z);
            }

            // Tests every ordered pair of distinct blocks, so the cost grows with the square of
            // the block count.
            for (x = 0; x < count; x++)
            {
                for (int other = 0; other < count; other++)
                {
                    if (x != other && state.IsOccluded(x, other))
                    {
                        result[x].Add(other);
                    }
                }
            }

            return result;
        }
    }
}
