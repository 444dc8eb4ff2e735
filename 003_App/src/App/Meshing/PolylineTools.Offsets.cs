/*
 * Builds concentric offset rings around closed paths with Clipper2, with one overload for integer
 * Paths64 and one for double PathsD. Each overload inflates the input by multiples of dis,
 * simplifies each result and re-closes output paths when the input's first path repeats its start
 * point. The layers run from the farthest outward offset, through the input itself, to the deepest
 * inward one, and the Priority argument selects the outward half, the inward half or both.
 */
using Clipper2Lib;
using g4;
using System.Collections.Generic;

namespace App.Meshing
{
    public partial class CurveLib
    {
        public partial class PolylineTools
        {
            /// <summary>
            /// E.g. with count 2 and dis 1, Normal gives [+2, +1, input], High gives [input, -1,
            /// -2], and the enum's default value gives all five; any other Priority yields only the
            /// input, which is added as the same object.
            /// </summary>
            public static List<Paths64> OffsetLayers(Paths64 path, double dis, int count, TraceData.Priority type)
            {
                List<Paths64> result = new List<Paths64>();
                if (type == default(TraceData.Priority) || type == TraceData.Priority.Normal)
                {

                    // The loop runs from the largest multiple down, so the outermost layer comes
                    // first in the list.
                    for (int i = count; 0 < i; i--)
                    {

                        // A positive delta with EndType.Polygon grows the closed polygons, using
                        // round joins and a miter limit of 2.
                        Paths64 temp = Clipper.InflatePaths(path, dis * i, JoinType.Round, EndType.Polygon, 2);

                        var temp1 = Clipper.SimplifyPaths(temp, 0.25, true);

                        foreach (var p in temp1)
                        {
                            // This reads path[0], so any pass through the loop needs a non-empty
                            // first input path, and every output path is closed again only when
                            // that first path is explicitly closed.
                            if (p[0] != p[p.Count - 1] && path[0][0] == path[0][path[0].Count - 1])
                            {

                                var a = p[0];
                                p.Add(a);
                            }
                        }
                        result.Add(temp1);
                    }
                }

                result.Add(path);

                if (type == default(TraceData.Priority) || type == TraceData.Priority.High)
                {
                    for (int i = 1; i <= count; i++)
                    {
                        // A negative delta shrinks the polygons; a ring can disappear once the
                        // offset passes its inner width, and the resulting empty layer is still
                        // added.
                        Paths64 temp = Clipper.InflatePaths(path, -dis * i, JoinType.Round, EndType.Polygon, 2);

                        var temp1 = Clipper.SimplifyPaths(temp, 0.25, true);
                        foreach (var p in temp1)
                        {
                            if (p[0] != p[p.Count - 1] && path[0][0] == path[0][path[0].Count - 1])
                            {
                                var a = p[0];
                                p.Add(a);
                            }
                        }
                        result.Add(temp1);
                    }
                }

                return result;
            }
            /// <summary>
            /// Double-precision version: the trailing 2 given to InflatePaths is the decimal
            /// precision, and simplification uses an epsilon of 0.05.
            /// </summary>
            public static List<PathsD> OffsetLayers(PathsD path, double dis, int count, TraceData.Priority type)
            {
                List<PathsD> result = new List<PathsD>();
                if (type == default(TraceData.Priority) || type == TraceData.Priority.Normal)
                {

                    for (int i = count; 0 < i; i--)
                    {

                        PathsD temp = Clipper.InflatePaths(path, dis * i, JoinType.Round, EndType.Polygon, 2, 2);
                        var temp1 = Clipper.SimplifyPaths(temp, 1/20.0d, true);

                        foreach (var p in temp1)
                        {
                            if (p[0] != p[p.Count - 1] && path[0][0] == path[0][path[0].Count - 1])
                            {
                                var a = p[0];
                                p.Add(a);
                            }
                        }
                        result.Add(temp1);
                    }
                }

                result.Add(path);

                if (type == default(TraceData.Priority) || type == TraceData.Priority.High)
                {
                    for (int i = 1; i <= count; i++)
                    {
                        PathsD temp = Clipper.InflatePaths(path, -dis * i, JoinType.Round, EndType.Polygon, 2, 2);
                        var temp1 = Clipper.SimplifyPaths(temp, 1 / 20.0d, true);

                        foreach (var p in temp1)
                        {
                            if (p[0] != p[p.Count - 1] && path[0][0] == path[0][path[0].Count - 1])
                            {

                                var a = p[0];
                                p.Add(a);
                            }
                        }
                        result.Add(temp1);
                    }
                }
                return result;


            }



        }
    }
}
