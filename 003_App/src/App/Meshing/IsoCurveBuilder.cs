using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Text;
using g4;

namespace App.Meshing
{
    /// <summary>
    /// Stateless collection of static helpers. The splitting and welding methods edit copies made
    /// with the DMesh3 copy constructor, so the meshes passed to them keep their triangles;
    /// CreateRotatedInput is the one that moves a given mesh's vertices.
    /// </summary>
    public class IsoCurveBuilder
    {
        /// <summary>
        /// Rotates the caller's mesh in place about the origin, so the session's Mesh and the
        /// argument are the same rotated object; the quaternion is kept alongside in Rotation.
        /// </summary>
        public static MeshModel.MeshSession CreateRotatedInput(DMesh3 mesh, Quaterniond rotation)
        {
            MeshTransforms.Rotate(mesh, Vector3d.Zero, rotation);
            MeshModel.MeshSession session = new MeshModel.MeshSession();
            session.Mesh = mesh;
            session.Rotation = rotation;
            return session;
        }

        /// <summary>
        /// Same as CreateRotatedInput, then stores the list reference itself as Weights, so later
        /// changes to the caller's list are visible through the session; readers such as
        /// ComputeLevelCount copy it before use.
        /// </summary>
        public static MeshModel.MeshSession CreateRotatedInputWithValues(DMesh3 mesh, Quaterniond rotation, List<double> values)
        {
            MeshModel.MeshSession session = CreateRotatedInput(mesh, rotation);
            session.Weights = values;
            return session;
        }

        /// <summary>
        /// Builds a session from a stored grid by rotating the mesh, attaching the weights and
        /// copying each grid field onto a differently named session field (Faces to Loops, Edges to
        /// TileVertexVertices, Vertices to DisjointSetData, and so on). ExportSettings performs the
        /// reverse mapping, so the two methods have to be changed together.
        /// </summary>
        public static MeshModel.MeshSession CreateInputFromSettings(DMesh3 mesh, Quaterniond rotation, List<double> values, TraceData.Grid grid)
        {
            MeshModel.MeshSession session = CreateRotatedInputWithValues(mesh, rotation, values);
            session.Loops = grid.Faces;
            session.TileVertexVertices = grid.Edges;
            session.DisjointSetData = grid.Vertices;
            session.TileEdgesPlanar = grid.Flags;
            session.TileFaceVertices = grid.Loops;
            session.Mode = grid.Count;
            // Ranges arrive as min/max/average triples and become vectors with x = Minimum, y =
            // Maximum and z = Average; ToRanges reverses this exactly, so a Range survives a load
            // and save round trip unchanged.
            session.VentNormals = ToVectors(grid.Ranges);
            session.Series8 = grid.Offsets;
            session.MinRadius = grid.Lower;
            session.MaxRadius = grid.Upper;
            return session;
        }

        /// <summary>
        /// Writes the session back into a grid using the inverse of the field mapping in
        /// CreateInputFromSettings. It adds the per-kind index lists from ClassifyEdgeIndices, of
        /// which only the kind 0, 1 and 4 lists are stored (as Ids, Order and Ranks), recomputes
        /// the grid Weights from the session normals, and attaches the caller's triangles and
        /// borders.
        /// </summary>
        public static TraceData.Grid ExportSettings(MeshModel.MeshSession session, List<List<int>> triangles, List<int> borders)
        {
            // DisjointSetData supplies one kind per entry and TileVertexVertices the matching
            // index list; entries are kept only when they hold exactly one index.
            ClassifyEdgeIndices(session.DisjointSetData, session.TileVertexVertices, out List<int> caseOne, out List<int> caseZero, out List<int> caseTwo, out List<int> caseThree, out List<int> caseFour);
            // The grid Weights come from ComputeLevelValues, not from session.Weights; a session
            // without any normals therefore exports an empty list.
            List<double> weights = ComputeLevelValues(session);
            return new TraceData.Grid
            {
                Faces = session.Loops,
                Edges = session.TileVertexVertices,
                Vertices = session.DisjointSetData,
                Flags = session.TileEdgesPlanar,
                Loops = session.TileFaceVertices,
                Count = session.Mode,
                Ids = caseZero,
                Order = caseOne,
                Ranks = caseFour,
                Ranges = ToRanges(session.VentNormals),
                Weights = weights,
                Offsets = session.Series8,
                Lower = session.MinRadius,
                Upper = session.MaxRadius,
                Triangles = triangles,
                Borders = borders,
            };
        }

        private static List<TraceData.Range> ToRanges(ICollection<Vector3d> points)
        {
            return points.Select(point => ToRange(point)).ToList();
        }

        /// <summary>
        /// Packs a vector into a Range with x as Minimum, y as Maximum and z as Average; ToVector
        /// is its exact inverse.
        /// </summary>
        private static TraceData.Range ToRange(Vector3d point)
        {
            return new TraceData.Range
            {
                Minimum = point.x,
                Maximum = point.y,
                Average = point.z
            };
        }

        private static List<Vector3d> ToVectors(ICollection<TraceData.Range> ranges)
        {
            return ranges.Select(range => ToVector(range)).ToList();
        }

        private static Vector3d ToVector(TraceData.Range range)
        {
            return new Vector3d(range.Minimum, range.Maximum, range.Average);
        }

        /// <summary>
        /// Runs ClassifyMeshRegions on the session mesh with the chosen normals and passes the
        /// first element of its result to NormalizeMinMax with bounds 0 and the values' own spread.
        /// Example: raw values between 3 and 7 have a spread of 4, so the bounds passed are 0 and
        /// 4.
        /// </summary>
        public static List<double> ComputeLevelValues(MeshModel.MeshSession session)
        {
            List<double> values = new List<double>();
            List<Vector3d> normals = session.VentNormals;
            // VentNormals takes priority, and Normals is used only when VentNormals is null or
            // empty. When both are missing the method returns an empty list without calling the
            // solver.
            if (normals == null || normals.Count == 0)
            {
                normals = session.Normals;
                if (normals == null || normals.Count == 0)
                {
                    return values;
                }
            }
            values = MeshSolver.ClassifyMeshRegions(session.Mesh, normals, true).Item1;
            double range = values.Max() - values.Min();
            values = CurveLib.NormalizeMinMax(0.0, range, values);
            return values;
        }

        /// <summary>
        /// Sorts indices by kind: kinds[i] decides which output list receives the single index held
        /// in edges[i]. Entries that are null, empty or hold more than one index are skipped, and
        /// so are kinds outside 0..4. Example: kinds [0,4,7,1] with edges [[5],[9],[2],[3,6]] give
        /// caseZero [5] and caseFour [9]; kind 7 and the two-element entry are dropped.
        /// </summary>
        public static void ClassifyEdgeIndices(List<int> kinds, List<List<int>> edges, out List<int> caseOne, out List<int> caseZero, out List<int> caseTwo, out List<int> caseThree, out List<int> caseFour)
        {
            caseOne = new List<int>();
            caseZero = new List<int>();
            caseTwo = new List<int>();
            caseThree = new List<int>();
            caseFour = new List<int>();
            // Null inputs or lists of different lengths leave all five outputs empty rather than
            // throwing, so callers always receive non-null lists.
            if (kinds == null || edges == null || kinds.Count != edges.Count)
            {
                return;
            }
            for (int index = 0; index < kinds.Count; index++)
            {
                int kind = kinds[index];
                List<int> entry = edges[index];
                // Count != 0 together with Count <= 1 means the entry holds exactly one element.
                if (entry != null && entry.Count != 0 && entry.Count <= 1)
                {
                    int edge = entry[0];
                    switch (kind)
                    {
                        case 0:
                            caseZero.Add(edge);
                            continue;
                        case 1:
                            caseOne.Add(edge);
                            continue;
                        case 2:
                            caseTwo.Add(edge);
                            continue;
                        case 3:
                            caseThree.Add(edge);
                            continue;
                        // Kind 4 is the only case that leaves the switch with break and reaches
                        // the Add below. Every other case ends in continue, which moves straight
                        // to the next loop iteration.
                        case 4:
                            break;
                        default:
                            continue;
                    }
                    caseFour.Add(edge);
                }
            }
        }

