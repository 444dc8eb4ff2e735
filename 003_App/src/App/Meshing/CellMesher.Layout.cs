/*
 * Turns cells that have eight corners each into strut polylines with per-segment sizing and load
 * data. Each cell's corners are first reordered by its orientation so that corners 0 and 6 give
 * the cell's axis. The axes, taken in the group order flattened from brepT, are chained into
 * polylines wherever one ends within 0.1 of where the next starts. Each cell gets a diameter from
 * its volume (regular cells) or from one face's area (irregular cells) and a density from qs.
 * Depending on the mode flags, axis ends are then shifted, axes below an elevation threshold are
 * reversed and regrouped, and offset outline paths are built. A single LoopCounter's ReadOffset is
 * the index of nearly every pass and later the read position over per-vertex samples, and all
 * results are written back into strutT.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Annotations;
using g4;

namespace App.Meshing
{
    public static partial class CellMesher
    {
        /// <summary>
        /// qs, rValues and the four load lists are indexed by regular cell. An irregular cell c,
        /// with regularCount &lt;= c &lt; FaceCount, borrows the entry of cell indexBuffer[c -
        /// regularCount]. withStrutOffset 4 shifts axis ends and builds bisector-only paths, while
        /// 1 builds paths with joint offsets and end extensions; any other value leaves the outline
        /// paths empty. withFillet 1 to 4 picks how reversed axes are regrouped. toleranceForDeg is
        /// an elevation threshold in degrees. strutT itself is filled in and returned.
        /// </summary>
        public static App.Meshing.MeshData.TopologyStore BuildMeshLayout (App.Meshing.MeshData.AttributeStore brepT, App.Meshing.MeshData.TopologyStore strutT, int nSegViz, bool widthForce, double minRadius, double? maxRadius, List<double> qs, List<double> rValues, List<double> tensionS, List<double> tensionG, List<double> compS, List<double> compG, int withFillet, int withStrutOffset, double toleranceForDeg) {
            // Shared loop state. Each pass below sets ReadOffset back to its start before using it
            // as the index, so moving a pass means moving its reset with it.
            LoopCounter counter;
            counter = new LoopCounter ();
            List<int> indexBuffer;
            indexBuffer = strutT.IndexBuffer;
            // Fixed tuning for the outline paths. offsetByRadius chooses 4.0 minus the diameter
            // over a flat 1.0 as the joint offset. divideByCosine would divide that offset by the
            // cosine of the strut's elevation. The two normalize flags make side and bisector
            // vectors unit length. The scales weigh the bisector push, the joint push and the
            // half-offset extensions at both path ends.
            bool offsetByRadius;
            offsetByRadius = true;
            bool divideByCosine;
            divideByCosine = false;
            bool normalizeSides;
            normalizeSides = true;
            bool normalizeBisectors;
            normalizeBisectors = true;
            double bisectorScale;
            bisectorScale = 0.4;
            double jointScale;
            jointScale = 0.65;
            double startExtension;
            startExtension = 0.5;
            double endExtension;
            endExtension = 0.5;
            counter.ReadOffset = 0;
            // j and k are reused by many passes. k counts strut positions across consecutive
            // polylines, so every pass that relies on it sets it to 0 first.
            int j;
            j = 0;
            int k;
            k = 0;
            List<List<List<int>>> strutGroups;
            strutGroups = brepT.VertexLists;
            // orientations, cellCorners and cornerIndices are indexed by cell, and the two corner
            // lists hold eight slots per cell: cell c uses slots 8c to 8c+7. nodes is looked up by
            // the corner ids taken from cornerIndices.
            int[] orientations;
            orientations = strutT.ShellOrder;
            List<Vec3> cellCorners;
            cellCorners = strutT.FaceRecords;
            List<int> cornerIndices;
            cornerIndices = strutT.IndexList;
            List<Vec3> nodes;
            nodes = strutT.LoopRecords;
            int[] layerIds;
            layerIds = brepT.VertexTags;
            int[] columnIds;
            columnIds = brepT.FaceTags;
            // Cells below regularCount are regular. Cells from regularCount up to totalCount are
            // irregular and map back to a regular cell through indexBuffer[cell - regularCount].
            int regularCount;
            regularCount = strutT.VertexCount;
            int totalCount;
            totalCount = strutT.FaceCount;
            List<int> strutOrder;
            strutOrder = new List<int> ();
            counter.ReadOffset = 0;
            // Flattens the three-level VertexLists into strutOrder while keeping group order; for
            // example, [[[3,1]],[[0],[2]]] gives 3,1,0,2. Every "ordered" list below is indexed by
            // position in this sequence, while axes, diameters and fractions stay indexed by cell.
            while (counter.ReadOffset < strutGroups.Count)
            {
                j = 0;
                while (j < strutGroups[counter.ReadOffset].Count)
                {
                    k = 0;
                    while (k < strutGroups[counter.ReadOffset][j].Count)
                    {
                        strutOrder.Add (strutGroups[counter.ReadOffset][j][k]);
                        k++;
                    }
                    j++;
                }
                counter.ReadOffset++;
            }
            List<int> strutOrientations;
            strutOrientations = new List<int> ();
            counter.ReadOffset = 0;
            // Orientation of the cell at each strut position. It must be 0 to 7, because it picks
            // a row of the permutation table below.
            while (counter.ReadOffset < strutOrder.Count)
            {
                strutOrientations.Add (orientations[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }
            int[][] permutations;
            // One row per orientation: row[j] is the source corner that lands in slot j. Row 0
            // keeps the order, row 1 reverses it, and every row is a permutation of 0 to 7.
            permutations = new int[][] { new int[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new int[] { 7, 6, 5, 4, 3, 2, 1, 0 }, new int[] { 5, 4, 7, 6, 1, 0, 3, 2 }, new int[] { 2, 3, 0, 1, 6, 7, 4, 5 }, new int[] { 4, 5, 6, 7, 0, 1, 2, 3 }, new int[] { 3, 2, 1, 0, 7, 6, 5, 4 }, new int[] { 1, 0, 3, 2, 5, 4, 7, 6 }, new int[] { 6, 7, 4, 5, 2, 3, 0, 1 } };
            List<int> cornerIds;
            // Both lists are presized to the full corner count so that the writes at cell*8+j
            // below land in place. Slots of a cell that strutOrder never lists keep their default
            // values.
            cornerIds = new List<int> (new int[cellCorners.Count]);
            List<Vec3> corners;
            corners = new List<Vec3> (new Vec3[cellCorners.Count]);
            int cornersPerCell;
            cornersPerCell = 8;
            counter.ReadOffset = 0;
            // Rewrites each listed cell's corners and corner ids through its orientation's
            // permutation. For example, cell 3 with orientation 2 gets corners[24] =
            // cellCorners[29], because row 2 starts with 5, and corners[25] = cellCorners[28].
            while (counter.ReadOffset < strutOrder.Count)
            {
                int cell;
                cell = strutOrder[counter.ReadOffset];
                int orientation;
                orientation = strutOrientations[counter.ReadOffset];
                int[] permutation;
                permutation = permutations[orientation];
                j = 0;
                while (j < cornersPerCell)
                {
                    int source;
                    source = cell * 8 + permutation[j];
                    int target;
                    target = cell * 8 + j;
                    corners[target] = cellCorners[source];
                    cornerIds[target] = cornerIndices[source];
                    j++;
                }

                counter.ReadOffset++;
            }

            List<Segment3d> axes;
            axes = new List<Segment3d> ();
            cornersPerCell = 8;
            int cellCount;
            // Eight corners per cell. Integer division drops any trailing partial cell.
            cellCount = corners.Count / cornersPerCell;
            List<List<int>> axisIds;
            axisIds = new List<List<int>> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < cellCount)
            {
                // Each axis runs from reordered corner 0 to reordered corner 6, and axisIds keeps
                // the two matching corner ids. The orientation therefore decides which diagonal of
                // the cell becomes its axis and which way it points: orientation 0 links source
                // corners 0 and 6, and orientation 1 links source corners 7 and 1.
                int axisBase;
                axisBase = counter.ReadOffset * cornersPerCell;
                Vec3 axisStart;
                axisStart = corners[axisBase];
                Vec3 axisEnd;
                axisEnd = corners[axisBase + 6];
                axes.Add (new Segment3d (axisStart.ToVector3d (), axisEnd.ToVector3d ()));
                List<int> ids;
                ids = new List<int> ();
                ids.Add (cornerIds[axisBase]);
                ids.Add (cornerIds[axisBase + 6]);
                axisIds.Add (ids);
                counter.ReadOffset++;
            }

            // Axes and their end ids are re-listed by strut position so that consecutive entries
            // follow the group order used for chaining.
            List<Segment3d> orderedAxes;
            orderedAxes = new List<Segment3d> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedAxes.Add (axes[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            List<List<int>> orderedAxisIds;
            orderedAxisIds = new List<List<int>> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedAxisIds.Add (axisIds[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            // Chains consecutive ordered axes into polylines. A new polyline starts when an axis
            // begins 0.1 or more away from the end of the previous one. For example, axes A→B, B→C
            // and D→E give [A,B,C] and [D,E]. A polyline of n segments has n+1 vertices, which
            // later passes rely on when they walk k through strut positions.
            double joinTolerance;
            joinTolerance = 0.1;
            List<PolyLine3d> polylines;
            polylines = new List<PolyLine3d> ();
            List<Vec3> points;
            points = new List<Vec3> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < orderedAxes.Count)
            {
                Segment3d axis;
                axis = orderedAxes[counter.ReadOffset];
                if (points.Count == 0)
                {
                    points.Add (new Vec3 (axis.P0));
                    points.Add (new Vec3 (axis.P1));
                }
                else
                {
                    Vec3 lastPoint;
                    lastPoint = points[points.Count - 1];
                    // Only the previous end and the next start are compared, so a chain is never
                    // joined to an axis that begins at its first point.
                    if (lastPoint.DistanceTo (new Vec3 (axis.P0)) < joinTolerance)
                    {
                        points.Add (new Vec3 (axis.P1));
                    }
                    else
                    {
                        polylines.Add (GeometryExtensions.FromVertexSources (points));
                        points = new List<Vec3> { new Vec3 (axis.P0), new Vec3 (axis.P1) };
                    }
                }

                counter.ReadOffset++;
            }

            // Flushes the last open chain. An empty axis list leaves polylines empty.
            if (points.Count > 0)
            {
                polylines.Add (GeometryExtensions.FromVertexSources (points));
            }

            // Both loops append in cell order, regular cells first and then irregular ones, so
            // diameters[cell] and fractions[cell] line up with cell indices.
            List<double> diameters;
            diameters = new List<double> ();
            List<double> fractions;
            fractions = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < regularCount)
            {
                int cellBase;
                cellBase = counter.ReadOffset * cornersPerCell;
                Vec3 c0;
                c0 = corners[cellBase];
                Vec3 c1;
                c1 = corners[cellBase + 1];
                Vec3 c2;
                c2 = corners[cellBase + 2];
                Vec3 c3;
                c3 = corners[cellBase + 3];
                Vec3 c4;
                c4 = corners[cellBase + 4];
                Vec3 c5;
                c5 = corners[cellBase + 5];
                Vec3 c6;
                c6 = corners[cellBase + 6];
                // The six tetrahedra all share c4 and together use corners 0 to 6; corner 7 is not
                // read. Their summed volumes are taken as the cell volume.
                List<Vec3[]> tetrahedra;
                tetrahedra = new List<Vec3[]> ();
                tetrahedra.Add (new Vec3[] { c0, c1, c2, c4 });
                tetrahedra.Add (new Vec3[] { c1, c2, c6, c4 });
                tetrahedra.Add (new Vec3[] { c0, c2, c3, c4 });
                tetrahedra.Add (new Vec3[] { c2, c3, c6, c4 });
                tetrahedra.Add (new Vec3[] { c0, c3, c5, c4 });
                tetrahedra.Add (new Vec3[] { c3, c6, c5, c4 });
                List<Vec3[]> cellTetrahedra;
                cellTetrahedra = tetrahedra;
                double volume;
                volume = 0.0;
                foreach (Vec3[] tetra in cellTetrahedra)
                {
                    double tetVolume;
                    tetVolume = TetrahedronVolume (tetra[0], tetra[1], tetra[2], tetra[3]);
                    volume += tetVolume;
                }

                // The diameter makes a cylinder as long as the axis hold qs times the cell volume:
                // pi*(d/2)^2*L = q*V. For example, V = 8, L = 2 and q = 0.25 give q*V = 2 and d =
                // 2*sqrt(2/(2*pi)) ≈ 1.128.
                double factor;
                factor = 2.0;
                double scaledVolume;
                scaledVolume = qs[counter.ReadOffset] * volume;
                double pi;
                pi = Math.PI;
                Segment3d radiusAxis;
                radiusAxis = axes[counter.ReadOffset];
                double diameter;
                diameter = factor * Math.Sqrt (scaledVolume / (pi * radiusAxis.Length));
                // The diameter is raised to minRadius and, only when maxRadius has a value,
                // lowered to it. Both bounds are compared to the diameter as computed above.
                if (diameter < minRadius)
                {
                    diameter = minRadius;
                }

                if (maxRadius.HasValue && diameter > maxRadius.Value)
                {
                    diameter = maxRadius.Value;
                }

                diameters.Add (diameter);
                // The fraction is the cylinder volume over the cell volume, so it equals qs for an
                // unclamped diameter. In the example, area ≈ 1.0 gives 1.0*2/8 = 0.25. If
                // minRadius were 1.5, the area would be ≈ 1.767 and the fraction ≈ 0.442.
                double area;
                area = Math.PI * Math.Pow (diameter / 2.0, 2.0);
                Segment3d fractionAxis;
                fractionAxis = axes[counter.ReadOffset];
                double fraction;
                fraction = area * fractionAxis.Length / volume;
                fractions.Add (fraction);
                counter.ReadOffset++;
            }

            // Irregular cells continue the cell numbering, so ReadOffset starts at regularCount
            // and each cell's corners start at ReadOffset*8.
            counter.ReadOffset = regularCount;
            while (counter.ReadOffset < totalCount)
            {
                int irregularBase;
                irregularBase = counter.ReadOffset * cornersPerCell;
                Vec3[] irregularCorners;
                irregularCorners = new Vec3[8];
                j = 0;
                while (j < 8)
                {
                    irregularCorners[j] = corners[irregularBase + j];
                    j++;
                }

                List<Vec3> distinctCorners;
                // Repeated corners collapse through Vec3 equality, keeping first-seen slot order.
                // The first four distinct points are treated as one quadrilateral, and fewer than
                // four distinct corners make the indexing below throw.
                distinctCorners = irregularCorners.Distinct ().ToList ();
                Vec3 q0;
                q0 = distinctCorners[0];
                Vec3 q1;
                q1 = distinctCorners[1];
                Vec3 q2;
                q2 = distinctCorners[2];
                Vec3 q3;
                q3 = distinctCorners[3];
                // The quadrilateral is split along the q0–q2 diagonal into two triangles whose
                // areas are added.
                double firstArea;
                firstArea = TriangleArea (q0, q1, q2);
                double secondArea;
                secondArea = TriangleArea (q0, q2, q3);
                double faceArea;
                faceArea = firstArea + secondArea;
                double density;
                // An irregular cell has no qs entry of its own and reads the density of the
                // regular cell named in indexBuffer.
                density = qs[indexBuffer[counter.ReadOffset - regularCount]];
                double scaledArea;
                // d = s*sqrt(density)*A/L with s = 2*sqrt(2)/sqrt(sqrt(3)*pi) ≈ 1.2126. For
                // example, density 0.25, face area 4 and axis length 2 give scaledArea ≈ 2.425 and
                // d ≈ 1.2126.
                scaledArea = 2.0 * Math.Sqrt (2.0) / Math.Sqrt (Math.Sqrt (3.0) * Math.PI) * Math.Sqrt (density) * faceArea;
                Segment3d irregularAxis;
                irregularAxis = axes[counter.ReadOffset];
                double irregularDiameter;
                irregularDiameter = scaledArea / irregularAxis.Length;
                // The same bounds as for regular cells: minRadius always applies and maxRadius
                // only when set.
                if (irregularDiameter < minRadius)
                {
                    irregularDiameter = minRadius;
                }

                if (maxRadius.HasValue && irregularDiameter > maxRadius.Value)
                {
                    irregularDiameter = maxRadius.Value;
                }

                diameters.Add (irregularDiameter);
                double shapeFactor;
                shapeFactor = 2.0 * Math.Sqrt (2.0) / Math.Sqrt (Math.Sqrt (3.0) * Math.PI);
                double clampedDiameter;
                clampedDiameter = irregularDiameter;
                irregularAxis = axes[counter.ReadOffset];
                double irregularFraction;
                // Inverts the diameter formula, (d*L/(s*A))^2, so the fraction equals the density
                // when d was not clamped; the example gives 0.25. Clamping to 1.5 would give
                // (3/4.85)^2 ≈ 0.383.
                irregularFraction = Math.Pow (clampedDiameter * irregularAxis.Length / (shapeFactor * faceArea), 2.0);
                fractions.Add (irregularFraction);
                counter.ReadOffset++;
            }

            // Diameters by strut position, used only for the end offsets below. The list is
            // rebuilt near the end after strutOrder may have been reordered.
            List<double> orderedDiameters;
            orderedDiameters = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedDiameters.Add (diameters[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            List<double> orderedR;
            orderedR = new List<double> ();
            // An irregular strut reads the r value of its mapped regular cell. When rValues is
            // empty, orderedR stays empty and no r groups are produced later.
            if (rValues.Count > 0)
            {
                counter.ReadOffset = 0;
                while (counter.ReadOffset < strutOrder.Count)
                {
                    int strutIndex;
                    strutIndex = strutOrder[counter.ReadOffset];
                    int sourceIndex;
                    sourceIndex = strutIndex < regularCount ? strutIndex : indexBuffer[strutIndex - regularCount];
                    orderedR.Add (rValues[sourceIndex]);
                    counter.ReadOffset++;
                }
            }

            // Two offsets per strut position, for its start and its end. An end shared with a
            // neighbour in the same polyline uses 4.0 minus the mean of the two diameters, and a
            // free end uses 4.0 minus its own diameter. For example, diameters 1, 2, 1 along one
            // three-segment polyline give (3, 2.5), (2.5, 2.5), (2.5, 3).
            k = 0;
            double[,] endOffsets;
            endOffsets = new double[orderedAxes.Count, 2];
            counter.ReadOffset = 0;
            while (counter.ReadOffset < polylines.Count)
            {
                int segmentCount;
                segmentCount = polylines[counter.ReadOffset].VertexCount - 1;
                // A lone segment has two free ends.
                if (segmentCount == 1)
                {
                    endOffsets[k, 0] = 4.0 - orderedDiameters[k];
                    endOffsets[k, 1] = 4.0 - orderedDiameters[k];
                    k++;
                }
                else
                {
                    // First segment of a longer chain: free start, shared end. With two segments,
                    // the interior loop below runs zero times and the last-segment step follows at
                    // once.
                    endOffsets[k, 0] = 4.0 - orderedDiameters[k];
                    endOffsets[k, 1] = 4.0 - (orderedDiameters[k] + orderedDiameters[k + 1]) / 2.0;
                    k++;
                    j = 1;
                    while (j < segmentCount - 1)
                    {
                        endOffsets[k, 0] = 4.0 - (orderedDiameters[k - 1] + orderedDiameters[k]) / 2.0;
                        endOffsets[k, 1] = 4.0 - (orderedDiameters[k] + orderedDiameters[k + 1]) / 2.0;
                        k++;
                        j++;
                    }

                    // The last segment shares its start with the previous one and leaves its end
                    // free, so k has advanced by exactly segmentCount for this polyline.
                    endOffsets[k, 0] = 4.0 - (orderedDiameters[k - 1] + orderedDiameters[k]) / 2.0;
                    endOffsets[k, 1] = 4.0 - orderedDiameters[k];
                    k++;
                }

                counter.ReadOffset++;
            }

            // Orientation by strut position, read again from the raw table. It feeds the sign
            // choices and the groups in the end-shift pass.
            List<int> orderedOrientations;
            orderedOrientations = new List<int> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedOrientations.Add (orientations[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            // Mode 4 moves both ends of every axis sideways. Each end looks at the axes around its
            // node, builds a group of eight directions, sums them with orientation-dependent signs
            // into two unit vectors, and shifts the end by that node's offset. Shifted axes are
            // collected apart and swapped in only after the loop.
            if (withStrutOffset == 4)
            {
                List<Segment3d> shiftedAxes;
                shiftedAxes = new List<Segment3d> ();
                List<Vector3d> directions;
                directions = new List<Vector3d> ();
                double startSignX;
                startSignX = 0d;
                double startSignY;
                startSignY = 0d;
                double endSignX;
                endSignX = 0d;
                double endSignY;
                endSignY = 0d;
                List<double> signsX;
                // Weights for the eight group directions, indexed by orientation. signsX is +1 for
                // odd orientations and -1 for even ones, and signsY follows its own pattern.
                signsX = new List<double> { -1d, 1d, -1d, 1d, -1d, 1d, -1d, 1d };
                List<double> signsY;
                signsY = new List<double> { -1d, 1d, 1d, -1d, 1d, -1d, -1d, 1d };
                counter.ReadOffset = 0;
                while (counter.ReadOffset < orderedAxes.Count)
                {
                    /* Next Segment */
                    EdgeEndsPair edgeEnds;
                    edgeEnds = new EdgeEndsPair ();
                    // Start signs by orientation: 0 and 6 give (+X, +Y), 1 and 7 give (-X, -Y), 2
                    // and 4 give (+X, -Y), 3 and 5 give (-X, +Y). The end signs are always the
                    // negation of the start signs. A value outside 0 to 7 keeps the signs left
                    // from the previous axis.
                    if (orderedOrientations[counter.ReadOffset] == 0)
                    {
                        startSignX = 1d;
                        endSignX = -1d;
                        startSignY = 1d;
                        endSignY = -1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 1)
                    {
                        startSignX = -1d;
                        endSignX = 1d;
                        startSignY = -1d;
                        endSignY = 1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 2)
                    {
                        startSignX = 1d;
                        endSignX = -1d;
                        startSignY = -1d;
                        endSignY = 1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 3)
                    {
                        startSignX = -1d;
                        endSignX = 1d;
                        startSignY = 1d;
                        endSignY = -1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 4)
                    {
                        startSignX = 1d;
                        endSignX = -1d;
                        startSignY = -1d;
                        endSignY = 1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 5)
                    {
                        startSignX = -1d;
                        endSignX = 1d;
                        startSignY = 1d;
                        endSignY = -1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 6)
                    {
                        startSignX = 1d;
                        endSignX = -1d;
                        startSignY = 1d;
                        endSignY = -1d;
                    }
                    else if (orderedOrientations[counter.ReadOffset] == 7)
                    {
                        startSignX = -1d;
                        endSignX = 1d;
                        startSignY = -1d;
                        endSignY = 1d;
                    }
                    // The two corner ids of this axis identify its start and end nodes. Both index
                    // nodes when links to a node are built.
                    edgeEnds.TargetA = orderedAxisIds[counter.ReadOffset][0];
                    edgeEnds.TargetB = orderedAxisIds[counter.ReadOffset][1];
                    List<Twin<int, int>> startPairs;
                    // Filtered pairs for the start node, built over all ordered axes. The left
                    // part of each pair is used below as a strut position into orderedAxes,
                    // orderedOrientations and strutOrder. The right part, after AbsMinusOneA,
                    // selects one of two corner slots.
                    startPairs = orderedAxisIds.Select (edgeEnds.IndexOfTargetA).Where (DelegateCache.Instance.IsValidPair).ToList ();
                    List<int> startAxes;
                    startAxes = startPairs.Select (DelegateCache.Instance.PairLeft).ToList ();
                    List<int> startCorners;
                    startCorners = startPairs.Select (DelegateCache.Instance.PairRight).ToList ();
                    List<Twin<int, int>> endPairs;
                    endPairs = orderedAxisIds.Select (edgeEnds.IndexOfTargetB).Where (DelegateCache.Instance.IsValidPairB).ToList ();
                    List<int> endAxes;
                    endAxes = endPairs.Select (DelegateCache.Instance.PairLeftB).ToList ();
                    List<int> endCorners;
                    endCorners = endPairs.Select (DelegateCache.Instance.PairRightB).ToList ();
                    // Cells of the axes met at the start node. They are split by regularCount into
                    // positions within startCells, not into cell indices.
                    List<int> startCells;
                    startCells = new List<int> ();
                    List<int> startRegular;
                    startRegular = new List<int> ();
                    List<int> startIrregular;
                    startIrregular = new List<int> ();
                    j = 0; /* Select 8 Points and Ends to Draw */
                    while (j < startAxes.Count)
                    {
                        startCells.Add (strutOrder[startAxes[j]]);
                        j++;
                    }

                    List<int> endCells;
                    endCells = new List<int> ();
                    List<int> endRegular;
                    endRegular = new List<int> ();
                    List<int> endIrregular;
                    endIrregular = new List<int> ();
                    j = 0;
                    while (j < endAxes.Count)
                    {
                        endCells.Add (strutOrder[endAxes[j]]);
                        j++;
                    }

                    // startRegular and startIrregular hold indices into startAxes, so
                    // startRegular[0] later picks the first regular axis at the node.
                    j = 0;
                    while (j < startCells.Count)
                    {
                        if (startCells[j] < regularCount)
                        {
                            startRegular.Add (j);
                        }
                        else
                        {
                            startIrregular.Add (j);
                        }

                        j++;
                    }

                    j = 0;
                    while (j < endCells.Count)
                    {
                        if (endCells[j] < regularCount)
                        {
                            endRegular.Add (j);
                        }
                        else
                        {
                            endIrregular.Add (j);
                        }

                        j++;
                    }

                    directions = new List<Vector3d> ();
                    // Declared inside the loop, so each axis starts from a default segment whose
                    // P0 and P1 are both set below.
                    Segment3d shifted;
                    shifted = default (Segment3d);
                    Vector3d sumX;
                    sumX = default (Vector3d);
                    Vector3d sumY;
                    sumY = default (Vector3d);
                    // Face tables by orientation: each row lists four corner slots, and the first
                    // three define a plane for ReflectAcrossPlane. Orientations 0, 3, 4 and 7
                    // share one row pattern, and 1, 2, 5 and 6 share the other.
                    int[][] firstFaces;
                    firstFaces = new int[][] { new int[] { 0, 1, 2, 3 }, new int[] { 4, 5, 6, 7 }, new int[] { 4, 5, 6, 7 }, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, new int[] { 4, 5, 6, 7 }, new int[] { 4, 5, 6, 7 }, new int[] { 0, 1, 2, 3 } };
                    int[][] secondFaces;
                    secondFaces = new int[][] { new int[] { 1, 2, 5, 6 }, new int[] { 0, 3, 4, 7 }, new int[] { 0, 3, 4, 7 }, new int[] { 1, 2, 5, 6 }, new int[] { 1, 2, 5, 6 }, new int[] { 0, 3, 4, 7 }, new int[] { 0, 3, 4, 7 }, new int[] { 1, 2, 5, 6 } };
                    int[][] thirdFaces;
                    thirdFaces = new int[][] { new int[] { 2, 3, 6, 7 }, new int[] { 0, 1, 4, 5 }, new int[] { 0, 1, 4, 5 }, new int[] { 2, 3, 6, 7 }, new int[] { 2, 3, 6, 7 }, new int[] { 0, 1, 4, 5 }, new int[] { 0, 1, 4, 5 }, new int[] { 2, 3, 6, 7 } };
                    int[][] endFirstFaces;
                    // The end side uses the same arrays as the start side; these are aliases, not
                    // copies.
                    endFirstFaces = firstFaces;
                    int[][] endSecondFaces;
                    endSecondFaces = secondFaces;
                    int[][] endThirdFaces;
                    endThirdFaces = thirdFaces;
                    List<Segment3d> group;
                    group = new List<Segment3d> ();
                    List<int> groupOrientations;
                    groupOrientations = new List<int> ();
                    // A node already met by eight axes uses them directly, with their real
                    // directions and orientations.
                    if (startCells.Count == 8)
                    {
                        group = new List<Segment3d> ();
                        groupOrientations = new List<int> ();
                        j = 0;
                        while (j < startCells.Count)
                        {
                            group.Add (orderedAxes[startAxes[j]]);
                            groupOrientations.Add (orderedOrientations[startAxes[j]]);
                            j++;
                        }
                    }
                    else
                    {
                        // With fewer than eight axes, group starts as the real ones. It is
                        // replaced below in the regular and four-irregular cases. Otherwise it
                        // stays shorter than eight, and that end is left unshifted.
                        group = new List<Segment3d> ();
                        groupOrientations = new List<int> ();
                        j = 0;
                        while (j < startCells.Count)
                        {
                            group.Add (orderedAxes[startAxes[j]]);
                            groupOrientations.Add (orderedOrientations[startAxes[j]]);
                            j++;
                        }

                        // Builds eight synthetic segments from one regular cell at the node, using
                        // three rounds of reflection that double the copies each time (1→2→4→8).
                        // Each copy carries its point, its orientation and the planes needed for
                        // the next round.
                        if (startRegular.Count != 0)
                        {
                            // j is the first regular axis at the node. Its mapped corner choice
                            // must be 0 or 1 to pick slot 4 or slot 2 of that cell from
                            // cornerOffsets.
                            j = startRegular[0];
                            List<int> cornerChoice;
                            cornerChoice = startCorners.Select (DelegateCache.Instance.AbsMinusOneA).ToList ();
                            List<int> cornerOffsets;
                            cornerOffsets = new List<int> { 4, 2 };
                            List<Segment3d> firstSegments;
                            firstSegments = new List<Segment3d> ();
                            List<Segment3d> secondSegments;
                            secondSegments = new List<Segment3d> ();
                            List<int> firstOrientations;
                            firstOrientations = new List<int> ();
                            List<int> secondOrientations;
                            secondOrientations = new List<int> ();
                            List<List<Vec3>> planes;
                            planes = new List<List<Vec3>> ();
                            List<List<Vec3>> firstPlanes;
                            firstPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> reflectedPlanes;
                            reflectedPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> mirrorPlanes;
                            mirrorPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> reflectedMirrorPlanes;
                            reflectedMirrorPlanes = new List<List<Vec3>> ();
                            List<Vec3> combinedPoints;
                            combinedPoints = new List<Vec3> ();
                            List<Vec3> firstPoints;
                            firstPoints = new List<Vec3> ();
                            List<Vec3> secondPoints;
                            secondPoints = new List<Vec3> ();
                            int cellBase;
                            cellBase = strutOrder[startAxes[j]] * cornersPerCell;
                            secondOrientations = new List<int> (); /* StrutType Relocation */
                            firstOrientations.Add (orderedOrientations[startAxes[j]]);
                            int planeA;
                            // The first three slots of the cell's thirdFaces row define the plane
                            // for round one.
                            planeA = thirdFaces[orderedOrientations[startAxes[j]]][0];
                            int planeB;
                            planeB = thirdFaces[orderedOrientations[startAxes[j]]][1];
                            int planeC;
                            planeC = thirdFaces[orderedOrientations[startAxes[j]]][2];
                            // Round one: the chosen corner and its mirror image across that plane
                            // become the two outer points.
                            firstPoints.Add (corners[cellBase + cornerOffsets[cornerChoice[j]]]);
                            Vec3 reflected;
                            reflected = ReflectAcrossPlane (corners[cellBase + cornerOffsets[cornerChoice[j]]], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            secondPoints.Add (reflected);
                            List<Vec3> plane;
                            plane = new List<Vec3> ();
                            // The secondFaces plane and the firstFaces plane are stored together
                            // with their own reflections. This lets the mirrored copy carry planes
                            // that moved with it for rounds two and three.
                            plane.Add (corners[cellBase + secondFaces[orderedOrientations[startAxes[j]]][0]]);
                            plane.Add (corners[cellBase + secondFaces[orderedOrientations[startAxes[j]]][1]]);
                            plane.Add (corners[cellBase + secondFaces[orderedOrientations[startAxes[j]]][2]]);
                            firstPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            Vec3 reflectedCorner;
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][0], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][1], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][2], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            plane.Add (corners[cellBase + firstFaces[orderedOrientations[startAxes[j]]][0]]);
                            plane.Add (corners[cellBase + firstFaces[orderedOrientations[startAxes[j]]][1]]);
                            plane.Add (corners[cellBase + firstFaces[orderedOrientations[startAxes[j]]][2]]);
                            mirrorPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][0], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][1], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][2], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedMirrorPlanes.Add (plane);
                            // The mirrored copy's orientation toggles the lowest bit: 4 becomes 5
                            // and 5 becomes 4.
                            if (firstOrientations[0] % 2 == 0)
                            {
                                secondOrientations.Add (firstOrientations[0] + 1);
                            }
                            else
                            {
                                secondOrientations.Add (firstOrientations[0] - 1);
                            }

                            Segment3d link;
                            link = default (Segment3d);
                            Vec3 point;
                            // For orientations 1, 2, 5 and 6 the link runs from the start node to
                            // the outer point, and for the others it runs toward the node.
                            // Direction, and so the sign of each term in the sums below, depends
                            // on the orientation.
                            if (firstOrientations[0] == 1 || firstOrientations[0] == 2 || firstOrientations[0] == 5 || firstOrientations[0] == 6)
                            {
                                point = nodes[edgeEnds.TargetA];
                                link.P0 = point.ToVector3d ();
                                point = firstPoints[0];
                                link.P1 = point.ToVector3d ();
                            }
                            else
                            {
                                point = firstPoints[0];
                                link.P0 = point.ToVector3d ();
                                point = nodes[edgeEnds.TargetA];
                                link.P1 = point.ToVector3d ();
                            }

                            firstSegments.Add (link);
                            if (secondOrientations[0] == 1 || secondOrientations[0] == 2 || secondOrientations[0] == 5 || secondOrientations[0] == 6)
                            {
                                point = nodes[edgeEnds.TargetA];
                                link.P0 = point.ToVector3d ();
                                point = secondPoints[0];
                                link.P1 = point.ToVector3d ();
                            }
                            else
                            {
                                point = secondPoints[0];
                                link.P0 = point.ToVector3d ();
                                point = nodes[edgeEnds.TargetA];
                                link.P1 = point.ToVector3d ();
                            }

                            secondSegments.Add (link);
                            // The two copies are merged, and the stage lists snapshot them so that
                            // the first and second lists can be cleared and refilled in round two.
                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            planes = new List<List<Vec3>> (firstPlanes);
                            planes.AddRange (reflectedPlanes);
                            List<List<Vec3>> mirrors;
                            mirrors = new List<List<Vec3>> (mirrorPlanes);
                            mirrors.AddRange (reflectedMirrorPlanes);
                            combinedPoints = new List<Vec3> (firstPoints);
                            combinedPoints.AddRange (secondPoints);
                            List<Segment3d> stageSegments;
                            stageSegments = new List<Segment3d> (group);
                            List<List<Vec3>> stagePlanes;
                            stagePlanes = new List<List<Vec3>> (planes);
                            List<List<Vec3>> stageMirrors;
                            stageMirrors = new List<List<Vec3>> (mirrors);
                            firstPlanes = new List<List<Vec3>> ();
                            reflectedPlanes = new List<List<Vec3>> ();
                            List<Vec3> stagePoints;
                            stagePoints = new List<Vec3> (combinedPoints);
                            firstPoints = new List<Vec3> ();
                            secondPoints = new List<Vec3> ();
                            List<int> stageOrientations;
                            stageOrientations = new List<int> (groupOrientations);
                            firstOrientations = new List<int> ();
                            secondOrientations = new List<int> ();
                            firstSegments = new List<Segment3d> ();
                            secondSegments = new List<Segment3d> ();
                            // Round two: each copy is reflected across its own secondFaces-derived
                            // plane, and its firstFaces-derived plane is reflected the same way
                            // for use in round three.
                            j = 0;
                            while (j < stageSegments.Count)
                            {
                                firstOrientations.Add (stageOrientations[j]);
                                firstPoints.Add (stagePoints[j]);
                                Vec3 mirrored;
                                mirrored = ReflectAcrossPlane (stagePoints[j], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                secondPoints.Add (mirrored);
                                List<Vec3> mirrorPlane;
                                mirrorPlane = new List<Vec3> ();
                                mirrorPlane.Add (stageMirrors[j][0]);
                                mirrorPlane.Add (stageMirrors[j][1]);
                                mirrorPlane.Add (stageMirrors[j][2]);
                                firstPlanes.Add (mirrorPlane);
                                mirrorPlane = new List<Vec3> ();
                                Vec3 mirroredCorner;
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][0], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][1], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][2], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                reflectedPlanes.Add (mirrorPlane);
                                // Orientations 0, 1, 4 and 5 gain 2, and the rest lose 2, so 0↔2,
                                // 1↔3, 4↔6 and 5↔7.
                                if (firstOrientations[j] == 0 || firstOrientations[j] == 1 || firstOrientations[j] == 4 || firstOrientations[j] == 5)
                                {
                                    secondOrientations.Add (firstOrientations[j] + 2);
                                }
                                else
                                {
                                    secondOrientations.Add (firstOrientations[j] - 2);
                                }

                                Segment3d stageLink;
                                stageLink = default (Segment3d);
                                // The same direction rule as round one decides which end of each
                                // link is the node.
                                if (firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 5 || firstOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetA];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = firstPoints[j];
                                    stageLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = firstPoints[j];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetA];
                                    stageLink.P1 = point.ToVector3d ();
                                }

                                firstSegments.Add (stageLink);
                                if (secondOrientations[j] == 1 || secondOrientations[j] == 2 || secondOrientations[j] == 5 || secondOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetA];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = secondPoints[j];
                                    stageLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = secondPoints[j];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetA];
                                    stageLink.P1 = point.ToVector3d ();
                                }

                                secondSegments.Add (stageLink);
                                j++;
                            }

                            // Four entries now. The planes for round three are the carried
                            // firstFaces planes and their reflections, not the ones just used.
                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            planes = new List<List<Vec3>> (firstPlanes);
                            planes.AddRange (reflectedPlanes);
                            combinedPoints = new List<Vec3> (firstPoints);
                            combinedPoints.AddRange (secondPoints);
                            stagePlanes = new List<List<Vec3>> (planes);
                            stagePoints = new List<Vec3> (combinedPoints);
                            firstPoints = new List<Vec3> ();
                            secondPoints = new List<Vec3> ();
                            stageOrientations = new List<int> (groupOrientations);
                            firstOrientations = new List<int> ();
                            secondOrientations = new List<int> ();
                            firstSegments = new List<Segment3d> ();
                            secondSegments = new List<Segment3d> ();
                            // Round three: each of the four points is reflected across its carried
                            // plane, doubling the copies to eight.
                            j = 0;
                            while (j < stageOrientations.Count)
                            {
                                firstOrientations.Add (stageOrientations[j]);
                                firstPoints.Add (stagePoints[j]);
                                Vec3 finalPoint;
                                finalPoint = ReflectAcrossPlane (stagePoints[j], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                secondPoints.Add (finalPoint);
                                // Orientations below 4 gain 4 and the rest lose 4.
                                if (firstOrientations[j] == 0 || firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 3)
                                {
                                    secondOrientations.Add (firstOrientations[j] + 4);
                                }
                                else
                                {
                                    secondOrientations.Add (firstOrientations[j] - 4);
                                }

                                Segment3d finalLink;
                                finalLink = default (Segment3d);
                                if (firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 5 || firstOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetA];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = firstPoints[j];
                                    finalLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = firstPoints[j];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetA];
                                    finalLink.P1 = point.ToVector3d ();
                                }

                                firstSegments.Add (finalLink);
                                if (secondOrientations[j] == 1 || secondOrientations[j] == 2 || secondOrientations[j] == 5 || secondOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetA];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = secondPoints[j];
                                    finalLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = secondPoints[j];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetA];
                                    finalLink.P1 = point.ToVector3d ();
                                }

                                secondSegments.Add (finalLink);
                                j++;
                            }

                            // The final group lists the first copies and then the reflected ones.
                            // Starting from orientation 2, the rounds give [2,3], then [2,3,0,1],
                            // then [2,3,0,1,6,7,4,5], so each orientation appears once.
                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                        }
                        else
                        {
                            // No regular cell at the node: the group is built by pairing each real
                            // axis with a second copy.
                            List<Segment3d> forward;
                            forward = new List<Segment3d> ();
                            List<Segment3d> backward;
                            backward = new List<Segment3d> ();
                            List<int> forwardOrientations;
                            forwardOrientations = new List<int> ();
                            List<int> backwardOrientations;
                            backwardOrientations = new List<int> ();
                            // This applies only when exactly four irregular axes meet the node.
                            // With any other count, group keeps the real axes and is not eight
                            // long.
                            if (startIrregular.Count == 4)
                            {
                                // If all four cells share a layer tag, each axis is repeated
                                // unchanged and the copy's orientation is shifted by 4.
                                if (layerIds[strutOrder[startAxes[0]]] == layerIds[strutOrder[startAxes[1]]] && layerIds[strutOrder[startAxes[0]]] == layerIds[strutOrder[startAxes[2]]] && layerIds[strutOrder[startAxes[0]]] == layerIds[strutOrder[startAxes[3]]])
                                {
                                    j = 0;
                                    while (j < startCells.Count)
                                    {
                                        forward.Add (orderedAxes[startAxes[j]]);
                                        backward.Add (orderedAxes[startAxes[j]]);
                                        forwardOrientations.Add (orderedOrientations[startAxes[j]]);
                                        if (forwardOrientations[j] < 4)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 4);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 4);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                                else if (columnIds[strutOrder[startAxes[0]]] == columnIds[strutOrder[startAxes[1]]])
                                {
                                    // If the first two cells share a column tag, the copy is the
                                    // axis reversed, with its orientation shifted by 2 (1 becomes
                                    // 3, 6 becomes 4).
                                    j = 0;
                                    while (j < startCells.Count)
                                    {
                                        forward.Add (orderedAxes[startAxes[j]]);
                                        Segment3d original;
                                        // original keeps the endpoints from before the swap, so
                                        // setting P1 first does not change what P0 receives.
                                        original = orderedAxes[startAxes[j]];
                                        Segment3d flippedAxis;
                                        flippedAxis = orderedAxes[startAxes[j]];
                                        flippedAxis.P1 = original.P0;
                                        flippedAxis.P0 = original.P1;
                                        backward.Add (flippedAxis);
                                        forwardOrientations.Add (orderedOrientations[startAxes[j]]);
                                        if (forwardOrientations[j] == 0 || forwardOrientations[j] == 1 || forwardOrientations[j] == 4 || forwardOrientations[j] == 5)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 2);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 2);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                                else
                                {
                                    // Otherwise the copy is reversed and its orientation toggles
                                    // the lowest bit (2 becomes 3, 7 becomes 6).
                                    j = 0;
                                    while (j < startCells.Count)
                                    {
                                        forward.Add (orderedAxes[startAxes[j]]);
                                        Segment3d original;
                                        original = orderedAxes[startAxes[j]];
                                        Segment3d flippedAxis;
                                        flippedAxis = orderedAxes[startAxes[j]];
                                        flippedAxis.P1 = original.P0;
                                        flippedAxis.P0 = original.P1;
                                        backward.Add (flippedAxis);
                                        forwardOrientations.Add (orderedOrientations[startAxes[j]]);
                                        if (forwardOrientations[j] == 0 || forwardOrientations[j] == 2 || forwardOrientations[j] == 4 || forwardOrientations[j] == 6)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 1);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 1);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                            }
                        }
                    }

                    // A full group of eight produces the two sideways directions. Any other size
                    // leaves the start point where it is.
                    if (group.Count == 8)
                    {
                        directions = new List<Vector3d> ();
                        j = 0;
                        // Directions are normalized so that every axis weighs the same regardless
                        // of its length.
                        while (j < 8)
                        {
                            Vector3d direction;
                            direction = group[j].Direction;
                            direction.Normalize ();
                            directions.Add (direction);
                            j++;
                        }

                        sumX = default (Vector3d);
                        sumY = default (Vector3d);
                        j = 0;
                        // Each direction enters each sum with the sign its orientation has in
                        // signsX and signsY. Directions that balance out cancel.
                        while (j < 8)
                        {
                            sumX += signsX[groupOrientations[j]] * directions[j];
                            sumY += signsY[groupOrientations[j]] * directions[j];
                            j++;
                        }

                        // A sum that has cancelled to near zero is set to zero rather than
                        // normalized, so it adds no shift.
                        if (sumX.Length < 1E-10)
                        {
                            sumX = new Vector3d (0d, 0d, 0d);
                        }
                        else
                        {
                            sumX.Normalize ();
                        }

                        if (sumY.Length < 1E-10)
                        {
                            sumY = new Vector3d (0d, 0d, 0d);
                        }
                        else
                        {
                            sumY.Normalize ();
                        }

                        Segment3d startAxis;
                        startAxis = orderedAxes[counter.ReadOffset];
                        // The start moves by the signed sum of the two unit vectors times the
                        // start offset, divided by the number of real axes at the node, not by
                        // eight. For example, offset 3, both signs +1, X = (1,0,0), Y = (0,1,0)
                        // and eight axes give a shift of (0.375, 0.375, 0).
                        shifted.P0 = startAxis.P0 + (startSignX * sumX + startSignY * sumY) * endOffsets[counter.ReadOffset, 0] / (double) startCells.Count;
                    }
                    else
                    {
                        // The start stays unshifted.
                        Segment3d unshiftedStart;
                        unshiftedStart = orderedAxes[counter.ReadOffset];
                        shifted.P0 = unshiftedStart.P0;
                    }

                    // The end side repeats the start logic with the end node, the end pairs, the
                    // end sign pair and the second offset column.
                    if (endCells.Count == 8)
                    {
                        group = new List<Segment3d> ();
                        groupOrientations = new List<int> ();
                        j = 0;
                        while (j < endCells.Count)
                        {
                            group.Add (orderedAxes[endAxes[j]]);
                            groupOrientations.Add (orderedOrientations[endAxes[j]]);
                            j++;
                        }
                    }
                    else
                    {
                        group = new List<Segment3d> ();
                        groupOrientations = new List<int> ();
                        j = 0;
                        while (j < endCells.Count)
                        {
                            group.Add (orderedAxes[endAxes[j]]);
                            groupOrientations.Add (orderedOrientations[endAxes[j]]);
                            j++;
                        }

                        if (endRegular.Count != 0)
                        {
                            j = endRegular[0]; /* 0~3, -> 4~7 */
                            List<int> cornerChoice;
                            // End-side corner choice. As at the start, it must map to 0 or 1 to
                            // pick slot 4 or slot 2.
                            cornerChoice = endCorners.Select (DelegateCache.Instance.AbsMinusOneB).ToList ();
                            List<int> cornerOffsets;
                            cornerOffsets = new List<int> { 4, 2 };
                            List<Segment3d> firstSegments;
                            firstSegments = new List<Segment3d> ();
                            List<Segment3d> secondSegments;
                            secondSegments = new List<Segment3d> ();
                            List<int> firstOrientations;
                            firstOrientations = new List<int> ();
                            List<int> secondOrientations;
                            secondOrientations = new List<int> ();
                            List<List<Vec3>> planes;
                            planes = new List<List<Vec3>> ();
                            List<List<Vec3>> firstPlanes;
                            firstPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> reflectedPlanes;
                            reflectedPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> mirrorPlanes;
                            mirrorPlanes = new List<List<Vec3>> ();
                            List<List<Vec3>> reflectedMirrorPlanes;
                            reflectedMirrorPlanes = new List<List<Vec3>> ();
                            List<Vec3> combinedPoints;
                            combinedPoints = new List<Vec3> ();
                            List<Vec3> firstPoints;
                            firstPoints = new List<Vec3> ();
                            List<Vec3> secondPoints;
                            secondPoints = new List<Vec3> ();
                            int cellBase;
                            // The corners come from the first regular cell met at the end node.
                            cellBase = strutOrder[endAxes[j]] * cornersPerCell;
                            secondOrientations = new List<int> ();
                            firstOrientations.Add (orderedOrientations[endAxes[j]]); /* StrutType Relocation */
                            int planeA;
                            planeA = endThirdFaces[orderedOrientations[endAxes[j]]][0];
                            int planeB;
                            planeB = endThirdFaces[orderedOrientations[endAxes[j]]][1];
                            int planeC;
                            planeC = endThirdFaces[orderedOrientations[endAxes[j]]][2];
                            firstPoints.Add (corners[cellBase + cornerOffsets[cornerChoice[j]]]);
                            Vec3 reflected;
                            reflected = ReflectAcrossPlane (corners[cellBase + cornerOffsets[cornerChoice[j]]], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            secondPoints.Add (reflected);
                            List<Vec3> plane;
                            plane = new List<Vec3> ();
                            plane.Add (corners[cellBase + endSecondFaces[orderedOrientations[endAxes[j]]][0]]);
                            plane.Add (corners[cellBase + endSecondFaces[orderedOrientations[endAxes[j]]][1]]);
                            plane.Add (corners[cellBase + endSecondFaces[orderedOrientations[endAxes[j]]][2]]);
                            firstPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            Vec3 reflectedCorner;
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][0], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][1], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (firstPlanes[0][2], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            plane.Add (corners[cellBase + endFirstFaces[orderedOrientations[endAxes[j]]][0]]);
                            plane.Add (corners[cellBase + endFirstFaces[orderedOrientations[endAxes[j]]][1]]);
                            plane.Add (corners[cellBase + endFirstFaces[orderedOrientations[endAxes[j]]][2]]);
                            mirrorPlanes.Add (plane);
                            plane = new List<Vec3> ();
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][0], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][1], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedCorner = ReflectAcrossPlane (mirrorPlanes[0][2], corners[cellBase + planeA], corners[cellBase + planeB], corners[cellBase + planeC]);
                            plane.Add (reflectedCorner);
                            reflectedMirrorPlanes.Add (plane);
                            if (firstOrientations[0] % 2 == 0)
                            {
                                secondOrientations.Add (firstOrientations[0] + 1);
                            }
                            else
                            {
                                secondOrientations.Add (firstOrientations[0] - 1);
                            }

                            Segment3d link;
                            link = default (Segment3d);
                            Vec3 point;
                            // Links at this end attach to the end node, TargetB, under the same
                            // orientation rule for which end is the node.
                            if (firstOrientations[0] == 1 || firstOrientations[0] == 2 || firstOrientations[0] == 5 || firstOrientations[0] == 6)
                            {
                                point = nodes[edgeEnds.TargetB];
                                link.P0 = point.ToVector3d ();
                                point = firstPoints[0];
                                link.P1 = point.ToVector3d ();
                            }
                            else
                            {
                                point = firstPoints[0];
                                link.P0 = point.ToVector3d ();
                                point = nodes[edgeEnds.TargetB];
                                link.P1 = point.ToVector3d ();
                            }

                            firstSegments.Add (link);
                            if (secondOrientations[0] == 1 || secondOrientations[0] == 2 || secondOrientations[0] == 5 || secondOrientations[0] == 6)
                            {
                                point = nodes[edgeEnds.TargetB];
                                link.P0 = point.ToVector3d ();
                                point = secondPoints[0];
                                link.P1 = point.ToVector3d ();
                            }
                            else
                            {
                                point = secondPoints[0];
                                link.P0 = point.ToVector3d ();
                                point = nodes[edgeEnds.TargetB];
                                link.P1 = point.ToVector3d ();
                            }

                            secondSegments.Add (link);
                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            planes = new List<List<Vec3>> (firstPlanes);
                            planes.AddRange (reflectedPlanes);
                            List<List<Vec3>> mirrors;
                            mirrors = new List<List<Vec3>> (mirrorPlanes);
                            mirrors.AddRange (reflectedMirrorPlanes);
                            combinedPoints = new List<Vec3> (firstPoints);
                            combinedPoints.AddRange (secondPoints);
                            List<Segment3d> stageSegments;
                            stageSegments = new List<Segment3d> (group);
                            List<List<Vec3>> stagePlanes;
                            stagePlanes = new List<List<Vec3>> (planes);
                            List<List<Vec3>> stageMirrors;
                            stageMirrors = new List<List<Vec3>> (mirrors);
                            firstPlanes = new List<List<Vec3>> ();
                            reflectedPlanes = new List<List<Vec3>> ();
                            List<Vec3> stagePoints;
                            stagePoints = new List<Vec3> (combinedPoints);
                            firstPoints = new List<Vec3> ();
                            secondPoints = new List<Vec3> ();
                            List<int> stageOrientations;
                            stageOrientations = new List<int> (groupOrientations);
                            firstOrientations = new List<int> ();
                            secondOrientations = new List<int> ();
                            firstSegments = new List<Segment3d> ();
                            secondSegments = new List<Segment3d> ();
                            j = 0;
                            while (j < stageSegments.Count)
                            {
                                firstOrientations.Add (stageOrientations[j]);
                                firstPoints.Add (stagePoints[j]);
                                Vec3 mirrored;
                                mirrored = ReflectAcrossPlane (stagePoints[j], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                secondPoints.Add (mirrored);
                                List<Vec3> mirrorPlane;
                                mirrorPlane = new List<Vec3> ();
                                mirrorPlane.Add (stageMirrors[j][0]);
                                mirrorPlane.Add (stageMirrors[j][1]);
                                mirrorPlane.Add (stageMirrors[j][2]);
                                firstPlanes.Add (mirrorPlane);
                                mirrorPlane = new List<Vec3> ();
                                Vec3 mirroredCorner;
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][0], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][1], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                mirroredCorner = ReflectAcrossPlane (stageMirrors[j][2], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                mirrorPlane.Add (mirroredCorner);
                                reflectedPlanes.Add (mirrorPlane);
                                if (firstOrientations[j] == 0 || firstOrientations[j] == 1 || firstOrientations[j] == 4 || firstOrientations[j] == 5)
                                {
                                    secondOrientations.Add (firstOrientations[j] + 2);
                                }
                                else
                                {
                                    secondOrientations.Add (firstOrientations[j] - 2);
                                }

                                Segment3d stageLink;
                                stageLink = default (Segment3d);
                                if (firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 5 || firstOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetB];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = firstPoints[j];
                                    stageLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = firstPoints[j];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetB];
                                    stageLink.P1 = point.ToVector3d ();
                                }

                                firstSegments.Add (stageLink);
                                if (secondOrientations[j] == 1 || secondOrientations[j] == 2 || secondOrientations[j] == 5 || secondOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetB];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = secondPoints[j];
                                    stageLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = secondPoints[j];
                                    stageLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetB];
                                    stageLink.P1 = point.ToVector3d ();
                                }

                                secondSegments.Add (stageLink);
                                j++;
                            }

                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            planes = new List<List<Vec3>> (firstPlanes);
                            planes.AddRange (reflectedPlanes);
                            combinedPoints = new List<Vec3> (firstPoints);
                            combinedPoints.AddRange (secondPoints);
                            stagePlanes = new List<List<Vec3>> (planes);
                            stagePoints = new List<Vec3> (combinedPoints);
                            firstPoints = new List<Vec3> ();
                            secondPoints = new List<Vec3> ();
                            stageOrientations = new List<int> (groupOrientations);
                            firstOrientations = new List<int> ();
                            secondOrientations = new List<int> ();
                            firstSegments = new List<Segment3d> ();
                            secondSegments = new List<Segment3d> ();
                            j = 0;
                            while (j < stageOrientations.Count)
                            {
                                firstOrientations.Add (stageOrientations[j]);
                                firstPoints.Add (stagePoints[j]);
                                Vec3 finalPoint;
                                finalPoint = ReflectAcrossPlane (stagePoints[j], stagePlanes[j][0], stagePlanes[j][1], stagePlanes[j][2]);
                                secondPoints.Add (finalPoint);
                                if (firstOrientations[j] == 0 || firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 3)
                                {
                                    secondOrientations.Add (firstOrientations[j] + 4);
                                }
                                else
                                {
                                    secondOrientations.Add (firstOrientations[j] - 4);
                                }

                                Segment3d finalLink;
                                finalLink = default (Segment3d);
                                if (firstOrientations[j] == 1 || firstOrientations[j] == 2 || firstOrientations[j] == 5 || firstOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetB];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = firstPoints[j];
                                    finalLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = firstPoints[j];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetB];
                                    finalLink.P1 = point.ToVector3d ();
                                }

                                firstSegments.Add (finalLink);
                                if (secondOrientations[j] == 1 || secondOrientations[j] == 2 || secondOrientations[j] == 5 || secondOrientations[j] == 6)
                                {
                                    point = nodes[edgeEnds.TargetB];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = secondPoints[j];
                                    finalLink.P1 = point.ToVector3d ();
                                }
                                else
                                {
                                    point = secondPoints[j];
                                    finalLink.P0 = point.ToVector3d ();
                                    point = nodes[edgeEnds.TargetB];
                                    finalLink.P1 = point.ToVector3d ();
                                }

                                secondSegments.Add (finalLink);
                                j++;
                            }

                            groupOrientations = new List<int> (firstOrientations);
                            groupOrientations.AddRange (secondOrientations);
                            group = new List<Segment3d> (firstSegments);
                            group.AddRange (secondSegments);
                        }
                        else
                        {
                            List<Segment3d> forward;
                            forward = new List<Segment3d> ();
                            List<Segment3d> backward;
                            backward = new List<Segment3d> ();
                            List<int> forwardOrientations;
                            forwardOrientations = new List<int> ();
                            List<int> backwardOrientations;
                            backwardOrientations = new List<int> ();
                            // As at the start, only exactly four irregular axes at the end node
                            // are paired into eight.
                            if (endIrregular.Count == 4)
                            {
                                if (layerIds[strutOrder[endAxes[0]]] == layerIds[strutOrder[endAxes[1]]] && layerIds[strutOrder[endAxes[0]]] == layerIds[strutOrder[endAxes[2]]] && layerIds[strutOrder[endAxes[0]]] == layerIds[strutOrder[endAxes[3]]])
                                {
                                    j = 0;
                                    while (j < endCells.Count)
                                    {
                                        forward.Add (orderedAxes[endAxes[j]]);
                                        backward.Add (orderedAxes[endAxes[j]]);
                                        forwardOrientations.Add (orderedOrientations[endAxes[j]]);
                                        if (forwardOrientations[j] < 4)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 4);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 4);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                                else if (columnIds[strutOrder[endAxes[0]]] == columnIds[strutOrder[endAxes[1]]])
                                {
                                    j = 0;
                                    while (j < endCells.Count)
                                    {
                                        forward.Add (orderedAxes[endAxes[j]]);
                                        Segment3d original;
                                        original = orderedAxes[endAxes[j]];
                                        Segment3d flippedAxis;
                                        flippedAxis = orderedAxes[endAxes[j]];
                                        flippedAxis.P1 = original.P0;
                                        flippedAxis.P0 = original.P1;
                                        backward.Add (flippedAxis);
                                        forwardOrientations.Add (orderedOrientations[endAxes[j]]);
                                        if (forwardOrientations[j] == 0 || forwardOrientations[j] == 1 || forwardOrientations[j] == 4 || forwardOrientations[j] == 5)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 2);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 2);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                                else
                                {
                                    j = 0;
                                    while (j < endCells.Count)
                                    {
                                        forward.Add (orderedAxes[endAxes[j]]);
                                        Segment3d original;
                                        original = orderedAxes[endAxes[j]];
                                        Segment3d flippedAxis;
                                        flippedAxis = orderedAxes[endAxes[j]];
                                        flippedAxis.P1 = original.P0;
                                        flippedAxis.P0 = original.P1;
                                        backward.Add (flippedAxis);
                                        forwardOrientations.Add (orderedOrientations[endAxes[j]]);
                                        if (forwardOrientations[j] == 0 || forwardOrientations[j] == 2 || forwardOrientations[j] == 4 || forwardOrientations[j] == 6)
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] + 1);
                                        }
                                        else
                                        {
                                            backwardOrientations.Add (forwardOrientations[j] - 1);
                                        }

                                        j++;
                                    }

                                    group = new List<Segment3d> (forward);
                                    group.AddRange (backward);
                                    groupOrientations = new List<int> (forwardOrientations);
                                    groupOrientations.AddRange (backwardOrientations);
                                }
                            }
                        }
                    }

                    // End-node group of eight, summed and normalized the same way as at the start.
                    if (group.Count == 8)
                    {
                        directions = new List<Vector3d> ();
                        j = 0;
                        while (j < 8)
                        {
                            Vector3d direction;
                            direction = group[j].Direction;
                            direction.Normalize ();
                            directions.Add (direction);
                            j++;
                        }

                        sumX = default (Vector3d);
                        sumY = default (Vector3d);
                        j = 0;
                        while (j < 8)
                        {
                            sumX += signsX[groupOrientations[j]] * directions[j];
                            sumY += signsY[groupOrientations[j]] * directions[j];
                            j++;
                        }

                        if (sumX.Length < 1E-10)
                        {
                            sumX = new Vector3d (0d, 0d, 0d);
                        }
                        else
                        {
                            sumX.Normalize ();
                        }

                        if (sumY.Length < 1E-10)
                        {
                            sumY = new Vector3d (0d, 0d, 0d);
                        }
                        else
                        {
                            sumY.Normalize ();
                        }

                        Segment3d endAxis;
                        endAxis = orderedAxes[counter.ReadOffset];
                        // The end moves by the end signs times the second offset column, divided
                        // by the number of real axes at the end node.
                        shifted.P1 = endAxis.P1 + (endSignX * sumX + endSignY * sumY) * endOffsets[counter.ReadOffset, 1] / (double) endCells.Count;
                    }
                    else
                    {
                        // The end stays unshifted.
                        Segment3d unshiftedEnd;
                        unshiftedEnd = orderedAxes[counter.ReadOffset];
                        shifted.P1 = unshiftedEnd.P1;
                    }

                    // Shifted axes are kept apart so that later iterations still read the
                    // unshifted neighbours in orderedAxes.
                    shiftedAxes.Add (shifted);
                    counter.ReadOffset++;
                }

                // Only after every axis is done are the shifted axes swapped in for all later
                // passes.
                orderedAxes.Clear ();
                orderedAxes = new List<Segment3d> (shiftedAxes);
            }

            // Measures each axis's elevation above the horizontal plane and reverses axes that lie
            // too low.
            Vector3d up;
            up = new Vector3d (0.0, 0.0, 1.0);
            List<bool> flipped;
            flipped = new List<bool> ();
            List<Segment3d> orientedAxes;
            orientedAxes = new List<Segment3d> ();
            List<double> cosines;
            cosines = new List<double> ();
            List<double> angles;
            angles = new List<double> ();
            counter.ReadOffset = 0;
            // Runs to cellCount over strut positions, which assumes strutOrder lists every cell
            // once.
            while (counter.ReadOffset < cellCount)
            {
                Segment3d oriented;
                oriented = orderedAxes[counter.ReadOffset];
                Vector3d axisDirection;
                axisDirection = oriented.Direction;
                axisDirection.Normalize ();
                double angle;
                // Elevation in degrees is 90 minus the angle to +Z. An axis pointing straight up
                // gives 90, a horizontal one gives 0, and one pointing straight down gives -90.
                angle = 90.0 - axisDirection.AngleR (up) * (180.0 / Math.PI);
                angles.Add (angle);
                cosines.Add (Math.Cos (angle * Math.PI / 180.0));
                // An axis below toleranceForDeg is reversed and marked in flipped. angles and
                // cosines keep the elevation from before the reversal.
                if (angle < toleranceForDeg)
                {
                    oriented = new Segment3d (oriented.P1, oriented.P0);
                    flipped.Add (true);
                }
                else
                {
                    flipped.Add (false);
                }

                orientedAxes.Add (oriented);
                counter.ReadOffset++;
            }

            // Regroups each original polyline's struts into the kept ones in order, followed by
            // the reversed ones in reverse order. The mode decides how an unflipped strut next to
            // a flipped one is handled. k walks all strut positions across polylines.
            k = 0;
            List<int> filletOrder;
            filletOrder = new List<int> ();
            List<Segment3d> filletAxes;
            filletAxes = new List<Segment3d> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < polylines.Count)
            {
                List<Segment3d> kept;
                kept = new List<Segment3d> ();
                List<Segment3d> reversed;
                reversed = new List<Segment3d> ();
                List<int> keptIds;
                keptIds = new List<int> ();
                List<int> reversedIds;
                reversedIds = new List<int> ();
                // A single-segment polyline goes to kept or reversed by its own flag alone, in
                // every mode.
                if (polylines[counter.ReadOffset].VertexCount - 1 == 1)
                {
                    if (flipped[k])
                    {
                        reversed.Add (orientedAxes[k]);
                        reversedIds.Add (strutOrder[k]);
                    }
                    else
                    {
                        kept.Add (orientedAxes[k]);
                        keptIds.Add (strutOrder[k]);
                    }

                    k++;
                    filletAxes.AddRange (kept);
                    // The reversed list is appended backwards so that reversed struts follow on
                    // from one another.
                    filletAxes.AddRange (reversed.AsEnumerable ().Reverse ());
                    filletOrder.AddRange (keptIds);
                    filletOrder.AddRange (reversedIds.AsEnumerable ().Reverse ());
                }
                else
                {
                    // Mode 1: each segment goes to kept or reversed by its own flag alone.
                    if (withFillet == 1)
                    {
                        j = 0;
                        while (j < polylines[counter.ReadOffset].VertexCount - 1)
                        {
                            if (flipped[k])
                            {
                                reversed.Add (orientedAxes[k]);
                                reversedIds.Add (strutOrder[k]);
                            }
                            else
                            {
                                kept.Add (orientedAxes[k]);
                                keptIds.Add (strutOrder[k]);
                            }

                            k++;
                            j++;
                        }
                    }

                    // Mode 2: an unflipped segment followed by a flipped one is held back and
                    // added to reversed after the flipped one. For example, flags F,T,T give
                    // reversed [1,0,2], appended as 2,0,1.
                    if (withFillet == 2)
                    {
                        if (flipped[k])
                        {
                            reversed.Add (orientedAxes[k]);
                            reversedIds.Add (strutOrder[k]);
                        }
                        else if (!flipped[k] && !flipped[k + 1])
                        {
                            kept.Add (orientedAxes[k]);
                            keptIds.Add (strutOrder[k]);
                        }

                        k++;
                        j = 1;
                        while (j < polylines[counter.ReadOffset].VertexCount - 2)
                        {
                            if (flipped[k])
                            {
                                reversed.Add (orientedAxes[k]);
                                reversedIds.Add (strutOrder[k]);
                                // Here the unflipped predecessor is added after the flipped
                                // segment.
                                if (!flipped[k - 1])
                                {
                                    reversed.Add (orientedAxes[k - 1]);
                                    reversedIds.Add (strutOrder[k - 1]);
                                }
                            }
                            else if (!flipped[k] && !flipped[k + 1])
                            {
                                kept.Add (orientedAxes[k]);
                                keptIds.Add (strutOrder[k]);
                            }

                            k++;
                            j++;
                        }

                        // The last segment has no successor, so when unflipped it is always kept.
                        if (flipped[k])
                        {
                            reversed.Add (orientedAxes[k]);
                            reversedIds.Add (strutOrder[k]);
                            if (!flipped[k - 1])
                            {
                                reversed.Add (orientedAxes[k - 1]);
                                reversedIds.Add (strutOrder[k - 1]);
                            }
                        }
                        else
                        {
                            kept.Add (orientedAxes[k]);
                            keptIds.Add (strutOrder[k]);
                        }

                        k++;
                    }

                    // Mode 3 differs from mode 2 only in adding the unflipped predecessor before
                    // the flipped segment. Flags F,T,T give reversed [0,1,2], appended as 2,1,0.
                    if (withFillet == 3)
                    {
                        if (flipped[k])
                        {
                            reversed.Add (orientedAxes[k]);
                            reversedIds.Add (strutOrder[k]);
                        }
                        else if (!flipped[k] && !flipped[k + 1])
                        {
                            kept.Add (orientedAxes[k]);
                            keptIds.Add (strutOrder[k]);
                        }

                        k++;
                        j = 1;
                        while (j < polylines[counter.ReadOffset].VertexCount - 2)
                        {
                            if (flipped[k])
                            {
                                if (!flipped[k - 1])
                                {
                                    reversed.Add (orientedAxes[k - 1]);
                                    reversedIds.Add (strutOrder[k - 1]);
                                }
                                reversed.Add (orientedAxes[k]);
                                reversedIds.Add (strutOrder[k]);
                            }
                            else if (!flipped[k] && !flipped[k + 1])
                            {
                                kept.Add (orientedAxes[k]);
                                keptIds.Add (strutOrder[k]);
                            }

                            k++;
                            j++;
                        }

                        if (flipped[k])
                        {
                            if (!flipped[k - 1])
                            {
                                reversed.Add (orientedAxes[k - 1]);
                                reversedIds.Add (strutOrder[k - 1]);
                            }
                            reversed.Add (orientedAxes[k]);
                            reversedIds.Add (strutOrder[k]);
                        }
                        else
                        {
                            kept.Add (orientedAxes[k]);
                            keptIds.Add (strutOrder[k]);
                        }

                        k++;
                    }

                    // Mode 4 follows mode 3. In addition, before a flipped segment is placed, its
                    // predecessor is reversed in place whenever that predecessor's elevation was
                    // below -toleranceForDeg.
                    if (withFillet == 4)
                    {
                        if (flipped[k])
                        {
                            reversed.Add (orientedAxes[k]);
                            reversedIds.Add (strutOrder[k]);
                        }
                        else if (!flipped[k] && !flipped[k + 1])
                        {
                            kept.Add (orientedAxes[k]);
                            keptIds.Add (strutOrder[k]);
                        }

                        k++;
                        if (polylines[counter.ReadOffset].VertexCount > 2)
                        {
                            j = 1;
                            while (j < polylines[counter.ReadOffset].VertexCount - 2)
                            {
                                if (flipped[k])
                                {
                                    Segment3d previous;
                                    previous = orientedAxes[k - 1];
                                    // The reversal is written back into orientedAxes, so the later
                                    // re-chaining sees it too.
                                    if (-angles[k - 1] > toleranceForDeg)
                                    {
                                        previous = new Segment3d (previous.P1, previous.P0);
                                        orientedAxes[k - 1] = previous;
                                    }

                                    if (!flipped[k - 1])
                                    {
                                        reversed.Add (orientedAxes[k - 1]);
                                        reversedIds.Add (strutOrder[k - 1]);
                                    }
                                    reversed.Add (orientedAxes[k]);
                                    reversedIds.Add (strutOrder[k]);
                                }
                                else if (!flipped[k] && !flipped[k + 1])
                                {
                                    kept.Add (orientedAxes[k]);
                                    keptIds.Add (strutOrder[k]);
                                }

                                k++;
                                j++;
                            }

                            if (flipped[k])
                            {
                                Segment3d lastPrevious;
                                lastPrevious = orientedAxes[k - 1];
                                if (-angles[k - 1] > toleranceForDeg)
                                {
                                    lastPrevious = new Segment3d (lastPrevious.P1, lastPrevious.P0);
                                    orientedAxes[k - 1] = lastPrevious;
                                }

                                if (!flipped[k - 1])
                                {
                                    reversed.Add (orientedAxes[k - 1]);
                                    reversedIds.Add (strutOrder[k - 1]);
                                }
                                reversed.Add (orientedAxes[k]);
                                reversedIds.Add (strutOrder[k]);
                            }
                            else
                            {
                                kept.Add (orientedAxes[k]);
                                keptIds.Add (strutOrder[k]);
                            }

                            k++;
                        }
                    }

                    // Each polyline's struts are appended as kept ones first, then the reversed
                    // ones backwards. The ids move in the same order.
                    filletAxes.AddRange (kept);
                    filletAxes.AddRange (reversed.AsEnumerable ().Reverse ());
                    filletOrder.AddRange (keptIds);
                    filletOrder.AddRange (reversedIds.AsEnumerable ().Reverse ());
                }

                counter.ReadOffset++;
            }

            // Only modes 1 to 4 adopt the regrouped axes and strut order. Any other value keeps
            // the orientation pass's output in the original order.
            if (withFillet == 1 || withFillet == 2 || withFillet == 3 || withFillet == 4)
            {
                orientedAxes.Clear ();
                orientedAxes = new List<Segment3d> (filletAxes);
                strutOrder.Clear ();
                strutOrder = new List<int> (filletOrder);
            }

            // Re-chains the oriented axes with the same 0.1 rule. Reversals and regrouping can
            // split or join chains differently from the first polylines.
            joinTolerance = 0.1;
            List<PolyLine3d> outlines;
            outlines = new List<PolyLine3d> ();
            List<Vec3> outlinePoints;
            outlinePoints = new List<Vec3> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < orientedAxes.Count)
            {
                Segment3d outlineAxis;
                outlineAxis = orientedAxes[counter.ReadOffset];
                if (outlinePoints.Count == 0)
                {
                    outlinePoints.Add (new Vec3 (outlineAxis.P0));
                    outlinePoints.Add (new Vec3 (outlineAxis.P1));
                }
                else
                {
                    Vec3 outlineLast;
                    outlineLast = outlinePoints[outlinePoints.Count - 1];
                    if (outlineLast.DistanceTo (new Vec3 (outlineAxis.P0)) < joinTolerance)
                    {
                        outlinePoints.Add (new Vec3 (outlineAxis.P1));
                    }
                    else
                    {
                        outlines.Add (GeometryExtensions.FromVertexSources (outlinePoints));
                        outlinePoints = new List<Vec3> { new Vec3 (outlineAxis.P0), new Vec3 (outlineAxis.P1) };
                    }
                }

                counter.ReadOffset++;
            }

            if (outlinePoints.Count > 0)
            {
                outlines.Add (GeometryExtensions.FromVertexSources (outlinePoints));
            }

            // The cache receives the chains built before shifting and reversal.
            strutT.PolylineCache = polylines;
            List<double> jointOffsets;
            jointOffsets = new List<double> ();
            // One joint offset per strut position in the final order: 4.0 minus the strut's
            // diameter, since offsetByRadius is set.
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                if (offsetByRadius)
                {
                    jointOffsets.Add (4.0 - diameters[strutOrder[counter.ReadOffset]]);
                }
                else
                {
                    jointOffsets.Add (1.0);
                }

                counter.ReadOffset++;
            }

            List<PolyLine3d> outlinePaths;
            outlinePaths = new List<PolyLine3d> ();
            Vector3d before;
            before = default (Vector3d);
            Vector3d after;
            after = default (Vector3d);
            Vector3d bisector;
            bisector = default (Vector3d);
            Vector3d jointDirection;
            jointDirection = default (Vector3d);
            // Mode 1 builds one path per outline. The start is pulled back, each interior vertex
            // is pushed along its bisector and its joint direction, and the end is pushed forward.
            // k advances one step per segment across all outlines.
            if (withStrutOffset == 1)
            {
                /* Tension on Pure Tension */
                k = 0;
                // Seeds jointOffset with the first strut's value. The start extension of every
                // later outline reuses whatever value was left from the previous one.
                double jointOffset;
                jointOffset = 0.0;
                if (divideByCosine)
                {
                    jointOffset = jointOffsets[k] / cosines[k];
                }
                else
                {
                    jointOffset = jointOffsets[k];
                }

                counter.ReadOffset = 0;
                while (counter.ReadOffset < outlines.Count)
                {
                    PolyLine3d path;
                    path = new PolyLine3d ();
                    before = outlines[counter.ReadOffset][1] - outlines[counter.ReadOffset][0];
                    if (normalizeSides)
                    {
                        before.Normalize ();
                    }

                    // The first vertex moves back along the first side by half the joint offset.
                    path.AppendVertex (outlines[counter.ReadOffset][0] - startExtension * jointOffset * before);
                    // Longer outlines handle each interior vertex in a loop. Three-vertex outlines
                    // have one interior vertex and are handled below.
                    if (outlines[counter.ReadOffset].VertexCount > 3)
                    {
                        j = 0;
                        while (j < outlines[counter.ReadOffset].VertexCount - 2)
                        {
                            before = outlines[counter.ReadOffset][j + 1] - outlines[counter.ReadOffset][j];
                            after = outlines[counter.ReadOffset][j + 2] - outlines[counter.ReadOffset][j + 1];
                            if (normalizeSides)
                            {
                                before.Normalize ();
                                after.Normalize ();
                            }

                            // For a right-angle turn with before = (1,0,0) and after = (0,1,0),
                            // the bisector is (0.707,0.707,0) and the joint direction is
                            // (0.707,-0.707,0). With offset 2.5, the vertex moves by about
                            // (1.432,-0.866,0).
                            bisector = before + after;
                            jointDirection = before - after;
                            if (normalizeBisectors)
                            {
                                bisector.Normalize ();
                                jointDirection.Normalize ();
                            }

                            if (divideByCosine)
                            {
                                jointOffset = jointOffsets[k] / cosines[k];
                            }
                            else
                            {
                                jointOffset = jointOffsets[k];
                            }

                            k++;
                            // The joint offset comes from the segment entering this vertex, so
                            // each vertex uses the strut before it.
                            path.AppendVertex (outlines[counter.ReadOffset][j + 1] + bisectorScale * bisector + jointScale * jointOffset * jointDirection);
                            j++;
                        }

                        // The last segment's offset sets the end extension, which brings k to this
                        // outline's segment count.
                        if (divideByCosine)
                        {
                            jointOffset = jointOffsets[k] / cosines[k];
                        }
                        else
                        {
                            jointOffset = jointOffsets[k];
                        }

                        k++;
                        after = outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 1] - outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 2];
                        if (normalizeSides)
                        {
                            after.Normalize ();
                        }

                        path.AppendVertex (outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 1] + endExtension * jointOffset * after);
                        outlinePaths.Add (path);
                    }
                    else if (outlines[counter.ReadOffset].VertexCount == 3)
                    {
                        // Same interior step as above for the single middle vertex. Two offsets
                        // are consumed, so the path again has three vertices.
                        before = outlines[counter.ReadOffset][1] - outlines[counter.ReadOffset][0];
                        after = outlines[counter.ReadOffset][2] - outlines[counter.ReadOffset][1];
                        if (normalizeSides)
                        {
                            before.Normalize ();
                            after.Normalize ();
                        }

                        bisector = before + after;
                        jointDirection = before - after;
                        if (normalizeBisectors)
                        {
                            bisector.Normalize ();
                            jointDirection.Normalize ();
                        }

                        if (divideByCosine)
                        {
                            jointOffset = jointOffsets[k] / cosines[k];
                        }
                        else
                        {
                            jointOffset = jointOffsets[k];
                        }

                        k++;
                        path.AppendVertex (outlines[counter.ReadOffset][1] + bisectorScale * bisector + jointScale * jointOffset * jointDirection);
                        if (divideByCosine)
                        {
                            jointOffset = jointOffsets[k] / cosines[k];
                        }
                        else
                        {
                            jointOffset = jointOffsets[k];
                        }

                        k++;
                        path.AppendVertex (outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 1] + endExtension * jointOffset * after);
                        outlinePaths.Add (path);
                    }
                    else if (outlines[counter.ReadOffset].VertexCount == 2)
                    {
                        // A two-vertex outline gets only the pulled-back start added earlier and a
                        // pushed-forward end, consuming one offset.
                        before = outlines[counter.ReadOffset][1] - outlines[counter.ReadOffset][0];
                        if (normalizeSides)
                        {
                            before.Normalize ();
                        }

                        if (divideByCosine)
                        {
                            jointOffset = jointOffsets[k] / cosines[k];
                        }
                        else
                        {
                            jointOffset = jointOffsets[k];
                        }

                        k++;
                        path.AppendVertex (outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 1] + endExtension * jointOffset * before);
                        outlinePaths.Add (path);
                    }

                    counter.ReadOffset++;
                }
            }
            else if (withStrutOffset == 4)
            {
                // Mode 4 paths keep both end points, since the ends were already shifted, and push
                // each interior vertex 0.4 along its bisector without any joint offset.
                counter.ReadOffset = 0;
                while (counter.ReadOffset < outlines.Count)
                {
                    PolyLine3d path;
                    path = new PolyLine3d ();
                    path.AppendVertex (outlines[counter.ReadOffset][0]);
                    if (outlines[counter.ReadOffset].VertexCount > 1)
                    {
                        j = 0;
                        while (j < outlines[counter.ReadOffset].VertexCount - 2)
                        {
                            before = outlines[counter.ReadOffset][j + 1] - outlines[counter.ReadOffset][j];
                            after = outlines[counter.ReadOffset][j + 2] - outlines[counter.ReadOffset][j + 1];
                            if (normalizeSides)
                            {
                                before.Normalize ();
                                after.Normalize ();
                            }

                            bisector = before + after;
                            if (normalizeBisectors)
                            {
                                bisector.Normalize ();
                            }

                            path.AppendVertex (outlines[counter.ReadOffset][j + 1] + bisectorScale * bisector);
                            j++;
                        }

                        path.AppendVertex (outlines[counter.ReadOffset][outlines[counter.ReadOffset].VertexCount - 1]);
                    }

                    outlinePaths.Add (path);
                    counter.ReadOffset++;
                }
            }

            // Diameters are re-listed by the final strut order, which may differ from the one used
            // for the end offsets.
            orderedDiameters = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedDiameters.Add (diameters[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            // Fractions by the final strut order, sliced per path below.
            List<double> orderedFractions;
            orderedFractions = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                orderedFractions.Add (fractions[strutOrder[counter.ReadOffset]]);
                counter.ReadOffset++;
            }

            List<double> orderedTensionS;
            orderedTensionS = new List<double> ();
            List<double> orderedTensionG;
            orderedTensionG = new List<double> ();
            List<double> orderedCompS;
            orderedCompS = new List<double> ();
            List<double> orderedCompG;
            orderedCompG = new List<double> ();
            // Load values follow the same regular/irregular mapping as r. Only tensionS is checked
            // for emptiness, and the other three lists are read at the same indices.
            if (tensionS.Count > 0)
            {
                counter.ReadOffset = 0;
                while (counter.ReadOffset < strutOrder.Count)
                {
                    int orderedIndex;
                    orderedIndex = strutOrder[counter.ReadOffset];
                    int valueIndex;
                    valueIndex = orderedIndex < regularCount ? orderedIndex : indexBuffer[orderedIndex - regularCount];
                    orderedTensionS.Add (tensionS[valueIndex]);
                    orderedTensionG.Add (tensionG[valueIndex]);
                    orderedCompS.Add (compS[valueIndex]);
                    orderedCompG.Add (compG[valueIndex]);
                    counter.ReadOffset++;
                }
            }

            // Cross-section area per strut position, pi*(d/2)^2.
            List<double> areas;
            areas = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < strutOrder.Count)
            {
                double crossSection;
                crossSection = Math.PI * Math.Pow (orderedDiameters[counter.ReadOffset] / 2.0, 2.0);
                areas.Add (crossSection);
                counter.ReadOffset++;
            }

            // One sample per outline vertex: the first segment's area is repeated for the first
            // vertex, then one area per segment follows. For example, an outline with segment
            // areas a and b gives a, a, b.
            k = 0;
            counter.SampleBuffer = new List<double> ();
            counter.ReadOffset = 0;
            while (counter.ReadOffset < outlines.Count)
            {
                counter.SampleBuffer.Add (areas[k]);
                j = 0;
                while (j < outlines[counter.ReadOffset].VertexCount - 1)
                {
                    counter.SampleBuffer.Add (areas[k]);
                    k++;
                    j++;
                }

                counter.ReadOffset++;
            }

            // ReadOffset is rewound to 0 before the counter's own methods are applied per path.
            // ToList runs them once for each path, in path order.
            counter.ReadOffset = 0;
            List<List<double>> segmentSamples;
            segmentSamples = outlinePaths.Select (counter.ReadSegment).Select (counter.AdvanceOffset).ToList ();
            List<List<double>> fractionGroups;
            fractionGroups = new List<List<double>> ();
            int fractionCursor;
            fractionCursor = 0;
            // Each path takes the next VertexCount-1 entries. Paths with 3 and 2 vertices take
            // ranges [0,2) and [2,3). GetRange throws if the paths hold more segments than there
            // are strut positions.
            foreach (PolyLine3d fractionPath in outlinePaths)
            {
                int fractionCount;
                fractionCount = fractionPath.VertexCount - 1;
                fractionGroups.Add (orderedFractions.GetRange (fractionCursor, fractionCount));
                fractionCursor += fractionCount;
            }

            List<List<double>> diameterGroups;
            diameterGroups = new List<List<double>> ();
            int diameterCursor;
            diameterCursor = 0;
            foreach (PolyLine3d diameterPath in outlinePaths)
            {
                int diameterCount;
                diameterCount = diameterPath.VertexCount - 1;
                diameterGroups.Add (orderedDiameters.GetRange (diameterCursor, diameterCount));
                diameterCursor += diameterCount;
            }

            List<List<double>> rGroups;
            rGroups = new List<List<double>> ();
            // r groups are built only when r values were supplied. Otherwise rGroups stays empty.
            if (orderedR.Count > 0)
            {
                int rCursor;
                rCursor = 0;
                foreach (PolyLine3d rPath in outlinePaths)
                {
                    int rCount;
                    rCount = rPath.VertexCount - 1;
                    rGroups.Add (orderedR.GetRange (rCursor, rCount));
                    rCursor += rCount;
                }
            }

            List<List<double>> tensionSGroups, tensionGGroups, compSGroups, compGGroups;
            tensionSGroups = new List<List<double>> ();
            tensionGGroups = new List<List<double>> ();
            compSGroups = new List<List<double>> ();
            compGGroups = new List<List<double>> ();
            // The four load lists are sliced in step with one cursor, so group i of each list
            // covers the same segments.
            if (orderedTensionS.Count > 0)
            {
                int loadCursor;
                loadCursor = 0;
                foreach (PolyLine3d loadPath in outlinePaths)
                {
                    int loadCount;
                    loadCount = loadPath.VertexCount - 1;
                    tensionSGroups.Add (orderedTensionS.GetRange (loadCursor, loadCount));
                    tensionGGroups.Add (orderedTensionG.GetRange (loadCursor, loadCount));
                    compSGroups.Add (orderedCompS.GetRange (loadCursor, loadCount));
                    compGGroups.Add (orderedCompG.GetRange (loadCursor, loadCount));
                    loadCursor += loadCount;
                }
            }

            // The paths and their per-path groups are stored under the store's fields as they are
            // named. When withStrutOffset is neither 1 nor 4, every list stored here is empty.
            strutT.Polylines = outlinePaths;
            strutT.NormalGroups = segmentSamples;
            strutT.NormalLists = fractionGroups;
            strutT.DoubleGroups = rGroups;
            strutT.UvGroups = diameterGroups;
            strutT.UvLists = tensionSGroups;
            strutT.ColorGroups = tensionGGroups;
            strutT.ColorLists = compSGroups;
            strutT.WeightGroups = compGGroups;
            return strutT;
        }
    }
}
