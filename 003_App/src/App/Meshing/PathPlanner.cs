/*
 * Turns the boundary loops of a mesh session into strips of triangles, each triangle paired with a
 * unit direction, and stores them in the session's parallel strip lists. GenerateFillPaths and
 * GenerateContourPaths classify boundary triangles by how their boundary edge sits against world
 * +Z (contour also consults VentNormals), split each loop into runs of like triangles through
 * AddLoopSegment and RotateToLargestGap, and pass each run's vertex chain to AddOffsetStrip or
 * AddInwardStrip with a width derived from mesh size. Every Add* method appends one entry each to
 * TileFaceVertices, TileVertexVertices, DisjointSetPolylines, Tiles, DisjointSetData and
 * TileEdgesPlanar, so index s names the same strip in all of them. AddAllStrips replays saved
 * paths using widths read from TileAreas, and ApplyRegionFilters recomputes the per-strip
 * boundary-vertex lists from those parallel lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g4;

namespace App.Meshing
{

    public class PathPlanner
    {

        /// <summary>
        /// Classifies boundary triangles from geometry against +Z alone, then builds offset (type
        /// 0) and inward (type 1) strips. Unlike GenerateContourPaths it does not reset the
        /// session's strip lists, so its strips are appended after any already present, and those
        /// lists, session.Loops and session.Spacing must already be set because the strip builders
        /// add to them.
        /// </summary>
        public static void GenerateFillPaths(MeshModel.MeshSession session, double angleThreshold = 45.0)
        {
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            Vector3d up = new Vector3d(0, 0, 1);
            // The code treats these three results as parallel per loop: for loop l, entry e of the
            // triangle list and entry e of the line list describe the same boundary edge, and the
            // vertex list gives the loop's vertex order that AddLoopSegment later sorts by.
            List<List<int>> loopTriangles = CurveLib.PolylineTools.GetBoundaryLoopTriangles(mesh);
            List<List<Line3d>> loopLines = CurveLib.PolylineTools.GetBoundaryEdgeLoopLines(mesh);
            List<List<int>> loopVertices = CurveLib.PolylineTools.GetMeshBoundaryLoops(mesh);
            List<List<int>> groups = new List<List<int>>();
            List<List<int>> segmentVertices = new List<List<int>>();
            List<int> segmentTypes = new List<int>();
            
            for (int loop = 0; loop < loopTriangles.Count; loop++)
            {
                List<int> triangles = loopTriangles[loop];
                List<Line3d> lines = loopLines[loop];
                List<int> vertices = loopVertices[loop];
                // Edge indices are grouped by owning triangle because one triangle can own several
                // boundary edges, for example at a corner of the boundary; each triangle is then
                // classified once from all of its edges.
                Dictionary<int, List<int>> edgesByTriangle = new Dictionary<int, List<int>>();
                for (int e = 0; e < triangles.Count; e++)
                {
                    int tri = triangles[e];
                    if (!edgesByTriangle.ContainsKey(tri))
                    {
                        edgesByTriangle[tri] = new List<int>();
                    }
                    edgesByTriangle[tri].Add(e);
                }
                List<int> uniqueTriangles = new List<int>();
                List<int> types = new List<int>();
                // uniqueTriangles and types are filled in the dictionary's enumeration order, and
                // the run splitting below treats that order as the order of triangles around the
                // loop.
                foreach (var entry in edgesByTriangle)
                {
                    int tri = entry.Key;
                    List<int> edges = entry.Value;
                    HashSet<int> classes = new HashSet<int>();
                    foreach (int edge in edges)
                    {
                        Line3d line = lines[edge];
                        Vector3d direction = line.Direction;
                        Vector3d centroid = mesh.GetTriCentroid(tri);
                        // Unit vector in the surface from the triangle's centroid to the nearest
                        // point of the boundary edge, so it points out across the boundary.
                        Vector3d toEdge = (GeometryExtensions.GetClosestPointOnSegment(line, centroid) - centroid).Normalized;
                        direction.Normalize();
                        // Both slopes are elevation angles in degrees in [-90, 90]: 90 minus the
                        // angle to +Z. A vector straight up gives 90, a horizontal one 0, one
                        // straight down -90.
                        double edgeSlope = 90 - Vector3d.AngleD(toEdge, up);
                        double lineSlope = 90 - Vector3d.AngleD(direction, up);
                        // Codes: -2 means the edge itself is steeper than the threshold; otherwise
                        // 0 means the boundary lies above the triangle, 1 below it, and -1 neither
                        // clearly. Example with threshold 45: edge direction (1, 0, 0.2) has
                        // lineSlope about 11.3 so it qualifies, and toEdge (0, 0.5, 0.866) is 30
                        // degrees from +Z, so edgeSlope is 60 and the type is 0.
                        int type = -2;
                        if (Math.Abs(lineSlope) <= angleThreshold)
                        {
                            if (edgeSlope >= angleThreshold)
                            {
                                type = 0;
                            }
                            else if (edgeSlope <= -angleThreshold)
                            {
                                type = 1;
                            }
                            else
                            {
                                type = -1;
                            }
                        }
                        classes.Add(type);
                    }
                    int triType;
                    // A triangle whose edges all give the same code keeps it (which may be -2);
                    // any disagreement between its edges makes it ambiguous, -1.
                    if (classes.Count == 1)
                    {
                        triType = classes.First();
                    }
                    else
                    {
                        triType = -1;
                    }
                    uniqueTriangles.Add(tri);
                    types.Add(triType);
                }
                triangles = uniqueTriangles;
                // The list is rotated so index 0 starts a run that gets discarded (-1, or -2 if
                // there is no -1), so a run of 0 or 1 that wraps past the list's end is not cut
                // into two segments. Example: [0,0,-1,1,1,0] rotates by 2 to [-1,1,1,0,0,0],
                // giving one run of three 0s instead of runs of two and one.
                int start = types.FindIndex(x => x == -1);
                if (start < 0)
                {
                    start = types.FindIndex(x => x == -2);
                }
                // start == 0 needs no rotation, and start < 0 means every triangle is 0 or 1, so
                // the list is used as it is.
                if (start > 0)
                {
                    types = types.Skip(start).Concat(types.Take(start)).ToList();
                    triangles = triangles.Skip(start).Concat(triangles.Take(start)).ToList();
                    lines = lines.Skip(start).Concat(lines.Take(start)).ToList();
                }
                // Consecutive triangles with equal type form one run; when the type changes the
                // finished run is flushed through AddLoopSegment (which drops negative types) and
                // a new run begins with the current triangle.
                List<int> run = new List<int>();
                int runType = types[0];
                for (int idx = 0; idx < triangles.Count; idx++)
                {
                    int current = types[idx];
                    if (current == runType)
                    {
                        run.Add(triangles[idx]);
                    }
                    else
                    {
                        AddLoopSegment(mesh, run, vertices, groups, segmentVertices, segmentTypes, runType);
                        run.Clear();
                        run.Add(triangles[idx]);
                        runType = current;
                    }
                }
                // Flushes the last run, which the loop above never flushes because no type change
                // follows it.
                AddLoopSegment(mesh, run, vertices, groups, segmentVertices, segmentTypes, runType);
            }
            
            AxisAlignedBox3d bounds = mesh.CachedBounds;
            // Estimates a typical edge length as the bounding-box diagonal over the square root of
            // the triangle count; the strip width is twice that. Example: diagonal 100 and 400
            // triangles give averageEdge 5 and width 10.
            double averageEdge = bounds.DiagonalLength / Math.Sqrt(mesh.TriangleCount);
            double width = 2 * averageEdge;
            // The width is kept on the session as Factor, and the same value is passed to each
            // strip built below.
            session.Factor = width;
            for (int s = 0; s < segmentVertices.Count; s++)
            {
                List<int> segment = segmentVertices[s];
                int segmentType = segmentTypes[s];
                // Runs that touch fewer than two loop vertices cannot form a polyline and are
                // skipped; only types 0 and 1 reach this list because AddLoopSegment rejects
                // negative types.
                if (segment != null && segment.Count >= 2)
                {
                    List<Vector3d> points = segment.Select(v => mesh.GetVertex(v)).ToList();
                    if (segmentType == 0)
                    {
                        AddOffsetStrip(session, points, width);
                        // One width is recorded per strip built, in build order; AddAllStrips
                        // later reads these back by a running index, so their order must match the
                        // order of the paths it is given.
                        session.TileAreas.Add(width);
                    }
                    else if (segmentType == 1)
                    {
                        AddInwardStrip(session, points, width);
                        session.TileAreas.Add(width);
                    }
                }
            }
            session.TileVertexVertices = new List<List<int>>();
            // TileVertexVertices now holds the loop-ordered segment vertex lists instead of the
            // sorted curve-vertex lists the strip builders appended, so entry s is segment s.
            session.TileVertexVertices = segmentVertices;
            // Every vertex id that appears in any of the session's loops.
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            List<List<int>> filteredVertices = new List<List<int>>();
            List<bool> loopFlags = new List<bool>();
            // For each strip, types 0, 1 and 3 whose curve touched a loop (TileEdgesPlanar) keep
            // only their loop vertices; every other strip gets an empty list and false, so both
            // output lists keep one entry per strip. TileVertexVertices needs at least
            // DisjointSetData.Count entries, or the indexing throws ArgumentOutOfRangeException.
            for (int s = 0; s < session.DisjointSetData.Count; s++)
            {
                int stripType = session.DisjointSetData[s];
                List<int> stripVertices = session.TileVertexVertices[s];
                if ((stripType == 0 || stripType == 1 || stripType == 3)
                    && stripVertices != null && session.TileEdgesPlanar[s])
                {
                    stripVertices = stripVertices.Where(v => loopSet.Contains(v)).ToList();
                    filteredVertices.Add(stripVertices);
                    loopFlags.Add(true);
                }
                else
                {
                    filteredVertices.Add(new List<int>());
                    loopFlags.Add(false);
                }
            }
            session.TileVerticesPlanar = loopFlags;
            session.TileEdgeVertices = filteredVertices;
        }
        
        /// <summary>
        /// Returns a subset of a cyclic vertex order, starting right after its largest forward
        /// jump, so a segment that wraps past the start of the order comes out contiguous. Example:
        /// order 0..9 and loop [0,1,2,8,9] have gaps 1,1,6,1,1; the largest, 6, follows index 2, so
        /// the result is [8,9,0,1,2].
        /// </summary>
        private static List<int> RotateToLargestGap(List<int> loop, List<int> order)
        {
            if (loop == null || loop.Count == 0)
            {
                return loop;
            }
            // Maps each vertex id to its position in order; if an id appears twice, its last
            // position wins. Every element of loop must be in order, or the lookup below throws
            // KeyNotFoundException.
            Dictionary<int, int> positionOf = new Dictionary<int, int>();
            for (int i = 0; i < order.Count; i++)
            {
                positionOf[order[i]] = i;
            }
            int startOffset = 0;
            int largestGap = -1;
            for (int i = 0; i < loop.Count; i++)
            {
                int position = positionOf[loop[i]];
                // Forward distance in the cyclic order from this vertex to the next one in loop;
                // adding order.Count before the modulus keeps it non-negative, so the wrap from
                // the last element back to the first is measured forward.
                int gap = (positionOf[loop[(i + 1) % loop.Count]] - position + order.Count) % order.Count;
                // The strict comparison keeps the first of several equal gaps. When loop equals
                // order every gap is 1, so the first one wins and the result is the loop shifted
                // by one: [a,b,c] becomes [b,c,a]. A single-element loop has gap 0 and comes back
                // unchanged.
                if (gap > largestGap)
                {
                    largestGap = gap;
                    startOffset = (i + 1) % loop.Count;
                }
            }
            // With no rotation the same list instance is returned; otherwise a new list is built.
            if (startOffset == 0)
            {
                return loop;
            }
            return Enumerable.Range(0, loop.Count).Select(x => loop[(startOffset + x) % loop.Count]).ToList();
        }
        /// <summary>
        /// Turns one run of same-type triangles into an ordered chain of the loop's vertices and
        /// appends it, with its type, to the parallel segment lists. Empty runs and negative types
        /// (-1 ambiguous, -2 steep) add nothing.
        /// </summary>
        private static void AddLoopSegment(DMesh3 mesh, List<int> run, List<int> loopVertices, List<List<int>> groups, List<List<int>> segmentVertices, List<int> segmentTypes, int runType)
        {
            if (run.Count == 0 || runType < 0)
            {
                return;
            }
            // A copy is stored because callers clear and reuse the run list right after this call.
            groups.Add(new List<int>(run));
            HashSet<int> loopSet = new HashSet<int>(loopVertices);
            HashSet<int> groupVertices = new HashSet<int>();
            // Only the corners of run triangles that lie on this loop are collected; interior
            // vertices of those triangles are left out.
            foreach (int tid in run)
            {
                Index3i tri = mesh.GetTriangle(tid);
                if (loopSet.Contains(tri.a))
                {
                    groupVertices.Add(tri.a);
                }
                if (loopSet.Contains(tri.b))
                {
                    groupVertices.Add(tri.b);
                }
                if (loopSet.Contains(tri.c))
                {
                    groupVertices.Add(tri.c);
                }
            }
            // Where keeps the loop's own vertex order, and the rotation then moves the largest
            // jump to the boundary of the list. For example, a run covering the loop's last and
            // first vertices comes out as [last, first] rather than [first, last].
            List<int> ordered = loopVertices.Where(x => groupVertices.Contains(x)).ToList();
            ordered = RotateToLargestGap(ordered, loopVertices);
            // segmentVertices and segmentTypes grow together, so entry s of one belongs to entry s
            // of the other.
            segmentVertices.Add(ordered);
            segmentTypes.Add(runType);
        }
        /// <summary>
        /// Like GenerateFillPaths, but it first resets all the session's strip lists, reads
        /// session.Mesh directly, uses VentNormals (indexed by triangle id) to settle ambiguous
        /// triangles, and turns a loop whose triangles are all offset or all inward into one strip
        /// along the whole loop.
        /// </summary>
        public static void GenerateContourPaths(MeshModel.MeshSession session, double angleThreshold = 45.0)
        {
            // VentNormals is required; without it the method throws InvalidOperationException with
            // a message taken from the string table.
            if (session.VentNormals == null || session.VentNormals.Count == 0)
            {
                throw new InvalidOperationException(App.Text.StringTable.CachedText163());
            }
            DMesh3 mesh = session.Mesh;
            Vector3d up = new Vector3d(0, 0, 1);
            
            // Indexed by triangle id, and read only in the ambiguity pass below.
            List<Vector3d> triangleNormals = CurveLib.PolylineTools.GetTriangleNormals(mesh);
            List<List<int>> loopTriangles = CurveLib.PolylineTools.GetBoundaryLoopTriangles(mesh);
            List<List<Line3d>> loopLines = CurveLib.PolylineTools.GetBoundaryEdgeLoopLines(mesh);
            List<List<int>> loopVertices = CurveLib.PolylineTools.GetMeshBoundaryLoops(mesh);
            // These resets make each call replace any earlier strips; TileAreas is cleared too, so
            // the widths added below start again at index 0.
            session.DisjointSetPolylines = new List<List<int>>();
            session.Tiles = new List<List<Vector3d>>();
            session.TileVertexVertices = new List<List<int>>();
            session.TileFaceVertices = new List<List<int>>();
            session.DisjointSetData = new List<int>();
            session.TileAreas = new List<double>();
            session.TileEdgesPlanar = new List<bool>();
            session.TileVerticesPlanar = new List<bool>();
            session.TileEdgeVertices = new List<List<int>>();
            
            List<List<int>> groups = new List<List<int>>();
            List<List<int>> segmentVertices = new List<List<int>>();
            List<int> segmentTypes = new List<int>();
            for (int loop = 0; loop < loopTriangles.Count; loop++)
            {
                List<int> triangles = loopTriangles[loop];
                List<Line3d> lines = loopLines[loop];
                List<int> vertices = loopVertices[loop];
                // Loops with no triangles contribute no segments.
                if (triangles != null && triangles.Count != 0)
                {
                    Dictionary<int, List<int>> edgesByTriangle = new Dictionary<int, List<int>>();
                    for (int e = 0; e < triangles.Count; e++)
                    {
                        int tri = triangles[e];
                        List<int> edges;
                        if (!edgesByTriangle.TryGetValue(tri, out edges))
                        {
                            edges = new List<int>();
                            edgesByTriangle[tri] = edges;
                        }
                        edges.Add(e);
                    }
                    List<int> uniqueTriangles = new List<int>();
                    List<Line3d> firstLines = new List<Line3d>();
                    List<int> types = new List<int>();
                    foreach (KeyValuePair<int, List<int>> entry in edgesByTriangle)
                    {
                        int tri = entry.Key;
                        List<int> edges = entry.Value;
                        int firstEdge = edges[0];
                        uniqueTriangles.Add(tri);
                        firstLines.Add(lines[firstEdge]);
                        HashSet<int> classes = new HashSet<int>();
                        foreach (int edge in edges)
                        {
                            Line3d line = lines[edge];
                            Vector3d direction = line.Direction;
                            // Near-zero vectors are left as they are, not normalized, here and in
                            // the checks below.
                            if (direction.Length > 1e-12) direction.Normalize();
                            Vector3d centroid = mesh.GetTriCentroid(tri);
                            Vector3d toEdge = GeometryExtensions.GetClosestPointOnSegment(line, centroid) - centroid;
                            if (toEdge.Length > 1e-12) toEdge.Normalize();
                            double edgeSlope = 90 - Vector3d.AngleD(toEdge, up);
                            double lineSlope = 90 - Vector3d.AngleD(direction, up);
                            int type = -2;
                            if (Math.Abs(lineSlope) <= angleThreshold)
                            {
                                if (edgeSlope >= angleThreshold) type = 0;
                                else if (edgeSlope <= -angleThreshold) type = 1;
                                else type = -1;
                            }
                            classes.Add(type);
                        }
                        // Same rule as in GenerateFillPaths: all edges agree or the triangle is
                        // ambiguous.
                        int triType = (classes.Count == 1) ? classes.First() : -1;
                        types.Add(triType);
                    }
                    triangles = uniqueTriangles;
                    lines = firstLines;
                    // Second pass over ambiguous (-1) triangles only; steep (-2) triangles keep
                    // their type.
                    for (int idx = 0; idx < triangles.Count; idx++)
                    {
                        if (types[idx] == -1)
                        {
                            int tri = triangles[idx];
                            List<int> edges;
                            if (edgesByTriangle.TryGetValue(tri, out edges) && edges.Count != 0)
                            {
                                // side stays null until an edge gives a clear answer; a later edge
                                // giving the other answer clears it and ends the scan, so the
                                // triangle stays -1.
                                int? side = null;
                                foreach (int edge in edges)
                                {
                                    // Reads the per-edge line list of this loop, because lines now
                                    // holds one line per triangle and edge indices refer to the
                                    // original per-edge list.
                                    Line3d line = loopLines[loop][edge];
                                    Vector3d centroid = mesh.GetTriCentroid(tri);
                                    Vector3d closest = GeometryExtensions.GetClosestPointOnSegment(line, centroid);
                                    Vector3d direction = line.Direction;
                                    // An edge is skipped if its direction, the triangle normal,
                                    // their cross product or the vent normal is near zero, since
                                    // none of these can be given a direction.
                                    if (direction.Length < 1e-12) continue;
                                    direction.Normalize();
                                    Vector3d normal = triangleNormals[tri];
                                    if (normal.Length < 1e-12) continue;
                                    normal.Normalize();
                                    // The cross product of edge direction and triangle normal lies
                                    // in the triangle's plane and is perpendicular to the edge.
                                    Vector3d binormal = Vector3d.Cross(direction, normal);
                                    if (binormal.Length < 1e-12) continue;
                                    binormal.Normalize();
                                    Vector3d toEdge = closest - centroid;
                                    if (toEdge.Length > 1e-12) toEdge.Normalize();
                                    // Both vectors come from the binormal, oriented toward or away
                                    // from the edge by the centroid's position, so they stay in
                                    // the triangle's plane even when the centroid-to-edge vector
                                    // does not.
                                    Vector3d towardEdge = binormal;
                                    if (Vector3d.Dot(towardEdge, toEdge) < 0) towardEdge = -towardEdge;
                                    Vector3d fromEdge = centroid - closest;
                                    if (fromEdge.Length > 1e-12) fromEdge.Normalize();
                                    Vector3d awayFromEdge = binormal;
                                    if (Vector3d.Dot(awayFromEdge, fromEdge) < 0) awayFromEdge = -awayFromEdge;
                                    // VentNormals is read by triangle id, so it needs an entry for
                                    // every boundary triangle id.
                                    Vector3d reference = session.VentNormals[tri];
                                    if (reference.Length < 1e-12) continue;
                                    reference.Normalize();
                                    double towardAngle = Vector3d.AngleD(reference, towardEdge);
                                    double awayAngle = Vector3d.AngleD(reference, awayFromEdge);
                                    // A side is picked only when exactly one of the two opposite
                                    // directions lies within the threshold of the vent normal.
                                    // Example with threshold 45: a vent normal 30 degrees from
                                    // towardEdge is 150 degrees from awayFromEdge, so the
                                    // candidate is 0.
                                    bool towardMatch = (towardAngle <= angleThreshold);
                                    bool awayMatch = (awayAngle <= angleThreshold);
                                    int? candidate = null;
                                    if (towardMatch && !awayMatch) candidate = 0;
                                    else if (awayMatch && !towardMatch) candidate = 1;
                                    if (candidate != null)
                                    {
                                        if (!side.HasValue) side = candidate.Value;
                                        else if (side.Value != candidate.Value) { side = null; break; }
                                    }
                                }
                                // Triangles with an agreed side become 0 or 1; all others stay -1
                                // and are later dropped as runs.
                                types[idx] = side.HasValue ? side.Value : -1;
                            }
                        }
                    }
                    // These two flags decide whether the loop becomes one whole-loop strip or is
                    // split into runs.
                    bool hasOffset = types.Any(x => x == 0);
                    bool hasInward = types.Any(x => x == 1);
                    if (hasOffset || hasInward)
                    {
                        if (hasOffset && !hasInward)
                        {
                            // With only offset triangles, the entire loop becomes a single type-0
                            // segment, including any -1 or -2 triangles. Passing the loop as both
                            // arguments returns it shifted by one, so its first vertex moves to
                            // the end.
                            if (vertices != null && vertices.Count >= 2)
                            {
                                List<int> rotated = RotateToLargestGap(new List<int>(vertices), vertices);
                                segmentVertices.Add(rotated);
                                segmentTypes.Add(0);
                            }
                        }
                        else if (hasInward && !hasOffset)
                        {
                            if (vertices != null && vertices.Count >= 2)
                            {
                                List<int> rotated = RotateToLargestGap(new List<int>(vertices), vertices);
                                segmentVertices.Add(rotated);
                                segmentTypes.Add(1);
                            }
                        }
                        else
                        {
                            // With both kinds present, the loop is rotated and split into runs
                            // exactly as in GenerateFillPaths.
                            int start = types.FindIndex(x => x == -1);
                            if (start < 0)
                            {
                                start = types.FindIndex(x => x == -2);
                            }
                            if (start > 0)
                            {
                                types = types.Skip(start).Concat(types.Take(start)).ToList();
                                triangles = triangles.Skip(start).Concat(triangles.Take(start)).ToList();
                                lines = lines.Skip(start).Concat(lines.Take(start)).ToList();
                            }
                            List<int> run = new List<int>();
                            int runType = types[0];
                            for (int pos = 0; pos < triangles.Count; pos++)
                            {
                                int current = types[pos];
                                if (current == runType)
                                {
                                    run.Add(triangles[pos]);
                                }
                                else
                                {
                                    AddLoopSegment(mesh, run, vertices, groups, segmentVertices, segmentTypes, runType);
                                    run.Clear();
                                    run.Add(triangles[pos]);
                                    runType = current;
                                }
                            }
                            AddLoopSegment(mesh, run, vertices, groups, segmentVertices, segmentTypes, runType);
                        }
                    }
                }
            }
            
            // Same width estimate as in GenerateFillPaths: twice diagonal over the square root of
            // the triangle count.
            AxisAlignedBox3d bounds = mesh.CachedBounds;
            double averageEdge = bounds.DiagonalLength / Math.Sqrt(mesh.TriangleCount);
            double width = 2 * averageEdge;
            session.Factor = width;
            for (int s = 0; s < segmentVertices.Count; s++)
            {
                List<int> segment = segmentVertices[s];
                int segmentType = segmentTypes[s];
                if (segment != null && segment.Count >= 2)
                {
                    List<Vector3d> points = segment.Select(v => mesh.GetVertex(v)).ToList();
                    if (segmentType == 0)
                    {
                        AddOffsetStrip(session, points, width);
                        session.TileAreas.Add(width);
                    }
                    else if (segmentType == 1)
                    {
                        AddInwardStrip(session, points, width);
                        session.TileAreas.Add(width);
                    }
                }
            }
            // Replaces the curve-vertex lists the strip builders appended with the loop-ordered
            // segment lists, one per segment.
            session.TileVertexVertices = segmentVertices;
            // The filter below matches GenerateFillPaths and ApplyRegionFilters: only types 0, 1
            // and 3 whose curve touched a loop keep their loop vertices.
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            List<List<int>> filteredVertices = new List<List<int>>();
            List<bool> loopFlags = new List<bool>();
            for (int s = 0; s < session.DisjointSetData.Count; s++)
            {
                int stripType = session.DisjointSetData[s];
                List<int> stripVertices = session.TileVertexVertices[s];
                if ((stripType == 0 || stripType == 1 || stripType == 3)
                    && stripVertices != null && session.TileEdgesPlanar[s])
                {
                    stripVertices = stripVertices.Where(v => loopSet.Contains(v)).ToList();
                    filteredVertices.Add(stripVertices);
                    loopFlags.Add(true);
                }
                else
                {
                    filteredVertices.Add(new List<int>());
                    loopFlags.Add(false);
                }
            }
            session.TileVerticesPlanar = loopFlags;
            session.TileEdgeVertices = filteredVertices;
        }
        
        /// <summary>
        /// Builds a strip along a polyline in which each nearby triangle gets a unit direction
        /// pointing toward the curve, then appends it to the session as type 0. Vertices closer to
        /// the curve than width form the region; those closer than session.Spacing are taken as
        /// lying on the curve.
        /// </summary>
        public static void AddOffsetStrip(MeshModel.MeshSession session, List<Vector3d> points, double width)
        {
            PolyLine3d polyline = GeometryExtensions.FromVertexSources(points);
            List<Vector3d> directions = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            // Centroids and normals are cached in arrays sized by MaxTriangleID and indexed by
            // triangle id, so unused ids leave zero entries.
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            Vector3d[] normals = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a);
                Vector3d v1 = mesh.GetVertex(tri.b);
                Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
                normals[tid] = mesh.GetTriNormal(tid);
            }
            DCurve3 curve = CurveMeshQueries.PolylineToCurve(polyline);
            List<int> regionVertices = new List<int>();
            List<int> curveVertices = new List<int>();
            // session.Spacing sets which vertices count as on the curve; if it is at least width,
            // every curve vertex is also a region vertex.
            double tolerance = session.Spacing;
            List<(int VertexId, int SegIndex, double DistToOriginCurve)> ordered = new List<(int, int, double)>();
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d position = mesh.GetVertex(vid);
                CurveMeshQueries.TryClosestCurvePoint(curve, position, out _, out int segment, out double curveParam, out double distance);
                if (distance < width)
                {
                    regionVertices.Add(vid);
                }
                if (distance < tolerance)
                {
                    curveVertices.Add(vid);
                    ordered.Add((vid, segment, curveParam));
                }
            }
            // Sorting by segment index, then by parameter within a segment, puts curve vertices in
            // order along the curve. Example: A (segment 2, 0.3), B (segment 0, 0.9) and C
            // (segment 2, 0.1) sort to B, C, A.
            ordered.Sort((first, second) =>
            {
                if (first.SegIndex == second.SegIndex) return first.DistToOriginCurve.CompareTo(second.DistToOriginCurve);
                return first.SegIndex.CompareTo(second.SegIndex);
            });
            curveVertices = ordered.Select(p => p.VertexId).ToList();
            // Whether any on-curve vertex belongs to a boundary loop; stored per strip in
            // TileEdgesPlanar and read later by the region filters.
            bool touchesLoop = curveVertices.Any(v => loopSet.Contains(v));
            session.TileEdgesPlanar.Add(touchesLoop);
            // Every triangle touching a region vertex is included, so the strip reaches somewhat
            // past width; the set removes triangles shared by several region vertices.
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid))
                {
                    stripTriangles.Add(tid);
                }
            }
            if (touchesLoop)
            {
                // The flip is decided once, from the first triangle in set enumeration order that
                // has at least two on-curve vertices (an edge along the curve), and then applied
                // to all triangles so the sideways directions stay consistent. If no such triangle
                // exists, flip stays false.
                bool flip = false;
                foreach (int tid in stripTriangles)
                {
                    Index3i tri = mesh.GetTriangle(tid);
                    int shared = 0;
                    if (curveVertices.Contains(tri.a)) shared++;
                    if (curveVertices.Contains(tri.b)) shared++;
                    if (curveVertices.Contains(tri.c)) shared++;
                    if (shared >= 2)
                    {
                        CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out Vector3d closest, out int segment, out _, out _);
                        Vector3d tangent = curve.Tangent(segment);
                        tangent.Normalize();
                        Vector3d side = Vector3d.Cross(tangent, normals[tid]);
                        side.Normalize();
                        Vector3d toCurve = closest - centroids[tid];
                        toCurve.Normalize();
                        // Flips when the sideways vector points away from the curve at the
                        // reference triangle, so the resulting directions point toward the curve
                        // there.
                        flip = (Vector3d.Dot(side, toCurve) < 0);
                        break;
                    }
                }
                foreach (int tid in stripTriangles)
                {
                    CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out _, out int segment, out _, out _);
                    Vector3d tangent = curve.Tangent(segment);
                    tangent.Normalize();
                    Vector3d side = Vector3d.Cross(tangent, normals[tid]);
                    side.Normalize();
                    if (flip) side *= -1;
                    directions.Add(side);
                    triangles.Add(tid);
                }
            }
            else
            {
                // Without a loop contact, each triangle simply points at its nearest curve point.
                foreach (int tid in stripTriangles)
                {
                    CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out Vector3d closest, out _, out _, out _);
                    Vector3d toCurve = closest - centroids[tid];
                    toCurve.Normalize();
                    directions.Add(toCurve);
                    triangles.Add(tid);
                }
            }
            // directions[i] belongs to triangles[i]; the appends keep every per-strip list one
            // entry longer, and type 0 marks an offset strip.
            session.TileFaceVertices.Add(regionVertices);
            session.TileVertexVertices.Add(curveVertices);
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(0);
        }
        
        /// <summary>
        /// Mirrors AddOffsetStrip, except that directions point away from the curve and the strip
        /// is stored as type 1.
        /// </summary>
        public static void AddInwardStrip(MeshModel.MeshSession session, List<Vector3d> points, double width)
        {
            PolyLine3d polyline = GeometryExtensions.FromVertexSources(points);
            List<Vector3d> directions = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            Vector3d[] normals = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a);
                Vector3d v1 = mesh.GetVertex(tri.b);
                Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
                normals[tid] = mesh.GetTriNormal(tid);
            }
            DCurve3 curve = CurveMeshQueries.PolylineToCurve(polyline);
            List<int> regionVertices = new List<int>();
            List<int> curveVertices = new List<int>();
            double tolerance = session.Spacing;
            List<(int VertexId, int SegIndex, double DistToOriginCurve)> ordered = new List<(int, int, double)>();
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d position = mesh.GetVertex(vid);
                CurveMeshQueries.TryClosestCurvePoint(curve, position, out _, out int segment, out double curveParam, out double distance);
                if (distance < width)
                {
                    regionVertices.Add(vid);
                }
                if (distance < tolerance)
                {
                    curveVertices.Add(vid);
                    ordered.Add((vid, segment, curveParam));
                }
            }
            ordered.Sort((first, second) =>
            {
                if (first.SegIndex == second.SegIndex) return first.DistToOriginCurve.CompareTo(second.DistToOriginCurve);
                return first.SegIndex.CompareTo(second.SegIndex);
            });
            curveVertices = ordered.Select(p => p.VertexId).ToList();
            bool touchesLoop = curveVertices.Any(v => loopSet.Contains(v));
            session.TileEdgesPlanar.Add(touchesLoop);
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid))
                {
                    stripTriangles.Add(tid);
                }
            }
            if (touchesLoop)
            {
                bool flip = false;
                foreach (int tid in stripTriangles)
                {
                    Index3i tri = mesh.GetTriangle(tid);
                    int shared = 0;
                    if (curveVertices.Contains(tri.a)) shared++;
                    if (curveVertices.Contains(tri.b)) shared++;
                    if (curveVertices.Contains(tri.c)) shared++;
                    if (shared >= 2)
                    {
                        CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out Vector3d closest, out int segment, out _, out _);
                        Vector3d tangent = curve.Tangent(segment);
                        tangent.Normalize();
                        Vector3d side = Vector3d.Cross(tangent, normals[tid]);
                        side.Normalize();
                        Vector3d fromCurve = centroids[tid] - closest;
                        fromCurve.Normalize();
                        // Flips when the sideways vector points toward the curve at the reference
                        // triangle, so the resulting directions point away from it.
                        flip = (Vector3d.Dot(side, fromCurve) < 0);
                        break;
                    }
                }
                foreach (int tid in stripTriangles)
                {
                    CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out _, out int segment, out _, out _);
                    Vector3d tangent = curve.Tangent(segment);
                    tangent.Normalize();
                    Vector3d side = Vector3d.Cross(tangent, normals[tid]);
                    side.Normalize();
                    if (flip) side *= -1;
                    directions.Add(side);
                    triangles.Add(tid);
                }
            }
            else
            {
                // Without a loop contact, each triangle points from its nearest curve point out
                // through its own centroid.
                foreach (int tid in stripTriangles)
                {
                    CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out Vector3d closest, out _, out _, out _);
                    Vector3d fromCurve = centroids[tid] - closest;
                    fromCurve.Normalize();
                    directions.Add(fromCurve);
                    triangles.Add(tid);
                }
            }
            session.TileFaceVertices.Add(regionVertices);
            session.TileVertexVertices.Add(curveVertices);
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(1);
        }
        
        /// <summary>
        /// Builds a disc-shaped region around a point in which each triangle's direction points at
        /// the point, stored as type 0. The radius test uses straight-line distance, not distance
        /// along the surface.
        /// </summary>
        public static void AddPointRadial(MeshModel.MeshSession session, Vector3d point, double radius)
        {
            List<Vector3d> directions = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            
            // Tracks the vertex closest to the point by squared distance; it stays -1 when the
            // mesh has no vertices.
            int nearest = -1;
            double nearestDistSq = double.MaxValue;
            foreach (int vid in mesh.VertexIndices())
            {
                double distSq = (mesh.GetVertex(vid) - point).LengthSquared;
                if (distSq < nearestDistSq) { nearestDistSq = distSq; nearest = vid; }
            }
            
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a); Vector3d v1 = mesh.GetVertex(tri.b); Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
            }
            
            List<int> regionVertices = new List<int>();
            foreach (int vid in mesh.VertexIndices())
            {
                // Strict test, so a vertex at exactly radius is left out.
                if ((mesh.GetVertex(vid) - point).Length < radius) regionVertices.Add(vid);
            }
            
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid)) stripTriangles.Add(tid);
            }
            
            foreach (int tid in stripTriangles)
            {
                Vector3d toPoint = point - centroids[tid]; toPoint.Normalize();
                directions.Add(toPoint); triangles.Add(tid);
            }
            
            session.TileFaceVertices.Add(regionVertices);
            // The only stored vertex is the nearest one, and TileEdgesPlanar is false, so region
            // filters give this strip an empty list.
            session.TileVertexVertices.Add(new List<int> { nearest });
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(0);
            session.TileEdgesPlanar.Add(false);
        }
        
        /// <summary>
        /// Mirrors AddPointRadial, with directions pointing away from the point and type 1.
        /// </summary>
        public static void AddPointRadialReversed(MeshModel.MeshSession session, Vector3d point, double radius)
        {
            List<Vector3d> directions = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            
            int nearest = -1;
            double nearestDistSq = double.MaxValue;
            foreach (int vid in mesh.VertexIndices())
            {
                double distSq = (mesh.GetVertex(vid) - point).LengthSquared;
                if (distSq < nearestDistSq) { nearestDistSq = distSq; nearest = vid; }
            }
            
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a); Vector3d v1 = mesh.GetVertex(tri.b); Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
            }
            
            List<int> regionVertices = new List<int>();
            foreach (int vid in mesh.VertexIndices())
            {
                if ((mesh.GetVertex(vid) - point).Length < radius) regionVertices.Add(vid);
            }
            
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid)) stripTriangles.Add(tid);
            }
            foreach (int tid in stripTriangles)
            {
                Vector3d fromPoint = centroids[tid] - point; fromPoint.Normalize();
                directions.Add(fromPoint); triangles.Add(tid);
            }
            
            session.TileFaceVertices.Add(regionVertices);
            session.TileVertexVertices.Add(new List<int> { nearest });
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(1);
            session.TileEdgesPlanar.Add(false);
        }
        
        /// <summary>
        /// Builds a strip whose triangles all point along the curve, projected into each triangle's
        /// plane, stored as type 2; region filters always give type 2 an empty vertex list.
        /// </summary>
        public static void AddTangentStrip(MeshModel.MeshSession session, List<Vector3d> points, double width)
        {
            PolyLine3d polyline = GeometryExtensions.FromVertexSources(points);
            List<Vector3d> directions = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            Vector3d[] normals = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a);
                Vector3d v1 = mesh.GetVertex(tri.b);
                Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
                normals[tid] = mesh.GetTriNormal(tid);
            }
            DCurve3 curve = CurveMeshQueries.PolylineToCurve(polyline);
            // A single sign for the whole strip is taken from the tangent at half the polyline's
            // element count.
            int midIndex = Math.Max(0, polyline.Count() / 2);
            Vector3d midTangent = curve.Tangent(midIndex);
            midTangent.Normalize();
            // The sign is that of the tangent's component sum; a sum of zero counts as positive.
            // Example: tangent (0.6, -0.8, 0) sums to -0.2, so every tangent below is reversed.
            double sign = Math.Sign(midTangent.x + midTangent.y + midTangent.z);
            if (sign == 0) sign = 1;
            List<int> regionVertices = new List<int>();
            List<int> curveVertices = new List<int>();
            double tolerance = session.Spacing;
            List<(int VertexId, int SegIndex, double DistToOriginCurve)> ordered = new List<(int, int, double)>();
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d position = mesh.GetVertex(vid);
                CurveMeshQueries.TryClosestCurvePoint(curve, position, out _, out int segment, out double curveParam, out double distance);
                if (distance < width) regionVertices.Add(vid);
                if (distance < tolerance) { curveVertices.Add(vid); ordered.Add((vid, segment, curveParam)); }
            }
            ordered.Sort((first, second) =>
            {
                if (first.SegIndex == second.SegIndex) return first.DistToOriginCurve.CompareTo(second.DistToOriginCurve);
                return first.SegIndex.CompareTo(second.SegIndex);
            });
            curveVertices = ordered.Select(p => p.VertexId).ToList();
            bool touchesLoop = curveVertices.Any(v => loopSet.Contains(v));
            session.TileEdgesPlanar.Add(touchesLoop);
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid)) stripTriangles.Add(tid);
            }
            foreach (int tid in stripTriangles)
            {
                CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out _, out int segment, out _, out _);
                Vector3d tangent = curve.Tangent(segment);
                tangent.Normalize();
                tangent *= sign;
                Vector3d normal = normals[tid];
                // Removing the component along the triangle normal leaves the tangent in the
                // triangle's plane, given a unit normal.
                Vector3d projected = tangent - Vector3d.Dot(tangent, normal) * normal;
                if (projected.Length > 1e-12) projected.Normalize();
                directions.Add(projected);
                triangles.Add(tid);
            }
            session.TileFaceVertices.Add(regionVertices);
            session.TileVertexVertices.Add(curveVertices);
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(2);
        }
        
        /// <summary>
        /// Builds a strip whose directions cross the curve within each triangle's plane, choosing
        /// one side for the whole strip, stored as type 3.
        /// </summary>
        public static void AddCrossStrip(MeshModel.MeshSession session, List<Vector3d> points, double width)
        {
            PolyLine3d polyline = GeometryExtensions.FromVertexSources(points);
            List<Vector3d> leftDirections = new List<Vector3d>();
            List<Vector3d> rightDirections = new List<Vector3d>();
            List<int> triangles = new List<int>();
            DMesh3 mesh = new DMesh3(session.Mesh, false, true);
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            Vector3d[] centroids = new Vector3d[mesh.MaxTriangleID];
            Vector3d[] normals = new Vector3d[mesh.MaxTriangleID];
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                Vector3d v0 = mesh.GetVertex(tri.a);
                Vector3d v1 = mesh.GetVertex(tri.b);
                Vector3d v2 = mesh.GetVertex(tri.c);
                centroids[tid] = (v0 + v1 + v2) / 3;
                normals[tid] = mesh.GetTriNormal(tid);
            }
            DCurve3 curve = CurveMeshQueries.PolylineToCurve(polyline);
            int midIndex = Math.Max(0, polyline.Count() / 2);
            Vector3d midTangent = curve.Tangent(midIndex);
            midTangent.Normalize();
            double sign = Math.Sign(midTangent.x + midTangent.y + midTangent.z);
            if (sign == 0) sign = 1;
            List<int> regionVertices = new List<int>();
            List<int> curveVertices = new List<int>();
            double tolerance = session.Spacing;
            List<(int VertexId, int SegIndex, double DistToOriginCurve)> ordered = new List<(int, int, double)>();
            foreach (int vid in mesh.VertexIndices())
            {
                Vector3d position = mesh.GetVertex(vid);
                CurveMeshQueries.TryClosestCurvePoint(curve, position, out _, out int segment, out double curveParam, out double distance);
                if (distance < width) regionVertices.Add(vid);
                if (distance < tolerance) { curveVertices.Add(vid); ordered.Add((vid, segment, curveParam)); }
            }
            ordered.Sort((first, second) =>
            {
                if (first.SegIndex == second.SegIndex) return first.DistToOriginCurve.CompareTo(second.DistToOriginCurve);
                return first.SegIndex.CompareTo(second.SegIndex);
            });
            curveVertices = ordered.Select(p => p.VertexId).ToList();
            bool touchesLoop = curveVertices.Any(v => loopSet.Contains(v));
            session.TileEdgesPlanar.Add(touchesLoop);
            HashSet<int> stripTriangles = new HashSet<int>();
            foreach (int vid in regionVertices)
            {
                foreach (int tid in mesh.VtxTrianglesItr(vid)) stripTriangles.Add(tid);
            }
            double leftScore = 0.0;
            double rightScore = 0.0;
            Vector3d up = new Vector3d(0, 0, 1);
            foreach (int tid in stripTriangles)
            {
                CurveMeshQueries.TryClosestCurvePoint(curve, centroids[tid], out _, out int segment, out _, out _);
                Vector3d tangent = curve.Tangent(segment);
                tangent.Normalize();
                Vector3d normal = normals[tid];
                // left and right are opposite in-plane perpendiculars to the curve tangent, both
                // computed so either side can be chosen after the loop.
                Vector3d left = Vector3d.Cross(normal, tangent);
                if (left.Length > 1e-12) left.Normalize();
                Vector3d right = Vector3d.Cross(tangent, normal);
                if (right.Length > 1e-12) right.Normalize();
                // Each score sums the z-components of one side over all strip triangles, measuring
                // how much that side points up overall.
                leftScore += Vector3d.Dot(left, up);
                rightScore += Vector3d.Dot(right, up);
                leftDirections.Add(left); rightDirections.Add(right); triangles.Add(tid);
            }
            List<Vector3d> directions = new List<Vector3d>();
            // The side that points more upward in total wins, and a negative mid-curve sign swaps
            // it. Example: rightScore 3.2 and leftScore -3.2 select right, unless sign is -1,
            // which selects left.
            bool useRight = rightScore > leftScore;
            if (sign == -1) useRight = !useRight;
            for (int i = 0; i < triangles.Count; i++)
            {
                directions.Add(useRight ? rightDirections[i] : leftDirections[i]);
            }
            session.TileFaceVertices.Add(regionVertices);
            session.TileVertexVertices.Add(curveVertices);
            session.DisjointSetPolylines.Add(triangles);
            session.Tiles.Add(directions);
            session.DisjointSetData.Add(3);
        }
        
        /// <summary>
        /// Create paths.
        /// </summary>
        public static void AddAllStrips(MeshModel.MeshSession session, List<List<Vector3d>> offsetPaths, List<List<Vector3d>> inwardPaths, List<List<Vector3d>> tangentPaths, List<List<Vector3d>> crossPaths)
        {
            // One running index over all four path lists, in the order offset, inward, tangent,
            // cross, picks each path's width from TileAreas; null or too-short paths still consume
            // an index, so TileAreas needs at least as many entries as there are paths in total.
            int index = 0;
            // This is the session's own TileAreas list; none of the methods called here add to it
            // while it is read.
            List<double> widths = session.TileAreas;
            foreach (List<Vector3d> path in offsetPaths)
            {
                double width = widths[index];
                if (path != null)
                {
                    // A one-point offset path becomes a radial region around that point, using the
                    // width as its radius.
                    if (path.Count == 1)
                    {
                        AddPointRadial(session, path[0], width);
                    }
                    else if (path.Count >= 2)
                    {
                        AddOffsetStrip(session, path, width);
                    }
                }
                index++;
            }
            foreach (List<Vector3d> path in inwardPaths)
            {
                double width = widths[index];
                if (path != null)
                {
                    if (path.Count == 1)
                    {
                        AddPointRadialReversed(session, path[0], width);
                    }
                    else if (path.Count >= 2)
                    {
                        AddInwardStrip(session, path, width);
                    }
                }
                index++;
            }
            foreach (List<Vector3d> path in tangentPaths)
            {
                double width = widths[index];
                // Tangent and cross paths need at least two points; one-point paths add no strip.
                if (path != null && path.Count >= 2)
                {
                    AddTangentStrip(session, path, width);
                }
                index++;
            }
            foreach (List<Vector3d> path in crossPaths)
            {
                double width = widths[index];
                if (path != null && path.Count >= 2)
                {
                    AddCrossStrip(session, path, width);
                }
                index++;
            }
        }
        
        /// <summary>
        /// Rebuilds the per-strip boundary-vertex lists with the same rule as the generators: types
        /// 0, 1 and 3 whose curve touched a loop keep their loop vertices, and all others get an
        /// empty list. The result is written into the caller's flags in place.
        /// </summary>
        public static void ApplyRegionFilters(MeshModel.MeshSession session, List<bool> flags)
        {
            HashSet<int> loopSet = new HashSet<int>(session.Loops.SelectMany(x => x));
            List<List<int>> filteredVertices = new List<List<int>>();
            for (int s = 0; s < session.DisjointSetData.Count; s++)
            {
                int stripType = session.DisjointSetData[s];
                List<int> stripVertices = session.TileVertexVertices[s];
                if ((stripType == 0 || stripType == 1 || stripType == 3)
                    && stripVertices != null && session.TileEdgesPlanar[s])
                {
                    stripVertices = stripVertices.Where(v => loopSet.Contains(v)).ToList();
                    filteredVertices.Add(stripVertices);
                    // flags is indexed by strip, so it needs at least DisjointSetData.Count
                    // entries.
                    flags[s] = true;
                }
                else
                {
                    filteredVertices.Add(new List<int>());
                    flags[s] = false;
                }
            }
            // The session keeps the caller's flags list instance, so later changes to it through
            // either reference are seen by both.
            session.TileVerticesPlanar = flags;
            session.TileEdgeVertices = filteredVertices;
        }
    }

}