        /// <summary>
        /// Computes the session's smoothed field. It measures a distance scale into Ratio,
        /// evaluates ClassifyMeshRegions on a copy of the mesh, replaces the values inside flagged
        /// planar tiles with their tile mean, and solves a weighted field with every tile vertex
        /// held fixed. The results are written as Distances (normalized field), MaskData
        /// (area-weighted angle deviations), CardOriginalIndices (fixed vertices) and Threshold
        /// (largest deviation).
        /// </summary>
        public static void RunSmoothingPass(MeshModel.MeshSession session, MeshModel.Options options)
        {
            // The copy is made with compaction off, so it keeps the same vertex ids as
            // session.Mesh; the tile vertex lists used below index it directly.
            DMesh3 originalMesh = new DMesh3(session.Mesh, false, true, true, true);
            _ = session.Rotation;
            _ = new List<double>(session.Weights);
            // Copies VentNormals; a List constructor given null throws, so a session without
            // VentNormals fails at this point.
            List<Vector3d> normals = new List<Vector3d>(session.VentNormals);
            if (originalMesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            double maxDistance2;

            // With no border loops, or with Mode set to -1, the distance scale is measured from a
            // single start vertex picked by an unseeded Random, so Ratio can differ between runs
            // on the same mesh.
            if (session.Loops.Count == 0 || session.Mode == -1)
            {
                List<int> startVertices = new List<int>();
                Random random = new Random();
                startVertices.Add(random.Next(0, originalMesh.VertexCount));
                maxDistance2 = MeshSolver.ComputeNormalizedFieldExcept(session.NativeHandle, startVertices).Max();
            }
            else
            {
                // choose the border with the largest distance (compute per-border)
                bool closedFound = false;
                double bestMax = 0.0;
                // btype[0] of 3 or 4 marks a closed border. Until the first closed border is met
                // every border is measured; after that only closed borders are. Example: types
                // [1,3,2,4] measure borders 0, 1 and 3, and bestMax is the largest maximum among
                // those three.
                for (int bi = 0; bi < session.VentFaceVertices.Count; bi++)
                {
                    List<int> btype = session.VentFaceVertices[bi];
                    bool bclosed = (btype[0] == 3 || btype[0] == 4);
                    // prefer closed borders; otherwise consider all borders
                    if (!closedFound || bclosed)
                    {
                        // VentFaceVertices and Loops are read in parallel, with entry bi of each
                        // describing the same border, so Loops needs at least as many entries as
                        // VentFaceVertices.
                        List<double> geoB = MeshSolver.ComputeNormalizedFieldExcept(session.NativeHandle, session.Loops[bi]);
                        double mb = geoB.Max();
                        if (bclosed)
                        {
                            closedFound = true;
                        }
                        // bestMax starts at 0, so when every measured maximum is 0 or below, Ratio
                        // ends up as 0.
                        if (mb > bestMax)
                        {
                            bestMax = mb;
                        }
                    }
                }
                maxDistance2 = bestMax;
            }

            // Ratio is stored here and is not read again by the rest of this method.
            session.Ratio = maxDistance2;
            _ = new List<int>(session.Groups);
            _ = new List<int>(session.Labels);
            _ = new List<int>(session.Seams);
            _ = session.Saturation;
            _ = session.Tolerance;

            // ni holds one value per vertex id of the copied mesh. It is the source for both the
            // tile averages and the span used for normalization.
            List<double> ni = MeshSolver.ClassifyMeshRegions(originalMesh, normals, true).Item1;

            List<double> modifiedDistancesForRange = new List<double>(ni);
            // DisjointSetData, TileEdgesPlanar and TileFaceVertices are parallel per-tile lists.
            // Only tiles flagged planar with kind 0, 1 or 3 are averaged, and every vertex of such
            // a tile takes the mean of the unmodified ni values over that tile. Example: a tile
            // whose vertices hold 2, 4 and 9 sets all three to 5.
            for (int i_normal = 0; i_normal < session.DisjointSetData.Count; i_normal++)
            {
                if (session.TileEdgesPlanar[i_normal])
                {
                    int normalVal = session.DisjointSetData[i_normal];
                    if (normalVal == 0 || normalVal == 1 || normalVal == 3)
                    {
                        List<int> vertexIndices = session.TileFaceVertices[i_normal];
                        if (vertexIndices != null && vertexIndices.Count > 0)
                        {
                            // Average the values of these vertices
                            double averageValue = 0;
                            // The sum reads ni rather than modifiedDistancesForRange, so a vertex
                            // shared by two tiles contributes its unaveraged value to both means,
                            // and the later tile's mean is the one it keeps.
                            foreach (int index in vertexIndices)
                            {
                                averageValue += ni[index];
                            }

                            double averageFinalValue = averageValue / vertexIndices.Count;

                            foreach (int index in vertexIndices)
                            {
                                modifiedDistancesForRange[index] = averageFinalValue;
                            }
                        }
                    }
                }
            }

            // Collects every vertex of every tile, planar or not, without duplicates; these are
            // the fixed vertices handed to ComputeWeightedField.
            List<int> fixedVertexList = session.TileFaceVertices
            .SelectMany(x => x)
            .Distinct()
            .ToList();
            session.CardOriginalIndices = fixedVertexList;

            // The span comes from the raw ni, before tile averaging, so the averaging step cannot
            // change the bounds used for normalization.
            double maximumDistance = ni.Max();
            double minimalDistance = ni.Min();
            double range = maximumDistance - minimalDistance;

            List<double> rangeFilledNewValuesList = CurveLib.NormalizeMinMax(0.0, range, modifiedDistancesForRange); // Normalize to [0, range]

            // The normalized, tile-averaged values and the fixed vertices go to
            // ComputeWeightedField with the interval and epsilon from options; only the first list
            // of its result is used.
            ValueTuple<List<double>, List<double>> currentValuesAndGeodesicDistances = MeshSolver.ComputeWeightedField(originalMesh, normals, rangeFilledNewValuesList, fixedVertexList, null, options.Interval, options.Epsilon);
            List<double> finalValues = currentValuesAndGeodesicDistances.Item1;

            // ComputeAngleDeviations yields a list of deviations plus their maximum. The list is
            // turned into per-vertex values by area weighting and stored as MaskData, while the
            // maximum becomes Threshold.
            ValueTuple<List<double>, double> Result2 = NormalAngleMetrics.ComputeAngleDeviations(originalMesh, finalValues);
            List<double> ui2 = Result2.Item1;
            double maxDeviation = Result2.Item2;
            List<double> newValues = CurveLib.PolylineTools.AreaWeightedVertexScalars(originalMesh, ui2);
            // finalValues are rescaled with the same bounds, 0 and range, as the input, and this
            // rescaled list, not finalValues itself, becomes Distances.
            List<double> zHeightRange = CurveLib.NormalizeMinMax(0.0, range, finalValues);

            session.Distances = zHeightRange;
            session.MaskData = newValues;
            session.CardOriginalIndices = fixedVertexList;
            session.Threshold = maxDeviation;
        }

        /// <summary>
        /// Finds the nearest triangle by linear search, so the cost grows with the triangle count.
        /// It takes the point's barycentric coordinates in that triangle and blends the three
        /// vertex values, which must be indexed by vertex id. Example: coordinates (0.2, 0.3, 0.5)
        /// over vertex values 1, 2 and 4 give 0.2 + 0.6 + 2.0 = 2.8.
        /// </summary>
        public static double InterpolateValueAtPoint(DMesh3 mesh, List<double> values, Vector3d point)
        {
            int nearestTri = MeshQueries.FindNearestTriangle_LinearSearch(mesh, point);
            if (nearestTri == -1)
            {
                // A mesh without triangles produces -1 here, and the method returns 0.0 instead of
                // throwing.
                return 0.0;
            }
            Triangle3d triangle = default;
            // GetTriVertices fills the corners in the triangle's own vertex order, the same order
            // as tri.a, tri.b and tri.c below, which is what pairs bary.x, bary.y and bary.z with
            // valueA, valueB and valueC.
            mesh.GetTriVertices(nearestTri, ref triangle.V0, ref triangle.V1, ref triangle.V2);
            Vector3d bary = triangle.BarycentricCoords(point);
            Index3i tri = mesh.GetTriangle(nearestTri);
            double valueA = values[tri.a];
            double valueB = values[tri.b];
            double valueC = values[tri.c];
            return valueA * bary.x + valueB * bary.y + valueC * bary.z;
        }

        /// <summary>
        /// Traces the level where the field equals isoValue. It records one Sample per edge whose
        /// endpoint values lie strictly on opposite sides, chains the samples through shared
        /// triangles, stitches the chains, filters and orients the fragments, and returns a list
        /// holding one Registry with the groups and the samples. With addCaps true, open fragments
        /// are dropped and only closed ones are kept.
        /// </summary>
        public static List<MeshModel.Registry> ExtractIsoContours(DMesh3 originalMesh, List<double> values0To2, double isoValue, DMeshAABBTree3 spatialIndex, List<Vector3d> normals, bool addCaps = true, double endpointTol = 0.05, Vector3d? referenceInside = null, double minCapPolylineLength = 0.0)
        {
            List<MeshModel.Registry> packedHirarchy = new List<MeshModel.Registry>();
            List<MeshModel.Sample> edgeHits = new List<MeshModel.Sample>();
            // Edge iteration: process each edge once and detect sign crossings.
            foreach (int eid in originalMesh.EdgeIndices())
            {
                // Each edge is visited once, so a crossing produces a single sample that both
                // neighbouring triangles share during chaining.
                Index4i ed = originalMesh.GetEdge(eid);
                int a = ed.a; int b = ed.b; int tL = ed.c; int tR = ed.d;
                double vA = values0To2[a] - isoValue;
                double vB = values0To2[b] - isoValue;
                // The inequalities are strict, so an edge with an endpoint exactly on the level
                // gets no sample, and a contour passing exactly through a vertex leaves no sample
                // on that vertex's edges.
                if ((vA > 0 && vB < 0) || (vA < 0 && vB > 0))
                {
                    // t is where the linear interpolation of the two offsets reaches zero,
                    // measured from A. Example: vA = 0.2 and vB = -0.6 give t = 0.2 / 0.8 = 0.25,
                    // a quarter of the way from A to B. The sign test guarantees vA − vB is
                    // non-zero, so the clamp only guards against rounding.
                    double t = vA / (vA - vB);  // linear interpolation parameter.
                    t = Math.Clamp(t, 0.0, 1.0);
                    Vector3d A = originalMesh.GetVertex(a);
                    Vector3d B = originalMesh.GetVertex(b);
                    Vector3d P = A + t * (B - A);
                    // Index1 is the edge id, Index2 and Index3 are the two triangles beside it (g4
                    // stores them in the edge record's c and d fields, with -1 on a boundary), and
                    // Index4 and Index5 are the edge's vertices. ChainCrossingsIntoPolylines links
                    // samples through Index2 and Index3.
                    edgeHits.Add(new MeshModel.Sample() { Value1 = isoValue, Value2 = t, Position = P, Index1 = eid, Index2 = tL, Index3 = tR, Index4 = a, Index5 = b });
                }
            }
            // Build fragments from hits.
            List<PolyLine3d> fragments = JoinPolylines(ChainCrossingsIntoPolylines(edgeHits), 0.001).Where(f => f.Count() > 3 && GeometryExtensions.GetLength(f) >= endpointTol).ToList();

            // Fragments reaching this point have more than three vertices (Count() counts
            // vertices) and a length of at least endpointTol, after chains meeting within 0.001
            // were joined. A short chain of three points is dropped however long it is.
            List<MeshModel.Group> outputEdges = new List<MeshModel.Group>();
            foreach (var fr in fragments)
            {
                // Use triangle under the midpoint to estimate inside/outside.
                Vector3d p = ((fr[0] + fr[1]) * 0.5);
                // The nearest triangle to the midpoint of the first segment decides orientation.
                // The cross product of that triangle's entry in normals (indexed by triangle id)
                // and its face normal gives a reference direction, and the fragment is reversed
                // when its starting tangent points against it, so every kept fragment starts out
                // along that direction.
                int tri = spatialIndex.FindNearestTriangle(p);
                Vector3d triNormal = normals[tri];
                Vector3d normal = originalMesh.GetTriNormal(tri);
                Vector3d outwardDir = Vector3d.Cross(triNormal, normal);
                Vector3d dirToP = fr.GetTangent(0);
                double dOut = Vector3d.Dot(outwardDir, dirToP);
                if (dOut < 0) { GeometryExtensions.Reverse(fr); }
                // Closedness is tested with a 0.0001 tolerance; closed fragments become Leaf
                // groups and open ones None, and with addCaps false both kinds are kept.
                var cap = (GeometryExtensions.IsClosed(fr, 0.0001) ? MeshModel.GroupKind.Leaf : MeshModel.GroupKind.None);
                if (cap == MeshModel.GroupKind.None && addCaps) { continue; }
                outputEdges.Add(new MeshModel.Group(GeometryExtensions.ToVertexList(fr), cap, isoValue));
            }

            // This proximity filter applies only when a reference point and a positive radius are
            // both given. A group survives if any of its vertices lies within minCapPolylineLength
            // of the point, and samples survive only within 0.05 of a surviving vertex. Example:
            // radius 5 keeps a loop passing 3 units from the point and drops one whose closest
            // vertex is 7 away.
            if (referenceInside.HasValue && minCapPolylineLength > 0)
            {
                Vector3d referenceVertex = referenceInside.Value;
                List<MeshModel.Group> filteredOutput = outputEdges
                .Where(edge => edge.Curve.Vertices.Any(v => (v - referenceVertex).Length < minCapPolylineLength))
                .ToList();

                List<Vector3d> retainedVertices = filteredOutput.SelectMany(edge => edge.Curve.Vertices).ToList();
                // Every sample is compared with every retained vertex, so this filter costs
                // samples × vertices distance checks.
                edgeHits = edgeHits.Where(hit => retainedVertices.Any(v => (v - hit.Position).Length < 0.05)).ToList();

                outputEdges = filteredOutput;
            }

            // The result holds exactly one Registry even when no group survives. Spacing records
            // the level and Samples the possibly filtered crossings, which AssignCrossingsToCurves
            // later distributes over the groups.
            MeshModel.Registry fullContourList = new MeshModel.Registry();
            fullContourList.Spacing = isoValue;
            foreach (MeshModel.Group edge in outputEdges)
            {
                fullContourList.Add(edge);
            }
            fullContourList.Samples = edgeHits;
            packedHirarchy.Add(fullContourList);
            return packedHirarchy;
        }

        /// <summary>
        /// Orders crossing samples into polylines by walking from triangle to triangle: two samples
        /// are neighbours when they lie on edges of the same triangle, which byVert records under
        /// the triangle ids in Index2 and Index3. Every sample not yet used starts a new chain that
        /// ExtendChain grows on both sides, and a chain is closed by repeating its first point when
        /// its two end triangles coincide or are linked by a still unused sample.
        /// </summary>
        public static List<PolyLine3d> ChainCrossingsIntoPolylines(List<MeshModel.Sample> edgeHits)
        {
            // Map from vertex to hits touching it for fast nearest-neighbor chaining.
            var byVert = new Dictionary<int, List<MeshModel.Sample>>();
            // used ensures each sample joins at most one chain.
            var used = new HashSet<MeshModel.Sample>();
            var fragments = new List<List<Vector3d>>();

            foreach (var h in edgeHits)
            {
                // A sample is registered under each neighbouring triangle that exists, so a
                // boundary sample with -1 on one side is registered once. A triangle crossed by
                // the level usually lists two samples, one on each crossed edge.
                if (h.Index2 != -1) { if (!byVert.ContainsKey(h.Index2)) { byVert[h.Index2] = new List<MeshModel.Sample>(); } byVert[h.Index2].Add(h); }
                if (h.Index3 != -1) { if (!byVert.ContainsKey(h.Index3)) { byVert[h.Index3] = new List<MeshModel.Sample>(); } byVert[h.Index3].Add(h); }
            }

            foreach (var h in edgeHits)
            {
                if (used.Contains(h)) { continue; }
                var poly = new List<Vector3d>();
                var polyVerts = new List<int>();
                used.Add(h);
                poly.Add(h.Position);
                // polyVerts tracks, in parallel with poly, the triangle at each end of the chain;
                // the seed entry is the sample's Index2 triangle, or Index3 when Index2 is -1.
                polyVerts.Add(h.Index2 != -1 ? h.Index2 : h.Index3);

                // Walk forward from h's right side
                if (h.Index3 != -1) { ExtendChain(h.Index3, h, byVert, used, poly, polyVerts, true); }
                // Walk backward from h's left side
                if (h.Index2 != -1) { ExtendChain(h.Index2, h, byVert, used, poly, polyVerts, false); }

                // Closing test on the end triangles: both ends must be real triangles, and either
                // they are the same triangle or the first end triangle still holds an unused
                // sample that also touches the last end triangle. Closing appends a copy of the
                // first point, so later IsClosed checks see matching ends.
                int first = polyVerts.First();
                int last = polyVerts.Last();
                if (first != -1 && last != -1 && (first == last || (byVert.ContainsKey(first) && byVert[first].Any(c => (c.Index2 == last || c.Index3 == last) && !used.Contains(c)))))
                {
                    Vector3d firstPos = poly.First();
                    poly.Add(firstPos); // add again to close the polyline
                }
                fragments.Add(poly);
            }

            // Each point list becomes a PolyLine3d. A single-sample chain comes out as a
            // one-vertex polyline, which the callers' vertex-count filter then removes.
            return fragments.Select(f => GeometryExtensions.FromVertexSources(f)).ToList();
        }

        // Extend polyline
        private static void ExtendChain(int current, MeshModel.Sample prev, Dictionary<int, List<MeshModel.Sample>> byVert, HashSet<MeshModel.Sample> used, List<Vector3d> poly, List<int> polyVerts, bool forward)
        {
            // Grows the chain from triangle current. Each step takes the first unused sample on
            // that triangle other than prev, marks it used, appends it (forward) or prepends it
            // (backward) together with the triangle on its far side, and continues from that
            // triangle. The walk stops when the triangle has no entry, when no unused sample
            // remains, or when the far side is -1.
            while (byVert.ContainsKey(current))
            {
                List<MeshModel.Sample> candidates = byVert[current];

                MeshModel.Sample next = null;
                foreach (MeshModel.Sample c in candidates)
                {
                    // The first sample in list order that passes both checks wins, so when more
                    // than two samples share a triangle the walk follows their insertion order.
                    if (ReferenceEquals(c, prev)) continue;
                    if (used.Contains(c)) continue;
                    next = c; break;
                }
                if (next == null) { break; }

                used.Add(next);
                // Determine the other side of the chosen hit
                int nextVertex = (next.Index2 == current) ? next.Index3 : next.Index2;
                if (forward)
                {
                    poly.Add(next.Position);
                    polyVerts.Add(nextVertex);
                }
                else
                {
                    poly.Insert(0, next.Position);
                    polyVerts.Insert(0, nextVertex);
                }
                // polyVerts still records -1 for a boundary end, which makes the closing test in
                // ChainCrossingsIntoPolylines treat that end as open.
                if (nextVertex == -1) break;
                current = nextVertex;
                prev = next;
            }
        }

        /// <summary>
        /// Greedily stitches open polylines whose ends meet within stitchTol. It takes the first
        /// remaining fragment and keeps absorbing any open fragment whose start or end touches
        /// either of its ends until no match is left, then emits it. Closed fragments pass through
        /// untouched and are never used as candidates. The caller's list is emptied, because
        /// fragments are removed from it as they are consumed.
        /// </summary>
        public static List<PolyLine3d> JoinPolylines(List<PolyLine3d> fragments, double stitchTol = 0.001)
        {
            if (fragments == null || fragments.Count == 0)
            {
                return new List<PolyLine3d>();
            }

            // Simple greedy chaining with basic epsilon match.
            var result = new List<PolyLine3d>();

            // Loop through each fragment and seek matches
            while (fragments.Count > 0)
            {
                var cur = fragments[0];
                fragments.RemoveAt(0);
                if (GeometryExtensions.IsClosed(cur, 0.0001))
                {
                    result.Add(cur);
                    continue;
                }

                bool extended;
                do
                {
                    extended = false;
                    for (int i = 0; i < fragments.Count; i++)
                    {
                        PolyLine3d cand = fragments[i];
                        if (GeometryExtensions.IsClosed(cand, 0.0001)) { continue; }

                        // The four tests cover end-to-start, end-to-end, start-to-end and
                        // start-to-start. After any match the scan restarts from index 0, because
                        // the ends of cur have moved.
                        if (AreEpsilonEqual(cur.End, cand.Start, stitchTol))
                        {
                            GeometryExtensions.AppendVertices(cur, cand.Vertices, false);
                            fragments.RemoveAt(i);
                            extended = true;
                            break;
                        }
                        if (AreEpsilonEqual(cur.End, cand.End, stitchTol))
                        {
                            // The candidate is reversed so its far end becomes the new end of cur.
                            // Example: cur ending at P and a candidate that also ends at P
                            // receives the candidate's points from P backwards to the candidate's
                            // start.
                            GeometryExtensions.AppendVertices(cur, cand.Vertices.Reverse(), false);
                            fragments.RemoveAt(i);
                            extended = true;
                            break;
                        }
                        if (AreEpsilonEqual(cur.Start, cand.End, stitchTol))
                        {
                            GeometryExtensions.PrependVertices(cur, cand.Vertices.Reverse(), false);
                            fragments.RemoveAt(i);
                            extended = true;
                            break;
                        }
                        if (AreEpsilonEqual(cur.Start, cand.Start, stitchTol))
                        {
                            GeometryExtensions.PrependVertices(cur, cand.Vertices, false);
                            fragments.RemoveAt(i);
                            extended = true;
                            break;
                        }
                    }
                } while (extended);

                result.Add(cur);
            }

            return result;
        }

        /// <summary>
        /// Delegates to g4's Vector3d.EpsilonEqual; the caller in this class, JoinPolylines, always
        /// passes an explicit tolerance.
        /// </summary>
        public static bool AreEpsilonEqual(Vector3d first, Vector3d second, double epsilon = double.MinValue)
        {
            return first.EpsilonEqual(second, epsilon);
        }

        // Assigns each retained hit to the nearest contour polyline and orders the hits along it.
        public static List<List<MeshModel.Sample>> AssignCrossingsToCurves(List<MeshModel.Group> curves, List<MeshModel.Sample> hits)
        {
            // Returns one list per curve, in curve order, even for curves that receive no hit; a
            // null or empty curve list gives an empty result.
            List<List<MeshModel.Sample>> nearestHits = new List<List<MeshModel.Sample>>();
            if (curves == null || curves.Count == 0)
            {
                return nearestHits;
            }
            for (int index = 0; index < curves.Count; index++)
            {
                nearestHits.Add(new List<MeshModel.Sample>());
            }
            // Each hit goes to the curve with the smallest squared distance, and ties keep the
            // earlier curve because the comparison is strict. A curve whose segments are all
            // shorter than 1e-10 reports double.MaxValue and can never win, so when every curve
            // does, the hit is dropped.
            foreach (MeshModel.Sample hit in hits)
            {
                int nearestCurve = -1;
                double minimumDistance = double.MaxValue;
                Vector3d point = hit.Position;
                for (int index = 0; index < curves.Count; index++)
                {
                    double distance = SquaredDistanceToPolyline(curves[index].Curve, point);
                    if (distance < minimumDistance)
                    {
                        minimumDistance = distance;
                        nearestCurve = index;
                    }
                }
                if (nearestCurve != -1)
                {
                    nearestHits[nearestCurve].Add(hit);
                }
            }
            for (int index = 0; index < curves.Count; index++)
            {
                PolyLine3d reference = curves[index].Curve;
                List<MeshModel.Sample> assigned = nearestHits[index];
                if (assigned.Count > 1)
                {
                    // Hits are ordered by their relative arc-length position on the assigned
                    // curve, 0 at its start and 1 at its end. List.Sort is not stable, so hits at
                    // the same position may come out in any order.
                    assigned.Sort((x, y) => ArcLengthParameterAt(reference, x.Position).CompareTo(ArcLengthParameterAt(reference, y.Position)));
                }
            }
            return nearestHits;
        }

        /// <summary>
        /// Projects the point onto each segment with the parameter clamped to [0,1] and keeps the
        /// smallest squared distance, skipping segments whose squared length is below 1e-20. A
        /// polyline with fewer than two vertices, or with only such segments, returns
        /// double.MaxValue. Example: point (1,1,0) against segment (0,0,0)→(2,0,0) projects at t =
        /// 0.5 and gives 1.
        /// </summary>
        public static double SquaredDistanceToPolyline(PolyLine3d polyline, Vector3d point)
        {
            double smallestDistance = double.MaxValue;
            for (int index = 0; index + 1 < polyline.VertexCount; index++)
            {
                Vector3d start = polyline[index];
                Vector3d segment = polyline[index + 1] - start;
                double segmentLengthSquared = segment.LengthSquared;
                if (!(segmentLengthSquared < 1E-20))
                {
                    double t = (point - start).Dot(segment) / segmentLengthSquared;
                    t = Math.Clamp(t, 0.0, 1.0);
                    Vector3d projectedPoint = start + t * segment;
                    double distance = (point - projectedPoint).LengthSquared;
                    if (distance < smallestDistance)
                    {
                        smallestDistance = distance;
                    }
                }
            }
            return smallestDistance;
        }

        // Returns the relative arc length position of the point on the polyline closest to the given point.
        public static double ArcLengthParameterAt(PolyLine3d polyline, Vector3d point)
        {
            // Both the running and the total length skip segments shorter than 1e-12, so they drop
            // out of numerator and denominator alike. Example: path (0,0,0)→(2,0,0)→(2,2,0) with
            // point (2,1,0) is closest to the second segment at t = 0.5, giving arcLength 2 + 1 =
            // 3 over a total of 4, so 0.75.
            double totalArcLength = 0.0;
            double arcLength = 0.0;  // length from start to closest pt
            double smallestDist = double.MaxValue;
            double currentLength = 0.0; // running length of edges before current segment
            for (int index = 0; index + 1 < polyline.VertexCount; index++)
            {
                Vector3d vertex = polyline[index];
                Vector3d dir = polyline[index + 1] - vertex;
                double length = dir.Length;
                if (!(length < 1E-12))
                {
                    totalArcLength += length;
                    double t = (point - vertex).Dot(dir) / (length * length);
                    t = Math.Clamp(t, 0.0, 1.0);
                    Vector3d projected = vertex + t * dir;
                    double dist = (point - projected).LengthSquared;
                    // The strict comparison keeps the earliest segment on ties, so a point equally
                    // close to two segments gets the smaller position.
                    if (dist < smallestDist)
                    {
                        smallestDist = dist;
                        arcLength = currentLength + t * length;
                    }
                    currentLength += length;
                }
            }
            // A polyline with no usable segment returns 0.0 instead of dividing by zero.
            if (!(totalArcLength > 1E-12))
            {
                return 0.0;
            }
            return arcLength / totalArcLength;
        }

        // Returns (split mesh, values aligned to its vertices, per-contour inserted edge ids)
        public static (DMesh3, List<double>, List<List<int>>) SplitMeshAlongContours(DMesh3 orig, List<List<MeshModel.Sample>> hitsPerContour, List<double> originalPhi, List<double> contourValues, double posEps = 1e-9, double mergeEps = 1e-8)
        {
            // Cuts every triangle crossed by a contour so the contour runs along mesh edges. Hits
            // are grouped by edge, each crossed triangle is removed and retriangulated around new
            // vertices placed at the hit positions, the coincident vertices this creates on shared
            // edges are welded, and the new contour edges are reported per contour. The working
            // copy keeps the input's vertex ids, so originalPhi can be written onto it directly.
            DMesh3 working = new DMesh3(orig, false, true, true, true);
            if (!working.HasVertexColors)
            {
                working.EnableVertexColors(Vector3f.Zero);
            }
            for (int i = 0; i < orig.MaxVertexID; i++)
            {
                if (working.IsVertex(i) && i < originalPhi.Count)
                {
                    // The field value travels in the red channel of the vertex color, as a float
                    // of about seven significant digits. New vertices take their contour's value,
                    // and the value list returned at the end is read back from this channel.
                    float initialValue = (float)originalPhi[i];
                    working.SetVertexColor(i, new Vector3f(initialValue, 0, 0));
                }
            }
            List<List<int>> insertedByContour = new List<List<int>>();
            for (int i = 0; i < hitsPerContour.Count; i++)
            {
                insertedByContour.Add(new List<int>());
            }
            // Group hits by edge to avoid duplicates on shared edges.
            Dictionary<int, List<(int, Vector3d)>> edgeToHits = new Dictionary<int, List<(int, Vector3d)>>();
            // edgeToHits maps an edge id to every (contour index, position) crossing it, so one
            // edge can carry hits from several contours; hits whose edge does not exist in the
            // copy are ignored.
            for (int c = 0; c < hitsPerContour.Count; c++)
            {
                foreach (MeshModel.Sample hit in hitsPerContour[c])
                {
                    if (working.IsEdge(hit.Index1))
                    {
                        if (!edgeToHits.TryGetValue(hit.Index1, out List<(int, Vector3d)> lst))
                        {
                            edgeToHits[hit.Index1] = lst = new List<(int, Vector3d)>();
                        }
                        lst.Add((c, hit.Position));
                    }
                }
            }

            // State of the triangle currently being split.
            Index3i triangle = default;
            // triangle, triangleNormal and edgeEndpoints describe the triangle being replaced. The
            // local functions below read them, so they are reassigned at the top of each iteration
            // before any piece is appended.
            Vector3d triangleNormal = default;
            Dictionary<int, (int, int)> edgeEndpoints = null;

            // Appends a vertex at a hit position colored with contourValues[contourId]. A hit on
            // an edge shared by two crossed triangles gets a separate vertex from each triangle,
            // and the welding pass later merges these coincident copies.
            int AddVertexWithValue(Vector3d position, int contourId)
            {
                int vid = working.AppendVertex(position);
                float value = (float)contourValues[contourId];
                working.SetVertexColor(vid, new Vector3f(value, 0f, 0f));
                return vid;
            }

            // Returns true when the winding of (first, second, third) points against
            // triangleNormal, meaning the candidate is ordered opposite to the removed triangle.
            bool IsCounterClockwise(int first, int second, int third)
            {
                Vector3d p0 = working.GetVertex(first);
                Vector3d p1 = working.GetVertex(second);
                Vector3d p2 = working.GetVertex(third);
                return Vector3d.Cross(p1 - p0, p2 - p0).Dot(triangleNormal) < 0.0;
            }

            // Keeps the orientation of the triangle being replaced.
            void AddOrientedTriangle(int first, int second, int third)
            {
                // Missing or deleted vertices skip the piece without error. Otherwise the last two
                // vertices are swapped when needed, so every piece has the same winding as the
                // triangle it replaces.
                if (first == -1 || second == -1 || third == -1)
                {
                    return;
                }
                if (!working.IsVertex(first) || !working.IsVertex(second) || !working.IsVertex(third))
                {
                    return;
                }
                if (IsCounterClockwise(first, second, third))
                {
                    working.AppendTriangle(first, third, second, -1);
                    return;
                }
                working.AppendTriangle(first, second, third, -1);
            }

            // Sorts the segments crossing one edge pair by how far their first vertex lies along
            // edge edgeId from that edge's first endpoint, then splits them into three parallel
            // lists: first vertices, second vertices and contour ids.
            void CollectSegmentNeighbors(List<(int, int, int)> segList, int edgeId, out List<int> left, out List<int> right, out List<int> contours)
            {
                (int startVertex, int endVertex) = edgeEndpoints[edgeId];
                Vector3d rayOrigin = working.GetVertex(startVertex);
                Vector3d rayDirection = (working.GetVertex(endVertex) - rayOrigin).Normalized;
                List<(int, int, int)> sorted = segList
                    .OrderBy(s => (working.GetVertex(s.Item1) - rayOrigin).Dot(rayDirection))
                    .ToList();
                left = sorted.Select(s => s.Item1).ToList();
                right = sorted.Select(s => s.Item2).ToList();
                contours = sorted.Select(s => s.Item3).ToList();
            }

            // For each segment, looks up the new edge between its two vertices and adds it to that
            // contour's list; pairs left unconnected, where FindEdge returns -1, are skipped.
            void RecordEdgeIndices(List<int> left, List<int> right, List<int> contours)
            {
                for (int index = 0; index < left.Count; index++)
                {
                    int edgeId = working.FindEdge(left[index], right[index]);
                    if (edgeId != -1)
                    {
                        insertedByContour[contours[index]].Add(edgeId);
                    }
                }
            }

            // Returns the vertex shared by edges (a0,a1) and (b0,b1), preferring a0, or -1 when
            // they share none. Example: (3,8) and (8,5) give 8.
            static int PickSharedVertex(int a0, int a1, int b0, int b1)
            {
                if (a0 == b0 || a0 == b1)
                {
                    return a0;
                }
                if (a1 == b0 || a1 == b1)
                {
                    return a1;
                }
                return -1;
            }

            // Enumerate triangle ids up front since the mesh is modified while splitting.
            foreach (int tid in working.TriangleIndices().ToList())
            {
                // Triangles removed earlier in this loop are skipped, and triangles appended
                // during the loop are never visited because the id list was taken before the loop
                // began.
                if (!working.IsTriangle(tid))
                {
                    continue;
                }
                triangle = working.GetTriangle(tid);
                Index3i currentEdges = working.GetTriEdges(tid);
                // Regroups the crossings on this triangle's three edges by contour, storing (edge
                // id, position) for each.
                var hitsOnCurrentTriangle = new Dictionary<int, List<(int, Vector3d)>>();
                for (int ei = 0; ei < 3; ei++)
                {
                    int eid = currentEdges[ei];
                    if (edgeToHits.TryGetValue(eid, out List<(int, Vector3d)> edgeHits))
                    {
                        foreach ((int contourId, Vector3d P) in edgeHits)
                        {
                            if (!hitsOnCurrentTriangle.TryGetValue(contourId, out List<(int, Vector3d)> lst))
                            {
                                hitsOnCurrentTriangle[contourId] = lst = new List<(int, Vector3d)>();
                            }
                            lst.Add((eid, P));
                        }
                    }
                }
                // A triangle that no contour touches is left as it is.
                if (hitsOnCurrentTriangle.Count == 0)
                {
                    continue;
                }
                // Keep original orientation.
                Vector3d A = working.GetVertex(triangle.a);
                Vector3d B = working.GetVertex(triangle.b);
                Vector3d C = working.GetVertex(triangle.c);
                // triangleNormal is not normalized, because only its sign against each new piece
                // matters in IsCounterClockwise.
                triangleNormal = Vector3d.Cross(B - A, C - A);

                // Precompute edge endpoints.
                Index4i ed0 = working.GetEdge(currentEdges.a);
                Index4i ed1 = working.GetEdge(currentEdges.b);
                Index4i ed2 = working.GetEdge(currentEdges.c);
                // Endpoints are captured before the triangle is removed. The three edge ids are
                // the keys that segs and the branches below look up.
                edgeEndpoints = new Dictionary<int, (int, int)>()
                {
                    [currentEdges.a] = (ed0.a, ed0.b),
                    [currentEdges.b] = (ed1.a, ed1.b),
                    [currentEdges.c] = (ed2.a, ed2.b),
                };

                // Remove the triangle; the new pieces are appended below.
                working.RemoveTriangle(tid, false, false);

                // segs groups new segments by the sorted pair of edge ids they connect; each entry
                // is (vertex on the lower-id edge, vertex on the higher-id edge, contour index).
                var segs = new Dictionary<(int, int), List<(int, int, int)>>();
                bool anySplits = false;

                foreach (var kv in hitsOnCurrentTriangle)
                {
                    int contourId = kv.Key;
                    var hits = kv.Value;
                    // A contour touching only one edge of this triangle adds no segment, exactly
                    // two hits make a segment, and more than two stop the whole split with
                    // NotSupportedException.
                    if (hits.Count < 2)
                    {
                        continue;
                    }

                    if (hits.Count != 2)
                    {
                        throw new NotSupportedException(StringTable.CachedText205() + contourId + StringTable.CachedText206() + hits.Count + StringTable.CachedText207() + tid + StringTable.CachedText208());
                    }

                    // Two crossings on this triangle: create a segment.
                    var h0 = hits[0];
                    var h1 = hits[1];
                    int v0 = AddVertexWithValue(h0.Item2, contourId);
                    int v1 = AddVertexWithValue(h1.Item2, contourId);
                    // Ordering by edge id makes the key independent of hit order. Example: hits on
                    // edges 17 and 9 give key (9,17), and the vertex created for edge 9 comes
                    // first in the tuple.
                    int k0 = Math.Min(h0.Item1, h1.Item1);
                    int k1 = Math.Max(h0.Item1, h1.Item1);
                    var ordered = (h0.Item1 == k0) ? (v0, v1) : (v1, v0);

                    if (!segs.TryGetValue((k0, k1), out List<(int, int, int)> lst))
                    {
                        segs[(k0, k1)] = lst = new List<(int, int, int)>();
                    }

                    lst.Add((ordered.Item1, ordered.Item2, contourId));
                    anySplits = true;
                }

                // If this triangle wasn't actually split, just append the original
                if (!anySplits)
                {
                    // The triangle was already removed, so it is appended again; this happens when
                    // every contour on it had a single hit, and the new triangle may receive a
                    // different id.
                    AddOrientedTriangle(triangle.a, triangle.b, triangle.c);
                    continue;
                }
                // k counts the segments in this triangle over all contours. The branches handle
                // one segment, several segments on one edge pair, and segments on two edge pairs.
                int k = segs.Sum(x => x.Value.Count);
                if (k == 1)
                {
                    var first = segs.First();
                    var (ex, ey) = first.Key;
                    var (vi, vj, _) = first.Value[0];

                    // For a single segment the two crossed edges share the corner bridge. bridge,
                    // vi and vj form the cut-off corner, and the remaining quad vi, i0, i1, vj is
                    // split into two triangles. Example: triangle (2,5,7) crossed on edges (2,5)
                    // and (2,7) gives bridge 2, i0 5 and i1 7.
                    var (x0, x1) = edgeEndpoints[ex];
                    var (y0, y1) = edgeEndpoints[ey];

                    int bridge = PickSharedVertex(x0, x1, y0, y1);
                    if (bridge == -1) { throw new Exception(StringTable.CachedText209()); }

                    int i0 = (x0 == bridge) ? x1 : x0;
                    int i1 = (y0 == bridge) ? y1 : y0;

                    AddOrientedTriangle(bridge, vi, vj);
                    AddOrientedTriangle(vi, i0, vj);
                    AddOrientedTriangle(vj, i0, i1);
                    // The new contour edge is vi–vj, and it is recorded for the segment's contour
                    // when FindEdge locates it.
                    int ab = working.FindEdge(vi, vj);
                    if (ab != -1)
                    {
                        insertedByContour[first.Value[0].Item3].Add(ab);
                    }
                }
                else if (k >= 2)
                {
                    var keys = segs.Keys.ToList();

                    // All segments connect the same two edges, so they form nested bands around
                    // their shared corner T.
                    if (keys.Count == 1)
                    {
                        // Segments sharing triangle vertex 'T'.
                        var segList = segs[keys[0]];
                        var (e0id, e1id) = keys[0];
                        var (t0, t1) = edgeEndpoints[e0id];
                        var (t2, t3) = edgeEndpoints[e1id];
                        int T = PickSharedVertex(t0, t1, t2, t3);

                        if (T == -1) { throw new Exception(StringTable.CachedText209()); }

                        int otherFirst = (t0 == T) ? t1 : t0;
                        int otherSecond = (t2 == T) ? t3 : t2;
                        Vector3d planePoint = working.GetVertex(T);
                        Vector3d planeNormal = (working.GetVertex(otherFirst) - planePoint).Normalized;

                        // Projecting each first vertex onto the direction from T toward otherFirst
                        // orders the bands from the corner outward. The first vertices lie on that
                        // edge because keys[0].Item1 is the lower edge id and tuple Item1 was
                        // created on it.
                        var ordered = segList
                        .OrderBy(s => (working.GetVertex(s.Item1) - planePoint).Dot(planeNormal))
                        .ToList();

                        var contourIds = ordered.Select(x => x.Item1).ToList();
                        var borderVertices = ordered.Select(x => x.Item2).ToList();
                        var borderContourIndices = ordered.Select(x => x.Item3).ToList();

                        // Triangulation: the corner triangle at T, then two triangles per band
                        // between consecutive segments, then the outer quad up to otherFirst and
                        // otherSecond. Example: two segments give 1 + 2 + 2 = 5 triangles.
                        AddOrientedTriangle(T, borderVertices[0], contourIds[0]);
                        for (int segIdx = 0; segIdx < contourIds.Count - 1; segIdx++)
                        {
                            AddOrientedTriangle(contourIds[segIdx], borderVertices[segIdx], contourIds[segIdx + 1]);
                            AddOrientedTriangle(contourIds[segIdx + 1], borderVertices[segIdx], borderVertices[segIdx + 1]);
                        }

                        AddOrientedTriangle(contourIds.Last(), borderVertices.Last(), otherFirst);
                        AddOrientedTriangle(otherFirst, borderVertices.Last(), otherSecond);

                        // Records each segment's edge, from its first to its second vertex, for
                        // its contour.
                        for (int segIdx = 0; segIdx < contourIds.Count; segIdx++)
                        {
                            int newEdgeId = working.FindEdge(contourIds[segIdx], borderVertices[segIdx]);
                            if (newEdgeId != -1)
                            {
                                insertedByContour[borderContourIndices[segIdx]].Add(newEdgeId);
                            }
                        }
                    }
                    else if (keys.Count == 2)
                    {
                        // Segments connect two different edge pairs that share one edge. i1 and i2
                        // are the corners of the two pairs, which are the two ends of the shared
                        // edge, and a0 is the triangle's remaining vertex. Each group forms a fan
                        // around its own corner, and a middle spine through a0 connects the fans.
                        var segsFirst = segs[keys[0]];
                        var segsSecond = segs[keys[1]];

                        CollectSegmentNeighbors(segsFirst, keys[0].Item1, out List<int> leftF, out List<int> rightF, out List<int> contoursF);
                        CollectSegmentNeighbors(segsSecond, keys[1].Item1, out List<int> leftS, out List<int> rightS, out List<int> contoursS);

                        var (f0a, f0b) = edgeEndpoints[keys[0].Item1];
                        var (f1a, f1b) = edgeEndpoints[keys[0].Item2];
                        var (s0a, s0b) = edgeEndpoints[keys[1].Item1];
                        var (s1a, s1b) = edgeEndpoints[keys[1].Item2];

                        int i1 = PickSharedVertex(f0a, f0b, f1a, f1b);
                        int i2 = PickSharedVertex(s0a, s0b, s1a, s1b);
                        // Sum trick for the third corner: triangle (4,7,9) with i1 = 4 and i2 = 9
                        // leaves a0 = 20 − 4 − 9 = 7.
                        int a0 = triangle.a + triangle.b + triangle.c - i1 - i2;

                        // left is the edge id that appears in both keys; -1 means the two pairs
                        // share no edge, and the split stops with an exception.
                        int left = keys[0].Item1 == keys[1].Item1 || keys[0].Item1 == keys[1].Item2 ? keys[0].Item1 : keys[0].Item2 == keys[1].Item1 || keys[0].Item2 == keys[1].Item2 ? keys[0].Item2 : -1;
                        if (left == -1)
                        {
                            throw new Exception(StringTable.CachedText210());
                        }

                        // After these swaps leftF and leftS hold the vertices lying on the shared
                        // edge, and rightF and rightS those on each pair's other edge.
                        bool flipFirst = keys[0].Item1 == left;
                        bool flipSecond = keys[1].Item1 == left;
                        if (!flipFirst) { (leftF, rightF) = (rightF, leftF); }
                        if (!flipSecond) { (leftS, rightS) = (rightS, leftS); }

                        Vector3d s0 = working.GetVertex(i1);
                        Vector3d s1 = working.GetVertex(i2);
                        double dA0 = s0.Distance(working.GetVertex(leftF.First()));
                        double dA1 = s0.Distance(working.GetVertex(leftF.Last()));
                        double dB0 = s1.Distance(working.GetVertex(leftS.First()));
                        double dB1 = s1.Distance(working.GetVertex(leftS.Last()));
                        // Orders the first group so it starts next to i1 and the second so it ends
                        // next to i2, which is the order the fans and the spine below assume.
                        if (dA1 < dA0) { leftF.Reverse(); rightF.Reverse(); contoursF.Reverse(); }
                        if (dB0 < dB1) { leftS.Reverse(); rightS.Reverse(); contoursS.Reverse(); }

                        // First fan
                        AddOrientedTriangle(i1, rightF[0], leftF[0]);
                        for (int ki = 0; ki < leftF.Count - 1; ki++)
                        {
                            AddOrientedTriangle(leftF[ki], rightF[ki], leftF[ki + 1]);
                            AddOrientedTriangle(leftF[ki + 1], rightF[ki], rightF[ki + 1]);
                        }

                        // Second fan
                        AddOrientedTriangle(i2, leftS.Last(), rightS.Last());
                        for (int ki = leftS.Count - 1; ki > 0; ki--)
                        {
                            AddOrientedTriangle(rightS[ki - 1], rightS[ki], leftS[ki]);
                            AddOrientedTriangle(leftS[ki - 1], rightS[ki - 1], leftS[ki]);
                        }

                        // Middle spine bridging the two fans
                        AddOrientedTriangle(leftF.Last(), rightF.Last(), a0);
                        AddOrientedTriangle(a0, leftS[0], leftF.Last());
                        AddOrientedTriangle(leftS[0], a0, rightS[0]);

                        // Records one edge per segment for both groups.
                        RecordEdgeIndices(leftF, rightF, contoursF);
                        RecordEdgeIndices(leftS, rightS, contoursS);
                    }
                    else
                    {
                        // Three or more distinct edge pairs in one triangle are not handled, and
                        // the split stops here.
                        throw new NotSupportedException(StringTable.CachedText211() + tid + StringTable.CachedText212() + segs.Count + StringTable.CachedText213() + k + StringTable.CachedText214());
                    }
                }
            }
            // CompactKeepingEdgeGroups receives insertedByContour together with the mesh, and the
            // edge ids in that list are read again below on this same mesh object, later held as
            // old.
            working.CompactKeepingEdgeGroups(insertedByContour);

            // Build welding map: merge vertices at the same position within mergeEps.
            int n = working.MaxVertexID;
            // welded maps every vertex id to its representative, starting as the identity so
            // unused ids map to themselves.
            int[] welded = new int[n];
            for (int i = 0; i < n; i++)
            {
                welded[i] = i;
            }

            // Spatial grid for nearest active vertex positions
            PointHashGrid3d<int> grid = new PointHashGrid3d<int>(mergeEps * 2.0, -1);
            Dictionary<int, Vector3d> positions = new Dictionary<int, Vector3d>();
            foreach (int vid in working.VertexIndices())
            {
                Vector3d P = working.GetVertex(vid);
                positions[vid] = P;
                // The distance callback reads positions[j], and j is always an inserted
                // representative whose position was stored when it was visited.
                KeyValuePair<int, double> near = grid.FindNearestInRadius(P, mergeEps, (int j) => P.Distance(positions[j]));
                if (near.Key != -1)
                {
                    welded[vid] = near.Key;
                }
                else
                {
                    grid.InsertPoint(vid, P);
                }
            }

            // Representatives map to themselves, so after this pass every entry points directly at
            // its final representative.
            for (int i = 0; i < welded.Length; i++)
            {
                welded[i] = welded[welded[i]];
            }

            DMesh3 old = working;
            // Triangles are rewritten through welded on a fresh copy, while old keeps the pre-weld
            // mesh because the recorded edge ids refer to it.
            working = RemapTriangleIndices(working, welded);

            // Map inserted edges through welding.
            List<List<int>> insertedClean = new List<List<int>>();
            // Each recorded edge is translated by mapping both endpoints through welded and
            // finding the edge between them in the welded mesh. Edges that no longer exist, such
            // as one whose two ends merged into a single vertex, are dropped.
            for (int i = 0; i < insertedByContour.Count; i++)
            {
                List<int> cleaned = new List<int>();
                foreach (int edgeId in insertedByContour[i])
                {
                    if (old.IsEdge(edgeId))
                    {
                        Index2i ev = old.GetEdgeV(edgeId);
                        int va = welded[ev.a];
                        int vb = welded[ev.b];
                        if (va >= 0 && vb >= 0)
                        {
                            int ab = working.FindEdge(va, vb);
                            if (ab == -1)
                            {
                                ab = working.FindEdge(vb, va);
                            }
                            if (ab != -1)
                            {
                                cleaned.Add(ab);
                            }
                        }
                    }
                }
                insertedClean.Add(cleaned);
            }

            // One value per vertex id up to MaxVertexID, with 0.0 for ids holding no vertex, so
            // entry vid matches vertex vid of the returned mesh.
            List<double> valuesAlignedWithMesh = new List<double>(working.MaxVertexID);
            for (int i = 0; i < working.MaxVertexID; i++)
            {
                if (!working.IsVertex(i))
                {
                    valuesAlignedWithMesh.Add(0.0);
                    continue;
                }
                Vector3f c = working.GetVertexColor(i);
                valuesAlignedWithMesh.Add(c.x);
            }
            return (working, valuesAlignedWithMesh, insertedClean);
        }

        /// <summary>
        /// Copies the mesh and rewrites each triangle through the welded id map, removing triangles
        /// whose corners fall onto fewer than three distinct vertices. welded must cover every
        /// vertex id of orig. Example: triangle (3,8,12) with welded[8] = 3 becomes (3,3,12) and is
        /// removed.
        /// </summary>
        public static DMesh3 RemapTriangleIndices(DMesh3 orig, int[] welded)
        {
            DMesh3 working = new DMesh3(orig, false, true, true, true);
            foreach (int tid in working.TriangleIndices().ToList())
            {
                if (!working.IsTriangle(tid))
                {
                    continue;
                }
                Index3i t = working.GetTriangle(tid);
                int a = welded[t.a];
                int b = welded[t.b];
                int c = welded[t.c];
                // Remove degenerates introduced by welding (duplicate indices).
                if (a == b || b == c || a == c)
                {
                    working.RemoveTriangle(tid, false, false);
                }
                else
                {
                    working.SetTriangle(tid, new Index3i(a, b, c), true);
                }
            }
            return working;
        }

        /// <summary>
        /// Cuts the mesh open along each contour and splits it into pieces. For contour i, hits[i]
        /// lists edge ids of orig; the vertices on those edges are duplicated, and every triangle
        /// touching them whose mean phi exceeds contourValues[i] is rewired to the duplicates.
        /// Returns the cut mesh, its connected components and, per contour, the ids of the rewired
        /// triangles. phi grows in place by one value per duplicate.
        /// </summary>
        public static (DMesh3, List<DMesh3>, List<List<int>>) SplitRegionsByThreshold(DMesh3 orig, List<List<int>> hits, List<double> phi, List<double> contourValues)
        {
            DMesh3 working = new DMesh3(orig, false, true, true, true);
            // savePointCord maps each working vertex id to the orig vertex it came from.
            // Duplicates inherit their source's entry, so contour edges of orig are still
            // recognized after earlier cuts, and EnsureVertexMapSize grows the array as vertices
            // are appended.
            int[] savePointCord = new int[working.MaxVertexID];
            for (int i = 0; i < working.MaxVertexID; i++)
            {
                savePointCord[i] = i;
            }

            void EnsureVertexMapSize(int index)
            {
                if (index >= savePointCord.Length)
                {
                    Array.Resize(ref savePointCord, index + 1);
                }
            }

            // Sorts the pair so an edge matches regardless of endpoint order. Example: (9,4)
            // becomes (4,9).
            static (int, int) OrderPair(int first, int second)
            {
                if (first > second)
                {
                    int swap = second;
                    second = first;
                    first = swap;
                }
                return (first, second);
            }

            List<List<int>> insertedByContour = new List<List<int>>();
            for (int i = 0; i < hits.Count; i++)
            {
                insertedByContour.Add(new List<int>());
            }
            for (int i = 0; i < hits.Count; i++)
            {
                List<int> contourPoints = hits[i];
                if (contourPoints == null || contourPoints.Count == 0)
                {
                    continue;
                }
                double contourValue = contourValues[i];
                HashSet<(int, int)> edgePoints = new HashSet<(int, int)>();
                foreach (int v in contourPoints)
                {
                    // Each entry of hits[i] is looked up as an edge of orig and stored as its
                    // sorted vertex pair.
                    Index4i loadEdge = orig.GetEdge(v);
                    edgePoints.Add(OrderPair(loadEdge.a, loadEdge.b));
                }
                HashSet<int> finalContourPoints = new HashSet<int>();
                // Scans the working mesh for edges whose endpoints, mapped back to orig, match a
                // contour edge, and collects those working vertices, which can include duplicates
                // made for earlier contours.
                for (int e = 0; e < working.MaxEdgeID; e++)
                {
                    if (!working.IsEdge(e))
                    {
                        continue;
                    }
                    Index4i me = working.GetEdge(e);
                    int a = savePointCord[me.a];
                    int b = savePointCord[me.b];
                    if (edgePoints.Contains(OrderPair(a, b)))
                    {
                        finalContourPoints.Add(me.a);
                        finalContourPoints.Add(me.b);
                    }
                }
                Dictionary<int, int> duplicationOldNewIndex = new Dictionary<int, int>();
                // Each contour vertex gets a coincident copy carrying the same phi. phi.Add
                // assumes the new vertex id equals phi.Count, so phi must hold exactly one value
                // per working vertex id when the call starts.
                foreach (int v in finalContourPoints)
                {
                    int index = working.AppendVertex(working.GetVertex(v));
                    EnsureVertexMapSize(index);
                    savePointCord[index] = savePointCord[v];
                    duplicationOldNewIndex[v] = index;
                    phi.Add(phi[v]);
                }
                foreach (int tIndex in working.TriangleIndices())
                {
                    Index3i triangle = working.GetTriangle(tIndex);
                    // Triangles whose mean phi is at or below the level stay on their current
                    // vertices. Example: values 0.2, 0.5 and 0.8 average 0.5, so with contour
                    // value 0.5 the triangle is not moved.
                    if ((phi[triangle.a] + phi[triangle.b] + phi[triangle.c]) / 3.0 <= contourValue)
                    {
                        continue;
                    }
                    if (!finalContourPoints.Contains(triangle.a) && !finalContourPoints.Contains(triangle.b) && !finalContourPoints.Contains(triangle.c))
                    {
                        continue;
                    }
                    bool chA = duplicationOldNewIndex.TryGetValue(triangle.a, out int newA);
                    bool chB = duplicationOldNewIndex.TryGetValue(triangle.b, out int newB);
                    bool chC = duplicationOldNewIndex.TryGetValue(triangle.c, out int newC);
                    int a2 = (chA ? newA : triangle.a);
                    int b2 = (chB ? newB : triangle.b);
                    int c2 = (chC ? newC : triangle.c);
                    // Only triangles that actually change are recorded, by triangle id, in
                    // insertedByContour[i].
                    if (a2 != triangle.a || b2 != triangle.b || c2 != triangle.c)
                    {
                        insertedByContour[i].Add(tIndex);
                        working.SetTriangle(tIndex, new Index3i(a2, b2, c2), true);
                    }
                }
            }
            // Components are taken from the cut mesh, so triangles above and at-or-below a contour
            // that no longer share vertices come out as separate meshes.
            DMesh3[] contoursOritng = GeometryExtensions.SplitConnectedComponents(working);
            return (working, contoursOritng.ToList(), insertedByContour);
        }

        /// <summary>
        /// Generates evenly spaced contours of session.Distances on a copy of the mesh, with the
        /// level count from ComputeLevelCount at options.Scale, a minimum contour length of 0.05
        /// and open contours kept; Distances must have been filled, for example by
        /// RunSmoothingPass.
        /// </summary>
        public static List<MeshModel.Registry> ExtractIsoContoursFromInput(MeshModel.MeshSession session, MeshModel.Options options)
        {
            DMesh3 mesh = new DMesh3(session.Mesh, false, true, true, true);
            _ = new List<double>(session.Weights);
            _ = session.Rotation;
            List<double> list = new List<double>(session.Distances);
            _ = list.Max();
            int levelCount = ComputeLevelCount(session, options.Scale).Item1;
            return GenerateContourLevels(mesh, list, levelCount, false, 0.05, true, true);
        }

        // Generates contours for evenly spaced levels in parallel, ordered by level.
        public static List<MeshModel.Registry> GenerateContourLevels(DMesh3 mesh, List<double> values = null, int levelCount = 100, bool capFilter = false, double minContourLength = 0.05, bool firstFlag = true, bool secondFlag = true)
        {
            // Builds one Registry per level, each holding that level's oriented contour polylines.
            // The AABB tree and the per-triangle vectors from ClassifyMeshRegions are built once
            // and only read inside the parallel body.
            DMeshAABBTree3 spatialIndex = new DMeshAABBTree3(mesh);
            spatialIndex.Build();
            MeshSolver.BuildWeightedIndices(mesh, values);
            List<Vector3d> surfacePoints = MeshSolver.ClassifyMeshRegions(mesh, values, true).Item1;
            // values must hold exactly one entry per vertex, otherwise the call fails here with
            // ArgumentException.
            if (values == null || values.Count != mesh.VertexCount)
            {
                throw new ArgumentException(StringTable.CachedText215());
            }
            // Levels are spaced by (max − min)/(levelCount − 1) and start half a step above the
            // minimum. Example: values 0..10 with levelCount 11 give step 1 and levels 0.5, 1.5,
            // …, 10.5; the top level lies above every value, so its registry comes back empty.
            double levelStep = (values.Max() - values.Min()) / (levelCount - 1d);
            double minLevel = values.Min() + 0.5 * levelStep;
            List<double> levelValues = Enumerable.Range(0, levelCount).Select(index => minLevel + index * levelStep).ToList();
            levelValues.Sort();
            ConcurrentBag<MeshModel.Registry> resultBag = new ConcurrentBag<MeshModel.Registry>();
            // Each level scans all edges in its own iteration with its own hit list. Results go
            // into a ConcurrentBag and are sorted by Spacing at the end, because the bag's order
            // is unspecified.
            Parallel.For(0, levelValues.Count, index =>
            {
                double level = levelValues[index];
                List<MeshModel.Sample> hits = new List<MeshModel.Sample>();
                foreach (int eid in mesh.EdgeIndices())
                {
                    Index4i edge = mesh.GetEdge(eid);
                    double valueA = values[edge.a] - level;
                    double valueB = values[edge.b] - level;
                    if ((valueA > 0 && valueB < 0) || (valueA < 0 && valueB > 0))
                    {
                        // Here t weights endpoint A, while in ExtractIsoContours it measures the
                        // distance from A. Example: valueA = 1 and valueB = -3 give t = 0.75 and
                        // position 0.75·A + 0.25·B, where the interpolated offset is 0.75·1 +
                        // 0.25·(−3) = 0.
                        double t = Math.Clamp(valueB / (valueB - valueA), 0.0, 1.0);
                        Vector3d pointA = mesh.GetVertex(edge.a);
                        Vector3d pointB = mesh.GetVertex(edge.b);
                        // These samples store only the edge and its two neighbouring triangles,
                        // leaving Index4 and Index5 at their defaults.
                        hits.Add(new MeshModel.Sample() { Value1 = level, Value2 = t, Position = t * pointA + (1.0 - t) * pointB, Index1 = eid, Index2 = edge.c, Index3 = edge.d });
                    }
                }
                List<PolyLine3d> fragments = JoinPolylines(ChainCrossingsIntoPolylines(hits), 0.001);
                // Same filter as in ExtractIsoContours: more than three vertices and a length of
                // at least minContourLength.
                fragments = fragments.Where(f => f.Count() > 3 && GeometryExtensions.GetLength(f) >= minContourLength).ToList();
                List<MeshModel.Group> groups = new List<MeshModel.Group>();
                foreach (PolyLine3d fragment in fragments)
                {
                    Vector3d midpoint = (fragment[0] + fragment[1]) * 0.5;
                    int tri = spatialIndex.FindNearestTriangle(midpoint);
                    // Orientation follows the same cross-product rule as ExtractIsoContours, with
                    // surfacePoints indexed by triangle id.
                    Vector3d outwardDir = Vector3d.Cross(surfacePoints[tri], mesh.GetTriNormal(tri));
                    Vector3d tangent = fragment.GetTangent(0);
                    if (Vector3d.Dot(outwardDir, tangent) < 0)
                    {
                        GeometryExtensions.Reverse(fragment);
                    }
                    MeshModel.GroupKind kind = GeometryExtensions.IsClosed(fragment, 0.0001) ? MeshModel.GroupKind.Leaf : MeshModel.GroupKind.None;
                    // capFilter true drops open contours, while false keeps open and closed ones.
                    if (!(kind == MeshModel.GroupKind.None && capFilter))
                    {
                        groups.Add(new MeshModel.Group(GeometryExtensions.ToVertexList(fragment), kind, level));
                    }
                }
                MeshModel.Registry registry = new MeshModel.Registry();
                registry.Spacing = level;
                foreach (MeshModel.Group group in groups)
                {
                    registry.Add(group);
                }
                resultBag.Add(registry);
            });
            return resultBag.OrderBy(registry => registry.Spacing).ToList();
        }

        /// <summary>
        /// Returns a level count and level values derived from the spread of session.Distances. The
        /// count is the truncated spread plus one, and the levels start at the minimum with step
        /// spread/(num2 − 1), which is 1 for a non-zero spread. Example: distances from 0 to 40
        /// give 41 levels 0, 1, …, 40.
        /// </summary>
        public static (int, List<double>) ComputeLevelCount(MeshModel.MeshSession session, double scale = 1.0)
        {
            DMesh3 mesh = new DMesh3(session.Mesh, false, true, true, true);
            List<double> list = new List<double>(session.Distances);
            List<double> list2 = new List<double>(session.Weights);
            // A single weight is repeated once per Distances entry and the list is then clamped
            // into [0.2, 20]. Example: [35] with four distances becomes [20, 20, 20, 20].
            if (list2.Count == 1)
            {
                List<double> list3 = new List<double>();
                for (int k = 0; k < list.Count; k++)
                {
                    list3.Add(list2[0]);
                }
                list2 = list3;
            }
            list2 = list2.Select(value => Math.Max(0.2, Math.Min(20.0, value))).ToList();
            List<double> list4 = new List<double>();
            // ComputeNormalizedWeights pairs list2[k] with vertex area k, so there must be at
            // least as many areas as weights.
            double weightedTotal = ComputeNormalizedWeights(mesh, list2).Item2;
            _ = EvaluateSampleAt(weightedTotal);
            List<double> list5 = new List<double>();
            for (int l = 0; l < list2.Count; l++)
            {
                double value = list2[l];
                MeshModel.Triple sample = EvaluateSampleAt(value);
                list5.Add(value / sample.Second);
            }
            _ = list5.Average();
            // num2 is the spread plus one, and the (int) cast on return truncates it. Example: a
            // spread of 12.5 gives num2 13.5 and a returned count of 13.
            double num2 = session.Distances.Max() - session.Distances.Min() + 1.0;
            double num3 = list.Min();
            double step = (list.Max() - num3) / (num2 - 1.0);
            for (int m = 0; (double)m < num2; m++)
            {
                list4.Add(num3 + (double)m * step);
            }
            return ((int)num2, list4);
        }

        /// <summary>
        /// Evaluates the three quartic polynomials of MeshModel.CurveCoefficients at one x by
        /// calling the list overload with a one-element list.
        /// </summary>
        public static MeshModel.Triple EvaluateSampleAt(double value)
        {
            return ChainCrossingsIntoPolylines(new List<double> { value })[0];
        }

        /// <summary>
        /// Each coefficient list is read highest power first, c[0]·x⁴ + c[1]·x³ + c[2]·x² + c[3]·x
        /// + c[4], so every list needs at least five entries. Example: coefficients [0,0,1,0,2] at
        /// x = 3 give 9 + 2 = 11. The three results are passed to the Triple constructor in First,
        /// Second, Third order.
        /// </summary>
        public static List<MeshModel.Triple> ChainCrossingsIntoPolylines(List<double> values)
        {
            List<MeshModel.Triple> list = new List<MeshModel.Triple>();
            MeshModel.CurveCoefficients coefficients = new MeshModel.CurveCoefficients();
            List<double> second = coefficients.Second;
            List<double> first = coefficients.First;
            List<double> third = coefficients.Third;
            foreach (double x in values)
            {
                double firstValue = first[0] * Math.Pow(x, 4.0) + first[1] * Math.Pow(x, 3.0) + first[2] * Math.Pow(x, 2.0) + first[3] * x + first[4];
                double secondValue = second[0] * Math.Pow(x, 4.0) + second[1] * Math.Pow(x, 3.0) + second[2] * Math.Pow(x, 2.0) + second[3] * x + second[4];
                double thirdValue = third[0] * Math.Pow(x, 4.0) + third[1] * Math.Pow(x, 3.0) + third[2] * Math.Pow(x, 2.0) + third[3] * x + third[4];
                list.Add(new MeshModel.Triple(firstValue, secondValue, thirdValue));
            }
            return list;
        }

        /// <summary>
        /// Returns the vertex areas, the area-weighted mean of values and the total area, with
        /// values[k] paired with areas[k]. Example: areas 1 and 3 with values 2 and 6 give a total
        /// of 4 and a mean of 2·0.25 + 6·0.75 = 5. With no values the mean is 0.
        /// </summary>
        public static (List<double>, double, double) ComputeNormalizedWeights(DMesh3 mesh, List<double> values)
        {
            bool hasValues = values.Count != 0;
            List<double> areas = GeometryExtensions.GetVertexAreas(mesh);
            double totalArea = areas.Sum();
            double weighted = 0.0;
            if (hasValues)
            {
                for (int k = 0; k < values.Count; k++)
                {
                    weighted += values[k] * areas[k] / totalArea;
                }
            }
            return (areas, weighted, totalArea);
        }

        /// <summary>
        /// Sorts every contour group of all registries into chains according to the mesh its start
        /// point lies on. Closed curves within tolerance of a mesh join that mesh's current chain,
        /// while open curves and closed curves off every mesh each get a chain of their own. Chain
        /// ids equal their positions in the returned list.
        /// </summary>
        public static List<MeshModel.Chain> GroupContoursByMesh(List<MeshModel.Registry> registries, List<DMesh3> meshes, double tolerance = 0.001)
        {
            if (meshes == null || meshes.Count == 0)
            {
                throw new ArgumentException(StringTable.CachedText216());
            }
            List<MeshModel.Chain> list = new List<MeshModel.Chain>();
            Dictionary<int, MeshModel.Chain> dictionary = new Dictionary<int, MeshModel.Chain>();
            // Bounds are expanded by the tolerance. The box test is only a prefilter: a mesh whose
            // box contains the start point is then checked by exact nearest-triangle distance,
            // which is a linear search over its triangles.
            List<AxisAlignedBox3d> meshBounds = meshes.Select(m => m.GetBounds().Expanded(tolerance)).ToList();
            List<MeshModel.Group> allGroups = registries.SelectMany(registry => registry.Groups).ToList();
            double toleranceSquared = tolerance * tolerance;
            foreach (MeshModel.Group item in allGroups)
            {
                if (item?.Curve?.Vertices == null || item.Curve.Vertices.Count == 0) continue;

                ReadOnlyCollection<Vector3d> fq = item.Curve.Vertices;
                Vector3d pStart = fq[0];
                Vector3d pEnd = fq[fq.Count - 1];

                // A curve is open when its first and last vertices are farther apart than the
                // tolerance. Example: tolerance 0.001 and ends 0.002 apart make it open.
                bool isOpen = (pStart - pEnd).LengthSquared > toleranceSquared;
                int meshIndex = -1;
                double bestD2 = double.MaxValue;
                for (int i2 = 0; i2 < meshes.Count; i2++)
                {
                    DMesh3 mesh = meshes[i2];
                    if (meshBounds[i2].Contains(pStart))
                    {
                        int fid = MeshQueries.FindNearestTriangle_LinearSearch(mesh, pStart);
                        if (fid != -1)
                        {
                            double d2 = MeshQueries.TriDistanceSqr(mesh, fid, pStart);
                            if (d2 < bestD2)
                            {
                                bestD2 = d2;
                                meshIndex = i2;
                            }
                        }
                    }
                }
                bool containsOnMesh = meshIndex != -1 && bestD2 <= toleranceSquared;

                if (isOpen)
                {
                    // Open curve: isolate it in its own chain.
                    MeshModel.Chain eachFragOneSetOfEdgelists = new MeshModel.Chain(list.Count);
                    eachFragOneSetOfEdgelists.Add(item, false);
                    list.Add(eachFragOneSetOfEdgelists);
                    // An open curve on a mesh also ends that mesh's current chain, so the next
                    // closed curve on the same mesh starts a new chain. Example: closed, open,
                    // closed on mesh 0 give three chains.
                    if (containsOnMesh)
                    {
                        dictionary.Remove(meshIndex);
                    }
                }
                else if (containsOnMesh)
                {
                    // Closed curve whose start lies on a mesh: attach to the single chain for that mesh.
                    MeshModel.Chain fragWithMultEdges;
                    if (!dictionary.TryGetValue(meshIndex, out fragWithMultEdges))
                    {
                        // New chain ids follow list.Count, so they match list positions and record
                        // the order of creation.
                        fragWithMultEdges = new MeshModel.Chain(list.Count);
                        list.Add(fragWithMultEdges);
                        dictionary[meshIndex] = fragWithMultEdges;
                    }
                    fragWithMultEdges.Add(item, false);
                }
                else
                {
                    MeshModel.Chain itemOffMesh = new MeshModel.Chain(list.Count);
                    itemOffMesh.Add(item, false);
                    list.Add(itemOffMesh);
                }
            }
            return list;
        }

        // Orders chains by their lowest contour value; near-equal values keep their input order.
        public static List<MeshModel.Chain> JoinPolylines(List<MeshModel.Chain> chains, double tolerance = 0.0001)
        {
            // null gives an empty list. Each chain is keyed by the smallest Value among its
            // groups, and empty chains get NaN and sort after all others, keeping their input
            // order among themselves.
            if (chains == null)
            {
                return new List<MeshModel.Chain>();
            }
            List<Annotations.Triple<MeshModel.Chain, double, int>> list = chains
                .Select((chain, index) => new Annotations.Triple<MeshModel.Chain, double, int>(chain, chain.Members.Count > 0 ? chain.Members.Min(group => group.Value) : double.NaN, index))
                .ToList();
            list.Sort((x, y) =>
            {
                double first = x.Second();
                double second = y.Second();
                if (double.IsNaN(first) && double.IsNaN(second))
                {
                    return x.Third().CompareTo(y.Third());
                }
                if (double.IsNaN(first))
                {
                    return 1;
                }
                if (double.IsNaN(second))
                {
                    return -1;
                }
                double difference = first - second;
                // Keys within tolerance count as equal and fall back to the input index, which
                // keeps the order deterministic even though List.Sort is not stable. Example: keys
                // 1.0, 0.99995 and 0.5 with tolerance 0.0001 put 0.5 first, then the other two in
                // input order.
                if (Math.Abs(difference) <= tolerance)
                {
                    return x.Third().CompareTo(y.Third());
                }
                return difference < 0.0 ? -1 : 1;
            });
            return list.Select(entry => entry.First()).ToList();
        }

        /// <summary>
        /// Flattens chains into one group list, visiting chains by ascending Id and members in
        /// their stored order; OrderBy is stable, so chains with equal ids keep their list order.
        /// </summary>
        public static List<MeshModel.Group> ChainCrossingsIntoPolylines(List<MeshModel.Chain> chains)
        {
            List<MeshModel.Group> list = new List<MeshModel.Group>();
            foreach (MeshModel.Chain chain in chains.OrderBy(c => c.Id))
            {
                foreach (MeshModel.Group item in chain.Members)
                {
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Produces contour groups around explicit markers and seed points. Each marker of kind 2
        /// or 3 and each option point supplies a base level, closed contours near that point are
        /// extracted just below and just above it, and the level giving more groups is kept.
        /// Returns the groups, each group's crossing samples ordered along its curve, each group's
        /// level, and the marker positions.
        /// </summary>
        public static (List<MeshModel.Group>, List<List<MeshModel.Sample>>, List<double>, List<Vector3d>) BuildContourLayers(MeshModel.MeshSession session, MeshModel.Options options, DMeshAABBTree3 spatialIndex)
        {
            List<Vector3d> seedPoints = new List<Vector3d>();
            if (options?.Points != null)
            {
                foreach (Annotations.Vec3 item in options.Points)
                {
                    seedPoints.Add(new Vector3d(item.X, item.Y, item.Z));
                }
            }
            // Markers are rebuilt from Distances and stored on the session, replacing any earlier
            // list.
            session.Markers = MeshSolver.BuildWeightedIndices(session.Mesh, session.Distances);

            // Values of explicit contour markers.
            List<double> markerValues = session.Markers
                .Where(marker => (marker.Kind == 2 || marker.Kind == 3) && session.Mesh.IsVertex(marker.Vertex))
                .Select(marker => marker.Value)
                .OrderBy(value => value)
                .ToList();

            // Positions of explicit contour markers.
            List<Vector3d> markerPoints = session.Markers
                .Where(marker => (marker.Kind == 2 || marker.Kind == 3) && session.Mesh.IsVertex(marker.Vertex))
                .OrderBy(marker => marker.Value)
                .Select(marker => session.Mesh.GetVertex(marker.Vertex))
                .ToList();

            // markerValues and markerPoints use the same filter and the same stable ordering by
            // Value, so index y of one belongs to the same marker as index y of the other.
            // halfWidth is the offset applied on each side of every base level.
            double halfWidth = options.Tolerance;
            // capRadius limits how far from the marker or seed a contour may pass:
            // ExtractIsoContours keeps only groups with a vertex within 5 units of that point.
            double capRadius = 5.0;

            List<MeshModel.Group> list4 = new List<MeshModel.Group>();
            List<List<MeshModel.Sample>> list5 = new List<List<MeshModel.Sample>>();
            List<double> list6 = new List<double>();
            // Per-triangle vectors that ExtractIsoContours uses to orient the polylines.
            List<Vector3d> surfacePoints = MeshSolver.ClassifyMeshRegions(session.Mesh, session.Distances, true).Item1;

            // unify explicit and seeded isovalues into one set
            var entries = new List<(double iso, Vector3d preferPoint)>();

            for (int y = 0; y < markerPoints.Count; y++)
            {
                double iso = markerValues[y];
                entries.Add((iso, markerPoints[y]));
            }

            foreach (Vector3d item2 in seedPoints)
            {
                // A seed's base level is the field interpolated at the seed position on its
                // nearest triangle.
                double baseIso = InterpolateValueAtPoint(session.Mesh, session.Distances, item2);
                entries.Add((baseIso, item2));
            }

            foreach ((double baseIso, Vector3d ySeed) in entries)
            {
                double isoLower = baseIso - halfWidth;
                double isoHigher = baseIso + halfWidth;

                // hitsHigh holds the contours at isoLower and hitsLow those at isoHigher. With
                // addCaps true only closed contours survive extraction, so the counts compared
                // below are counts of closed loops.
                List<MeshModel.Registry> hitsHigh = ExtractIsoContours(session.Mesh, session.Distances, isoLower, spatialIndex, surfacePoints, addCaps: true, endpointTol: 0.05, referenceInside: ySeed, minCapPolylineLength: capRadius);
                List<MeshModel.Registry> hitsLow = ExtractIsoContours(session.Mesh, session.Distances, isoHigher, spatialIndex, surfacePoints, addCaps: true, endpointTol: 0.05, referenceInside: ySeed, minCapPolylineLength: capRadius);

                // pick the family with more contour polylines
                MeshModel.Registry hitsHighFirst = hitsHigh.FirstOrDefault();
                MeshModel.Registry hitsLowFirst = hitsLow.FirstOrDefault();

                // The level above wins only with strictly more groups, so a tie keeps the level
                // below. Example: 2 groups at isoLower and 2 at isoHigher keep isoLower.
                MeshModel.Registry useFirstFamily = (hitsLowFirst != null && (hitsHighFirst == null || hitsLowFirst.Groups.Count > hitsHighFirst.Groups.Count))
                    ? hitsLowFirst : hitsHighFirst;

                if (useFirstFamily == null)
                {
                    continue;
                }
                // isoUsed follows the chosen registry back to the level it was extracted at.
                double isoUsed = ReferenceEquals(useFirstFamily, hitsLowFirst) ? isoHigher : isoLower;
                // Returned contours contain open and closed curves
                List<MeshModel.Group> polylines = useFirstFamily.Groups;
                List<MeshModel.Sample> hpoints = useFirstFamily.Samples;
                // assign every retained hit to its nearest polyline
                List<List<MeshModel.Sample>> hitsPerEdge = AssignCrossingsToCurves(polylines, hpoints);

                list4.AddRange(polylines);
                list5.AddRange(hitsPerEdge);
                for (int edge = 0; edge < polylines.Count; edge++)
                {
                    list6.Add(isoUsed);
                }
            }

            return (list4, list5, list6, markerPoints);
        }

        /// <summary>
        /// Turns each chain into PolyLineSet layers. A chain with State 1 becomes one layer whose
        /// Outline merges all member curves through ResamplePolylineChain, while any other chain
        /// goes through ComputeOffsetProfiles and yields one layer per resulting curve. Each layer
        /// carries the path, its weights, values sampled from session.Weights along it, midpoint
        /// averages and rescaled angle values derived from VentNormals.
        /// </summary>
        public static List<MeshModel.PolyLineSet> BuildToolpathLayers(MeshModel.MeshSession session, List<MeshModel.Chain> chains, MeshModel.Options options)
        {
            DMesh3 dMesh = new DMesh3(session.Mesh, false, true, true, true);
            List<double> weights = new List<double>(session.Weights);
            _ = session.Rotation;
            List<MeshModel.PolyLineSet> list = new List<MeshModel.PolyLineSet>();
            foreach (MeshModel.Chain item in chains)
            {
                if (item.State == 1)
                {
                    MeshModel.PolyLineSet layer = new MeshModel.PolyLineSet();
                    List<PolyLine3d> curves = item.Members.Select(group => group.Curve).ToList();
                    layer.Polylines = curves;
                    (PolyLine3d path, List<double> pathWeights) = ResamplePolylineChain(curves, true, true, false, true, true, options.Iterations, options.Passes);
                    // The path above comes from joined, simplified curves with both ends extended;
                    // options.Iterations and options.Passes set how many copies of the first and
                    // last curves are added at the ends.
                    List<double> pathScores = NormalAngleMetrics.ScorePolyline(path).Item1;
                    (List<double> sampled, List<double> secondary, List<double> sampledWeights) = CurveLib.PolylineTools.InterpolateVertexValues(dMesh, weights, path, pathWeights);
                    List<double> sampleScores = NormalAngleMetrics.ScoreSamples(sampledWeights, sampled).Item1;
                    List<double> scoreMidpoints = new List<double>();
                    List<double> weightMidpoints = new List<double>();
                    // Entry l averages samples l and l + 1, so the midpoint lists are one shorter
                    // than the samples. Example: scores 10, 20 and 40 give midpoints 15 and 30.
                    for (int l = 0; l < sampleScores.Count - 1; l++)
                    {
                        scoreMidpoints.Add((sampleScores[l] + sampleScores[l + 1]) / 2.0);
                        weightMidpoints.Add((sampledWeights[l] + sampledWeights[l + 1]) / 2.0);
                    }
                    List<double> scaledScores = CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, pathScores);
                    List<Vector3d> normals = session.VentNormals;
                    List<double> angles = new List<double>();
                    Vector3d zAx = new Vector3d(0, 0, 1);
                    // Each normal becomes its elevation above the XY plane in degrees, 90 minus
                    // its angle to +Z. Example: (0,0,1) gives 90, a horizontal normal 0, and
                    // (0,0,-1) gives −90.
                    foreach (Vector3d r in normals)
                    {
                        double f = Vector3d.AngleD(r.Normalized, zAx);
                        angles.Add(90.0 - f);
                    }
                    // VertexAverages turns the angle list into per-vertex values on the mesh copy,
                    // which are then sampled along the path in the same way as the weights.
                    List<double> angleRange = CurveLib.VertexAverages(dMesh, angles);
                    List<double> pathAngles = CurveLib.PolylineTools.InterpolateVertexValues(dMesh, angleRange, path, pathWeights).Item1;
                    List<double> middleValuesDirection = new List<double>();
                    for (int l = 0; l < pathAngles.Count - 1; l++)
                    {
                        middleValuesDirection.Add((pathAngles[l] + pathAngles[l + 1]) / 2.0);
                    }
                    List<double> fullAngle = CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, middleValuesDirection);
                    layer.Outline = path;
                    layer.Values1 = pathWeights;
                    layer.Values5 = secondary;
                    layer.Values14 = scoreMidpoints;
                    layer.Values16 = scaledScores;
                    layer.Values18 = fullAngle;
                    layer.Values17 = middleValuesDirection;
                    layer.Values15 = weightMidpoints;
                    layer.Values19 = sampledWeights;
                    list.Add(layer);
                }
                else
                {
                    // ComputeOffsetProfiles joins the member curves with simplification and no
                    // reversal and returns one distance list per curve; each curve becomes its own
                    // layer with a one-element Polylines list.
                    List<PolyLine3d> curves = item.Members.Select(group => group.Curve).ToList();
                    (List<PolyLine3d> profiles, List<List<double>> profileWeights) = ComputeOffsetProfiles(session, curves, true, false, true);
                    for (int index = 0; index < profiles.Count; index++)
                    {
                        PolyLine3d path = profiles[index];
                        List<double> pathWeights = profileWeights[index];
                        List<double> pathScores = NormalAngleMetrics.ScorePolyline(profiles[index]).Item1;
                        (List<double> sampled, List<double> secondary, List<double> sampledWeights) = CurveLib.PolylineTools.InterpolateVertexValues(dMesh, weights, path, pathWeights);
                        List<double> sampleScores = NormalAngleMetrics.ScoreSamples(sampledWeights, sampled).Item1;
                        List<double> scoreMidpoints = new List<double>();
                        List<double> weightMidpoints = new List<double>();
                        for (int l = 0; l < sampleScores.Count - 1; l++)
                        {
                            scoreMidpoints.Add((sampleScores[l] + sampleScores[l + 1]) / 2.0);
                            weightMidpoints.Add((sampledWeights[l] + sampledWeights[l + 1]) / 2.0);
                        }
                        List<double> scaledScores = CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, pathScores);
                        List<Vector3d> normals = session.VentNormals;
                        List<double> angles = new List<double>();
                        Vector3d zAx = new Vector3d(0, 0, 1);
                        // The angle values do not depend on the profile, so every profile's layer
                        // samples the same per-vertex angles along its own path.
                        foreach (Vector3d r in normals)
                        {
                            double f = Vector3d.AngleD(r.Normalized, zAx);
                            angles.Add(90.0 - f);
                        }
                        List<double> angleRange = CurveLib.VertexAverages(dMesh, angles);
                        List<double> pathAngles = CurveLib.PolylineTools.InterpolateVertexValues(dMesh, angleRange, path, pathWeights).Item1;
                        List<double> middleValuesDirection = new List<double>();
                        for (int l = 0; l < pathAngles.Count - 1; l++)
                        {
                            middleValuesDirection.Add((pathAngles[l] + pathAngles[l + 1]) / 2.0);
                        }
                        List<double> fullAngle = CurveLib.RescaleLinear(-90.0, 90.0, 0.0, 1.0, middleValuesDirection);
                        MeshModel.PolyLineSet layer = new MeshModel.PolyLineSet();
                        layer.Outline = path;
                        layer.Polylines = new List<PolyLine3d> { path };
                        layer.Values1 = pathWeights;
                        layer.Values5 = secondary;
                        layer.Values14 = scoreMidpoints;
                        layer.Values16 = scaledScores;
                        layer.Values18 = fullAngle;
                        layer.Values17 = middleValuesDirection;
                        layer.Values15 = weightMidpoints;
                        layer.Values19 = sampledWeights;
                        list.Add(layer);
                    }
                }
            }
            return list;
        }

        // Merges neighbouring curves into one path by stepping each curve towards the next one.
        public static (PolyLine3d, List<double>) ResamplePolylineChain(List<PolyLine3d> curves, bool extendStart = true, bool extendEnd = true, bool reverseCurves = false, bool joinCurves = false, bool simplify = false, int startRepeats = 1, int endRepeats = 1)
        {
            // No curves give an empty result, and a single curve is returned as a copy with weight
            // 1 at every vertex. reverseCurves reverses the caller's polylines in place before
            // anything else runs.
            PolyLine3d result = new PolyLine3d();
            List<double> weights = new List<double>();
            if (curves == null || curves.Count == 0)
            {
                return (result, weights);
            }
            if (curves.Count == 1)
            {
                result = GeometryExtensions.Clone(curves[0]);
                weights = Enumerable.Repeat(1.0, result.VertexCount).ToList();
                return (result, weights);
            }
            if (reverseCurves)
            {
                for (int index = 0; index < curves.Count; index++)
                {
                    GeometryExtensions.Reverse(curves[index]);
                }
            }
            if (joinCurves)
            {
                curves = JoinAndOrientPolylines(curves, true, simplify);
            }
            // Each curve's parameter domain is set to [0,1] before the copies below are cloned
            // from it.
            foreach (PolyLine3d curve in curves)
            {
                GeometryExtensions.SetParameterDomain(curve, 0.0, 1.0);
            }
            double endParameter = 1.0;
            List<List<double>> parameters = new List<List<double>>();
            List<List<double>> distances = new List<List<double>>();
            List<List<Vector3d>> offsets = new List<List<Vector3d>>();
            List<Vector3d> vertices = new List<Vector3d>();
            List<(double, double, Vector3d)> firstSamples = new List<(double, double, Vector3d)>();
            List<(double, double)> lastSamples = new List<(double, double)>();
            List<PolyLine3d> copies = new List<PolyLine3d>();
            foreach (PolyLine3d curve in curves)
            {
                copies.Add(GeometryExtensions.Clone(curve));
            }
            // For each curve, every vertex gets a normalized arc-length parameter, a distance and
            // an offset vector toward the neighbouring curve. The first curve measures toward the
            // next copy, the last curve from the previous curve, and middle curves average both
            // directions. The first and last curves' samples are also kept for the end extensions.
            for (int index = 0; index < curves.Count; index++)
            {
                parameters.Add(new List<double>());
                offsets.Add(new List<Vector3d>());
                distances.Add(new List<double>());
                PolyLine3d current = copies[index];
                PolyLine3d shifted = new PolyLine3d();
                if (index == 0)
                {
                    PolyLine3d next = copies[index + 1];
                    for (int v = 0; v < current.VertexCount; v++)
                    {
                        Vector3d point = current[v];
                        Vector3d nextPoint = PolyLineExtensions.FindClosestPoint(next, point).Item1;
                        (Vector3d ownPoint, double ownParam) = PolyLineExtensions.FindClosestPoint(current, point);
                        double parameter = PolyLineExtensions.NormalizedArcLengthTo(current, ownParam);
                        Vector3d offset = nextPoint - ownPoint;
                        double distance = offset.Length;
                        parameters[index].Add(parameter);
                        distances[index].Add(distance);
                        offsets[index].Add(offset);
                        firstSamples.Add((parameter, distance, offset));
                    }
                }
                else if (index == curves.Count - 1)
                {
                    PolyLine3d previous = curves[index - 1];
                    for (int v = 0; v < current.VertexCount; v++)
                    {
                        Vector3d point = current[v];
                        Vector3d previousPoint = PolyLineExtensions.FindClosestPoint(previous, point).Item1;
                        (Vector3d ownPoint, double ownParam) = PolyLineExtensions.FindClosestPoint(current, point);
                        double parameter = PolyLineExtensions.NormalizedArcLengthTo(current, ownParam);
                        Vector3d offset = ownPoint - previousPoint;
                        double distance = offset.Length;
                        parameters[index].Add(parameter);
                        distances[index].Add(distance);
                        offsets[index].Add(offset);
                        lastSamples.Add((parameter, distance));
                    }
                }
                else
                {
                    PolyLine3d next = curves[index + 1];
                    PolyLine3d previous = curves[index - 1];
                    for (int v = 0; v < current.VertexCount; v++)
                    {
                        Vector3d point = current[v];
                        Vector3d nextPoint = PolyLineExtensions.FindClosestPoint(next, point).Item1;
                        (Vector3d ownPoint, double ownParam) = PolyLineExtensions.FindClosestPoint(current, point);
                        Vector3d previousPoint = PolyLineExtensions.FindClosestPoint(previous, point).Item1;
                        Vector3d toNext = nextPoint - ownPoint;
                        Vector3d fromPrevious = ownPoint - previousPoint;
                        Plane3d tangentPlane = new Plane3d(current.GetTangent(v), ownPoint);
                        double nextLength = toNext.Length;
                        double previousLength = fromPrevious.Length;
                        double nextAngle = CurveLib.PolylineTools.AngleToPlane(toNext, tangentPlane, true);
                        // Averages the straight distance with that distance stretched by 1/cos of
                        // the angle to the tangent plane. Example: length 2 with an angle of π/3
                        // radians gives (2 + 4)/2 = 3.
                        double nextAverage = (nextLength + nextLength / Math.Cos(nextAngle)) / 2.0;
                        double previousAngle = CurveLib.PolylineTools.AngleToPlane(fromPrevious, tangentPlane, true);
                        double previousAverage = (previousLength + previousLength / Math.Cos(previousAngle)) / 2.0;
                        double distance = (nextAverage + previousAverage) / 2.0;
                        Plane3d sidePlane = new Plane3d(toNext, previousPoint);
                        // When the offset from the previous curve falls on the negative side of
                        // the plane through previousPoint with normal toNext, it is mirrored
                        // across the tangent plane. It is then rescaled to its unmirrored length
                        // and averaged with toNext.
                        if (sidePlane.WhichSide(fromPrevious) == -1)
                        {
                            fromPrevious = GeometryExtensions.ReflectAcrossPlane(tangentPlane, fromPrevious);
                        }
                        fromPrevious.Normalize();
                        fromPrevious *= previousLength;
                        Vector3d offset = (toNext + fromPrevious) / 2.0;
                        parameters[index].Add(PolyLineExtensions.NormalizedArcLengthTo(current, ownParam));
                        distances[index].Add(distance);
                        offsets[index].Add(offset);
                    }
                }
                // The last parameter of every curve is forced to 1, so the final vertex receives
                // the full offset.
                parameters[index][parameters[index].Count - 1] = endParameter;
                // Every curve but the last is shifted by offset × parameter, so the shift grows
                // from 0 at the curve start to the full offset at its end, and the first curve's
                // shifted end lands on the nearest point of the next curve. Example: parameter 0.5
                // with offset (0,0,2) raises a vertex by 1. The first shifted vertex and its
                // distance are then dropped, and the remaining distances become the path weights.
                if (index < curves.Count - 1)
                {
                    for (int v = 0; v < offsets[index].Count; v++)
                    {
                        Vector3d shiftedPoint = current[v];
                        shiftedPoint += offsets[index][v] * parameters[index][v];
                        shifted.AppendVertex(shiftedPoint);
                    }
                    shifted = GeometryExtensions.WithoutVertexAt(shifted, 0);
                    distances[index].RemoveAt(0);
                    offsets[index].RemoveAt(0);
                    vertices.AddRange(GeometryExtensions.ToVertexList(shifted));
                    weights.AddRange(distances[index]);
                }
            }
            PolyLine3d firstCurve = GeometryExtensions.Clone(curves[0]);
            PolyLine3d lastCurve = GeometryExtensions.Clone(curves[curves.Count - 1]);
            // The whole first curve is prepended once per repeat, after the last sample's
            // parameter is set to 1. Weights are parameter × distance on the first repeat and 0 on
            // later ones. Example: startRepeats 2 prepends the curve twice, with the copy next to
            // the shifted part weighted and the outermost copy at zero.
            if (extendStart)
            {
                for (int repeat = 0; repeat < startRepeats; repeat++)
                {
                    (double, double, Vector3d) lastFirst = firstSamples[firstSamples.Count - 1];
                    lastFirst.Item1 = 1.0;
                    firstSamples[firstSamples.Count - 1] = lastFirst;
                    vertices.InsertRange(0, GeometryExtensions.ToVertexList(firstCurve));
                    List<double> startWeights = new List<double>();
                    foreach ((double parameter, double distance, Vector3d _) in firstSamples)
                    {
                        startWeights.Add(repeat == 0 ? parameter * distance : 0.0);
                    }
                    weights.InsertRange(0, startWeights);
                }
            }
            // The end extension mirrors the start: the last curve is appended once per repeat, its
            // weights are reversed, and only the first repeat carries non-zero weights.
            if (extendEnd)
            {
                for (int repeat = 0; repeat < endRepeats; repeat++)
                {
                    (double, double) lastEnd = lastSamples[lastSamples.Count - 1];
                    lastEnd.Item1 = 1.0;
                    lastSamples[lastSamples.Count - 1] = lastEnd;
                    vertices.AddRange(GeometryExtensions.ToVertexList(lastCurve));
                    List<double> endWeights = new List<double>();
                    foreach ((double parameter, double distance) in lastSamples)
                    {
                        endWeights.Add(repeat == 0 ? parameter * distance : 0.0);
                    }
                    endWeights.Reverse();
                    weights.AddRange(endWeights);
                }
            }
            GeometryExtensions.AppendVertices(result, vertices, false);
            return (result, weights);
        }

        /// <summary>
        /// Prepares a stack of curves for merging. Each curve is simplified (tolerance 0.05) or
        /// stripped of near-duplicate points (0.01), each next curve is split at its point closest
        /// to the previous curve's start and reversed when its tangents disagree with its
        /// predecessor, and ClipCurves is finally applied with 0 and 1. Empty input gives an empty
        /// list, and a single curve is returned unchanged.
        /// </summary>
        public static List<PolyLine3d> JoinAndOrientPolylines(List<PolyLine3d> curves, bool lowestFirst = false, bool simplify = false)
        {
            if (curves == null || curves.Count == 0)
            {
                return new List<PolyLine3d>();
            }
            List<PolyLine3d> result = new List<PolyLine3d>();
            if (curves.Count == 1)
            {
                result.Add(curves[0]);
                return result;
            }
            List<PolyLine3d> cleaned = new List<PolyLine3d>();
            for (int index = 0; index < curves.Count; index++)
            {
                if (simplify)
                {
                    Tuple<PolyLine3d, List<int>> simplified = CurveLib.PolylineTools.SimplifyPolyline(curves[index], 0.05, out bool _);
                    cleaned.Add(simplified.Item1);
                }
                else
                {
                    cleaned.Add(CurveLib.PolylineTools.RemoveNearDuplicates(curves[index], 0.01));
                }
            }
            for (int index = 0; index < cleaned.Count - 1; index++)
            {
                Vector3d start = cleaned[index].Start;
                double parameter = PolyLineExtensions.FindClosestPoint(cleaned[index + 1], start).Item2;
                PolyLineExtensions.SplitAt(cleaned[index + 1], parameter);
            }
            for (int index = 0; index < cleaned.Count - 1; index++)
            {
                if (!CurveLib.PolylineTools.AreTangentsAligned(cleaned[index], cleaned[index + 1]))
                {
                    GeometryExtensions.Reverse(cleaned[index + 1]);
                }
            }
            // Example: a first curve whose lowest z is 5 and a last curve whose lowest z is 2
            // reverse the list, so it starts with the curve reaching z 2.
            if (lowestFirst)
            {
                double firstLowest = cleaned.First().Vertices.Min(v => v.z);
                if (cleaned.Last().Vertices.Min(v => v.z) < firstLowest)
                {
                    cleaned.Reverse();
                }
            }
            result = CurveLib.PolylineTools.ClipCurves(cleaned, 0.0, 1.0);
            return result;
        }

        /// <summary>
        /// Returns the possibly reversed and joined curves with one spacing value per vertex. With
        /// several curves the spacing is the distance to the neighbouring curve or curves, taken in
        /// the vertex's tangent plane when the closest point sits on an end of the neighbour's
        /// domain, and middle curves average both sides with the cosine stretch. A single curve
        /// instead gets the reciprocal of the averaged VentNormals length sampled along it. Empty
        /// input throws ArgumentException.
        /// </summary>
        public static (List<PolyLine3d>, List<List<double>>) ComputeOffsetProfiles(MeshModel.MeshSession session, List<PolyLine3d> curves, bool joinCurves = false, bool reverseCurves = false, bool simplify = false)
        {
            DMesh3 mesh = session.Mesh;
            if (curves == null || curves.Count == 0)
            {
                throw new ArgumentException(StringTable.CachedText217());
            }
            if (reverseCurves)
            {
                for (int index = 0; index < curves.Count; index++)
                {
                    GeometryExtensions.Reverse(curves[index]);
                }
            }
            if (joinCurves)
            {
                curves = JoinAndOrientPolylines(curves, true, simplify);
            }
            foreach (PolyLine3d curve in curves)
            {
                GeometryExtensions.SetParameterDomain(curve, 0.0, 1.0);
            }
            List<List<double>> distances = new List<List<double>>();
            List<PolyLine3d> copies = new List<PolyLine3d>();
            foreach (PolyLine3d curve in curves)
            {
                copies.Add(GeometryExtensions.Clone(curve));
            }
            if (curves.Count == 1)
            {
                List<double> normalLengths = session.VentNormals.Select(v => v.Length).ToList();
                List<double> vertexLengths = CurveLib.VertexAverages(mesh, normalLengths);
                // The reciprocal is guarded against tiny values: a sampled length of 4 gives 0.25,
                // while anything at or below 1e-8 gives 1.
                List<double> inverseLengths = CurveLib.PolylineTools.InterpolateVertexValues(mesh, vertexLengths, curves[0], Enumerable.Repeat(1.0, curves[0].VertexCount).ToList()).Item1
                    .Select(value => value > 1e-08 ? 1.0 / value : 1.0)
                    .ToList();
                distances.Add(inverseLengths);
            }
            else
            {
                for (int index = 0; index < curves.Count; index++)
                {
                    distances.Add(new List<double>());
                    PolyLine3d current = copies[index];
                    if (index == 0)
                    {
                        PolyLine3d next = curves[index + 1];
                        for (int v = 0; v < current.VertexCount; v++)
                        {
                            Vector3d point = current[v];
                            (Vector3d closest, double closestParam) = PolyLineExtensions.FindClosestPoint(next, point);
                            (double domainStart, double domainEnd) = GeometryExtensions.GetParameterDomain(next);
                            Vector3d offset = closest - point;
                            Plane3d plane = new Plane3d(current.GetTangent(v), point);
                            // Exact equality with a domain end detects a closest point clamped to
                            // the neighbour's start or end, and then only the part of the offset
                            // lying in the vertex's tangent plane counts.
                            if (closestParam == domainEnd || closestParam == domainStart)
                            {
                                offset = GeometryExtensions.ProjectToPlane(plane, closest) - point;
                            }
                            distances[index].Add(offset.Length);
                        }
                    }
                    else if (index == curves.Count - 1)
                    {
                        PolyLine3d previous = curves[index - 1];
                        for (int v = 0; v < current.VertexCount; v++)
                        {
                            Vector3d point = current[v];
                            (Vector3d closest, double closestParam) = PolyLineExtensions.FindClosestPoint(previous, point);
                            (double domainStart, double domainEnd) = GeometryExtensions.GetParameterDomain(previous);
                            Vector3d offset = point - closest;
                            Plane3d plane = new Plane3d(current.GetTangent(v), point);
                            if (closestParam == domainStart || closestParam == domainEnd)
                            {
                                Vector3d projected = GeometryExtensions.ProjectToPlane(plane, closest);
                                offset = point - projected;
                            }
                            distances[index].Add(offset.Length);
                        }
                    }
                    else
                    {
                        PolyLine3d next = curves[index + 1];
                        PolyLine3d previous = curves[index - 1];
                        for (int v = 0; v < current.VertexCount; v++)
                        {
                            Vector3d point = current[v];
                            (double nextStart, double nextEnd) = GeometryExtensions.GetParameterDomain(next);
                            (double previousStart, double previousEnd) = GeometryExtensions.GetParameterDomain(previous);
                            (Vector3d nextPoint, double nextParam) = PolyLineExtensions.FindClosestPoint(next, point);
                            (Vector3d previousPoint, double previousParam) = PolyLineExtensions.FindClosestPoint(previous, point);
                            Vector3d toNext = nextPoint - point;
                            Vector3d fromPrevious = point - previousPoint;
                            double nextLength = toNext.Length;
                            double previousLength = fromPrevious.Length;
                            Plane3d plane = new Plane3d(current.GetTangent(v), point);
                            // nextLength and previousLength are measured before these projections,
                            // so the cosine stretch below combines the unprojected lengths with
                            // the angles of the projected vectors.
                            if (nextParam == nextStart || nextParam == nextEnd)
                            {
                                toNext = GeometryExtensions.ProjectToPlane(plane, nextPoint) - point;
                            }
                            if (previousParam == previousStart || previousParam == previousEnd)
                            {
                                Vector3d projected = GeometryExtensions.ProjectToPlane(plane, previousPoint);
                                fromPrevious = point - projected;
                            }
                            double nextAngle = CurveLib.PolylineTools.AngleToPlane(toNext, plane, true);
                            double nextAverage = (nextLength + nextLength / Math.Cos(nextAngle)) / 2.0;
                            double previousAngle = CurveLib.PolylineTools.AngleToPlane(fromPrevious, plane, true);
                            double previousAverage = (previousLength + previousLength / Math.Cos(previousAngle)) / 2.0;
                            distances[index].Add((nextAverage + previousAverage) / 2.0);
                        }
                    }
                }
            }
            return (curves, distances);
        }

        /// <summary>
        /// Offsets the layer's polylines with OffsetPolyLines (2.0, 10.0, true), merges them with
        /// ResamplePolylineChain without joining, and derives per-vertex values from the weights
        /// with factor 2: scaled 2·w, inverse 2/w and constant 2. Weights at or below 1e-5 are
        /// replaced by 1e-5. Example: w = 0.5 gives scaled 1 and inverse 4, and w = 0 gives 2e-5
        /// and 2e5.
        /// </summary>
        public static MeshModel.PolyLineSet SmoothLayer(MeshModel.PolyLineSet layer)
        {
            List<PolyLine3d> curves = layer.Polylines;
            OffsetPolyLines offsetter = new OffsetPolyLines();
            List<PolyLine3d> offsetCurves = offsetter.OffsetCurves(curves, 2.0, 10.0, true);
            (PolyLine3d path, List<double> pathWeights) = ResamplePolylineChain(offsetCurves, true, true, false, false, false, 1, 1);
            List<double> scaledWeights = new List<double>();
            List<double> inverseWeights = new List<double>();
            List<double> constantValues = new List<double>();
            double factor = 2.0;
            foreach (double weight in pathWeights)
            {
                if (weight <= 1e-05)
                {
                    scaledWeights.Add(1e-05 * factor);
                    inverseWeights.Add(factor / 1e-05);
                    constantValues.Add(factor);
                }
                else
                {
                    scaledWeights.Add(weight * factor);
                    inverseWeights.Add(factor / weight);
                    constantValues.Add(factor);
                }
            }
            List<double> scores = NormalAngleMetrics.ScoreConstantSamples(inverseWeights, factor).Item1;
            List<double> scoreMidpoints = new List<double>();
            List<double> inverseMidpoints = new List<double>();
            // Midpoint lists are one shorter than the scores and inverse weights they average.
            for (int index = 0; index < scores.Count - 1; index++)
            {
                scoreMidpoints.Add((scores[index] + scores[index + 1]) / 2.0);
                inverseMidpoints.Add((inverseWeights[index] + inverseWeights[index + 1]) / 2.0);
            }
            MeshModel.PolyLineSet result = new MeshModel.PolyLineSet();
            result.Values5 = scaledWeights;
            result.Outline = path;
            result.Polylines = offsetCurves;
            result.Values1 = pathWeights;
            result.Values2 = constantValues;
            result.Values14 = scoreMidpoints;
            result.Values15 = inverseMidpoints;
            result.Values19 = inverseWeights;
            return result;
        }

        /// <summary>
        /// Builds a short layer around one seed vertex. Among the index groups whose
        /// DisjointSetData kind is 0 it finds the vertex closest to the layer's last polyline,
        /// builds a circular path there with BuildVertexCircleSegment and lifts it by 1 in z.
        /// Without such groups the result has an empty path and empty value lists; if groups exist
        /// but yield no vertex, an empty PolyLineSet is returned.
        /// </summary>
        public static MeshModel.PolyLineSet ExtendLayerToNearestSeed(MeshModel.MeshSession session, MeshModel.PolyLineSet layer)
        {
            DMesh3 dMesh = new DMesh3(session.Mesh, false, true, true, true);
            List<double> weights = new List<double>(session.Weights);
            PolyLine3d path = new PolyLine3d();
            List<double> halfValues = new List<double>();
            List<double> pathValues = new List<double>();
            List<double> constantValues = new List<double>();
            List<double> scaledValues = new List<double>();
            List<double> midpoints = new List<double>();
            List<List<int>> seedGroups = new List<List<int>>();
            for (int index = 0; index < session.DisjointSetData.Count; index++)
            {
                if (session.DisjointSetData[index] == 0)
                {
                    List<int> group = session.TileVertexVertices[index];
                    if (group != null && group.Count > 0)
                    {
                        seedGroups.Add(group);
                    }
                }
            }
            if (seedGroups.Count != 0)
            {
                // layer.Polylines must be non-empty here, because Last() throws on an empty list.
                PolyLine3d lastCurve = layer.Polylines.Last();
                int nearestVertex = -1;
                double nearestDistance = double.MaxValue;
                foreach (List<int> group in seedGroups)
                {
                    foreach (int vid in group)
                    {
                        Vector3d position = dMesh.GetVertex(vid);
                        Vector3d closest = PolyLineExtensions.FindClosestPoint(lastCurve, position).Item1;
                        double distance = (closest - position).Length;
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestVertex = vid;
                        }
                    }
                }
                if (nearestVertex == -1)
                {
                    return new MeshModel.PolyLineSet();
                }
                (path, List<double> circleValues) = BuildVertexCircleSegment(dMesh, weights, nearestVertex);
                for (int m = 0; m < path.VertexCount; m++)
                {
                    Vector3d vertex = path[m];
                    path[m] = new Vector3d(vertex.x, vertex.y, vertex.z + 1.0);
                }
                halfValues = Enumerable.Repeat(0.5, circleValues.Count).ToList();
                pathValues = circleValues;
                constantValues = Enumerable.Repeat(0.5, circleValues.Count).ToList();
                // Each value is divided by 0.5² = 0.25, so it is multiplied by 4. Example: 0.3
                // becomes 1.2.
                scaledValues = pathValues.Zip(halfValues, (value, half) => value / (half * half)).ToList();
                for (int index = 0; index < scaledValues.Count - 1; index++)
                {
                    midpoints.Add((scaledValues[index] + scaledValues[index + 1]) / 2.0);
                }
            }
            MeshModel.PolyLineSet result = new MeshModel.PolyLineSet();
            result.Values5 = pathValues;
            result.Outline = path;
            result.Values1 = halfValues;
            result.Values14 = constantValues;
            result.Values19 = scaledValues;
            result.Values15 = midpoints;
            return result;
        }

