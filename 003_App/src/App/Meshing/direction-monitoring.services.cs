/*
 * Computes a per-triangle direction field on a mesh and stores it, along with sets of triangle
 * indices, on a mesh session. BuildToolpaths is the entry point: it classifies faces by how far
 * their normals tilt from +Z, derives tangent directions that point up the surface toward +Z, and
 * then runs one of several smoothing and correction paths chosen by its two flags.
 * ComputeSmoothDirections and the seed clean-up methods read and append to nine parallel per-seed
 * lists on the session, which must stay index-aligned. The vector helpers take and return lists
 * indexed by triangle id. Most smoothing goes through MeshSolver.RelaxVectorField, with some
 * triangles given as fixed targets and the rest solved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Annotations;
using App.Text;
using g4;

namespace App.Meshing;

    /// <summary>
    /// Monitoring and maintenance operations for direction field computation.
    /// </summary>
    public static class ToolpathBuilder2 {

        /// <summary>
        /// Populates the direction angle field after processing.
        /// </summary>
        public static void BuildToolpaths(MeshModel.MeshSession model, bool useGaussian, bool useEuclidean, double angleThreshold = 45.0) {
            (List<double> angles, List<int> faulty_triangles, bool allAmbigouos) =
            ClassifyTriangleAngles(model, angleThreshold);

            // The result of ClassifyTriangleAngles chooses the path. When no face is steep and
            // useGaussian is false, the field is built from the global colour-coding vector.
            // Otherwise it starts from directions relaxed out of the steep faces only. Whichever
            // path runs, its final list is written to model.VentNormals.
            List<Vector3d> constrainedDirections = new List<Vector3d>();
            List<Vector3d> dirMonDirections = new List<Vector3d>();
            // Reset so that a path that never assigns Holes leaves it empty. The Euclidean-only
            // paths leave it empty, while RefineDirections overwrites it with the faces it pinned.
            model.Holes = new List<int>();
            if (allAmbigouos && !useGaussian) {
                // if all triangles are ambigouos (i.e., no faulty triangles detected),
                // the area-weighted average direction is smoothed over all triangles.
                List<Vector3d> colorCoding = ComputeFieldDirections(model).colorCoding;
                // ComputeSmoothDirections may also append seed entries to the session's per-seed
                // lists, so each call can grow the session state.
                List<Vector3d> smoothed = ComputeSmoothDirections(model, colorCoding);
                constrainedDirections = new List<Vector3d>(NormalizeByArea(model, smoothed));

                // Every index of the result is marked, so for a four-face field Holes becomes 0,
                // 1, 2, 3.
                model.Holes = Enumerable.Range(0, constrainedDirections.Count).ToList();

            } else {
                // if some triangles are faulty, we start from the smoothed directions of these triangles.
                List<Vector3d> directions = ComputeSelectedDirections(model, faulty_triangles, 1.0).redistributedDirections;

                // The Gaussian path works from the stored seeds. Duplicates are dropped first so
                // the later pairwise passes do not see them, and the distinct vertex list is taken
                // after shared vertices are removed. CollectNormalizedVectors then flattens every
                // seed's triangle and direction lists and throws when none remain.
                if (useGaussian) {
                    RemoveDuplicateLayers(model);
                    RemoveSharedVertices(model);
                    SetDistinctVertices(model);
                    TrimBoundaryTriangles(model);
                    dirMonDirections = new List<Vector3d>(CollectNormalizedVectors(model));

                    // With useEuclidean, the relaxed seed field is smoothed again around anchors
                    // and then normalized and weighted, with no flip-and-pin refinement.
                    if (useEuclidean) {
                        List<Vector3d> smoothed = ComputeSmoothDirections(model, dirMonDirections);
                        List<Vector3d> normalized = NormalizeByArea(model, smoothed);
                        constrainedDirections.Clear();
                        constrainedDirections.AddRange(normalized);
                    } else {
                        // Refinement runs twice around one smoothing pass, both times against the
                        // steep-face guide field. Each RefineDirections call overwrites
                        // model.Holes and model.VentUpWedgeVertices, so only the second call's
                        // sets remain.
                        List<Vector3d> tempDirections = RefineDirections(model, dirMonDirections, directions, angleThreshold);
                        List<Vector3d> smoothed = ComputeSmoothDirections(model, tempDirections);
                        List<Vector3d> refined = RefineDirections(model, smoothed, directions, angleThreshold);
                        constrainedDirections.Clear();
                        constrainedDirections.AddRange(refined);
                    }
                } else if (useEuclidean) {
                    // Same steps as the Gaussian Euclidean branch, but starting from the
                    // steep-face field instead of the seed field.
                    List<Vector3d> smoothed = ComputeSmoothDirections(model, directions);
                    constrainedDirections = new List<Vector3d>(NormalizeByArea(model, smoothed));
                } else {
                    // One smoothing pass followed by a single refinement against the same
                    // steep-face field it started from.
                    List<Vector3d> smoothed = ComputeSmoothDirections(model, directions);
                    List<Vector3d> refined = RefineDirections(model, smoothed, directions, angleThreshold);
                    constrainedDirections.Clear();
                    constrainedDirections.AddRange(refined);
                }
            }

            // Stores the final list object itself as the per-triangle result.
            model.VentNormals = constrainedDirections;
        }


        /// <summary>
        /// Flips and re-smooths misaligned directions, then pins aligned triangles to the guide field.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="directions"></param>
        /// <param name="guideDirections"></param>
        /// <param name="angleThreshold"></param>
        /// <returns></returns>
        public static List<Vector3d> RefineDirections(
            MeshModel.MeshSession model, List<Vector3d> directions, List<Vector3d> guideDirections, double angleThreshold) {

            // Builds a DMesh3 from model.Mesh for the face and normal queries below.
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            // pinnedFaces collects faces whose directions are replaced by the guide, and
            // touchedFaces collects every face any pass flagged. Their difference is published as
            // model.VentUpWedgeVertices.
            var pinnedFaces = new HashSet<int>();
            var touchedFaces = new HashSet<int>();

            // First pass: faces whose direction points within angleThreshold of -Z, or runs
            // sideways, are reversed. For example, with 45 a direction at 150 degrees from +Z is
            // flagged and after negation sits at 30 degrees.
            List<int> aligned = FindAlignedTriangles(mesh, directions, angleThreshold);
            touchedFaces.UnionWith(aligned);

            List<Vector3d> flipped = NegateVectors(directions, aligned);
            // Sideways faces stay flagged after flipping, because negating the direction only
            // negates the side vector, which is tested against both +Z and -Z. Those faces are
            // re-solved by smoothing with every other face held as a target.
            List<int> stillAligned = FindAlignedTriangles(mesh, flipped, angleThreshold);
            touchedFaces.UnionWith(stillAligned);

            List<Vector3d> smoothed = SmoothVectors(mesh, flipped, stillAligned);
            // Faces still more than angleThreshold from +Z are smoothed again. Faces in any seed's
            // triangle list are left out of that set, so they stay as fixed targets.
            List<int> steep = FindTrianglesAboveAngle(mesh, angleThreshold, smoothed);
            List<int> seeded = model.DisjointSetPolylines.SelectMany(tris => tris).ToList();
            steep = steep.Where(tid => !seeded.Contains(tid)).ToList();
            List<Vector3d> resmoothed = SmoothVectors(mesh, smoothed, steep);
            touchedFaces.UnionWith(steep);

            // After normalizing and weighting, faces still flagged by FindAlignedTriangles take
            // the guide direction at the same triangle index. guideDirections must therefore be
            // indexed by triangle id and cover every flagged id.
            List<Vector3d> normalized = NormalizeByArea(model, resmoothed);
            List<int> guided = FindAlignedTriangles(mesh, normalized, angleThreshold);
            List<Vector3d> pinned = ReplaceAtIndices(normalized, guideDirections, guided);
            pinnedFaces.UnionWith(guided);

            // A last smoothing of the faces that are steep after pinning. Pinned faces that are
            // not steep stay as fixed targets.
            steep = FindTrianglesAboveAngle(mesh, angleThreshold, pinned).Where(tid => !seeded.Contains(tid)).ToList();
            List<Vector3d> finalDirections = SmoothVectors(mesh, pinned, steep);
            List<Vector3d> result = NormalizeByArea(model, finalDirections);

            // Removing the pinned faces leaves those flagged by an earlier pass but not pinned.
            touchedFaces.ExceptWith(pinnedFaces);
            // Both lists come from HashSets, so their order is not fixed.
            model.Holes = pinnedFaces.ToList();
            model.VentUpWedgeVertices = touchedFaces.ToList();
            return result;
        }


        /// <summary>
        /// Seeds directions around anchor vertices and relaxes the field over the mesh.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="directions"></param>
        /// <returns></returns>
        public static List<Vector3d> ComputeSmoothDirections(MeshModel.MeshSession model, List<Vector3d> directions) {
            // model.Spacing is the seed radius. A vertex joins a seed's neighborhood when its
            // distance to the seed vertex is strictly less than this value, and the same value is
            // stored as the seed's TileAreas entry.
            double radius = model.Spacing;
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            // Seeds whose vertex lies on any of model.Loops are recorded with TileEdgesPlanar set
            // to true.
            var loopVertices = new HashSet<int>(model.Loops.SelectMany(loop => loop));
            // vertexTriangles is read by vertex id to list the triangles using that vertex, and
            // trianglePoints is read by triangle id for centroids.
            var (_, vertexTriangles, _, _, _) = MeshSolver.ExtractAdjacencyLists(mesh);
            List<Vector3d> trianglePoints = CurveLib.PolylineTools.GetTriangleCentroids(mesh, mesh.TriangleIndices().ToList());
            Vector3d[] vertices = mesh.Vertices().ToArray();
            // If no seed is added, the input directions come back unchanged as a new list.
            var result = new List<Vector3d>(directions);

            // Each returned vertex is sorted by anchor kind; values other than Start, Middle and
            // End add nothing.
            var anchors = CurveLib.PolylineTools.ClassifyVertices(mesh, directions);
            var startVertices = new List<int>();
            var middleVertices = new List<int>();
            var endVertices = new List<int>();
            foreach (var (vid, anchor) in anchors) {
                if (anchor == TraceData.Anchor.Start) startVertices.Add(vid);
                if (anchor == TraceData.Anchor.Middle) middleVertices.Add(vid);
                if (anchor == TraceData.Anchor.End) endVertices.Add(vid);
            }

            int added = 0;
            // Relaxation only happens when there are middle or start vertices. End vertices are
            // recorded after this block either way.
            if (middleVertices.Count > 0 || startVertices.Count > 0) {
                foreach (int seed in middleVertices) {
                    // A middle seed is skipped when some existing seed has kind 0 and the same
                    // first vertex. Because DisjointSetData grows inside this loop, a vertex
                    // listed twice is still seeded only once.
                    bool known = model.DisjointSetData
                        .Select((kind, idx) => new Twin<int, int>(kind, model.TileVertexVertices[idx].FirstOrDefault()))
                        .Any(pair => pair.First() == 0 && pair.Second() == seed);
                    if (known) continue;

                    added++;
                    Vector3d center = vertices[seed];
                    var neighborhood = new List<int>();
                    // The neighborhood is found by testing every mesh vertex, so each new seed
                    // costs a full pass over the vertices.
                    for (int vid = 0; vid < vertices.Length; vid++) {
                        if (PolyLineExtensions.DistanceTo(vertices[vid], center) < radius) neighborhood.Add(vid);
                    }

                    var nearTriangles = new HashSet<int>();
                    foreach (int vid in neighborhood) {
                        foreach (int tid in vertexTriangles[vid]) nearTriangles.Add(tid);
                    }

                    // Middle-seed directions point from each nearby triangle's centroid toward the
                    // seed vertex. A centroid at (1,0,0) with the seed at (0,0,0) gives (-1,0,0).
                    var seedTriangles = new List<int>();
                    var seedDirections = new List<Vector3d>();
                    foreach (int tid in nearTriangles) {
                        Vector3d dir = center - trianglePoints[tid];
                        dir.Normalize();
                        seedTriangles.Add(tid);
                        seedDirections.Add(dir);
                    }

                    // These nine appends keep the per-seed lists index-aligned. Seed s pairs
                    // triangles DisjointSetPolylines[s] one to one with directions Tiles[s], and
                    // has kind DisjointSetData[s] and vertex TileVertexVertices[s][0].
                    model.TileEdgesPlanar.Add(loopVertices.Contains(seed));
                    model.DisjointSetPolylines.Add(seedTriangles);
                    model.DisjointSetData.Add(0);
                    model.Tiles.Add(seedDirections);
                    model.TileVertexVertices.Add(new List<int> { seed });
                    model.TileFaceVertices.Add(neighborhood);
                    model.TileAreas.Add(radius);
                    model.TileVerticesPlanar.Add(false);
                    model.TileEdgeVertices.Add(new List<int>());
                }

                // Start seeds repeat the middle-seed steps with kind 1 and reversed directions,
                // pointing from the seed vertex out to each centroid.
                foreach (int seed in startVertices) {
                    bool known = model.DisjointSetData
                        .Select((kind, idx) => new Twin<int, int>(kind, model.TileVertexVertices[idx].FirstOrDefault()))
                        .Any(pair => pair.First() == 1 && pair.Second() == seed);
                    if (known) continue;

                    added++;
                    Vector3d center = vertices[seed];
                    var neighborhood = new List<int>();
                    for (int vid = 0; vid < vertices.Length; vid++) {
                        if (PolyLineExtensions.DistanceTo(vertices[vid], center) < radius) neighborhood.Add(vid);
                    }

                    var nearTriangles = new HashSet<int>();
                    foreach (int vid in neighborhood) {
                        foreach (int tid in vertexTriangles[vid]) nearTriangles.Add(tid);
                    }

                    var seedTriangles = new List<int>();
                    var seedDirections = new List<Vector3d>();
                    foreach (int tid in nearTriangles) {
                        Vector3d dir = trianglePoints[tid] - center;
                        dir.Normalize();
                        seedTriangles.Add(tid);
                        seedDirections.Add(dir);
                    }

                    model.TileEdgesPlanar.Add(loopVertices.Contains(seed));
                    model.DisjointSetPolylines.Add(seedTriangles);
                    model.DisjointSetData.Add(1);
                    model.Tiles.Add(seedDirections);
                    model.TileVertexVertices.Add(new List<int> { seed });
                    model.TileFaceVertices.Add(neighborhood);
                    model.TileAreas.Add(radius);
                    model.TileVerticesPlanar.Add(false);
                    model.TileEdgeVertices.Add(new List<int>());
                }

                // Every stored seed, old and new, becomes a fixed target. The field is therefore
                // rebuilt from all seeds, not just those added in this call.
                if (added > 0) {
                    var allDirections = new List<Vector3d>();
                    var allTriangles = new List<int>();
                    var weights = new List<double>();
                    for (int s = 0; s < model.DisjointSetPolylines.Count; s++) {
                        List<int> tris = model.DisjointSetPolylines[s];
                        List<Vector3d> dirs = model.Tiles[s];
                        // A seed whose triangle and direction counts differ cannot be flattened
                        // into matching target lists, so the method throws.
                        if (tris.Count != dirs.Count) {
                            throw new InvalidOperationException(
                                $"{StringTable.CachedText189()}{s}{StringTable.CachedText190()}{tris.Count}{StringTable.CachedText191()}{StringTable.CachedText192()}{s}{StringTable.CachedText190()}{dirs.Count}{StringTable.CachedText193()}");
                        }
                        for (int k = 0; k < tris.Count; k++) {
                            allDirections.Add(dirs[k]);
                            allTriangles.Add(tris[k]);
                        }
                    }
                    // The relaxed field replaces the input field entirely.
                    result = MeshSolver.RelaxVectorField(mesh, allDirections, allTriangles, weights, 1.0, true);
                }
            }

            // End vertices are stored with kind 4 and empty triangle and direction lists, so they
            // add no relaxation targets. They have no duplicate check here, so repeated calls add
            // them again; RemoveDuplicateLayers collapses such repeats when it runs.
            foreach (int seed in endVertices) {
                model.TileEdgesPlanar.Add(loopVertices.Contains(seed));
                model.DisjointSetPolylines.Add(new List<int>());
                model.DisjointSetData.Add(4);
                model.Tiles.Add(new List<Vector3d>());
                model.TileVertexVertices.Add(new List<int> { seed });
                model.TileFaceVertices.Add(new List<int>());
                model.TileAreas.Add(radius);
                model.TileVerticesPlanar.Add(false);
                model.TileEdgeVertices.Add(new List<int>());
            }

            return result;
        }


        /// <summary>
        /// Calculates direction angles and identifies faulty triangles.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="angleThreshold"></param>
        /// <returns>angle of each face, the faulty faces and whether none is faulty</returns>
        public static (List<double> angles, List<int> faultyTriangles, bool allAmbigouos)
            ClassifyTriangleAngles(MeshModel.MeshSession model, double angleThreshold) {
            // Measures, in degrees, the angle between each face normal and +Z. A face is faulty
            // when that angle lies strictly between angleThreshold and 180 - angleThreshold. With
            // 45, a wall at 90 is faulty, while floors near 0 and ceilings near 180 are not.
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            var angles = new List<double>(mesh.TriangleCount);
            var faultyTriangles = new List<int>();
            // Starts true and turns false at the first faulty face, so an empty mesh counts as
            // allAmbigouos.
            bool allAmbigouos = true;

            var targetAxis = Vector3d.AxisZ;

            for (int tid = 0; tid < mesh.TriangleCount; tid++) {
                if (!mesh.IsTriangle(tid)) continue;

                var normal = mesh.GetTriNormal(tid);
                normal.Normalize();

                // Clamping keeps Acos defined when rounding pushes the dot product slightly past 1
                // or -1.
                double angle = Math.Acos(MathUtil.Clamp(normal.Dot(targetAxis), -1.0, 1.0)) * MathUtil.Rad2Deg;
                angles.Add(angle);

                if (angle > angleThreshold && angle < 180.0 - angleThreshold) {
                    faultyTriangles.Add(tid);
                    allAmbigouos = false;
                }
            }

            return (angles, faultyTriangles, allAmbigouos);
        }


        /// <summary>
        /// Calculates initial direction field values.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static (List<Vector3d> directions, List<Vector3d> colorCoding) ComputeFieldDirections(MeshModel.MeshSession model) {
            // Works in two passes. The first gives each face the unit tangent direction pointing
            // up its surface and sums these weighted by area. The second scales each face's
            // direction, and the global average, by the same per-face weighting.
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            var areas = new List<double>(model.Weights);
            // Entries are added for every index below TriangleCount, including removed ids and
            // flat faces, so both lists are indexed by triangle id.
            var allTriangleIdxDirections = new List<Vector3d>(mesh.TriangleCount);
            var allTriangleIdxColorCode = new List<Vector3d>(mesh.TriangleCount);
            var weightedDirectionSum = Vector3d.Zero;
            double totalArea = 0.0;

            for (int tid = 0; tid < mesh.TriangleCount; tid++) {
                if (!mesh.IsTriangle(tid)) {
                    allTriangleIdxDirections.Add(Vector3d.Zero);
                    continue;
                }

                // Compute area for current triangle
                double area = mesh.GetTriArea(tid);
                totalArea += area;

                // Create a unit vector pointing towards z-axis
                var currTriNormal = mesh.GetTriNormal(tid); currTriNormal.Normalize();
                var zet = Vector3d.AxisZ;

                // Project z-axis onto the tangent plane at this triangle
                var currTriDirectionToAZ = zet - currTriNormal.Dot(zet) * currTriNormal;

                // Removing the normal component of +Z leaves its tangent part. For normal
                // (0.6,0,0.8) the dot is 0.8, and the result (-0.48,0,0.36) normalizes to
                // (-0.8,0,0.6). Horizontal faces have no such tangent and get a zero direction,
                // though their area still counts in totalArea.
                if (currTriDirectionToAZ.LengthSquared < 1e-12) {
                    allTriangleIdxDirections.Add(Vector3d.Zero);
                    continue;
                }

                currTriDirectionToAZ.Normalize();
                allTriangleIdxDirections.Add(currTriDirectionToAZ);

                // Accumulate area-weighted direction
                weightedDirectionSum += area * currTriDirectionToAZ;
            }

            // Compute the global average direction (weighted sum of all triangle directions)
            var avg = Vector3d.Zero;
            // The average falls back to +X when the mesh has no area or the weighted vectors
            // cancel out, as with two equal faces whose tangents are opposite.
            if (totalArea > 1e-12) {
                avg = weightedDirectionSum / totalArea;

                if (avg.Length < 1e-8) {
                    avg = Vector3d.AxisX;
                } else avg.Normalize();

            } else {
                avg = Vector3d.AxisX;
            }

            // Compute weighted directions with adjusted areas
            var weightedWithBoundaryediClassification = CurveLib.TriangleAverages(mesh, areas);
            var weightedWithBoundarediAClassification = CurveLib.EvaluatePolynomials(weightedWithBoundaryediClassification);

            // Generate color coding for visualization
            for (int tid = 0; tid < mesh.TriangleCount; tid++) {
                double weightedDirection = weightedWithBoundaryediClassification[tid] > 1e-12 ? weightedWithBoundarediAClassification[tid].Height / weightedWithBoundaryediClassification[tid] : 0.0;

                // Initial direction coding
                Vector3d colorCoding = weightedDirection * avg;
                // Every face's colour coding is the same global average direction, rescaled only
                // by that face's weighting.
                allTriangleIdxColorCode.Add(colorCoding);

                Vector3d direction = weightedDirection * allTriangleIdxDirections[tid];
                allTriangleIdxDirections[tid] = direction;
            }

            return (allTriangleIdxDirections, allTriangleIdxColorCode);
        }


        /// <summary>
        /// Computes weighted directions for specific triangles and smooths them over the mesh.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="triangleIds"></param>
        /// <param name="smoothScale"></param>
        /// <returns></returns>
        public static (List<Vector3d> binDirections, List<Vector3d> redistributedDirections)
            ComputeSelectedDirections(MeshModel.MeshSession model, List<int> triangleIds, double smoothScale) {

            // Only the listed faces supply targets: each is the weighted upward tangent, with
            // weight 1.0. The relaxed field is then normalized and reweighted per triangle.
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            // get the boundary classification weights
            var weightedWithBoundaryICalssification = CurveLib.TriangleAverages(mesh, model.Weights);

            var allTriangleWeights = CurveLib.EvaluatePolynomials(weightedWithBoundaryICalssification);

            // prepare the target directions for the selected faces
            var targetDirections = new List<Vector3d>();
            var targetWeights = new List<double>();
            var z = Vector3d.AxisZ;

            // Removed ids and flat faces add no target.
            foreach (var tid in triangleIds) {
                if (mesh.IsTriangle(tid)) {
                    var currTriNormal = mesh.GetTriNormal(tid);
                    currTriNormal.Normalize();

                    var directionToZ = z - currTriNormal.Dot(z) * currTriNormal;
                    if (directionToZ.LengthSquared < 1e-12) continue; // skip degenerate case

                    directionToZ.Normalize();

                    var weighting = weightedWithBoundaryICalssification[tid] > 1e-12 ? allTriangleWeights[tid].Height / weightedWithBoundaryICalssification[tid] : 0.0;
                    var target = weighting * directionToZ;
                    targetDirections.Add(target);
                    targetWeights.Add(1.0);
                }
            }

            // Smooth the target directions over the mesh
            var binDirections = MeshSolver.RelaxVectorField(mesh, targetDirections, triangleIds, targetWeights, smoothScale, true);

            // Near-zero relaxed vectors are left as they are rather than normalized. The weighting
            // uses index i as the triangle id.
            for (int i = 0; i < binDirections.Count; i++) {
                var direction_v = binDirections[i];
                if (direction_v.LengthSquared < 1e-12) continue;

                direction_v.Normalize();

                var weighting = weightedWithBoundaryICalssification[i] > 1e-12 ? allTriangleWeights[i].Height / weightedWithBoundaryICalssification[i] : 0.0;
                binDirections[i] = weighting * direction_v;
            }

            // Returns the targets in order of the accepted ids, and the reweighted relaxed field.
            return (targetDirections, binDirections);
        }


        /// <summary>
        /// Finds triangles whose direction points downwards or runs sideways along the z-axis.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="directions"></param>
        /// <param name="angleThreshold"></param>
        /// <returns></returns>
        public static List<int> FindAlignedTriangles(
            DMesh3 mesh, List<Vector3d> directions, double angleThreshold = 45.0) {
            // A face is flagged when its direction points within angleThreshold of -Z or runs
            // sideways. Faces with a zero normal, a zero direction or a direction parallel to the
            // normal are skipped and never flagged.
            var targetAxis = Vector3d.AxisZ;
            var result = new List<int>();

            for (int tid = 0; tid < mesh.TriangleCount; tid++) {
                if (!mesh.IsTriangle(tid)) continue;

                var normal = mesh.GetTriNormal(tid);
                if (normal.LengthSquared < 1e-20) continue;
                normal.Normalize();

                var direction_v = directions[tid];
                if (direction_v.LengthSquared < 1e-20) continue;
                direction_v.Normalize();

                // With 45, a direction more than 135 degrees from +Z counts as pointing down.
                bool pointsDown = Math.Acos(Math.Clamp(Vector3d.Dot(direction_v, targetAxis), -1.0, 1.0)) * MathUtil.Rad2Deg > 180.0 - angleThreshold;

                // The cross product of normal and direction is tested against plus and minus Z.
                // For normal (1,0,0) and a horizontal direction (0,1,0) it gives (0,0,1) at 0
                // degrees, so the face is flagged.
                var side = Vector3d.Cross(normal, direction_v);
                if (side.LengthSquared < 1e-20) continue;
                side.Normalize();

                double sideAngle = Math.Acos(Math.Clamp(Vector3d.Dot(side, targetAxis), -1.0, 1.0)) * MathUtil.Rad2Deg;
                bool sideAligned = sideAngle < angleThreshold || sideAngle > 180.0 - angleThreshold;

                // With bool operands, the single | gives the same result as || here, since both
                // flags are already computed.
                if (pointsDown | sideAligned) {
                    result.Add(tid);
                }
            }

            return result;
        }


        /// <summary>
        /// Negates direction vectors at the given triangles.
        /// </summary>
        /// <param name="allVisDirections"></param>
        /// <param name="faultyTriangles"></param>
        /// <returns></returns>
        public static List<Vector3d> NegateVectors(
            List<Vector3d> allVisDirections, List<int> faultyTriangles) {

            // Works on a copy. Ids outside the list and near-zero vectors are left as they are,
            // and an id listed twice is negated twice, which restores it.
            var result = new List<Vector3d>(allVisDirections);
            foreach (var tid in faultyTriangles) {
                if (tid >= 0 && tid < result.Count) {
                    var direction = result[tid];
                    if (!(direction.LengthSquared < 1e-20)) {
                        result[tid] = -direction;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Identifies faulty triangles based on angle threshold.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="angleThreshold"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public static List<int> FindTrianglesAboveAngle(
            DMesh3 mesh, double angleThreshold, List<Vector3d> direction) {
            // The test is strict and measured from +Z. With 45, a direction (1,0,2) at about 27
            // degrees is not listed, while (1,0,0.9) at about 48 degrees is.
            var targetAxis = Vector3d.AxisZ;
            var faultyTriangles = new List<int>();

            for (int tid = 0; tid < mesh.TriangleCount; tid++) {
                if (!mesh.IsTriangle(tid)) continue;

                var direction_v = direction[tid];
                // Zero directions are skipped, so flat faces with a zero direction are never
                // listed.
                if (direction_v.LengthSquared < 1e-20) continue;

                direction_v.Normalize();

                double angle = Math.Acos(Math.Clamp(Vector3d.Dot(direction_v, targetAxis), -1.0, 1.0)) * MathUtil.Rad2Deg;

                if (angle > angleThreshold) {
                    faultyTriangles.Add(tid);
                }
            }

            return faultyTriangles;
        }


        /// <summary>
        /// Re-smooths the given triangles, keeping all other triangles as constraints.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="directions"></param>
        /// <param name="triangleIds"></param>
        /// <returns></returns>
        public static List<Vector3d> SmoothVectors(
            DMesh3 mesh, List<Vector3d> directions, List<int> triangleIds) {

            // Listed faces are the unknowns, and every other index below directions.Count is a
            // fixed target with weight 1.0.
            double smooth_scale = 1.0;

            var excluded = new HashSet<int>(triangleIds ?? Enumerable.Empty<int>());

            // Get triangle indices that are NOT in 'excluded'
            var included = Enumerable.Range(0, directions.Count)
                .Where(i => !excluded.Contains(i)).ToList();
            // Nothing is solved when every index is listed or none is; a null list counts as none.
            // In both cases the input comes back as a new list.
            if (included.Count == 0) return new List<Vector3d>(directions);
            if (excluded.Count == 0) return new List<Vector3d>(directions);

            var targetsInc = included.Select(i => directions[i]).ToList();

            var weightsInc = Enumerable.Repeat(1.0, included.Count).ToList();

            return MeshSolver.RelaxVectorField(
                mesh,
                targetsInc,
                included,
                weightsInc,
                smooth_scale,
                true);
        }


        /// <summary>
        /// Normalizes the directions and scales them by the boundary classification weights.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="faceFeildDirection"></param>
        /// <returns></returns>
        public static List<Vector3d> NormalizeByArea(MeshModel.MeshSession model, List<Vector3d> faceFeildDirection) {
            // Each entry becomes its unit vector times the same per-face weighting used in
            // ComputeFieldDirections, so the input must be indexed by triangle id. Near-zero
            // entries and faces with weighting 0 come out as zero, and the output is as long as
            // the input.
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            var areas = new List<double>(model.Weights);
            var weightedWithBoundaryediClassification = CurveLib.TriangleAverages(mesh, areas);
            var allTriangleWeights = CurveLib.EvaluatePolynomials(weightedWithBoundaryediClassification);
            var directionF = new List<Vector3d>(faceFeildDirection.Count);

            // Collecting the direction field values with boundary classification weighting
            for (int i = 0; i < faceFeildDirection.Count; i++) {
                var direction_v = faceFeildDirection[i];
                if (direction_v.LengthSquared < 1e-20) {
                    directionF.Add(Vector3d.Zero);
                    continue;
                }

                direction_v.Normalize();
                double weighting = weightedWithBoundaryediClassification[i] > 1e-12 ? allTriangleWeights[i].Height / weightedWithBoundaryediClassification[i] : 0.0;
                directionF.Add(weighting * direction_v);
            }

            return directionF;
        }


        /// <summary>
        /// Replaces the directions at the given triangles with the replacement directions.
        /// </summary>
        /// <param name="directions"></param>
        /// <param name="replacements"></param>
        /// <param name="triangleIds"></param>
        /// <returns></returns>
        public static List<Vector3d> ReplaceAtIndices(
            List<Vector3d> directions, List<Vector3d> replacements, List<int> triangleIds) {

            // replacements is read at the triangle id itself, not by position in triangleIds, so
            // it must be at least as long as the largest listed id. Ids out of range of directions
            // are skipped.
            var result = new List<Vector3d>(directions);
            foreach (var tid in triangleIds) {
                if (tid >= 0 && tid < result.Count) {
                    result[tid] = replacements[tid];
                }
            }
            return result;
        }


        /// <summary>
        /// Removes seeds that repeat the vertex and kind of an earlier seed.
        /// </summary>
        /// <param name="model"></param>
        public static void RemoveDuplicateLayers(MeshModel.MeshSession model) {
            // Only seeds with exactly one vertex are compared, and the later seed of each matching
            // pair is marked. The earliest seed with a given vertex and kind survives: kinds
            // [0,1,0] all at vertex 7 remove index 2 only.
            var duplicates = new HashSet<int>();
            for (int first = 0; first < model.TileVertexVertices.Count; first++) {
                for (int second = first + 1; second < model.TileVertexVertices.Count; second++) {
                    List<int> firstVertices = model.TileVertexVertices[first];
                    List<int> secondVertices = model.TileVertexVertices[second];
                    bool firstSingle = firstVertices != null && firstVertices.Count == 1;
                    bool secondSingle = secondVertices != null && secondVertices.Count == 1;
                    if (firstSingle && secondSingle) {
                        bool sameVertex = firstVertices[0] == secondVertices[0];
                        bool sameKind = model.DisjointSetData[first] == model.DisjointSetData[second];
                        if (sameVertex & sameKind) {
                            duplicates.Add(second);
                        }
                    }
                }
            }

            if (duplicates.Count == 0) {
                return;
            }

            // Removing from the highest index down keeps the lower indices valid. All nine lists
            // lose the same index, so they stay aligned.
            foreach (int idx in duplicates.OrderByDescending(idx => idx)) {
                model.DisjointSetData.RemoveAt(idx);
                model.DisjointSetPolylines.RemoveAt(idx);
                model.Tiles.RemoveAt(idx);
                model.TileVertexVertices.RemoveAt(idx);
                model.TileFaceVertices.RemoveAt(idx);
                model.TileEdgeVertices.RemoveAt(idx);
                model.TileEdgesPlanar.RemoveAt(idx);
                model.TileVerticesPlanar.RemoveAt(idx);
                model.TileAreas.RemoveAt(idx);
            }
        }


        /// <summary>
        /// Removes vertices that are shared between the extra vertex lists of two seeds.
        /// </summary>
        /// <param name="model"></param>
        public static void RemoveSharedVertices(MeshModel.MeshSession model) {
            // Each pair drops its common vertices from both lists, and later pairs see the reduced
            // lists. A vertex in lists 0, 1 and 2 leaves lists 0 and 1 on pair (0,1) and then
            // stays in list 2.
            for (int first = 0; first < model.TileEdgeVertices.Count; first++) {
                for (int second = first + 1; second < model.TileEdgeVertices.Count; second++) {
                    List<int> shared = model.TileEdgeVertices[first].Intersect(model.TileEdgeVertices[second]).ToList();
                    if (shared.Count > 0) {
                        model.TileEdgeVertices[first] = model.TileEdgeVertices[first].Except(shared).ToList();
                        model.TileEdgeVertices[second] = model.TileEdgeVertices[second].Except(shared).ToList();
                    }
                }
            }
        }


        /// <summary>
        /// Stores the distinct extra vertices of all seeds.
        /// </summary>
        /// <param name="model"></param>
        public static void SetDistinctVertices(MeshModel.MeshSession model) {
            if (model == null) {
                throw new ArgumentNullException(StringTable.CachedText194());
            }

            // Null vertex lists count as empty, and Distinct keeps the first occurrence of each id
            // in seed order.
            model.CardOriginalIndices = model.TileEdgeVertices
                .SelectMany(vids => vids ?? Enumerable.Empty<int>())
                .Distinct()
                .ToList();
        }


        /// <summary>
        /// Drops triangles shared by two seeds from a seed unless one of its boundary edges lies on that seed's vertices.
        /// </summary>
        /// <param name="model"></param>
        public static void TrimBoundaryTriangles(MeshModel.MeshSession model) {
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            // Removals are gathered for all pairs before any list changes, so every pair is
            // compared against the original triangle lists.
            var toRemove = new Dictionary<int, HashSet<int>>();
            for (int s = 0; s < model.DisjointSetPolylines.Count; s++) {
                toRemove[s] = new HashSet<int>();
            }

            for (int first = 0; first < model.DisjointSetPolylines.Count; first++) {
                for (int second = first + 1; second < model.DisjointSetPolylines.Count; second++) {
                    List<int> shared = model.DisjointSetPolylines[first].Intersect(model.DisjointSetPolylines[second]).ToList();
                    if (shared.Count == 0) continue;

                    var firstVertices = new HashSet<int>(model.TileVertexVertices[first]);
                    var secondVertices = new HashSet<int>(model.TileVertexVertices[second]);

                    // For each shared face, each seed of the pair marks it for removal unless some
                    // edge of the face has both ends among that seed's vertices. FindEdge must
                    // also report that edge as a mesh boundary edge.
                    foreach (int tid in shared) {
                        Index3i tri = mesh.GetTriangle(tid);

                        bool firstOnBoundary = false;
                        for (int k = 0; k < 3 && !firstOnBoundary; k++) {
                            int va = tri[k], vb = tri[(k + 1) % 3];
                            if (firstVertices.Contains(va) && firstVertices.Contains(vb)) {
                                int eid = mesh.FindEdge(va, vb);
                                if (eid >= 0 && mesh.IsBoundaryEdge(eid)) firstOnBoundary = true;
                            }
                        }

                        bool secondOnBoundary = false;
                        for (int k = 0; k < 3 && !secondOnBoundary; k++) {
                            int va = tri[k], vb = tri[(k + 1) % 3];
                            if (secondVertices.Contains(va) && secondVertices.Contains(vb)) {
                                int eid = mesh.FindEdge(va, vb);
                                if (eid >= 0 && mesh.IsBoundaryEdge(eid)) secondOnBoundary = true;
                            }
                        }

                        if (!firstOnBoundary) toRemove[first].Add(tid);
                        if (!secondOnBoundary) toRemove[second].Add(tid);
                    }
                }
            }

            // Triangles and directions are filtered together by position. This keeps each seed's
            // two lists the same length, as the count check in CollectNormalizedVectors requires.
            for (int s = 0; s < model.DisjointSetPolylines.Count; s++) {
                if (toRemove[s].Count == 0) continue;

                var keptTriangles = new List<int>();
                var keptDirections = new List<Vector3d>();
                for (int k = 0; k < model.DisjointSetPolylines[s].Count; k++) {
                    int tid = model.DisjointSetPolylines[s][k];
                    if (!toRemove[s].Contains(tid)) {
                        keptTriangles.Add(tid);
                        keptDirections.Add(model.Tiles[s][k]);
                    }
                }
                model.DisjointSetPolylines[s] = keptTriangles;
                model.Tiles[s] = keptDirections;
            }
        }


        /// <summary>
        /// Collects the normalized seed directions and relaxes them over the mesh.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static List<Vector3d> CollectNormalizedVectors(MeshModel.MeshSession model) {
            var mesh = new DMesh3(model.Mesh, false, true, true, true);
            var directions = new List<Vector3d>();
            var triangleIds = new List<int>();
            var weights = new List<double>();

            // Seeds are flattened in order, each triangle paired with its own direction. A
            // triangle shared by two seeds appears twice as a target.
            for (int s = 0; s < model.DisjointSetPolylines.Count; s++) {
                List<int> tris = model.DisjointSetPolylines[s];
                List<Vector3d> dirs = model.Tiles[s];
                if (tris.Count != dirs.Count) {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedText189()}{s}{StringTable.CachedText190()}{tris.Count}{StringTable.CachedText191()}{StringTable.CachedText192()}{s}{StringTable.CachedText190()}{dirs.Count}{StringTable.CachedText193()}");
                }
                for (int k = 0; k < tris.Count; k++) {
                    directions.Add(dirs[k]);
                    triangleIds.Add(tris[k]);
                }
            }

            // With no seed triangles there is nothing to relax from, so the method throws rather
            // than return an empty field.
            if (directions.Count == 0 || triangleIds.Count == 0) {
                throw new InvalidOperationException(StringTable.CachedText195());
            }

            // Every target is rescaled to unit length and given weight 1.0, so seed directions act
            // equally in the relaxation whatever their stored length.
            for (int i = 0; i < directions.Count; i++) {
                var direction_v = directions[i];
                direction_v.Normalize();
                directions[i] = direction_v;
                weights.Add(1.0);
            }

            return MeshSolver.RelaxVectorField(mesh, directions, triangleIds, weights, 1.0, true);
        }
    }
