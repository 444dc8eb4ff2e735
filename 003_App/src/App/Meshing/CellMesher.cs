/*
 * Builds an indexed patch mesh and then classifies each six-face cell by the direction its faces
 * point. BuildPatchMesh rounds the input points, merges equal points and equal index lists, and
 * groups the lists six at a time into cells. It stores both the raw and the merged tables in a
 * TopologyStore. AssignPatches reads that store's FaceSegments as each cell's six face indices and
 * measures each face's outward normal against the three axes. For each cell it picks a pair of
 * opposite faces along Z, then further pairs by X and Y, with faces paired as 0/1, 2/3 and 4/5
 * throughout, and writes the results back into the store it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Text;
using g4;
using TopologyStore = App.Meshing.MeshData.TopologyStore;

namespace App.Meshing
{
    public static partial class CellMesher
    {
        /// <summary>
        /// All a model is supposed to be is consist of the following parts. The unique nodes list first,
        /// then splits that reference indexes into the unique notes list, then a node list that uses indexes of splits
        /// then something that points those indexes into actual nodes.
        /// </summary>
        public static TopologyStore BuildPatchMesh(List<List<int>> mSplits, List<Vec3> mVertices, int wattage)
        {
            // The same DedupState object is reused below for MapList and LookupB, which run only
            // after FirstIndexTable and SecondIndexTable have been set on it.
            var dedup = new DedupState();
            dedup.RoundDigits = wattage;
            // Each point passes through RoundPoint, with RoundDigits taken from wattage, before
            // the merge. The merge below compares these results, not the raw input points.
            var Vertices1 = mVertices.Select(v => dedup.RoundPoint(v)).ToList();
            var Vertices2 = new List<Vec3>();
            var Vertices2Dict = new Dictionary<Vec3, int>();
            dedup.FirstIndexTable = new int[Vertices1.Count];

            // Indices are handed out in first-seen order: a point gets the next unique index only
            // the first time its value appears. Example: inputs A, B, A give Vertices2 = [A, B]
            // and FirstIndexTable = [0, 1, 0].
            for (var i = 0; i < Vertices1.Count; i++)
            {
                var vert = Vertices1[i];
                if (!Vertices2Dict.TryGetValue(vert, out var uniqueIndex))
                {
                    uniqueIndex = Vertices2.Count;
                    Vertices2Dict.Add(vert, uniqueIndex);
                    Vertices2.Add(vert);
                }

                dedup.FirstIndexTable[i] = uniqueIndex;
            }


            // This copies only the outer list; the inner lists are the caller's own objects,
            // shared with mSplits.
            var Splits1 = new List<List<int>>(mSplits);
            var Splits2 = Splits1.Select(s => dedup.MapList(s)).ToList();
            var Splits2Unique = new List<List<int>>();
            var Splits2UniqueDict = new Dictionary<string, int>();
            dedup.SecondIndexTable = new int[Splits2.Count];
            for (var i = 0; i < Splits2.Count; i++)
            {
                var split = Splits2[i];
                // The key joins the sorted indices, so lists with the same members in any order
                // share a key. For example, [3,1,2] and [2,3,1] both become the key for 1,2,3.
                // Splits2Unique keeps the first-seen list in its given, unsorted order.
                var key = string.Join(StringTable.CachedText196(), split.OrderBy(x => DelegateCache.Instance.IntIdentity(x)));
                if (!Splits2UniqueDict.TryGetValue(key, out var uniqueIndex))
                {
                    uniqueIndex = Splits2Unique.Count;
                    Splits2UniqueDict.Add(key, uniqueIndex);
                    Splits2Unique.Add(split);
                }

                // SecondIndexTable maps each split position to the index of its merged split in
                // Splits2Unique.
                dedup.SecondIndexTable[i] = uniqueIndex;
            }


            // Each cell takes six consecutive splits, and the division truncates. With 14 splits
            // there are 2 cells, and splits 12 and 13 belong to no cell.
            var Nodes1Len = (int)(Splits2.Count / 6.0);
            var Nodes1 = new List<List<int>>(Nodes1Len);
            var Nodes2 = new List<List<int>>(Nodes1Len);
            for (var i = 0; i < Nodes1Len; i++)
            {
                // Nodes1 holds the raw positions i*6 to i*6+5, while Nodes2 holds the same
                // positions passed through LookupB.
                var split = Enumerable.Range(i * 6, 6).ToList();
                Nodes1.Add(split);
                Nodes2.Add(split.Select(a => dedup.LookupB(a)).ToList());
            }


            // Raw and merged tables are stored side by side: rounded points, input splits and raw
            // six-position groups next to unique points, unique splits and looked-up groups.
            // AssignPatches reads FaceSegments as cells of six face indices into FacePaths, and
            // FacePaths as point index lists into EdgeSegments.
            var man = new TopologyStore();
            man.VertexSegments = Vertices1;
            man.VertexPaths = Splits1;
            man.EdgePaths = Nodes1;
            man.EdgeSegments = Vertices2;
            man.FacePaths = Splits2Unique;
            man.FaceSegments = Nodes2;
            man.SelectionFlags = dedup.FirstIndexTable;
            man.SelectionOrder = dedup.SecondIndexTable;
            // ShellOffsets and ShellCounts are both filled with 0 to Nodes1Len-1.
            man.ShellOffsets = Enumerable.Range(0, Nodes1Len).ToArray();
            man.ShellCounts = Enumerable.Range(0, Nodes1Len).ToArray();

            return man;
        }

        /// <summary>
        /// anglecutoffs is indexed by cell and gives a cutoff in degrees, so it needs one entry per
        /// cell. Each cell needs six face entries, and each face group needs at least four point
        /// indices. The per-cell lists built here are assigned onto mMdl at the end, and that same
        /// object is returned.
        /// </summary>
        public static TopologyStore AssignPatches(TopologyStore mMdl, List<double> anglecutoffs)
        {
            var tables = new PatchTables();
            var Element2Nodes = mMdl.FaceSegments;
            tables.SampleGroups = mMdl.FacePaths;
            tables.SamplePoints = mMdl.EdgeSegments;

            // Arrays sized by Element2Nodes.Count are indexed by cell. The six-wide arrays in
            // tables, along with Node2Tet2cs1s and Node2Tet2cs2s, are overwritten for each cell.
            var Node2Av3s = new double[Element2Nodes.Count, 3];
            var Node2Tets = new int[Element2Nodes.Count];
            var Node2Tet1cts = new int[Element2Nodes.Count];
            var Node2Tet2cts = new int[Element2Nodes.Count];
            var Node2Tet2csOppPs = new double[Element2Nodes.Count, 6];
            var Node2Tet2csZs = new double[Element2Nodes.Count, 6];
            tables.AngleDeltasA = new double[6];
            tables.AngleDeltasB = new double[6];
            tables.ChordLengths = new double[6];
            var Node2Tet2cs1s = new double[6];
            var Node2Tet2cs2s = new double[6];
            var Node2Tet2csXinds = new List<int>[Element2Nodes.Count];
            var faceIdx = new List<int>[Element2Nodes.Count];
            tables.NeighborsC = new List<int>[Element2Nodes.Count];
            tables.NeighborsB = new List<int>[Element2Nodes.Count];
            tables.NeighborsA = new List<int>[Element2Nodes.Count];
            var contingency = new List<int>[Element2Nodes.Count];
            tables.NeighborsD = new List<int>[Element2Nodes.Count];
            var Node2Tet2csOppPInds = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs2tOppPInds = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs1Inds = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs12s = new List<int>[Element2Nodes.Count];
            var Node2Tet2csXPFInds = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs21 = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs22 = new List<int>[Element2Nodes.Count];
            var Node2Tet2cs3PFInds = new List<int>[Element2Nodes.Count];

            // These are unit axes. Because each normal is made unit length below, Acos of the dot
            // product gives the angle to each axis.
            var FromAbove = new Vector3d(1, 0, 0);
            var FromRight = new Vector3d(0, 1, 0);
            var FromFront = new Vector3d(0, 0, 1);

            // cursor.ProfileIndex is the loop counter itself, so BuildProfile, called through the
            // cursor later in the loop, is invoked while it holds the current cell index.
            var cursor = new PatchCursor();
            cursor.Samples = tables;
            for (cursor.ProfileIndex = 0; cursor.ProfileIndex < Element2Nodes.Count; cursor.ProfileIndex++)
            {
                var ELEMENT = cursor.ProfileIndex;
                var anglecutoffi = anglecutoffs[ELEMENT];
                Node2Tet2csXinds[ELEMENT] = new List<int>();
                faceIdx[ELEMENT] = new List<int>();
                tables.NeighborsC[ELEMENT] = new List<int>();
                tables.NeighborsB[ELEMENT] = new List<int>();
                tables.NeighborsA[ELEMENT] = new List<int>();
                contingency[ELEMENT] = new List<int>();
                tables.NeighborsD[ELEMENT] = new List<int>();
                Node2Tet2csOppPInds[ELEMENT] = new List<int>();
                Node2Tet2cs2tOppPInds[ELEMENT] = new List<int>();
                Node2Tet2cs1Inds[ELEMENT] = new List<int>();
                Node2Tet2cs12s[ELEMENT] = new List<int>();
                Node2Tet2csXPFInds[ELEMENT] = new List<int>();
                Node2Tet2cs21[ELEMENT] = new List<int>();
                Node2Tet2cs22[ELEMENT] = new List<int>();
                Node2Tet2cs3PFInds[ELEMENT] = new List<int>();
                var nd = Element2Nodes[ELEMENT];
                // The cell centre is the mean of all coordinates returned for the cell's six face
                // groups, taken separately for X, Y and Z.
                var centroid = new Vec3(
                    nd.SelectMany<int, double>(g => tables.XsOfGroup(g)).Average(),
                    nd.SelectMany<int, double>(g => tables.YsOfGroup(g)).Average(),
                    nd.SelectMany<int, double>(g => tables.ZsOfGroup(g)).Average());
                Node2Av3s[ELEMENT, 0] = centroid.X;
                Node2Av3s[ELEMENT, 1] = centroid.Y;
                Node2Av3s[ELEMENT, 2] = centroid.Z;
                var ET = 0;
                var EC = 0;
                for (var INDEX = 0; INDEX < 6; INDEX++)
                {
                    var ELEMENTC = nd[INDEX];
                    // Only the first four points of each face group are used, and the face centre
                    // is their plain average.
                    var ocd1 = tables.SamplePoints[tables.SampleGroups[ELEMENTC][0]];
                    var ocd2 = tables.SamplePoints[tables.SampleGroups[ELEMENTC][1]];
                    var ocd3 = tables.SamplePoints[tables.SampleGroups[ELEMENTC][2]];
                    var ocd4 = tables.SamplePoints[tables.SampleGroups[ELEMENTC][3]];

                    var v = new Vec3(
                        (ocd1.X + ocd2.X + ocd3.X + ocd4.X) / 4.0,
                        (ocd1.Y + ocd2.Y + ocd3.Y + ocd4.Y) / 4.0,
                        (ocd1.Z + ocd2.Z + ocd3.Z + ocd4.Z) / 4.0);

                    // Only X and Y of the face centre are kept, because they later decide the
                    // order inside the X and Y pairs.
                    Node2Tet2cs1s[INDEX] = v.X;
                    Node2Tet2cs2s[INDEX] = v.Y;
                    var v1 = new Vector3d(ocd2.X - ocd1.X, ocd2.Y - ocd1.Y, ocd2.Z - ocd1.Z);
                    var v2 = new Vector3d(ocd3.X - ocd1.X, ocd3.Y - ocd1.Y, ocd3.Z - ocd1.Z);
                    // If the two edges from point 1 are nearly parallel (under 0.1 rad, about 5.7
                    // degrees), the edges from point 2 are used to form the normal instead.
                    if (Math.Acos(v1.Dot(v2) / (v1.Length * v2.Length)) < 0.1)
                    {
                        v1 = new Vector3d(ocd3.X - ocd2.X, ocd3.Y - ocd2.Y, ocd3.Z - ocd2.Z);
                        v2 = new Vector3d(ocd4.X - ocd2.X, ocd4.Y - ocd2.Y, ocd4.Z - ocd2.Z);
                    }

                    var n = v1.Cross(v2);
                    n = new Vector3d(n.x / n.Length, n.y / n.Length, n.z / n.Length);

                    var dv = new Vector3d(centroid.X - v.X, centroid.Y - v.Y, centroid.Z - v.Z);
                    // The normal is flipped when it points toward the cell centre. Example: a face
                    // at z=1 of a cell centred at the origin with n=(0,0,-1) has dv=(0,0,-1), so
                    // the dot product is 1 > 0 and n becomes (0,0,1).
                    if (n.Dot(dv) > 0)
                    {
                        n = new Vector3d(-n.x, -n.y, -n.z);
                    }

                    // These are the angles in degrees to X, Y and Z; ChordLengths holds the angle
                    // to Z.
                    tables.AngleDeltasA[INDEX] = Math.Acos(n.Dot(FromAbove)) * 180 / Math.PI;
                    tables.AngleDeltasB[INDEX] = Math.Acos(n.Dot(FromRight)) * 180 / Math.PI;
                    tables.ChordLengths[INDEX] = Math.Acos(n.Dot(FromFront)) * 180 / Math.PI;

                    // The X and Y angles are saved per cell because the pair loop below overwrites
                    // AngleDeltasA and AngleDeltasB with -1 markers and restores them from these
                    // copies.
                    Node2Tet2csOppPs[ELEMENT, INDEX] = tables.AngleDeltasA[INDEX];
                    Node2Tet2csZs[ELEMENT, INDEX] = tables.AngleDeltasB[INDEX];
                    // A face counts toward +Z when its angle to Z is below this cell's cutoff.
                    if (tables.ChordLengths[INDEX] < anglecutoffi)
                    {
                        ET++;
                        Node2Tet2csXinds[ELEMENT].Add(ELEMENTC);
                        faceIdx[ELEMENT].Add(INDEX);
                    }
                }

                for (var n = 0; n < ET; n++)
                {
                    var j = faceIdx[ELEMENT][n];
                    // Opposite faces are 0 and 1, 2 and 3, 4 and 5. A pair is kept when the
                    // opposite face's Z angle exceeds 180 minus the cutoff. Example: with cutoff
                    // 30, face 4 at 10 degrees and face 5 at 170 degrees pass, since 170 > 150, so
                    // pair (4,5) is recorded with flag 1.
                    var k = j % 2 == 0 ? j + 1 : j - 1;
                    if (tables.ChordLengths[k] > 180 - anglecutoffi)
                    {
                        EC++;
                        tables.NeighborsC[ELEMENT].Add(nd[k]);
                        tables.NeighborsB[ELEMENT].Add(k);
                        tables.NeighborsA[ELEMENT].Add(Node2Tet2csXinds[ELEMENT][n]);
                        contingency[ELEMENT].Add(j);
                        tables.NeighborsD[ELEMENT].Add(1);
                    }
                }

                Node2Tet2cts[ELEMENT] = EC;

                // The pairs are sorted by the value built by BuildProfile, and all five parallel
                // lists are rebuilt from the sorted tuples so their entries stay aligned.
                if (EC > 0)
                {
                    var ordered = contingency[ELEMENT]
                        .Select<int, Sextet<int, int, int, int, int, double>>((f, i) => cursor.BuildProfile(f, i))
                        .OrderBy(p => DelegateCache.Instance.QuintValueAsDouble(p))
                        .ToList();
                    contingency[ELEMENT] = ordered.Select(p => DelegateCache.Instance.QuintFirstIndex(p)).ToList();
                    tables.NeighborsA[ELEMENT] = ordered.Select(p => DelegateCache.Instance.QuintSecondIndex(p)).ToList();
                    tables.NeighborsB[ELEMENT] = ordered.Select(p => DelegateCache.Instance.QuintThirdIndex(p)).ToList();
                    tables.NeighborsC[ELEMENT] = ordered.Select(p => DelegateCache.Instance.QuintFourthIndex(p)).ToList();
                    tables.NeighborsD[ELEMENT] = ordered.Select(p => DelegateCache.Instance.QuintFifthIndex(p)).ToList();
                }

                // When no pair qualifies, the face with the smallest Z angle and its opposite
                // stand in, and IndexOf takes the first such face on ties. NeighborsD gets its 0
                // entry in the else branch below.
                if (EC <= 0)
                {
                    var num2 = Array.IndexOf(tables.ChordLengths, Enumerable.Min(tables.ChordLengths));
                    var key = num2 % 2 == 0 ? num2 + 1 : num2 - 1;
                    tables.NeighborsA[ELEMENT].Add(nd[num2]);
                    contingency[ELEMENT].Add(num2);
                    tables.NeighborsC[ELEMENT].Add(nd[key]);
                    tables.NeighborsB[ELEMENT].Add(key);
                }

                // Node2Tets is the number of entries to process, at least 1, and Node2Tet1cts
                // records whether those entries came from the cutoff test.
                if (Node2Tet2cts[ELEMENT] > 0)
                {
                    Node2Tets[ELEMENT] = Node2Tet2cts[ELEMENT];
                    Node2Tet1cts[ELEMENT] = 1;
                }
                else
                {
                    Node2Tets[ELEMENT] = 1;
                    Node2Tet1cts[ELEMENT] = 0;
                    tables.NeighborsD[ELEMENT].Add(0);
                }

                for (var INDEX = 0; INDEX < Node2Tets[ELEMENT]; INDEX++)
                {
                    var pair = new EdgePair();
                    // The skip applies only when pairs were found. The fallback entry has flag 0,
                    // but Node2Tet1cts is also 0 then, so that entry is still processed.
                    if (tables.NeighborsD[ELEMENT][INDEX] != 1 && Node2Tet1cts[ELEMENT] != 0)
                    {
                        continue;
                    }

                    // All six slots are reset from the saved angles each time, since the previous
                    // entry left -1 in its own slots. Only the current Z pair's two faces get -1,
                    // and Acos yields 0 to 180, so -1 differs from every real angle.
                    for (var m = 0; m < 6; m++)
                    {
                        if (contingency[ELEMENT][INDEX] != m && tables.NeighborsB[ELEMENT][INDEX] != m)
                        {
                            tables.AngleDeltasA[m] = Node2Tet2csOppPs[ELEMENT, m];
                            tables.AngleDeltasB[m] = Node2Tet2csZs[ELEMENT, m];
                            continue;
                        }

                        tables.AngleDeltasA[m] = -1;
                        tables.AngleDeltasB[m] = -1;
                    }

                    // The candidate X faces are the slot indices whose pair passes
                    // PairIsNonNegative after the -1 markers were set.
                    var array = tables.AngleDeltasA
                        .Select<double, Twin<double, int>>((a, b) => DelegateCache.Instance.MakePair(a, b))
                        .Where(a => DelegateCache.Instance.PairIsNonNegative(a))
                        .Select(a => DelegateCache.Instance.PairIndex(a))
                        .ToArray();
                    if (array.Length == 0)
                    {
                        throw new Exception(
                            $"{StringTable.CachedText197()}{ELEMENT}{StringTable.CachedText198()}{INDEX}{StringTable.CachedText36()}{StringTable.CachedText199()}{contingency[ELEMENT][INDEX]}{StringTable.CachedText200()}{tables.NeighborsB[ELEMENT][INDEX]}");
                    }

                    var spans = array.Select(f => tables.AngleSpanA(f)).ToArray();
                    // The candidate with the smallest AngleSpanA wins, taking the first on ties.
                    // It and its opposite form the X pair, ordered so that the face whose centre
                    // has the smaller X comes first.
                    pair.FirstExcluded = array[Array.IndexOf(spans, Enumerable.Min(spans))];
                    pair.SecondExcluded = pair.FirstExcluded % 2 == 0 ? pair.FirstExcluded + 1 : pair.FirstExcluded - 1;
                    if (Node2Tet2cs1s[pair.FirstExcluded] > Node2Tet2cs1s[pair.SecondExcluded])
                    {
                        var num = pair.SecondExcluded;
                        pair.SecondExcluded = pair.FirstExcluded;
                        pair.FirstExcluded = num;
                    }

                    // Y candidates apply the same -1 markers to AngleDeltasB and are further
                    // filtered by pair.IsAllowedIndex.
                    var array3 = tables.AngleDeltasB
                        .Select<double, Twin<double, int>>((a, b) => DelegateCache.Instance.MakePair(a, b))
                        .Where(a => DelegateCache.Instance.PairIsNonNegative(a))
                        .Select(a => DelegateCache.Instance.PairIndex(a))
                        .Where(q => pair.IsAllowedIndex(q))
                        .ToArray();
                    if (array3.Length == 0)
                    {
                        throw new Exception(
                            $"{StringTable.CachedText201()}{ELEMENT}{StringTable.CachedText198()}{INDEX}{StringTable.CachedText36()}{StringTable.CachedText199()}{contingency[ELEMENT][INDEX]}{StringTable.CachedText200()}{tables.NeighborsB[ELEMENT][INDEX]}{StringTable.CachedText36()}{StringTable.CachedText202()}{pair.FirstExcluded}{StringTable.CachedText203()}{pair.SecondExcluded}");
                    }

                    // The Y candidate with the smallest AngleSpanB wins, and its pair is ordered
                    // so that the face whose centre has the smaller Y comes first.
                    var depths = array3.Select(f => tables.AngleSpanB(f)).ToArray();
                    var array4 = array3[Array.IndexOf(depths, Enumerable.Min(depths))];
                    var num2 = array4 % 2 == 0 ? array4 + 1 : array4 - 1;
                    if (Node2Tet2cs2s[array4] > Node2Tet2cs2s[num2])
                    {
                        var key = num2;
                        num2 = array4;
                        array4 = key;
                    }

                    // Each processed entry appends one item to each of eight lists: four slot
                    // indices from 0 to 5, and the matching four face ids looked up through nd.
                    // Skipped entries append nothing, so these lists can be shorter than the Z
                    // pair lists.
                    Node2Tet2csOppPInds[ELEMENT].Add(pair.FirstExcluded);
                    Node2Tet2cs2tOppPInds[ELEMENT].Add(pair.SecondExcluded);
                    Node2Tet2csXPFInds[ELEMENT].Add(nd[pair.FirstExcluded]);
                    Node2Tet2cs21[ELEMENT].Add(nd[pair.SecondExcluded]);
                    Node2Tet2cs1Inds[ELEMENT].Add(array4);
                    Node2Tet2cs12s[ELEMENT].Add(num2);
                    Node2Tet2cs22[ELEMENT].Add(nd[array4]);
                    Node2Tet2cs3PFInds[ELEMENT].Add(nd[num2]);
                }
            }

            // These assignments decide where each result lands on mMdl. For example,
            // VertexNeighbors receives the Z face slots, EdgeFaces their opposites, and
            // VertexPositions the cell centres.
            mMdl.VertexNeighbors = contingency;
            mMdl.EdgeFaces = tables.NeighborsB;
            mMdl.VertexFaces = Node2Tet2cs2tOppPInds;
            mMdl.FaceEdges = Node2Tet2csOppPInds;
            mMdl.FaceVertices = Node2Tet2cs12s;
            mMdl.EdgeVertices = Node2Tet2cs1Inds;
            mMdl.TriangleGroups = tables.NeighborsA;
            mMdl.NeighborGroups = tables.NeighborsC;
            mMdl.BoundaryLoops = Node2Tet2cs21;
            mMdl.HoleLoops = Node2Tet2csXPFInds;
            mMdl.ShellLists = Node2Tet2cs3PFInds;
            mMdl.ComponentLists = Node2Tet2cs22;
            mMdl.VertexFlags = Node2Tets;
            mMdl.FaceOrder = Node2Tet1cts;
            mMdl.VertexPositions = Node2Av3s;
            return mMdl;
        }
    }
}