        // Builds a small circular path around a vertex, offset along its normal.
        public static (PolyLine3d, List<double>) BuildVertexCircleSegment(DMesh3 mesh, List<double> values, int vertexId)
        {
            // Every dimension follows the field value at the vertex: weight = value/15 clamped to
            // [0.3, 0.5], segment count = ceiling of the value, offset from the vertex = 0.4·value
            // and radius half of that. Example: value 6 gives weight 0.4, 6 segments, offset 2.4
            // and radius 1.2.
            double minimumWeight = 0.3;
            double maximumWeight = 0.5;
            PolyLine3d path = new PolyLine3d();
            List<double> weights = new List<double>();
            double value = values[vertexId];
            double weight = value / 15.0;
            if (weight < minimumWeight)
            {
                weight = minimumWeight;
            }
            else if (weight > maximumWeight)
            {
                weight = maximumWeight;
            }
            int segmentCount = (int)Math.Ceiling(value);
            double offsetDistance = value * 0.4;
            double radius = offsetDistance / 2.0;
            Vector3d normal = (Vector3d)mesh.GetVertexNormal(vertexId);
            normal.Normalize();
            Vector3d inverted = new Vector3d(-normal.x, -normal.y, -normal.z);
            Vector3d position = mesh.GetVertex(vertexId);
            Vector3d center = position + normal * offsetDistance;
            // The centre is first placed along the vertex normal. When the mesh's winding number
            // there is below 0.25 in magnitude it is moved to the opposite side, without a second
            // check.
            if (Math.Abs(mesh.WindingNumber(center)) < 0.25)
            {
                center = position + inverted * offsetDistance;
            }
            Circle3d circle = GeometryExtensions.CreateCircle(center, normal, radius);
            path.AppendVertex(circle.Center);
            // The path starts at the centre, then adds the rim point and the diametrically
            // opposite rim point for each of segmentCount + 1 angles, and ends at the centre; the
            // first and last angles coincide at 0 and 2π. Example: 6 segments give 7 angles and 16
            // points before SubdivideBySegmentLength with length 1.0, after which every vertex
            // gets the same weight.
            for (int step = 0; step <= segmentCount; step++)
            {
                double angle = step * Math.PI * 2.0 / segmentCount;
                double opposite = (angle + Math.PI) % (2.0 * Math.PI);
                path.AppendVertex(circle.SampleRad(angle));
                path.AppendVertex(circle.SampleRad(opposite));
            }
            path.AppendVertex(circle.Center);
            path = GeometryExtensions.SubdivideBySegmentLength(path, 1.0);
            foreach (Vector3d _ in path.Vertices)
            {
                weights.Add(weight);
            }
            return (path, weights);
        }

