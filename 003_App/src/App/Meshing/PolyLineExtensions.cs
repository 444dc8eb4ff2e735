/*
 * Extension methods for g4 polylines and vectors: sampling by vertex or normalized parameter, arc
 * length, closest point, tangents, vertex insertion, splitting and simplification, plus conversion
 * to and from Clipper2 integer and double paths. Most polyline methods share one parameterisation:
 * parameter p lies in [0, VertexCount-1], its integer part picks segment floor(p) and its fraction
 * interpolates along it, so ArcLengthTo, InsertVertexAt, SplitAt and TangentAt accept the
 * parameter that FindClosestPoint returns. Clipper conversions use only x and y and rebuild
 * polylines at z = 0, reclosing loops whose first and last points coincide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using g4;
using Clipper2Lib;
using App.Text;

namespace App.Meshing
{
    public static class PolyLineExtensions
    {
        /// <summary>
        /// Calculates the centroid of a collection of Vector3d points.
        /// </summary>
        /// <param name="points">The collection of points.</param>
        /// <returns>The centroid of the points.</returns>
        public static Vector3d Centroid(this List<Vector3d> points)
        {
            // Rejecting null or empty input here keeps the final division by Count from dividing
            // by zero.
            if (points == null || points.Count == 0) throw new ArgumentException(StringTable.CachedText157());

            var centroid = Vector3d.Zero;

            foreach (var point in points)
            {
                centroid += point;
            }

            // Arithmetic mean of the points, e.g. (0,0,0) and (2,4,6) give (1,2,3).
            return centroid / points.Count;
        }
        /// <summary>
        /// Because the receiver is passed by ref, the caller's own struct is flipped in place
        /// rather than a copy.
        /// </summary>
        public static void Negate(this ref Vector3d vector)
        {
            vector.x = -vector.x;
            vector.y = -vector.y;
            vector.z = -vector.z;
        }

        public static int CountWords(this String text)
        {
            // Spaces, periods and question marks all split, and empty pieces are dropped, so "Hi.
            // You?" counts 2 words.
            return text.Split(new[] { ' ', '.', '?' }, StringSplitOptions.RemoveEmptyEntries).Length;

        }
        public static Vector3d PointAtNormalizedParameter(this PolyLine3d polyline, double parameter)
        {
            // The polyline's parameter domain is read twice; Item1 is taken as its lower bound and
            // Item2 as its upper bound.
            double l = GeometryExtensions.GetParameterDomain(polyline).Item1;
            double u = GeometryExtensions.GetParameterDomain(polyline).Item2;

            if (parameter < l || parameter > u)
            {
                throw new ArgumentOutOfRangeException(StringTable.CachedText158());
            }

            // Maps the domain linearly onto vertex parameters, e.g. domain [0,1] with 5 vertices
            // turns 0.5 into vertex parameter 2.0.
            double index = (parameter - l) / (u - l) * (polyline.VertexCount - 1);

            return polyline.PointAtVertexParameter(index);
        }
        public static Vector3d PointAtVertexParameter(this PolyLine3d polyline, double parameter)
        {
            if (polyline == null || polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText159());

            // Parameters outside [0, VertexCount-1] clamp to the first or last vertex instead of
            // extrapolating.
            if (parameter <= 0)
                return polyline[0];
            if (parameter >= polyline.VertexCount - 1)
                return polyline[polyline.VertexCount - 1];

            // For parameter 2.25 this interpolates a quarter of the way from vertex 2 to vertex 3;
            // on an exact integer floor equals ceiling and the vertex itself is returned.
            int l = (int)Math.Floor(parameter);
            int u = (int)Math.Ceiling(parameter);
            double t = parameter - l;

            Vector3d n = polyline[l];
            Vector3d x = polyline[u];

            return Vector3d.Lerp(n, x, t);
        }
        public static double ArcLengthTo(this PolyLine3d polyline, double parameter)
        {
            if (polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText160());
            if (parameter <= 0)
                return 0; 
            if (parameter >= polyline.VertexCount - 1)
                return GeometryExtensions.GetLength(polyline); 

            double l = 0;
            // The integer part counts the whole segments before the parameter, whose lengths are
            // summed in full.
            int u = (int)Math.Floor(parameter);


            for (int i = 0; i < u; i++)
            {
                l += (polyline[i + 1] - polyline[i]).Length;
            }

            int x = u + 1;
            if (x < polyline.VertexCount)
            {
                // The fractional part scales the length of the segment containing the parameter,
                // e.g. 1.5 adds half of segment 1.
                double n = parameter - u;
                double t = (polyline[x] - polyline[u]).Length;
                l += n * t;
            }

            return l;
        }
        public static double NormalizedArcLengthTo(this PolyLine3d polyline, double parameter)
        {
            double l = GeometryExtensions.GetLength(polyline);

            // A zero-length polyline returns 0 instead of dividing by zero.
            if (l == 0)
                return 0; 

            return ArcLengthTo(polyline, parameter) / l;
        }
        public static List<double> CumulativeLengths(this PolyLine3d polyline)
        {
            if (polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText160());

            // The result has one entry per vertex, starting at 0 and ending at the total length,
            // so entry i is the arc length to vertex i.
            List<double> l = new List<double>();
            double u = 0;

            l.Add(u);

            foreach (Segment3d x in polyline.SegmentItr())
            {
                u += x.Length;
                l.Add(u);
            }

            return l;
        }
        public static (Vector3d, double) FindClosestPoint(this PolyLine3d polyline, Vector3d point) {
            if (polyline == null || polyline.VertexCount < 2) {
                throw new InvalidOperationException(StringTable.CachedText159());
            }

            // Thread-local minima from the parallel loop are merged into these shared fields under
            // the lock.
            var _lock = new object();
            var globalMinDist = double.MaxValue;
            var globalClosestPos = Vector3d.Zero;
            var globalClosestParam = 0.0;

            // Each worker starts with an infinite best distance and carries a tuple of (closest
            // point, squared distance, parameter) across the segments it processes.
            Parallel.For(0, polyline.VertexCount - 1, () => (Vector3d.Zero, double.MaxValue, 0.0), (i, state, local) => {
                var v0 = polyline[i];
                var v1 = polyline[i + 1];
                
                var box = new AxisAlignedBox(v0, v1);
                // A segment whose bounding box is no nearer than this worker's current best cannot
                // hold a closer point, so the projection is skipped.
                if (box.SquaredDistanceTo(point) >= local.Item2) {
                    return local;
                }

                var segment = v1 - v0;
                var v0Topoint = point - v0;
                var segmentLengthSquared = Vector3d.Dot(segment, segment);

                // Segments with near-zero length are ignored, which avoids dividing by their
                // squared length below.
                if (segmentLengthSquared < 1e-12) {
                    return local;
                }

                // Projects the query onto the segment's line and clamps the result to [0,1], so
                // the closest point stays between v0 and v1.
                var param = Vector3d.Dot(v0Topoint, segment) / segmentLengthSquared;
                param = Math.Max(0, Math.Min(1, param));

                var closestPoint = v0 + param * segment;
                var distSquared = (closestPoint - point).LengthSquared;

                if (distSquared < local.Item2) {
                    if (distSquared < 1e-12) {
                        state.Stop();
                        // The returned parameter i + param is a vertex parameter usable by
                        // PointAtVertexParameter; a near-zero distance also asks the loop to stop
                        // early.
                        return (closestPoint, distSquared, i + param);
                    }
                    return (closestPoint, distSquared, i + param);
                } else {
                    return local;
                }
            }, local => {
                // Each worker's final best is compared with the global one, and only strictly
                // smaller distances replace it.
                lock (_lock) {
                    if (local.Item2 < globalMinDist) {
                        globalClosestPos = local.Item1;
                        globalMinDist = local.Item2;
                        globalClosestParam = local.Item3;
                    }
                }
            });
            return (globalClosestPos, globalClosestParam);
        }
        public struct AxisAlignedBox {
            public Vector3d Min;
            public Vector3d Max;

            /// <summary>
            /// Sorting each coordinate lets the two points be given in any order.
            /// </summary>
            public AxisAlignedBox(Vector3d first, Vector3d second) {
                Min = ComponentMin(first, second);
                Max = ComponentMax(first, second);
            }
            public double SquaredDistanceTo(Vector3d point) {
                // Along each axis the distance is zero inside the box and otherwise the gap to the
                // nearer face; the squared sum is the squared distance to the box.
                double dx = Math.Max(0, Math.Max(Min.x - point.x, point.x - Max.x));
                double dy = Math.Max(0, Math.Max(Min.y - point.y, point.y - Max.y));
                double dz = Math.Max(0, Math.Max(Min.z - point.z, point.z - Max.z));

                return dx * dx + dy * dy + dz * dz;
            }

            static Vector3d ComponentMin(Vector3d first, Vector3d second) {
                return new Vector3d(Math.Min(first.x, second.x), Math.Min(first.y, second.y), Math.Min(first.z, second.z));
            }

            static Vector3d ComponentMax(Vector3d first, Vector3d second) {
                return new Vector3d(Math.Max(first.x, second.x), Math.Max(first.y, second.y), Math.Max(first.z, second.z));
            }
        }

        /// <summary>
        /// Recursive split at the farthest vertex: within (start, end) the vertex farthest from the
        /// chord start-end is marked kept if it exceeds the tolerance, then both halves are
        /// processed the same way.
        /// </summary>
        private static void MarkSimplifyKeeps(this PolyLine3d polyline, bool[] keep, double tolerance, int start, int end)
        {
            if (end <= start + 1)
                return;

            Segment3d n = new Segment3d(polyline[start], polyline[end]);
            double maxDistance = 0.0;
            int maxIndex = start;

            for (int i = start + 1; i < end; i++)
            {
                double t = n.DistanceSquared(polyline[i]);
                if (t > maxDistance)
                {
                    maxDistance = t;
                    maxIndex = i;
                }
            }

            // Squared distances are compared with the squared tolerance, so no square root is
            // needed.
            if (maxDistance > tolerance * tolerance)
            {
                keep[maxIndex] = true;
                polyline.MarkSimplifyKeeps(keep, tolerance, start, maxIndex);
                polyline.MarkSimplifyKeeps(keep, tolerance, maxIndex, end);
            }
        }

        public static void InsertVertexAt(this PolyLine3d polyline, double parameter)
        {
            if (polyline == null || polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText160());

            // At or before the start, or at or past the end, the endpoint is duplicated instead of
            // inserting an interpolated point.
            if (parameter <= 0)
            {
                GeometryExtensions.InsertVertex(polyline, 0, polyline[0]);
                return;
            }
            
            if (parameter >= polyline.VertexCount - 1)
            {
                polyline.AppendVertex(polyline[polyline.VertexCount - 1]);
                return;
            }
            
            int i = (int)Math.Floor(parameter);
            int k = i + 1;

            Vector3d n = polyline[i];
            Vector3d x = polyline[k];

            double t = parameter - i;
            // The new point lies at the fractional position between vertices i and i+1 and is
            // inserted at index i+1, e.g. parameter 1.5 inserts the midpoint of segment 1 as the
            // new vertex 2.
            Vector3d r = Vector3d.Lerp(n, x, t);

            GeometryExtensions.InsertVertex(polyline, k, r);
        }

        public static Vector3d TangentAt(this PolyLine3d polyline, double parameter)
        {
            if (polyline == null || polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText159());

            // Out-of-range parameters use the first or last segment's direction; inside, the
            // tangent is constant per segment, and a parameter on an interior vertex takes the
            // following segment.
            if (parameter <= 0)
                return (polyline[1] - polyline[0]).Normalized;

            if (parameter >= polyline.VertexCount - 1)
                return (polyline[polyline.VertexCount - 1] - polyline[polyline.VertexCount - 2]).Normalized;

            int i = (int)Math.Floor(parameter);
            int k = i + 1;

            Vector3d n = polyline[i];
            Vector3d x = polyline[k];

            return (x - n).Normalized;
        }
        
        public static void SplitAt(this PolyLine3d polyline, double parameter)
        {
            if (polyline == null || polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText160());

            // Only polylines closed within 0.0001 are split; an open polyline triggers a console
            // message and is left unchanged.
            if (!GeometryExtensions.IsClosed(polyline, 0.0001))
            {
                Console.WriteLine(StringTable.CachedText161());

                return;
            }

            // Parameters at or beyond either end leave the loop unchanged, since it already starts
            // there.
            if (parameter <= 0)
            {
                return;
            }

            if (parameter >= polyline.VertexCount - 1)
            {
                return;
            }

            // A parameter on an existing vertex needs no new point; the loop is just rotated to
            // begin at that vertex.
            if (Math.Abs(parameter % 1) < 1e-6)
            {
                int k = (int)parameter;
                GeometryExtensions.RotateToStartAt(polyline, k);
                return;
            }

            int i = (int)Math.Floor(parameter);
            int j = i + 1;

            Vector3d a = polyline[i];
            Vector3d b = polyline[j];

            double t = parameter - i;
            Vector3d 弧 = Vector3d.Lerp(a, b, t);

            // Otherwise the interpolated point is inserted after vertex i and the loop rotated so
            // that point becomes the start.
            GeometryExtensions.InsertVertex(polyline, j, 弧);
            GeometryExtensions.RotateToStartAt(polyline, j);
        }

        public static double DistanceToPoint(this PolyLine3d polyline, Vector3d point)
        { 
            if (polyline == null || polyline.VertexCount < 2)
                throw new InvalidOperationException(StringTable.CachedText160());

            // The distance is measured from the query to the point FindClosestPoint returns, not
            // to its parameter.
            return (polyline.FindClosestPoint(point).Item1 - point).Length;
        }
        public static double DistanceTo(this Vector3d point, Vector3d other)
        {
            return (point - other).Length;
        }
        public static PolyLine3d ProjectOntoPlane(this PolyLine3d polyline ,Plane3d plane)
        {
            PolyLine3d l = new PolyLine3d();

            foreach (Vector3d u in polyline)
            {
                l.AppendVertex(GeometryExtensions.ProjectOntoPlane(plane, u));
            }

            return l;
        }

        public static Path64 ToPath64(this PolyLine3d polyline, bool flag, double scale=1)
        {
            // The closed test works on the original doubles, before rounding to integers.
            bool close = GeometryExtensions.IsClosed(polyline, 0.0001);

            Path64 p = new Path64();

            foreach (Vector3d vertex in polyline.Vertices)
            {
                // Coordinates are scaled and then truncated toward zero, so scale sets the kept
                // precision, e.g. x = 1.2345 with scale 1000 becomes 1234; z is dropped.
                long x = (long)(vertex.x * scale);
                long y = (long)(vertex.y * scale);
                p.Add(new Point64(x, y));
            }
            // If rounding left a closed loop without matching ends, the first point is appended to
            // close it.
            if (close && p.Count > 1)
            {
                if (!p[0].Equals(p[p.Count - 1]))
                {
                    p.Add(new Point64(p[0].X, p[0].Y));
                }
            }
            return p;
        }

        public static List<PolyLine3d> FromPaths64(this Paths64 paths)
        {
            List<PolyLine3d> list = new List<PolyLine3d>();
            foreach (Path64 path64 in paths)
            {
                PolyLine3d polyLine3d = new PolyLine3d();
                // A path counts as closed only when its first and last integer points are equal.
                bool isClosed = path64.Count > 1 && path64[0].Equals(path64[path64.Count - 1]);
                foreach (Point64 p in path64)
                {
                    polyLine3d.AppendVertex(new Vector3d(p.X, p.Y, 0.0));
                }
                // CloseLoop runs only when such a path is not already closed within 0.0001.
                if (isClosed && !GeometryExtensions.IsClosed(polyLine3d, 0.0001))
                {
                    GeometryExtensions.CloseLoop(polyLine3d);
                }
                list.Add(polyLine3d);
            }
            return list;
        }

        /// <summary>
        /// Converts a single Path64 instance into a PolyLine3d instance.
        /// </summary>
        /// <param name="path">The Path64 instance to be converted.</param>
        /// <returns>
        /// A PolyLine3d instance representing the line segments defined by the given Path64 instance.
        /// </returns>
        /// <remarks>
        /// The PolyLine3d instance will contain the vertices of the given Path64 instance in the same order as they appear in the original Path64 instance.
        /// If the given Path64 instance is closed, the last vertex of the PolyLine3d instance will be identical to the first vertex.
        /// </remarks>
        public static PolyLine3d FromPath64(this Path64 path)
        {
            PolyLine3d polyLine3d = new PolyLine3d();

            bool isClosed = path.Count > 1 && path[0].Equals(path[path.Count - 1]);

            foreach (Point64 point in path)
            {
                polyLine3d.AppendVertex(new Vector3d(point.X, point.Y, 0.0));
            }

            if (isClosed && !GeometryExtensions.IsClosed(polyLine3d, 0.0001))
            {
                GeometryExtensions.CloseLoop(polyLine3d);
            }

            return polyLine3d;
        }

        public static PathD ToPathD(this PolyLine3d polyline)
        {
            PathD pathD = new PathD();

            foreach (Vector3d vertex in polyline.Vertices)
            {
                // Only x and y are copied; z is dropped and no closing point is added.
                pathD.Add(new PointD(vertex.x, vertex.y));
            }

            return pathD;
        }
        
        /// <summary>
        /// Converts a PathD instance to a PolyLine3d instance.
        /// </summary>
        /// <param name="path">The PathD instance.</param>
        /// <returns>A PolyLine3d instance that represents the converted PathD.</returns>
        public static PolyLine3d FromPathD(this PathD path)
        {
            PolyLine3d polyLine3d = new PolyLine3d();

            foreach (PointD point in path)
            {
                polyLine3d.AppendVertex(new Vector3d(point.x, point.y, 0.0));
            }

            return polyLine3d;
        }

        /// <summary>
        /// Converts a collection of Clipper2Lib.PathD objects into a list of g4.PolyLine3d objects.
        /// </summary>
        /// <param name="paths">The collection of Clipper2Lib.PathD objects.</param>
        /// <returns>A list of g4.PolyLine3d objects.</returns>
        public static List<PolyLine3d> FromPathsD(this PathsD paths)
        {
            List<PolyLine3d> polylines = new List<PolyLine3d>();

            foreach (PathD path in paths)
            {
                PolyLine3d polyLine3d = new PolyLine3d();
                bool isClosed = path.Count > 1 && path[0].Equals(path[path.Count - 1]);

                foreach (PointD point in path)
                {
                    polyLine3d.AppendVertex(new Vector3d(point.x, point.y, 0.0));
                }

                if (isClosed && !GeometryExtensions.IsClosed(polyLine3d, 0.0001))
                {
                    GeometryExtensions.CloseLoop(polyLine3d);
                }

                polylines.Add(polyLine3d);
            }

            return polylines;
        }

        /// <summary>
        /// Simplifies in place by keeping the endpoints and any vertex the chord recursion marks as
        /// farther than tolerance from its chord, and returns how many vertices were dropped.
        /// </summary>
        public static int Simplify(this PolyLine3d polyline, double tolerance = 0.05)
        {
            int count = polyline.VertexCount;
            
            // Two or fewer vertices, or a short polyline of three or four whose start equals its
            // end, is left as is and reports 0 removals.
            if (count < 3)
                return 0;

            if (count < 5)
            {
                if (polyline.Start.Equals(polyline.End))
                    return 0;
            }

            bool[] isKept = new bool[count];
            isKept[0] = true;
            isKept[count - 1] = true;

            polyline.MarkSimplifyKeeps(isKept, tolerance, 0, count - 1);

            int index = 0;
            
            // Kept vertices are compacted toward the front in their original order; index ends up
            // as the number kept.
            for (int j = 0; j < isKept.Length; j++)
            {
                if (isKept[j])
                {
                    polyline[index] = polyline[j];
                    index++;
                }
            }

            if (index < 2)
            {
                polyline = new PolyLine3d();
                return isKept.Length; // Return count of removed vertices
            }

            polyline = new PolyLine3d(polyline.Vertices.Take(index).ToArray());
            // The returned count is the original vertex count minus the vertices kept.
            return isKept.Length - index;
        }
    }
}
