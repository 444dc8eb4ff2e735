/*
 * Measures, for each vertex of a stack of neighbouring polylines, the gap to the lines before and
 * after it, and turns those gaps into per-vertex weights. The weights come either as one merged
 * polyline whose vertices are shifted toward the next line, or as one list of lengths per line.
 * Both weight routines prepare the lines the same way: optional reversal, optional joining and
 * orienting, a 0..1 parameter domain on every line, then closest-point queries against neighbours.
 * Mesh values are read at polyline vertices by nearest-triangle barycentric interpolation, which
 * also covers the single-line case. The remaining helpers pick a sample count and evenly spaced
 * levels over a value range, compare Clipper paths, and fit least-squares planes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Clipper2Lib;
using g4;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// Builds one polyline from a stack of lines: each line except the last has every
            /// vertex moved toward the following line by its own height fraction of the gap, and
            /// the measured gap lengths become weights. Copies of the first and last lines can be
            /// added at either end. Each block adds as many weights as vertices, so the returned
            /// weights line up one to one with offsetVertices.
            /// </summary>
            public static (PolyLine3d polyline, List<double> weights) ComputeWeightsFromPolylines(List<PolyLine3d> polylines, bool extendStart = true, bool extendEnd = true, bool reverse = false,
         bool orient = false, bool orientOption = false, int startRepeats = 1, int endRepeats = 1)
            {

                PolyLine3d result = new PolyLine3d();
                List<double> resultWeights = new List<double>();
                // A single line has no neighbour to measure against, so it comes back as a copy
                // with weight 1.0 on every vertex.
                if (polylines.Count == 1)
                {
                    result = GeometryExtensions.Clone(polylines[0]);

                    resultWeights = Enumerable.Repeat(1.0, result.VertexCount).ToList();

                    return (result, resultWeights);
                }


                if (polylines == null || polylines.Count == 0)
                {
                    return (result, resultWeights);
                }

                if (reverse)
                {
                    for (var j = 0; j < polylines.Count; j++)
                    {
                        GeometryExtensions.Reverse(polylines[j]);
                    }
                }
                if (orient)
                {
                    // From here on the list may be a different, joined set of lines, and every
                    // later index refers to this new list.
                    polylines = IsoCurveBuilder.JoinAndOrientPolylines(polylines, true, orientOption);
                }

                foreach (var polyline in polylines)
                {
                    // The domain is set before the clones are taken, so the clones carry the same
                    // 0..1 domain.
                    GeometryExtensions.SetParameterDomain(polyline, 0.0, 1.0);
                }

                // Height forced onto the last vertex of every line, so the first line's final
                // vertex is shifted across the whole gap.
                var endHeight = 1.0; // 맨 끝

                var allVertices = new List<Vector3d>();

                var heights = new List<List<double>>();
                var lengths = new List<List<double>>();
                var offsets = new List<List<Vector3d>>();
                var offsetVertices = new List<Vector3d>();
                var weights = new List<double>();
                // firstSamples keeps height, gap length and gap vector of the first line's
                // vertices for the start extension; lastSamples keeps height and length of the
                // last line's vertices for the end extension.
                var firstSamples = new List<(double, double, Vector3d)>();
                var lastSamples = new List<(double, double)>();
                var offsetVectors = new List<Vector3d>();


                // Vertices are read from these copies; the last-line and middle-line branches
                // measure against the entries of polylines rather than against clones.
                var clones = new List<PolyLine3d>();
                foreach (var polyline in polylines)
                {
                    clones.Add(GeometryExtensions.Clone(polyline));
                }

                for (var i = 0; i < polylines.Count; i++)
                {

                    heights.Add(new List<double>());
                    offsets.Add(new List<Vector3d>());
                    lengths.Add(new List<double>());


                    var vertices = GeometryExtensions.ToVertexList(polylines[i]);

                    allVertices.AddRange(vertices);

                    var current = clones[i];

                    var shifted = new PolyLine3d();

                    // The first line only has a following neighbour, so its gap is the vector from
                    // the vertex's closest point on itself to its closest point on the next line.
                    if (i == 0) // 첫 폴리라인
                    {
                        var next = clones[i + 1];
                        for (var k = 0; k < current.VertexCount; k++)
                        {
                            var point = current[k];


                            var (nextPoint, _) = PolyLineExtensions.FindClosestPoint(next, point); // 가까운거리였던 , 다음 폴리라인의 정점
                            // The closest point on its own line yields the arc length up to the
                            // vertex, which NormalizedArcLengthTo turns into a 0..1 height.
                            var (ownPoint, arcLength) = PolyLineExtensions.FindClosestPoint(current, point);

                            var height = PolyLineExtensions.NormalizedArcLengthTo(current, arcLength); //  현재 폴리라인의 정점에서의 높이(0~1)

                            var offset = nextPoint - ownPoint;

                            var length = offset.Length;

                            heights[i].Add(height);
                            lengths[i].Add(length);
                            offsets[i].Add(offset);


                            firstSamples.Add((height, length, offset));
                        }
                    }
                    else if (i == polylines.Count - 1) // 끝 폴리라인
                    {
                        // The last line only has a preceding neighbour; subtracting and then
                        // negating leaves previousPoint minus ownPoint, a gap that points back
                        // toward the previous line.
                        var previous = polylines[i - 1];

                        for (var k = 0; k < current.VertexCount; k++)
                        {
                            var point = current[k];


                            var (previousPoint, _) = PolyLineExtensions.FindClosestPoint(previous, point); // 해당 점과 가장 가까운 이웃 폴리라인 상에서 점의 위치

                            var (ownPoint, arcLength) = PolyLineExtensions.FindClosestPoint(current, point); // 현재 지정된 폴리라인의 시작점부터 길이
                            var height = PolyLineExtensions.NormalizedArcLengthTo(current, arcLength);

                            var offset = ownPoint - previousPoint; //  반대 방향으로


                            offset = -offset;

                            var length = offset.Length;


                            heights[i].Add(height);
                            lengths[i].Add(length);
                            offsets[i].Add(offset);

                            lastSamples.Add((height, length));
                        }
                    }
                    else
                    {
                        // A middle line is measured both ways, forward to the next line and
                        // backward from the previous one.
                        var next = polylines[i + 1];
                        var previous = polylines[i - 1];
                        for (int k = 0; k < current.VertexCount; k++)
                        {
                            var point = current[k];

                            var (nextPoint, _) = PolyLineExtensions.FindClosestPoint(next, point);
                            var (ownPoint, arcLength) = PolyLineExtensions.FindClosestPoint(current, point);
                            var (previousPoint, _) = PolyLineExtensions.FindClosestPoint(previous, point);
                            var forward = nextPoint - ownPoint;
                            var backward = ownPoint - previousPoint;


                            // The plane through the vertex with the tangent as its normal is the
                            // cross-section used to judge how slanted each gap vector is.
                            var tangent = current.GetTangent(k);
                            var plane = new Plane3d(tangent, ownPoint); // 지정된 segment 의 수직평면
                            var forwardLength = forward.Length;
                            var backwardLength = backward.Length;

                            // Each gap length is averaged with its slanted length, the length
                            // divided by the cosine of its angle to the cross-section. For
                            // example, a gap of 2 at an angle of π/3 gives a slant of 4 and a mean
                            // of 3. As the angle nears π/2 the slant grows without bound.
                            var forwardAngle = AngleToPlane(forward, plane, true);
                            var forwardSlant = forwardLength / Math.Cos(forwardAngle);
                            var forwardMean = (forwardLength + forwardSlant) / 2.0;

                            var backwardAngle = AngleToPlane(backward, plane, true);
                            var backwardSlant = backwardLength / Math.Cos(backwardAngle);
                            var backwardMean = (backwardLength + backwardSlant) / 2.0;
                            // The average of the forward and backward means becomes this vertex's
                            // weight.
                            var meanLength = (forwardMean + backwardMean) / 2.0;

                            // The side plane has the forward gap as its normal and passes through
                            // previousPoint. When backward lies on its negative side, it is
                            // mirrored across the cross-section plane before being averaged with
                            // forward.
                            var sidePlane = new Plane3d(forward, previousPoint);
                            if (sidePlane.WhichSide(backward) == -1)
                            {
                                backward = GeometryExtensions.ReflectAcrossPlane(plane, backward);
                            }

                            // Normalising and then rescaling by backwardLength keeps the measured
                            // magnitude after any reflection, so offset is the mean of two vectors
                            // with the measured lengths.
                            backward.Normalize(2.220446049250313E-16);
                            backward *= backwardLength;
                            var offset = (forward + backward) / 2.0;

                            heights[i].Add(PolyLineExtensions.NormalizedArcLengthTo(current, arcLength));
                            lengths[i].Add(meanLength);
                            offsets[i].Add(offset);
                        }
                    }

                    // Only heights is overwritten; firstSamples already holds the measured height,
                    // which is why the start extension resets that entry separately.
                    heights[i][heights[i].Count - 1] = endHeight;

                    // Every line except the last produces shifted vertices; the last line only
                    // feeds lastSamples.
                    if (i < polylines.Count - 1)
                    {
                        for (int k = 0; k < offsets[i].Count; k++)
                        {
                            var point = current[k];
                            // The vertex moves by its height fraction of the gap. With height 0.5
                            // and gap (0, 0, 2) it rises by (0, 0, 1); on the first line, the
                            // final vertex at height 1 moves by its full gap.
                            point += offsets[i][k] * heights[i][k];
                            shifted.AppendVertex(point);
                        }

                        // The first shifted vertex is dropped together with its length and offset,
                        // so vertices, weights and vectors stay aligned.
                        shifted = GeometryExtensions.WithoutVertexAt(shifted, 0);

                        lengths[i].RemoveAt(0);
                        offsets[i].RemoveAt(0);
                        offsetVertices.AddRange(GeometryExtensions.ToVertexList(shifted));
                        weights.AddRange(lengths[i]);
                        offsetVectors.AddRange(offsets[i]);
                    }
                }

                var firstLine = GeometryExtensions.Clone(polylines[0]);
                var lastLine = GeometryExtensions.Clone(polylines[polylines.Count - 1]);
                // Each repeat puts another copy of the first line in front. Only repeat 0 carries
                // weights of height times length; later copies weigh 0 and, because each is
                // inserted at index 0, end up outermost. With startRepeats 2 the order is
                // zero-weight copy, weighted copy, then the shifted lines.
                if (extendStart)
                {
                    for (var repeat = 0; repeat < startRepeats; repeat++)
                    {
                        // Gives the first line's last vertex full height, so its start weight
                        // equals its whole gap length.
                        firstSamples[firstSamples.Count - 1] = (1.0, firstSamples[firstSamples.Count - 1].Item2, firstSamples[firstSamples.Count - 1].Item3);
                        offsetVertices.InsertRange(0, GeometryExtensions.ToVertexList(firstLine));
                        var startWeights = new List<double>();
                        var startVectors = new List<Vector3d>();
                        if (repeat == 0)
                        {
                            for (var k = 0; k < firstSamples.Count; k++)
                            {
                                startWeights.Add(firstSamples[k].Item1 * firstSamples[k].Item2);
                                // Copies are not shifted, so their offset vectors are zero.
                                startVectors.Add(new Vector3d(0.0, 0.0, 0.0));
                            }
                        }
                        else
                        {
                            for (var k = 0; k < firstSamples.Count; k++)
                            {
                                startWeights.Add(0.0);
                                startVectors.Add(new Vector3d(0.0, 0.0, 0.0));
                            }
                        }

                        weights.InsertRange(0, startWeights);
                        offsetVectors.InsertRange(0, startVectors);
                    }
                }

                if (extendEnd)
                {
                    // Mirrors the start extension at the tail: copies of the last line are
                    // appended, repeat 0 weighted by height times length and later repeats by 0,
                    // so the zero-weight copies come last.
                    for (var repeat = 0; repeat < endRepeats; repeat++)
                    {
                        lastSamples[lastSamples.Count - 1] = (1.0, lastSamples[lastSamples.Count - 1].Item2);
                        offsetVertices.AddRange(GeometryExtensions.ToVertexList(lastLine));
                        var endWeights = new List<double>();
                        var endVectors = new List<Vector3d>();
                        var target = endWeights;
                        var samples = lastSamples;
                        if (repeat == 0)
                        {
                            for (var k = 0; k < samples.Count; k++)
                            {
                                target.Add(samples[k].Item1 * samples[k].Item2);
                                endVectors.Add(Vector3d.Zero);
                            }
                        }
                        else
                        {
                            for (var k = 0; k < samples.Count; k++)
                            {
                                target.Add(0.0);
                                endVectors.Add(Vector3d.Zero);
                            }
                        }

                        weights.AddRange(endWeights);
                        offsetVectors.AddRange(endVectors);
                    }
                }

                GeometryExtensions.AppendVertices(result, offsetVertices, false);

                return (result, weights);
            }

            /// <summary>
            /// Returns one list of per-vertex gap lengths per line, measured as in the merged
            /// version but without moving any vertex. Where a closest point is clamped to an end of
            /// the neighbour, that point is first brought into the vertex's cross-section plane. A
            /// single line takes its values from the mesh instead: the z components of
            /// session.VentNormals, passed through VertexAverages and interpolated at the line's
            /// vertices.
            /// </summary>
            public static (List<PolyLine3d> polylines, List<List<double>> weights) ComputeMeshWeights(
    MeshModel.MeshSession session, List<PolyLine3d> polylines, bool orient = false,
    bool reverse = false, bool orientOption = false)
            {
                DMesh3 mesh = session.Mesh;

                DMeshAABBTree3 tree = new DMeshAABBTree3(mesh, false);
                tree.Build();


                // A null or empty list raises an exception here, whereas the merged version
                // returns empty results.
                if (polylines == null || polylines.Count == 0)
                {
                    throw new ArgumentException(StringTable.CachedText217());
                }


                if (reverse)
                {
                    for (var j = 0; j < polylines.Count; j++)
                    {
                        GeometryExtensions.Reverse(polylines[j]);
                    }
                }

                if (orient)
                {
                    // The returned polylines are this possibly joined list, so lengths must be
                    // paired with the returned lines, not with the lines passed in.
                    polylines = IsoCurveBuilder.JoinAndOrientPolylines(polylines, true, orientOption);
                }

                // 0과 1 사이의 값을 가지는 폴리라인으로 변환
                foreach (var polyline in polylines)
                {
                    GeometryExtensions.SetParameterDomain(polyline, 0.0, 1.0);
                }

                var allVertices = new List<Vector3d>(); // 정점들

                var heights = new List<List<double>>();
                var lengths = new List<List<double>>();
                var offsets = new List<List<Vector3d>>();
                var samples = new List<(double, double)>();


                var clones = new List<PolyLine3d>();
                foreach (var polyline in polylines)
                {
                    clones.Add(GeometryExtensions.Clone(polyline));
                }

                if (polylines.Count == 1)
                {
                    // With all scales at 1.0 only the interpolated list is taken and copied. If
                    // the averages do not match the mesh vertex count, this yields one empty
                    // length list.
                    var vertexValues = session.VentNormals.Select(vertex => vertex.z).ToList();
                    var averages = CurveLib.VertexAverages(mesh, vertexValues);

                    var interpolated = InterpolateVertexValues(mesh, averages, polylines[0], Enumerable.Repeat(1.0, polylines[0].VertexCount).ToList()).Item1
                        .Select(value => value).ToList();
                    lengths.Add(interpolated);
                }
                else
                {
                    for (var i = 0; i < polylines.Count; i++)
                    {

                        heights.Add(new List<double>());
                        offsets.Add(new List<Vector3d>());
                        lengths.Add(new List<double>());

                        var vertices = GeometryExtensions.ToVertexList(polylines[i]);

                        allVertices.AddRange(vertices);

                        var current = clones[i];

                        if (i == 0) // 첫 폴리라인
                        {
                            var next = polylines[i + 1];
                            for (var k = 0; k < current.VertexCount; k++)
                            {
                                var point = current[k];


                                // A closest point at an end of the neighbour need not be a
                                // perpendicular foot. In that case the neighbour point is
                                // projected into this vertex's cross-section, so only the distance
                                // across the line counts. For example, with the vertex at the
                                // origin, tangent along x and the neighbour's end at (3, 0, 4),
                                // the gap shrinks from 5 to 4.
                                var (nextPoint, nextParameter) = PolyLineExtensions.FindClosestPoint(next, point);

                                var arcLength = PolyLineExtensions.FindClosestPoint(current, point).Item2; // 해당 정점과 가장가까웟던 정점의 길이를 측정

                                var height = PolyLineExtensions.NormalizedArcLengthTo(current, arcLength); //  현재 폴리라인의 해당정점에서의 높이(0~1)
                                var (domainStart, domainEnd) = GeometryExtensions.GetParameterDomain(next);

                                // The gap starts at the vertex itself, not at its closest point on
                                // its own line as in the merged version.
                                var offset = nextPoint - point;


                                var tangent = current.GetTangent(k);
                                var plane = new Plane3d(tangent, point); // 지정된 segment 의 수직평면

                                // The comparison is exact, so a closest parameter just inside the
                                // domain keeps the unprojected offset.
                                if (nextParameter == domainEnd || nextParameter == domainStart)
                                {
                                    var projected = GeometryExtensions.ProjectToPlane(plane, nextPoint);
                                    offset = projected - point;
                                }

                                var length = offset.Length;

                                heights[i].Add(height);
                                lengths[i].Add(length);

                                samples.Add((height, length));
                            }
                        }
                        else if (i == polylines.Count - 1) // 끝 폴리라인
                        {
                            var previous = polylines[i - 1];

                            for (var k = 0; k < current.VertexCount; k++)
                            {
                                var point = current[k];


                                var (previousPoint, previousParameter) = PolyLineExtensions.FindClosestPoint(previous, point);


                                var arcLength = PolyLineExtensions.FindClosestPoint(current, point).Item2;
                                var height = PolyLineExtensions.NormalizedArcLengthTo(current, arcLength);
                                var (domainStart, domainEnd) = GeometryExtensions.GetParameterDomain(previous);

                                // For the last line the gap runs from the previous line to the
                                // vertex, with the same end-clamp projection.
                                var offset = point - previousPoint;
                                //정점을 기준으로 생각해서
                                var tangent = current.GetTangent(k);

                                var plane = new Plane3d(tangent, point);

                                if (previousParameter == domainStart || previousParameter == domainEnd)
                                {
                                    var projected = GeometryExtensions.ProjectToPlane(plane, previousPoint);
                                    offset = point - projected;
                                }


                                var length = offset.Length;


                                heights[i].Add(height);
                                lengths[i].Add(length);


                                samples.Add((height, length));
                            }
                        }
                        else // 폴리라인이 3개 이상일때
                        {
                            var next = polylines[i + 1];
                            var previous = polylines[i - 1];
                            for (int k = 0; k < current.VertexCount; k++)
                            {
                                var point = current[k];

                                // A middle line applies the end-clamp projection in both
                                // directions, then averages plain and slanted lengths as the
                                // merged version does, without building an offset vector.
                                var (nextStart, nextEnd) = GeometryExtensions.GetParameterDomain(next);
                                var (previousStart, previousEnd) = GeometryExtensions.GetParameterDomain(previous);

                                var (nextPoint, nextParameter) = PolyLineExtensions.FindClosestPoint(next, point);

                                var arcLength = PolyLineExtensions.FindClosestPoint(current, point).Item2;
                                var (previousPoint, previousParameter) = PolyLineExtensions.FindClosestPoint(previous, point);


                                var forward = nextPoint - point;

                                var backward = point - previousPoint;

                                var tangent = current.GetTangent(k);
                                var plane = new Plane3d(tangent, point); // 지정된 segment 의 수직평면

                                if (nextParameter == nextStart || nextParameter == nextEnd)
                                {
                                    var projected = GeometryExtensions.ProjectToPlane(plane, nextPoint);

                                    forward = projected - point;
                                }



                                if (previousParameter == previousStart || previousParameter == previousEnd)
                                {
                                    var projected = GeometryExtensions.ProjectToPlane(plane, previousPoint);

                                    backward = point - projected;
                                }

                                var forwardLength = forward.Length;
                                var backwardLength = backward.Length;
                                var forwardAngle = AngleToPlane(forward, plane, true);
                                var forwardSlant = forwardLength / Math.Cos(forwardAngle);
                                var forwardMean = (forwardLength + forwardSlant) / 2.0;

                                var backwardAngle = AngleToPlane(backward, plane, true);
                                var backwardSlant = backwardLength / Math.Cos(backwardAngle);
                                var backwardMean = (backwardLength + backwardSlant) / 2.0;
                                var meanLength = (forwardMean + backwardMean) / 2.0;

                                heights[i].Add(PolyLineExtensions.NormalizedArcLengthTo(current, arcLength));
                                lengths[i].Add(meanLength);
                            }
                        }
                        var polylineSet = new MeshModel.PolyLineSet();
                        polylineSet.Outline = polylines[i];
                        polylineSet.Values1 = lengths[i];
                    }
                }


                return (polylines, lengths);
            }

            /// <summary>
            /// Returns the Euclidean distance, the length of the difference, not its square.
            /// </summary>
            public static double Distance2(Vector3d from, Vector3d to)
            {
                Vector3d difference = from - to;
                return difference.Length;
            }

            /// <summary>
            /// Derives a sample count, and levels spread evenly over the range of values, from
            /// counts that ClassifyVertices and ComputeBounds derive from roughness.
            /// </summary>
            public static (int count, List<double> levels) ChooseSampleCount(DMesh3 mesh, List<double> values, List<double> roughness, double scale, int mode = 0, double factor = 1.0)
            {
                // A single roughness value is broadcast to one entry per value in a new local
                // list. A longer list passed in is clamped in place, so the caller sees its
                // entries limited to 0.2..20.
                if (roughness.Count == 1)
                {
                    var expanded = new List<double>();
                    for (int k = 0; k < values.Count; k++)
                    {
                        expanded.Add(roughness[0]);
                    }

                    roughness = expanded;
                }
                //거칠기 설정값 조절
                for (int k = 0; k < roughness.Count; k++)
                {
                    if (roughness[k] < 0.2)
                    {
                        roughness[k] = 0.2;
                    }

                    if (roughness[k] > 20.0)
                    {
                        roughness[k] = 20.0;
                    }
                }

                var sampleCount = 10.0;
                var levels = new List<double>();

                // Any mode is forced to 0, so the branch below always runs.
                if (mode != 0)
                {
                    mode = 0;
                }

                // factor is clamped to 0.25..2.5 before it scales the mean.
                if (factor < 0.25)
                {
                    factor = 0.25;
                }

                if (factor > 2.5)
                {
                    factor = 2.5;
                }

                if (mode == 0)
                {
                    var classified = ClassifyVertices(mesh, roughness);

                    var area = classified.Item2;
                    // Convert.ToInt32 rounds scale to the nearest integer with ties to even, so
                    // 2.5 becomes 2 and 3.5 becomes 4; a scale below 0.5 becomes 0 and zeroes this
                    // count.
                    var areaCount = Convert.ToDouble(CurveLib.EvaluatePolynomial(area).Height) / area * Convert.ToInt32(scale);


                    var threshold = -1.001;
                    var bounds = CurveLib.ComputeBounds(roughness, threshold);
                    var bottom = bounds.Bottom;
                    var bottomCount = Convert.ToDouble(CurveLib.EvaluatePolynomial(bottom).Height) / bottom * Convert.ToInt32(scale);
                    var rightCount = Convert.ToDouble(CurveLib.EvaluatePolynomial(bounds.Right).Height) / bounds.Right * Convert.ToInt32(scale);

                    // The three counts are averaged and then scaled; for example, counts 8, 10 and
                    // 12 with factor 1.5 give 15.
                    var mean = factor * (areaCount + rightCount + bottomCount) / 3.0;
                    sampleCount = mean;
                    // values must not be empty, since Min and Max throw on an empty list; the top
                    // is lowered by 0.001 before spacing.
                    var minimum = values.Min();
                    var maximum = values.Max() - 0.001;


                    // Example: minimum 0, values.Max() 10.001 and sampleCount 4 give maximum 10
                    // and step 2. The loop yields 0, 2, 4, 6, 8, and then 10 is appended. A
                    // fractional count such as 4.5 gives a step of 10 / 5.5, with i running from 0
                    // to 5.
                    var step = (maximum - minimum) / (sampleCount + 1.0);


                    for (var i = 0; i < sampleCount + 1.0; i++)
                    {
                        levels.Add(minimum + i * step);
                    }

                    levels.Add(maximum);
                }
                // The 5 percent margin applies only to the returned count, after the levels are
                // built, and the int cast truncates it: 10 becomes 10.5 and then 10, while 40
                // becomes 42.
                sampleCount *= 1.05;

                return ((int)sampleCount, levels);
            }


            /// <summary>
            /// Samples per-vertex mesh values at each polyline vertex and also returns each sample
            /// multiplied by and divided by the matching entry of scales, which needs at least one
            /// entry per polyline vertex.
            /// </summary>
            public static (List<double> interpolated, List<double> scaled, List<double> divided) InterpolateVertexValues(
                DMesh3 mesh, List<double> values, PolyLine3d polyline, List<double> scales)
            {

                // A single value, or all-equal values, skips the mesh entirely, so mesh may be
                // null in that case; an empty values list is not uniform and goes to the mesh
                // branch.
                var isUniform = values.Count == 1 || values.Distinct().Count() == 1;
                var interpolated = new List<double>();
                var scaled = new List<double>();
                var divided = new List<double>();


                if (isUniform)
                {
                    var value = values[0];
                    for (var i = 0; i < polyline.VertexCount; i++)
                    {
                        interpolated.Add(value);


                        // double.Epsilon is the smallest positive subnormal, so only a zero scale
                        // takes this branch; a tiny nonzero scale is still divided by.
                        if (Math.Abs(scales[i]) < double.Epsilon)
                        {
                            scaled.Add(0.0);
                            divided.Add(0.0);
                        }
                        else
                        {
                            scaled.Add(value * scales[i]);
                            divided.Add(value / scales[i]);
                        }
                    }
                }
                else
                {
                    // values are indexed by mesh vertex id, so their count must equal the mesh
                    // vertex count; otherwise three empty lists are returned rather than lists of
                    // polyline length.
                    if (mesh == null || mesh.VertexCount != values.Count)
                    {
                        return (new List<double>(), new List<double>(), new List<double>());
                    }

                    var tree = new DMeshAABBTree3(mesh, false);
                    tree.Build();

                    for (var i = 0; i < polyline.VertexCount; i++)
                    {
                        // Nearest triangle, then the closest point on it, whose barycentric
                        // coordinates blend the three corner values: coordinates (0.2, 0.3, 0.5)
                        // over values 10, 20 and 30 give 23.
                        var triangleId = tree.FindNearestTriangle(polyline[i]);
                        var triangleClosest = MeshQueries.TriangleDistance(mesh, triangleId, polyline[i]).TriangleClosest;
                        var corner0 = Vector3d.Zero;
                        var corner1 = Vector3d.Zero;
                        var corner2 = Vector3d.Zero;
                        mesh.GetTriVertices(triangleId, ref corner0, ref corner1, ref corner2);
                        var barycentric = new Triangle3d(corner0, corner1, corner2).BarycentricCoords(triangleClosest);
                        var triangle = mesh.GetTriangle(triangleId);
                        var value = barycentric[0] * values[triangle[0]] + barycentric[1] * values[triangle[1]] + barycentric[2] * values[triangle[2]];
                        interpolated.Add(value);


                        if (Math.Abs(scales[i]) < double.Epsilon)
                        {
                            scaled.Add(0.0);
                            divided.Add(0.0);
                        }
                        else
                        {
                            scaled.Add(value * scales[i]);
                            divided.Add(value / scales[i]);
                        }
                    }
                }

                return (interpolated, scaled, divided);
            }

            /// <summary>
            /// Same sampling as InterpolateVertexValues without the scale lists; when values are
            /// neither uniform nor matched to the mesh, the list stays empty.
            /// </summary>
            public static List<double> InterpolateValues(DMesh3 mesh, List<double> values, PolyLine3d polyline)
            {
                var list = new List<double>();
                if (values.Count == 1 || values.Distinct().Count() == 1)
                {
                    var value = values[0];

                    for (var i = 0; i < polyline.VertexCount; i++)
                    {
                        list.Add(value);
                    }
                }
                else if (mesh != null && mesh.VertexCount == values.Count)
                {
                    var tree = new DMeshAABBTree3(mesh); // 바운딩 트리 기반의 충돌 검출
                    tree.Build();
                    for (var i = 0; i < polyline.VertexCount; i++)
                    {
                        var triangleId = tree.FindNearestTriangle(polyline[i]); // 지정된 점과 가장 가까운 메쉬 위 면의 id 찾기
                        var triangleClosest = MeshQueries.TriangleDistance(mesh, triangleId, polyline[i]).TriangleClosest; // 도형(), 면의 id, 특정점 => 확인할 점과 비교해서 가장 가까운 점 찾기
                        var corner0 = Vector3d.Zero;
                        var corner1 = Vector3d.Zero;
                        var corner2 = Vector3d.Zero;
                        mesh.GetTriVertices(triangleId, ref corner0, ref corner1, ref corner2);
                        var barycentric = new Triangle3d(corner0, corner1, corner2).BarycentricCoords(triangleClosest);
                        var triangle = mesh.GetTriangle(triangleId);
                        var value = barycentric[0] * values[triangle[0]] + barycentric[1] * values[triangle[1]] + barycentric[2] * values[triangle[2]];

                        list.Add(value);
                    }
                }

                return list;
            }

            /// <summary>
            /// Runs a NonZero union on the single path and returns true unless Clipper gives back
            /// exactly one path equal point for point. A self-crossing path that splits into pieces
            /// counts as non-trivial, and so does any path Clipper reorders, starts elsewhere or
            /// simplifies.
            /// </summary>
            private static bool IsNonTrivialPath(Path64 path)
            {
                var clips = new Paths64 { path };
                var list = Clipper.Union(clips, FillRule.NonZero);

                if (list.Count != 1)
                {
                    return true;
                }

                return !PathsEqual(list[0], path);
            }
            /// <summary>
            /// Index-by-index comparison, so the same points starting at another index compare
            /// unequal.
            /// </summary>
            private static bool PathsEqual(Path64 first, Path64 second)
            {
                if (first.Count != second.Count)
                {
                    return false;
                }

                for (var i = 0; i < first.Count; i++)
                {
                    if (first[i] != second[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// One copy of value per polyline vertex, the shape the per-vertex weight lists use.
            /// </summary>
            public static List<T> FillPerVertex<T>(PolyLine3d polyline, T value)
            {
                var list = new List<T>();
                for (var i = 0; i < polyline.VertexCount; i++)
                {
                    list.Add(value);
                }

                return list;
            }

            /// <summary>
            /// One per-vertex list for each polyline, in the same order as the input.
            /// </summary>
            public static List<List<T>> FillPerVertexPerLine<T>(List<PolyLine3d> polylines, T value)
            {
                var list = new List<List<T>>();
                for (var i = 0; i < polylines.Count; i++)
                {
                    list.Add(FillPerVertex(polylines[i], value));
                }

                return list;
            }
            /// <summary>
            /// Least-squares plane fit: the centred coordinates form a 3×n matrix, and its left
            /// singular vector with the smallest singular value, the direction of least spread,
            /// becomes the normal of a plane through the centroid.
            /// </summary>
            public static Plane3d FitPlane(List<Vector3d> points)
            {
                if (points == null || points.Count < 3)
                {
                    throw new ArgumentException(StringTable.CachedText316());
                }

                var count = points.Count;
                var matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(3, count);
                for (var i = 0; i < count; i++)
                {
                    matrix[0, i] = points[i].x;
                    matrix[1, i] = points[i].y;
                    matrix[2, i] = points[i].z;
                }

                var meanX = matrix.Row(0).Average();
                var meanY = matrix.Row(1).Average();
                var meanZ = matrix.Row(2).Average();
                var centroid = new Vector3d(meanX, meanY, meanZ);
                for (var i = 0; i < count; i++)
                {
                    matrix[0, i] -= centroid.x;
                    matrix[1, i] -= centroid.y;
                    matrix[2, i] -= centroid.z;
                }

                // MathNet orders singular values in descending order, so column 2 belongs to the
                // smallest. For points all at z = 5, the z row is zero after centring, the normal
                // is ±(0, 0, 1) and the centroid has z = 5. The sign is not fixed, and for
                // collinear points the normal can be any direction perpendicular to the line.
                var column = matrix.Svd().U.Column(2);
                var normalized = new Vector3d(column[0], column[1], column[2]).Normalized;
                return new Plane3d(normalized, centroid);
            }

            /// <summary>
            /// Copies the vertices into a list for FitPlane, after checking the same three-point
            /// minimum with the same message.
            /// </summary>
            public static Plane3d FitPlaneToPolyLine(PolyLine3d polyline)
            {
                if (polyline == null || polyline.VertexCount < 3)
                {
                    throw new ArgumentException(StringTable.CachedText316());
                }

                var list = new List<Vector3d>();
                for (var i = 0; i < polyline.VertexCount; i++)
                {
                    list.Add(polyline[i]);
                }

                return FitPlane(list);
            }
        }
    }
}