        /// <summary>
        /// Interpolates four values from a fixed five-point table at positions 10 to 50 with a
        /// monotone piecewise cubic Hermite curve. A position outside [10, 50] returns false with a
        /// message and all outputs 0; inside, each output is evaluated from its own column and the
        /// method returns true. Example: position 30 lies on a node and returns each column's third
        /// entry.
        /// </summary>
        public static bool TryGetInterpolatedCoefficients(double position, out double first, out double second, out double third, out double fourth, out string message)
        {
            message = null;
            first = second = third = fourth = 0.0;
            double[] positions = new double[] { 10.0, 20.0, 30.0, 40.0, 50.0 };
            double[] firstValues = new double[] { 1.0, 0.712, 0.5, 0.263, 0.0 };
            double[] secondValues = new double[] { 1.0, 0.231, 0.125, 0.066, 0.0 };
            double[] thirdValues = new double[] { 0.0, 0.288, 0.5, 0.737, 1.0 };
            double[] fourthValues = new double[] { 0.0, 0.769, 0.875, 0.934, 1.0 };
            if (position < positions[0] || position > positions[positions.Length - 1])
            {
                message = StringTable.CachedText218() + positions[0] + StringTable.CachedText36() + positions[positions.Length - 1] + StringTable.CachedText219() + position + StringTable.CachedText220();
                return false;
            }
            double[] firstSlopes = ComputeSlopes(positions, firstValues);
            double[] secondSlopes = ComputeSlopes(positions, secondValues);
            double[] thirdSlopes = ComputeSlopes(positions, thirdValues);
            double[] fourthSlopes = ComputeSlopes(positions, fourthValues);
            first = EvaluateHermite(positions, firstValues, firstSlopes, position);
            second = EvaluateHermite(positions, secondValues, secondSlopes, position);
            third = EvaluateHermite(positions, thirdValues, thirdSlopes, position);
            fourth = EvaluateHermite(positions, fourthValues, fourthSlopes, position);
            // Rounding can push a value that should be 0 slightly below it, so only values in
            // (−1e-12, 0) are snapped to 0.
            if (first < 0.0 && first > -1e-12)
            {
                first = 0.0;
            }
            if (second < 0.0 && second > -1e-12)
            {
                second = 0.0;
            }
            if (third < 0.0 && third > -1e-12)
            {
                third = 0.0;
            }
            if (fourth < 0.0 && fourth > -1e-12)
            {
                fourth = 0.0;
            }
            message = StringTable.CachedText221();
            return true;
        }

