/*
 * Cuts meshes along edge loops by giving one side of each loop its own vertex copies, chains
 * edge-crossing records into polylines, measures the deviation between two traced shapes, and
 * builds per-stroke records of derived value lists. SplitMeshByGroups and SplitMeshByLoops each
 * copy the mesh, keep a map from current to original vertex ids, pick a seed triangle, and
 * flood-fill triangles without crossing a loop edge. They then duplicate the vertices of region
 * triangles that touch the loop, point the region at the duplicates, and split the copy into
 * connected components. SplitAlongEdges instead detaches triangles with g4's MeshEditor and
 * rebuilds each component as a separate mesh. ChainCrossings indexes crossings by vertex id and
 * grows each chain both ways through WalkPolyline, with one shared visited set.
 * BuildSectionRecords turns each stroke into one or more PolyLineSet records using the weighting
 * helpers, and the last three methods order strokes by ZLevel.
 */
using g4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// w holds loops of edge ids in v, y holds one value per loop for choosing the seed,
            /// and x travels in the cutter state. Returns the cut copy and its connected
            /// components.
            /// </summary>
            public static (DMesh3, List<DMesh3>) SplitMeshByGroups(DMesh3 v, List<List<int>> w, List<double> x, List<double> y)
            {
                // The copy is not compacted, so its vertex and triangle ids match v, and edge ids
                // taken from v describe the same vertex pairs.
                DMesh3 IghMesh = new DMesh3(v, false, true, true, true);
                List<double> oghFlipLoopVolumeDiff = y;
                // Adatta la dimensione di origVertToCurrentVert alla dimensione della mesh
                List<int> IghOrigLinearToCurVolatileVertTag = new List<int>(Enumerable.Repeat(-1, Math.Max(1, IghMesh.MaxVertexID)));
                for (int j = 0; j < v.MaxVertexID; j++)
                {
                    if (v.IsVertex(j))
                    {
                        // Assicurati che j sia all'interno dei limiti della lista
                        if (j >= IghOrigLinearToCurVolatileVertTag.Count)
                        {
                            IghOrigLinearToCurVolatileVertTag.Add(-1);
                        }
                        IghOrigLinearToCurVolatileVertTag[j] = j;
                    }
                }
                for (int oghFlipIterOverLoops = 0; oghFlipIterOverLoops < w.Count; oghFlipIterOverLoops++)
                {
                    List<int> oghFlipOneLoop = w[oghFlipIterOverLoops];
                    if (oghFlipOneLoop == null || oghFlipOneLoop.Count == 0)
                        continue;
                    // Loop edges are stored as vertex pairs made by EdgeKey and later compared
                    // through the map, so an edge is still found after its ends have been
                    // duplicated.
                    HashSet<(int, int)> oghSetOfNormalizedLoopVertPairs = new HashSet<(int, int)>();
                    foreach (int edgeID in oghFlipOneLoop)
                    {
                        Index4i edge = v.GetEdge(edgeID);
                        oghSetOfNormalizedLoopVertPairs.Add(EdgeKey(edge.a, edge.b));
                    }
                    double volDiffBetweenGhProjLassoAndReprojLasso = oghFlipLoopVolumeDiff[oghFlipIterOverLoops];
                    // The state holds the same list and mesh objects, so anything EnsureCapacity
                    // or FindSeedTriangle adds to the map is visible here.
                    CutterState state = new CutterState { Indices = IghOrigLinearToCurVolatileVertTag, Mesh = IghMesh, Values = x };
                    // -1 means no seed was found, so this loop makes no cut.
                    int oghTriIdxGrowingRegion = FindSeedTriangle(oghSetOfNormalizedLoopVertPairs, volDiffBetweenGhProjLassoAndReprojLasso, ref state);
                    if (oghTriIdxGrowingRegion != -1)
                    {
                        HashSet<int> oghGrowingLoopTriNeighDistanceHashSet = new HashSet<int>();
                        List<int> oghGrowingLoopTriSet = new List<int>();
                        Stack<int> oghGrowingLoopStack = new Stack<int>();
                        // A triangle is marked when it is pushed, so it enters the stack at most
                        // once.
                        oghGrowingLoopStack.Push(oghTriIdxGrowingRegion);
                        oghGrowingLoopTriNeighDistanceHashSet.Add(oghTriIdxGrowingRegion);
                        while (oghGrowingLoopStack.Count > 0)
                        {
                            int oghTriIdxSelectedForPropagation = oghGrowingLoopStack.Pop();
                            // Ids that are no longer triangles are skipped.
                            if (!IghMesh.IsTriangle(oghTriIdxSelectedForPropagation)) continue;
                            oghGrowingLoopTriSet.Add(oghTriIdxSelectedForPropagation);
                            Index3i triEdges = IghMesh.GetTriEdges(oghTriIdxSelectedForPropagation);
                            for (int l = 0; l < 3; l++)
                            {
                                int edgeID = triEdges[l];
                                if (!IghMesh.IsEdge(edgeID)) continue;
                                Index4i edgeFromSelectedTri = IghMesh.GetEdge(edgeID);
                                // Assicurati che gli indici siano validi
                                if (edgeFromSelectedTri.a >= IghOrigLinearToCurVolatileVertTag.Count || edgeFromSelectedTri.b >= IghOrigLinearToCurVolatileVertTag.Count)
                                    continue;
                                int imapfA = IghOrigLinearToCurVolatileVertTag[edgeFromSelectedTri.a];
                                int imapfB = IghOrigLinearToCurVolatileVertTag[edgeFromSelectedTri.b];
                                // An edge with an end that has no original id is never crossed.
                                if (imapfA < 0 || imapfB < 0) continue;
                                // The fill only crosses edges that are not on the loop, so the
                                // region stops at the loop.
                                if (!oghSetOfNormalizedLoopVertPairs.Contains(EdgeKey(imapfA, imapfB)))
                                {
                                    // The edge's c and d are its two triangles, and the one that
                                    // is not the current triangle is the neighbour; -1 means a
                                    // boundary edge with nothing beyond it.
                                    int oghOppositeTriID = edgeFromSelectedTri.c == oghTriIdxSelectedForPropagation ? edgeFromSelectedTri.d : edgeFromSelectedTri.c;
                                    if (oghOppositeTriID != -1 && !oghGrowingLoopTriNeighDistanceHashSet.Contains(oghOppositeTriID))
                                    {
                                        oghGrowingLoopTriNeighDistanceHashSet.Add(oghOppositeTriID);
                                        oghGrowingLoopStack.Push(oghOppositeTriID);
                                    }
                                }
                            }
                        }
                        HashSet<int> oghGrowingLoopVerts = new HashSet<int>();
                        foreach (int oghTriID in oghGrowingLoopTriSet)
                        {
                            if (!IghMesh.IsTriangle(oghTriID)) continue;
                            Index3i triangle = IghMesh.GetTriangle(oghTriID);
                            Index3i triEdges = IghMesh.GetTriEdges(oghTriID);
                            bool isVertPartOfRegion = false;
                            // Only triangles with at least one loop edge contribute vertices to
                            // duplicate.
                            for (int e = 0; e < 3 && !isVertPartOfRegion; e++)
                            {
                                Index4i edge = IghMesh.GetEdge(triEdges[e]);
                                if (edge.a >= IghOrigLinearToCurVolatileVertTag.Count || edge.b >= IghOrigLinearToCurVolatileVertTag.Count)
                                    continue;
                                int imapfA = IghOrigLinearToCurVolatileVertTag[edge.a];
                                int imapfB = IghOrigLinearToCurVolatileVertTag[edge.b];
                                if (imapfA < 0 || imapfB < 0) continue;
                                if (oghSetOfNormalizedLoopVertPairs.Contains(EdgeKey(imapfA, imapfB)))
                                {
                                    isVertPartOfRegion = true;
                                }
                            }
                            if (isVertPartOfRegion)
                            {
                                // All three corners are taken, including the one not on the loop.
                                oghGrowingLoopVerts.Add(triangle.a);
                                oghGrowingLoopVerts.Add(triangle.b);
                                oghGrowingLoopVerts.Add(triangle.c);
                            }
                        }
                        Dictionary<int, int> oghOldLoopVertToNewLoopVert = new Dictionary<int, int>();
                        foreach (int oldVertID in oghGrowingLoopVerts)
                        {
                            // The duplicate sits at the same position, and the shared state grows
                            // before the map is written at the new id.
                            int newVertID = IghMesh.AppendVertex(IghMesh.GetVertex(oldVertID));
                            EnsureCapacity(newVertID, ref state);
                            // Copia il mapping inverse nella lista
                            if (oldVertID < IghOrigLinearToCurVolatileVertTag.Count)
                            {
                                // Assicurati che newVertID sia all'interno dei limiti della lista
                                if (newVertID >= IghOrigLinearToCurVolatileVertTag.Count)
                                {
                                    IghOrigLinearToCurVolatileVertTag.Add(-1);
                                }
                                // The duplicate points to the same original id as its source.
                                IghOrigLinearToCurVolatileVertTag[newVertID] = IghOrigLinearToCurVolatileVertTag[oldVertID];
                            }
                            oghOldLoopVertToNewLoopVert[oldVertID] = newVertID;
                        }
                        // Aggiorna i triangoli nella mesh
                        foreach (int triId in oghGrowingLoopTriSet)
                        {
                            if (IghMesh.IsTriangle(triId))
                            {
                                Index3i oldTri = IghMesh.GetTriangle(triId);
                                int v0 = oghOldLoopVertToNewLoopVert.ContainsKey(oldTri.a) ? oghOldLoopVertToNewLoopVert[oldTri.a] : oldTri.a;
                                int v1 = oghOldLoopVertToNewLoopVert.ContainsKey(oldTri.b) ? oghOldLoopVertToNewLoopVert[oldTri.b] : oldTri.b;
                                int v2 = oghOldLoopVertToNewLoopVert.ContainsKey(oldTri.c) ? oghOldLoopVertToNewLoopVert[oldTri.c] : oldTri.c;
                                // Every region triangle is pointed at the duplicates, which
                                // detaches the region from the triangles across the loop. The true
                                // argument lets g4 remove old vertices that no triangle uses any
                                // more.
                                IghMesh.SetTriangle(triId, new Index3i(v0, v1, v2), true);
                            }
                        }
                    }
                }
                // "split mesh" per estrarre nuove componenti
                var oghFlippedMeshFinalSplit = GeometryExtensions.SplitConnectedComponents(IghMesh);
                // Components come from the whole cut copy, so one cut can give two or more meshes.
                return (IghMesh, oghFlippedMeshFinalSplit.ToList());
            }

            /// <summary>
            /// Works like SplitMeshByGroups without per-loop values. Each loop is first grouped by
            /// GroupConnectedEdges, and every group is cut separately, with its own seed and fill.
            /// </summary>
            public static (DMesh3, List<DMesh3>) SplitMeshByLoops(DMesh3 v, List<List<int>> w)
            {
                DMesh3 IghMesh = new DMesh3(v, false, true, true, true);

                // Mappatura vertice originale->corrente
                List<int> IghOrigTriToCurTri = new List<int>(Enumerable.Repeat(-1, Math.Max(1, IghMesh.MaxVertexID)));
                for (int j = 0; j < v.MaxVertexID; j++)
                {
                    if (v.IsVertex(j))
                    {
                        if (j >= IghOrigTriToCurTri.Count)
                            IghOrigTriToCurTri.Add(-1);
                        IghOrigTriToCurTri[j] = j;
                    }
                }

                // IdMap starts as an identity map over v's vertex ids. Ids and Mesh share the same
                // objects used in this method.
                DuplicateState duplicates = new DuplicateState { Ids = IghOrigTriToCurTri, Mesh = IghMesh, IdMap = v.VertexIndices().ToDictionary(j => j) };
                for (int oghFlipIterOverLoops = 0; oghFlipIterOverLoops < w.Count; oghFlipIterOverLoops++)
                {
                    List<int> oghFlipOneLoop = w[oghFlipIterOverLoops];
                    if (oghFlipOneLoop == null || oghFlipOneLoop.Count == 0) continue;
                    // A loop whose edges form separate runs gives separate groups.
                    var oghOneLoopTriIndexVectors = GroupConnectedEdges(v, oghFlipOneLoop);


                    for (int oghTriIndexVectorCompID = 0; oghTriIndexVectorCompID < oghOneLoopTriIndexVectors.Count; oghTriIndexVectorCompID++)
                    {
                        var oghTriIndexVector = oghOneLoopTriIndexVectors[oghTriIndexVectorCompID];
                        if (oghTriIndexVector == null || oghTriIndexVector.Count == 0) continue;

                        HashSet<(int, int)> oghSetOfNormalizedLoopVertPairs = new HashSet<(int, int)>();
                        foreach (int edgeID in oghTriIndexVector)
                        {
                            // Ids that are not edges in v are skipped; a group with none left is
                            // skipped below.
                            if (!v.IsEdge(edgeID)) continue;
                            Index4i edge = v.GetEdge(edgeID);
                            oghSetOfNormalizedLoopVertPairs.Add(UndirectedEdgeKey(edge.a, edge.b));
                        }
                        if (oghSetOfNormalizedLoopVertPairs.Count == 0) continue;

                        // This overload takes no per-loop value, so the seed depends only on the
                        // loop pairs and the shared state.
                        int oghTriIdxGrowingRegion = FindSeedTriangle(oghSetOfNormalizedLoopVertPairs, ref duplicates);
                        if (oghTriIdxGrowingRegion != -1)
                        {
                            HashSet<int> oghGrowingLoopTriNeighDistanceHashSet = new HashSet<int>();
                            List<int> oghGrowingLoopTriSet = new List<int>();
                            Stack<int> oghGrowingLoopStack = new Stack<int>();
                            oghGrowingLoopStack.Push(oghTriIdxGrowingRegion);
                            oghGrowingLoopTriNeighDistanceHashSet.Add(oghTriIdxGrowingRegion);

                            while (oghGrowingLoopStack.Count > 0)
                            {
                                int oghTriIdxSelectedForPropagation = oghGrowingLoopStack.Pop();
                                if (!IghMesh.IsTriangle(oghTriIdxSelectedForPropagation)) continue;
                                oghGrowingLoopTriSet.Add(oghTriIdxSelectedForPropagation);
                                Index3i triEdges = IghMesh.GetTriEdges(oghTriIdxSelectedForPropagation);

                                for (int l = 0; l < 3; l++)
                                {
                                    int edgeID = triEdges[l];
                                    if (!IghMesh.IsEdge(edgeID)) continue;
                                    Index4i edgeFromSelectedTri = IghMesh.GetEdge(edgeID);
                                    if (edgeFromSelectedTri.a >= IghOrigTriToCurTri.Count || edgeFromSelectedTri.b >= IghOrigTriToCurTri.Count)
                                        continue;
                                    int imapfA = IghOrigTriToCurTri[edgeFromSelectedTri.a];
                                    int imapfB = IghOrigTriToCurTri[edgeFromSelectedTri.b];
                                    if (imapfA < 0 || imapfB < 0) continue;
                                    // Pairs are compared with UndirectedEdgeKey, which is also
                                    // used to fill the set, so both sides use the same form.
                                    if (!oghSetOfNormalizedLoopVertPairs.Contains(UndirectedEdgeKey(imapfA, imapfB)))
                                    {
                                        int oghOppositeTriID = edgeFromSelectedTri.c == oghTriIdxSelectedForPropagation ? edgeFromSelectedTri.d : edgeFromSelectedTri.c;
                                        if (oghOppositeTriID != -1 && !oghGrowingLoopTriNeighDistanceHashSet.Contains(oghOppositeTriID))
                                        {
                                            oghGrowingLoopTriNeighDistanceHashSet.Add(oghOppositeTriID);
                                            oghGrowingLoopStack.Push(oghOppositeTriID);
                                        }
                                    }
                                }
                            }

                            HashSet<int> oghGrowingLoopVertsAlt = new HashSet<int>();
                            foreach (int oghTriID in oghGrowingLoopTriSet)
                            {
                                if (!IghMesh.IsTriangle(oghTriID)) continue;
                                Index3i triangle = IghMesh.GetTriangle(oghTriID);
                                Index3i triEdges = IghMesh.GetTriEdges(oghTriID);
                                bool isVertPartOfRegion = false;
                                for (int e = 0; e < 3 && !isVertPartOfRegion; e++)
                                {
                                    Index4i edge = IghMesh.GetEdge(triEdges[e]);
                                    if (edge.a >= IghOrigTriToCurTri.Count || edge.b >= IghOrigTriToCurTri.Count)
                                        continue;
                                    int imapfA = IghOrigTriToCurTri[edge.a];
                                    int imapfB = IghOrigTriToCurTri[edge.b];
                                    if (imapfA < 0 || imapfB < 0) continue;
                                    if (oghSetOfNormalizedLoopVertPairs.Contains(UndirectedEdgeKey(imapfA, imapfB)))
                                    {
                                        isVertPartOfRegion = true;
                                    }
                                }
                                if (isVertPartOfRegion)
                                {
                                    oghGrowingLoopVertsAlt.Add(triangle.a);
                                    oghGrowingLoopVertsAlt.Add(triangle.b);
                                    oghGrowingLoopVertsAlt.Add(triangle.c);
                                }
                            }

                            Dictionary<int, int> oghOldLoopVertToNewLoopVert = new Dictionary<int, int>();
                            foreach (int oldVertID in oghGrowingLoopVertsAlt)
                            {
                                int newVertID = IghMesh.AppendVertex(IghMesh.GetVertex(oldVertID));
                                // Grows the shared state so the new id can be written in the map.
                                EnsureCapacity(newVertID, ref duplicates);
                                // Copia il mapping inverse nella lista
                                if (oldVertID < IghOrigTriToCurTri.Count)
                                {
                                    if (newVertID >= IghOrigTriToCurTri.Count)
                                        IghOrigTriToCurTri.Add(-1);
                                    IghOrigTriToCurTri[newVertID] = IghOrigTriToCurTri[oldVertID];
                                }
                                oghOldLoopVertToNewLoopVert[oldVertID] = newVertID;
                            }
                            // Aggiorna i triangoli nella mesh
                            foreach (int triId in oghGrowingLoopTriSet)
                            {
                                if (IghMesh.IsTriangle(triId))
                                {
                                    Index3i oldTri = IghMesh.GetTriangle(triId);
                                    int newV0, newV1, newV2;
                                    // Vertices with a duplicate are replaced, and the rest stay as
                                    // they are.
                                    newV0 = oghOldLoopVertToNewLoopVert.TryGetValue(oldTri.a, out int oghTriRPointA) ? oghTriRPointA : oldTri.a;
                                    newV1 = oghOldLoopVertToNewLoopVert.TryGetValue(oldTri.b, out int oghTriRPointB) ? oghTriRPointB : oldTri.b;
                                    newV2 = oghOldLoopVertToNewLoopVert.TryGetValue(oldTri.c, out int oghTriRPointC) ? oghTriRPointC : oldTri.c;
                                    IghMesh.SetTriangle(triId, new Index3i(newV0, newV1, newV2), true);
                                }
                            }
                        }
                    }
                }

                // The components of the cut copy are returned together with the copy itself.
                var oghFlippedMeshFinalSplit = GeometryExtensions.SplitConnectedComponents(IghMesh);
                return (IghMesh, oghFlippedMeshFinalSplit.ToList());
            }

            /// <summary>
            /// Detaches triangles next to the given edges, then returns each connected component
            /// rebuilt as a new mesh. The input is copied first, so v itself is not changed.
            /// </summary>
            public static List<DMesh3> SplitAlongEdges(DMesh3 v, List<int> w)
            {
                v = new DMesh3(v, false, true, true, true);
                MeshEditor editor = new MeshEditor(v);
                HashSet<int> tagEdges = new HashSet<int>();
                foreach (var edgeID in w)
                {
                    if (!v.IsEdge(edgeID)) continue;
                    Index4i edge = v.GetEdge(edgeID);
                    // One triangle per edge is tagged: d if the edge has a second triangle,
                    // otherwise c.
                    if (edge.d != -1)
                        tagEdges.Add(edge.d);
                    else if (edge.c != -1)
                        tagEdges.Add(edge.c);
                }
                // The tagged triangles are separated as one set. With no valid edges, only the
                // copy's existing components are returned.
                if (tagEdges.Count > 0)
                    editor.SeparateTriangles(tagEdges, false, out _);

                MeshConnectedComponents comps = new MeshConnectedComponents(v);
                comps.FindConnectedT();
                List<DMesh3> splitMeshes = new List<DMesh3>();
                foreach (var comp in comps.Components)
                {
                    // The new meshes keep no normals, colors, UVs or groups, and each triangle
                    // gets group -1.
                    DMesh3 newMesh = new DMesh3(false, false, false, false);
                    Dictionary<int, int> vertMap = new Dictionary<int, int>();
                    foreach (var triId in comp.Indices)
                    {
                        Index3i tri = v.GetTriangle(triId);
                        int[] oldVerts = new int[] { tri.a, tri.b, tri.c };
                        int[] newVerts = new int[3];
                        for (int i = 0; i < 3; ++i)
                        {
                            // Each old vertex is appended once per component, and later triangles
                            // reuse its new id.
                            if (!vertMap.TryGetValue(oldVerts[i], out int newVid))
                            {
                                newVid = newMesh.AppendVertex(v.GetVertex(oldVerts[i]));
                                vertMap[oldVerts[i]] = newVid;
                            }
                            newVerts[i] = newVid;
                        }
                        newMesh.AppendTriangle(newVerts[0], newVerts[1], newVerts[2], -1);
                    }
                    newMesh.CompactInPlace(false);
                    splitMeshes.Add(newMesh);
                }
                return splitMeshes;
            }

            /// <summary>
            /// Groups crossings into polylines: crossings that share a StartId or EndId are
            /// neighbours. Each crossing's Position becomes one point, and the visited set makes
            /// every crossing belong to exactly one chain.
            /// </summary>
            public static List<g4.PolyLine3d> ChainCrossings(List<CurveLib.PolylineTools.EdgeCrossing> v)
            {
                HashSet<CurveLib.PolylineTools.EdgeCrossing> visited = new HashSet<CurveLib.PolylineTools.EdgeCrossing>();
                var result = new List<List<g4.Vector3d>>();
                // Build vertex-to-edge adjacency map
                var vertexToEdges = new Dictionary<int, List<CurveLib.PolylineTools.EdgeCrossing>>();
                // Each crossing is listed under both of its ids, and an id of -1 is never indexed.
                foreach (var edge in v)
                {
                    if (edge.StartId != -1)
                    {
                        if (!vertexToEdges.ContainsKey(edge.StartId))
                            vertexToEdges[edge.StartId] = new List<CurveLib.PolylineTools.EdgeCrossing>();
                        vertexToEdges[edge.StartId].Add(edge);
                    }
                    if (edge.EndId != -1)
                    {
                        if (!vertexToEdges.ContainsKey(edge.EndId))
                            vertexToEdges[edge.EndId] = new List<CurveLib.PolylineTools.EdgeCrossing>();
                        vertexToEdges[edge.EndId].Add(edge);
                    }
                }
                foreach (var oghEdge in v)
                {
                    if (visited.Contains(oghEdge))
                        continue;
                    var currGhPolyLineSegPoints = new List<g4.Vector3d>();
                    var currGhPolyLineSegVertIDs = new List<int>();
                    visited.Add(oghEdge);
                    currGhPolyLineSegPoints.Add(oghEdge.Position);
                    // The id list runs alongside the point list. The seed records StartId, or
                    // EndId when StartId is -1.
                    currGhPolyLineSegVertIDs.Add(oghEdge.StartId != -1 ? oghEdge.StartId : oghEdge.EndId);

                    // Grow in both directions
                    if (oghEdge.EndId != -1)
                    {
                        // The chain grows forward from EndId by appending, then backward from
                        // StartId by inserting at the front.
                        WalkPolyline(oghEdge.EndId, oghEdge, vertexToEdges, visited, currGhPolyLineSegPoints, currGhPolyLineSegVertIDs, true);
                    }
                    if (oghEdge.StartId != -1)
                    {
                        WalkPolyline(oghEdge.StartId, oghEdge, vertexToEdges, visited, currGhPolyLineSegPoints, currGhPolyLineSegVertIDs, false);
                    }

                    // Try to close the loop if ends match
                    int startVert = currGhPolyLineSegVertIDs.First();
                    int endVert = currGhPolyLineSegVertIDs.Last();

                    // The loop is closed when its end ids match, or when a crossing at the start
                    // id passes ChainWalker's IsIncident test for the end id. Closing repeats the
                    // first point at the end.
                    if (startVert != -1 && endVert != -1 && (startVert == endVert || (vertexToEdges.ContainsKey(startVert) && vertexToEdges[startVert].Any(new ChainWalker { Level = endVert, VisitedSet = new SegmentSet { Visited = visited } }.IsIncident))))
                    {
                        g4.Vector3d firstGhPolylineSegementVert = currGhPolyLineSegPoints.First();
                        currGhPolyLineSegPoints.Add(firstGhPolylineSegementVert);
                    }
                    result.Add(currGhPolyLineSegPoints);

                }
                // A chain with one crossing becomes a one-point polyline.
                return result.Select(seg => {
                    return new g4.PolyLine3d(seg);
                }).ToList();
            }
            /// <summary>
            /// Extends a chain from vertex v. Each step takes the first crossing at v that is not
            /// the one just used and not yet visited, marks it, and moves to its other id. au =
            /// true appends, and false inserts at the front.
            /// </summary>
            private static void WalkPolyline(int v, CurveLib.PolylineTools.EdgeCrossing w, Dictionary<int, List<CurveLib.PolylineTools.EdgeCrossing>> x, HashSet<CurveLib.PolylineTools.EdgeCrossing> y, List<g4.Vector3d> z, List<int> at, bool au)
            {
                while (true)
                {
                    if (!x.ContainsKey(v))
                        break;
                    var edgesAtVertex = x[v];
                    CurveLib.PolylineTools.EdgeCrossing next = null;
                    foreach (var e in edgesAtVertex)
                    {
                        // ReferenceEquals excludes the exact crossing just walked, while the
                        // visited set excludes every chain member.
                        if (!ReferenceEquals(e, w) && !y.Contains(e))
                        {
                            next = e;
                            break;
                        }
                    }
                    if (next == null)
                        break;
                    y.Add(next);
                    // The next vertex is whichever end of the crossing is not v.
                    int nextVert = next.StartId == v ? next.EndId : next.StartId;
                    if (au)
                    {
                        z.Add(next.Position);
                        at.Add(nextVert);
                    }
                    else
                    {
                        z.Insert(0, next.Position);
                        at.Insert(0, nextVert);
                    }
                    // An id of -1 has no neighbours to continue from, so the walk stops after
                    // recording it.
                    if (nextVert == -1)
                        break;
                    v = nextVert;
                    w = next;
                }
            }
            /// <summary>
            /// Averages nearest-point distances in both directions, from v's points to w and from
            /// w's points to v, and scales the result by x. The list holds v's distances first,
            /// then w's. For example, two v points at distance 1 and three w points at distance 2,
            /// with x = 1 and y = 0, give 8/5 = 1.6. Two empty shapes give NaN.
            /// </summary>
            public static (double, List<double>) ComputeSectionDeviation(TraceData.Node v, TraceData.Node w, double x = 1.0, double y = 0.0)
            {
                List<double> distancesPerPoint1 = new List<double>();
                double avgAngleDist1 = 0;
                int nOfPointsForLaplace1 = 0;
                for (int curPointIndex = 0; curPointIndex < v.Shape.Vertices.Count; curPointIndex++)
                {
                    Vector3d point1 = v.Shape.Vertices[curPointIndex];
                    (Vector3d point2, double distToPoint2) = PolyLineExtensions.FindClosestPoint(w.Shape, point1);
                    double dist1 = (point2 - point1).Length;
                    distancesPerPoint1.Add(dist1);

                    double combinedDist1 = dist1;
                    if (v.GetTargets() != null && curPointIndex < v.GetTargets().Count)
                    {
                        Vector3d dirToPoint2_1 = (point2 - point1).Normalized;
                        Vector3d normal1 = v.GetTargets()[curPointIndex].Normalized;
                        // This weight runs from 0 when the direction to the match follows the
                        // target to 1 when it opposes it, and y scales it. Only v's points that
                        // have a target get this term.
                        double angleWeight1 = (1.0 - Vector3d.Dot(dirToPoint2_1, normal1)) / 2.0;
                        combinedDist1 += y * angleWeight1;
                    }
                    avgAngleDist1 += combinedDist1;
                    nOfPointsForLaplace1++;
                }

                foreach (Vector3d point2 in w.Shape.Vertices)
                {
                    (Vector3d point1, double distToPoint1) = PolyLineExtensions.FindClosestPoint(v.Shape, point2);
                    double dist2 = (point1 - point2).Length;
                    distancesPerPoint1.Add(dist2);

                    double combinedDist2 = dist2;
                    avgAngleDist1 += combinedDist2;
                    nOfPointsForLaplace1++;
                }

                // The mean covers the points of both shapes, with each shape's points counted
                // once.
                double avgLaplaceDist = avgAngleDist1 / nOfPointsForLaplace1 * x;
                return (avgLaplaceDist, distancesPerPoint1);
            }
            /// <summary>
            /// Builds PolyLineSet records. A stroke with state 1 gives one record built from all
            /// its node shapes; any other stroke gives one record per path returned by
            /// ComputeMeshWeights.
            /// </summary>
            public static List<MeshModel.PolyLineSet> BuildSectionRecords(MeshModel.MeshSession v, List<TraceData.Stroke> w, MeshModel.Options x)
            {
                // The helpers receive this copy rather than v.Mesh.
                DMesh3 IghMesh = new DMesh3(v.Mesh, false, true, true, true);
                // A copy of the session weights, which the interpolation calls read.
                List<double> oglLaplaceDistFromOriginal = new List<double>(v.Weights);
                List<MeshModel.PolyLineSet> oghLoopKeyFramesList = new List<MeshModel.PolyLineSet>();
                foreach (TraceData.Stroke meshOrCompCurves in w)
                {
                    if (meshOrCompCurves.GetState() == 1)
                    {
                        MeshModel.PolyLineSet ghLoopKeyFrame = new MeshModel.PolyLineSet();
                        var meshCurves = meshOrCompCurves.GetNodes().Select(gw => gw.Shape).ToList();
                        ghLoopKeyFrame.Polylines = meshCurves;
                        var processedLoop = ComputeWeightsFromPolylines(meshCurves, true, true, false, true, true, x.Iterations, x.Passes);
                        g4.PolyLine3d currLasso = processedLoop.Item1;
                        List<double> volDiffPerPoint = processedLoop.Item2;
                        // Elevation angles per segment of the processed loop, from -90 to 90.
                        List<double> angleRangesForCurrLassoPathPoints = ScoreSegmentAngles(currLasso).Item1;
                        var closestPointWeightsPair = InterpolateVertexValues(IghMesh, oglLaplaceDistFromOriginal, currLasso, volDiffPerPoint);
                        List<double> volDiffsClosestPointsRangePositive = closestPointWeightsPair.Item1;
                        List<double> closestLoopToMeshPointsWeights = closestPointWeightsPair.Item2;
                        List<double> oglLaplaceDistFromOriginalCurFrame = closestPointWeightsPair.Item3;
                        // When all values in its second argument are equal, ComputeGaussianWeights
                        // expands that list in place to one value per entry of the first argument.
                        var volDiffsClosestPointsRange = ComputeGaussianWeights(oglLaplaceDistFromOriginalCurFrame, volDiffsClosestPointsRangePositive);
                        List<double> volDiffPerRegions = volDiffsClosestPointsRange.Item1;

                        List<double> mediumSliceAngle = new List<double>();
                        List<double> oneOverDissNoSqrt = new List<double>();
                        // Midpoints of neighbouring values, so each list is one shorter than its
                        // source. For example, [0.2, 0.4, 0.9] gives [0.3, 0.65]. The distances
                        // list has the same count, since the weights are built one per distance.
                        for (int j = 0; j < volDiffPerRegions.Count - 1; j++)
                        {
                            mediumSliceAngle.Add((volDiffPerRegions[j] + volDiffPerRegions[j + 1]) / 2);
                            oneOverDissNoSqrt.Add((oglLaplaceDistFromOriginalCurFrame[j] + oglLaplaceDistFromOriginalCurFrame[j + 1]) / 2);
                        }

                        List<double> mediumSliceRangeNormalized = CurveLib.RescaleLinear(-90, 90, 0, 1, angleRangesForCurrLassoPathPoints);

                        List<Vector3d> PolyLinePointVec = v.VentNormals;
                        List<double> normalAnglePerLineSegment = new List<double>();
                        Vector3d essenceNormalVert = new Vector3d(0, 0, 1);

                        foreach (Vector3d normalPointsOfLineSegment in PolyLinePointVec)
                        {
                            // Same elevation as in ScoreSegmentAngles, but measured for each
                            // session normal against +Z.
                            double angleBetweenStartPointOfLineAndVertNormal = Vector3d.AngleD(normalPointsOfLineSegment, essenceNormalVert);
                            double startSegmentVertToNormalAngle = 90 - angleBetweenStartPointOfLineAndVertNormal;

                            normalAnglePerLineSegment.Add(startSegmentVertToNormalAngle);
                        }

                        // The normal elevations are averaged on the mesh, then interpolated onto
                        // the loop in the same way as the weights.
                        List<double> newLoopVolDiffPerRegion = CurveLib.VertexAverages(IghMesh, normalAnglePerLineSegment);
                        var newLoopVolChange = InterpolateVertexValues(IghMesh, newLoopVolDiffPerRegion, currLasso, volDiffPerPoint);
                        List<double> newLoopVolDiffClosestRangePerIndex = newLoopVolChange.Item1;
                        List<double> newLosesClosestWeightPerPointC6b = new List<double>();
                        for (int j = 0; j < newLoopVolDiffClosestRangePerIndex.Count - 1; j++)
                        {
                            newLosesClosestWeightPerPointC6b.Add((newLoopVolDiffClosestRangePerIndex[j] + newLoopVolDiffClosestRangePerIndex[j + 1]) / 2);
                        }
                        List<double> newLoopVolDiffClosestRangeNormalized = CurveLib.RescaleLinear(-90, 90, 0, 1, newLosesClosestWeightPerPointC6b);

                        // The Values fields receive the lists in the same slots as the per-path
                        // records below, so readers can treat both kinds alike.
                        ghLoopKeyFrame.Outline = currLasso;

                        ghLoopKeyFrame.Values1 = volDiffPerPoint;
                        ghLoopKeyFrame.Values5 = closestLoopToMeshPointsWeights;
                        ghLoopKeyFrame.Values14 = mediumSliceAngle;
                        ghLoopKeyFrame.Values16 = mediumSliceRangeNormalized;
                        ghLoopKeyFrame.Values18 = newLoopVolDiffClosestRangeNormalized;
                        ghLoopKeyFrame.Values17 = newLosesClosestWeightPerPointC6b;
                        ghLoopKeyFrame.Values15 = oneOverDissNoSqrt;
                        ghLoopKeyFrame.Values19 = oglLaplaceDistFromOriginalCurFrame;
                        oghLoopKeyFramesList.Add(ghLoopKeyFrame);
                    }
                    else
                    {
                        var meshCurves = meshOrCompCurves.GetNodes().Select(gw => gw.Shape).ToList();
                        // Item1 and Item2 are parallel: the path at position h goes with
                        // differences[h].
                        var polylineProcessed = ComputeMeshWeights(v, meshCurves, true, false, true);
                        List<g4.PolyLine3d> paths = polylineProcessed.Item1;
                        List<List<double>> differences = polylineProcessed.Item2;

                        for (int h = 0; h < paths.Count; h++)
                        {
                            g4.PolyLine3d currLasso = paths[h];
                            List<double> currLassoVolChanges = differences[h];

                            List<double> angleRangesForCurrLassoPathPoints = ScoreSegmentAngles(paths[h]).Item1;
                            var polylineWeights = InterpolateVertexValues(IghMesh, oglLaplaceDistFromOriginal,
                                                      currLasso, currLassoVolChanges);
                            List<double> closestRangeWeights = polylineWeights.Item1;
                            List<double> cldPolyLineLoopPathPointsWeight = polylineWeights.Item2;
                            List<double> closestDist = polylineWeights.Item3;
                            // The same expansion rule applies here: constant closestRangeWeights
                            // is rewritten to match closestDist.
                            var volChangeRange = ComputeGaussianWeights(closestDist, closestRangeWeights);
                            List<double> rangeDiscrVolClosestPointsAtDist = volChangeRange.Item1;
                            List<double> meanWeights = new List<double>();
                            List<double> meanDists = new List<double>();
                            // Midpoints of neighbouring weights and distances; each list is one
                            // entry shorter than its source.
                            for (int j = 0; j < rangeDiscrVolClosestPointsAtDist.Count - 1; j++)
                            {
                                meanWeights.Add((rangeDiscrVolClosestPointsAtDist[j] + rangeDiscrVolClosestPointsAtDist[j + 1]) / 2);
                                meanDists.Add((closestDist[j] + closestDist[j + 1]) / 2);
                            }
                            List<double> normalizedRanges = CurveLib.RescaleLinear(-90, 90, 0, 1, angleRangesForCurrLassoPathPoints);
                            List<Vector3d> polyLinePointsVec = v.VentNormals;
                            List<double> angleBetVertNormals = new List<double>();
                            Vector3d referenceNormalVert = new Vector3d(0, 0, 1);
                            foreach (Vector3d normalsPointsOfLineSegment in polyLinePointsVec)
                            {
                                double angleBetweenStartAndEndOfSegmentVectorAndVertIDNormalToCameraView = Vector3d.AngleD(
                                        normalsPointsOfLineSegment, referenceNormalVert);
                                double startVertSegmentToNormalAngle = 90 - angleBetweenStartAndEndOfSegmentVectorAndVertIDNormalToCameraView;
                                angleBetVertNormals.Add(startVertSegmentToNormalAngle);
                            }
                            // Elevations of the session normals, averaged on the mesh and
                            // interpolated onto this path.
                            var newMeshRange = CurveLib.VertexAverages(IghMesh, angleBetVertNormals);
                            var volChanges = InterpolateVertexValues(IghMesh, newMeshRange, paths[h], currLassoVolChanges);
                            List<double> startAngleVolChangeDiffPolyLineRange = volChanges.Item1;
                            List<double> corrCenterDistAngle = new List<double>();
                            for (int j = 0; j < startAngleVolChangeDiffPolyLineRange.Count - 1; j++)
                            {
                                corrCenterDistAngle.Add((startAngleVolChangeDiffPolyLineRange[j] + startAngleVolChangeDiffPolyLineRange[j + 1]) / 2);
                            }
                            List<double> corrCenterDistAngleNorm = CurveLib.RescaleLinear(-90, 90, 0, 1, corrCenterDistAngle);
                            MeshModel.PolyLineSet meshKeyFrame = new MeshModel.PolyLineSet();
                            meshKeyFrame.Outline = currLasso;
                            // The single path serves as both the outline and the only polyline of
                            // its record.
                            meshKeyFrame.Polylines = new List<g4.PolyLine3d> { currLasso };
                            meshKeyFrame.Values1 = currLassoVolChanges;
                            meshKeyFrame.Values5 = cldPolyLineLoopPathPointsWeight;
                            meshKeyFrame.Values14 = meanWeights;
                            meshKeyFrame.Values16 = normalizedRanges;
                            meshKeyFrame.Values18 = corrCenterDistAngleNorm;
                            meshKeyFrame.Values17 = corrCenterDistAngle;
                            meshKeyFrame.Values15 = meanDists;
                            meshKeyFrame.Values19 = closestDist;
                            oghLoopKeyFramesList.Add(meshKeyFrame);
                        }
                    }
                }
                return oghLoopKeyFramesList;
            }
            /// <summary>
            /// Sorts by ZLevel and breaks ties by original position, so equal levels keep their
            /// input order. For example, levels [2, 1, 2] give strokes 1, 0, 2. A null list gives
            /// an empty list.
            /// </summary>
            public static List<TraceData.Stroke> SortByZLevel(List<TraceData.Stroke> v, double w = 0.0001)
            {
                if (v == null)
                {
                    return new List<TraceData.Stroke>();
                }
                List<(TraceData.Stroke, double, int)> slicesWithZCoords = v.Select((s, i) => (s, s.ZLevel, i)).ToList();
                slicesWithZCoords.Sort((a, b) => { int c = a.Item2.CompareTo(b.Item2); return c != 0 ? c : a.Item3.CompareTo(b.Item3); });
                return slicesWithZCoords.Select(item => item.Item1).ToList();
            }
            /// <summary>
            /// OrderBy is stable, so strokes with the same ZLevel keep their input order. Their
            /// nodes are concatenated into one flat list.
            /// </summary>
            public static List<TraceData.Node> NodesByZLevel(List<TraceData.Stroke> v)
            {
                List<TraceData.Node> ghPolyLinePointsList = new List<TraceData.Node>();
                var ghSlicesOrderedByDist = v.OrderBy(curSlice => curSlice.ZLevel);
                foreach (var ghCurSliceAtDist in ghSlicesOrderedByDist)
                {
                    foreach (var ghPolyLinePointInCurSlice in ghCurSliceAtDist.GetNodes())
                    {
                        ghPolyLinePointsList.Add(ghPolyLinePointInCurSlice);
                    }
                }
                return ghPolyLinePointsList;
            }
            /// <summary>
            /// One list of nodes per stroke, in ZLevel order; a stroke without nodes gives an empty
            /// inner list.
            /// </summary>
            public static List<List<TraceData.Node>> GroupSectionsByLayer(List<TraceData.Stroke> v)
            {
                List<List<TraceData.Node>> ghAllPathsList = new List<List<TraceData.Node>>();
                var ghOrderedSlices = v.OrderBy(curSlice => curSlice.ZLevel);
                foreach (var ghSlice in ghOrderedSlices)
                {
                    List<TraceData.Node> ghPolyLinePath = new List<TraceData.Node>();
                    foreach (var ghPolyLinePointInCurSlice in ghSlice.GetNodes())
                    {
                        ghPolyLinePath.Add(ghPolyLinePointInCurSlice);
                    }
                    ghAllPathsList.Add(ghPolyLinePath);
                }
                return ghAllPathsList;
            }
        }
    }
}