        // Monotone cubic slopes for the given samples.
        private static double[] ComputeSlopes(double[] xs, double[] ys)
        {
            // Fewer than two samples, or xs that do not strictly increase, throw
            // ArgumentException. Interior slopes are 0 where neighbouring secants differ in sign
            // or one is 0, and otherwise a width-weighted harmonic mean of the two. With equal
            // widths this is the plain harmonic mean: secants 1 and 3 give 2/(1 + 1/3) = 1.5.
            int count = xs.Length;
            if (count < 2)
            {
                throw new ArgumentException(StringTable.CachedText222());
            }
            double[] widths = new double[count - 1];
            double[] deltas = new double[count - 1];
            for (int index = 0; index < count - 1; index++)
            {
                widths[index] = xs[index + 1] - xs[index];
                if (widths[index] <= 0.0)
                {
                    throw new ArgumentException(StringTable.CachedText223());
                }
                deltas[index] = (ys[index + 1] - ys[index]) / widths[index];
            }
            double[] slopes = new double[count];
            // Both end slopes use a one-sided three-point estimate from the two intervals nearest
            // that end, later limited by ClampSlope.
            slopes[0] = EndpointSlope(widths[0], widths[1], deltas[0], deltas[1]);
            slopes[count - 1] = EndpointSlope(widths[count - 2], widths[count - 3], deltas[count - 2], deltas[count - 3]);
            for (int index = 1; index < count - 1; index++)
            {
                if (deltas[index - 1] == 0.0 || deltas[index] == 0.0 || Math.Sign(deltas[index - 1]) != Math.Sign(deltas[index]))
                {
                    slopes[index] = 0.0;
                }
                else
                {
                    double w1 = 2.0 * widths[index] + widths[index - 1];
                    double w2 = widths[index] + 2.0 * widths[index - 1];
                    slopes[index] = (w1 + w2) / (w1 / deltas[index - 1] + w2 / deltas[index]);
                }
            }
            ClampSlope(ref slopes[0], deltas[0]);
            ClampSlope(ref slopes[count - 1], deltas[count - 2]);
            return slopes;
        }

        /// <summary>
        /// Three-point estimate from the end interval's width and secant and those of the next
        /// interval. It returns 0 when the estimate's sign differs from the end secant's, and caps
        /// it at 3 × that secant when the two secants differ in sign. Example: widths 10 and 10
        /// with secants 2 and 1 give (30·2 − 10·1)/20 = 2.5, while secants 1 and 3 give 0.
        /// </summary>
        private static double EndpointSlope(double width0, double width1, double delta0, double delta1)
        {
            double slope = ((2.0 * width0 + width1) * delta0 - width0 * delta1) / (width0 + width1);
            if (Math.Sign(slope) != Math.Sign(delta0))
            {
                return 0.0;
            }
            if (Math.Sign(delta0) != Math.Sign(delta1) && Math.Abs(slope) > Math.Abs(3.0 * delta0))
            {
                return 3.0 * delta0;
            }
            return slope;
        }

        /// <summary>
        /// Keeps an end slope consistent with its interval: a flat secant or an opposite sign gives
        /// 0, and a magnitude above 3 × the secant is cut to 3 × the secant. Example: slope 7 on
        /// secant 2 becomes 6.
        /// </summary>
        private static void ClampSlope(ref double slope, double delta)
        {
            if (delta == 0.0)
            {
                slope = 0.0;
                return;
            }
            if (Math.Sign(slope) != Math.Sign(delta))
            {
                slope = 0.0;
                return;
            }
            if (Math.Abs(slope) > 3.0 * Math.Abs(delta))
            {
                slope = 3.0 * delta;
            }
        }

        /// <summary>
        /// Picks the first interval whose right end is at or beyond x (the last interval if none),
        /// maps x to t in [0,1] over it, and combines the two end values and end slopes with the
        /// cubic Hermite basis, slopes scaled by the interval width. Example: t = 0.5 gives basis
        /// weights 0.5, 0.125, 0.5 and −0.125.
        /// </summary>
        private static double EvaluateHermite(double[] xs, double[] ys, double[] slopes, double x)
        {
            int count = xs.Length;
            int segment = count - 2;
            for (int index = 0; index < count - 1; index++)
            {
                if (x <= xs[index + 1])
                {
                    segment = index;
                    break;
                }
            }
            double width = xs[segment + 1] - xs[segment];
            if (width <= 0.0)
            {
                throw new ArgumentException(StringTable.CachedText224());
            }
            double t = (x - xs[segment]) / width;
            double t2 = t * t;
            double t3 = t2 * t;
            double h00 = 2.0 * t3 - 3.0 * t2 + 1.0;
            double h10 = t3 - 2.0 * t2 + t;
            double h01 = -2.0 * t3 + 3.0 * t2;
            double h11 = t3 - t2;
            return h00 * ys[segment] + h10 * width * slopes[segment] + h01 * ys[segment + 1] + h11 * width * slopes[segment + 1];
        }
    }
}
