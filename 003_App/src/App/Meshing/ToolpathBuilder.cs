/*
 * Turns a triangle mesh into printable toolpaths. It repairs or classifies the mesh, builds
 * per-vertex scalar fields from boundary loops labelled as sinks and sources, slices those fields
 * into iso-polylines as layers, samples per-vertex channels along the resulting paths, and hands
 * aligned per-path value lists to GCodeGenerator, which returns G-code text and statistics. The
 * stateless methods pass TraceData records along a chain: ComputeSliceSetup, then
 * ComputeToolpathLayer or ComputeBrimPlan, then SliceRaftLayers, BuildExtrusionPaths or
 * BuildBrimData, and finally GenerateGcode. The session methods instead read and write
 * MeshModel.MeshSession fields and must run in order: PlanLayerPaths, then ComputeLayerHeights,
 * then the layer-count and slicing helpers, then GenerateLayerGcode.
 */
using g4;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Vector3d = g4.Vector3d;

namespace App.Meshing
{
    /// <summary>
    /// Every stateless method that takes a DMesh3 and a Quaterniond rotates that mesh in place
    /// about the origin, so passing one instance through several of them compounds the rotation;
    /// the session-based methods rotate a new DMesh3 built from session.Mesh instead.
    /// </summary>
    public class ToolpathBuilder
    {
        /// <summary>
        /// Delegates to PrepareNormalizedMesh and returns its result; EncodeChannelsAsColors relies
        /// on it to carry per-vertex colors through normalization.
        /// </summary>
        public static DMesh3 PrepareMesh(DMesh3 mesh)
        {
            return CurveLib.PolylineTools.PrepareNormalizedMesh(mesh);
        }

        /// <summary>
        /// Result of ClassifyMesh; because ClassifyMesh tests component count before closure,
        /// MultipleComponents also covers meshes that are split and open at the same time.
        /// </summary>
        public enum MeshState
        {
            Open, //Mesh not closed
            MultipleComponents, //Mesh has multiple connected components
            Closed,
        }

        /// <summary>
        /// Normalizes a new DMesh3 copied from the input, so the caller's mesh is not altered. A
        /// mesh in two open pieces reports MultipleComponents, and Closed is returned only for a
        /// single component that also passes IsClosed.
        /// </summary>
        public static MeshState ClassifyMesh(DMesh3 mesh)
        {
            DMesh3 prepared = CurveLib.PolylineTools.PrepareNormalizedMesh(new DMesh3(mesh));
            g4.MeshConnectedComponents components = new g4.MeshConnectedComponents(prepared);

            // Components is only filled by this call; reading it before FindConnectedT would see
            // no components and skip straight to the closure test.
            components.FindConnectedT();

            if (components.Components.Count > 1)
            {
                return MeshState.MultipleComponents;
            }
            else if (!prepared.IsClosed())
            {

                return MeshState.Open;
            }
            else
            {

                return MeshState.Closed;
            }
        }

        /// <summary>
        /// Maps a MeshState to display text from StringTable; Open and any value outside the enum
        /// both reach the default branch.
        /// </summary>
        public static string DescribeMeshState(MeshState condition)
        {

            switch (condition)
            {
                case MeshState.MultipleComponents:

                    return StringTable.CachedText164();
                case MeshState.Closed:


                    return StringTable.CachedText165();
                // Open has no case of its own and is handled here.
                default:


                    return StringTable.CachedText166();
            }
        }

        //Make an orientable watertight manifold mesh from any given mesh
        public static (DMesh3, List<double>) CleanMeshAndKeepValues(DMesh3 mesh)
        {
            (DMesh3 remeshedMesh,
            List<double> edgeLengths) = CurveLib.PolylineTools.FillOpenHoles(mesh, false);
            // Orientation is flipped on the hole-filled mesh before normalization, the same order
            // RefineMeshWithChannels uses. The edge lengths come straight from FillOpenHoles and
            // pass through the later two steps untouched.
            GeometryExtensions.FlipOrientation(remeshedMesh);
            remeshedMesh = CurveLib.PolylineTools.PrepareNormalizedMesh(remeshedMesh);

            return (remeshedMesh, edgeLengths);
        }

        /// <summary>
        /// Computes the per-orientation setup that ComputeToolpathLayer consumes. Mapping slots:
        /// Forward holds the boundary vertex loops, Backward the per-loop label lists, Count the
        /// sink loop index (-1 when none), Ranges the region grid points, and Primary, Secondary
        /// and Tertiary the sink, source and extra vertices.
        /// </summary>
        public static TraceData.Mapping ComputeSliceSetup(DMesh3 mesh, Quaterniond rot)
        {

            // An empty mesh is rejected before the rotation, so nothing is modified in that case.
            if (mesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            List<List<int>> boundary = CurveLib.PolylineTools.GetMeshBoundaryLoops(mesh);

            // Entry k of the label lists is read in parallel with loop k of boundary; element 0 of
            // each entry is the code tested below, and the numeric arguments are passed through
            // unchanged.
            var loops = CurveLib.PolylineTools.ClassifyTriangleLabels(mesh, 0.05, 10, 0.5001, false, false).Item2;
            var sinkIndex = -1;

            // Picks the first loop whose lead code is 3 or 4 as the sink; sinkIndex stays -1 when
            // no loop qualifies, and that -1 is stored in Count.
            foreach (var loop in loops)
            {
                if (loop[0] == 3 || loop[0] == 4)
                {
                    sinkIndex = loops.IndexOf(loop);
                    break;
                }
            }


            (List<Vector3d> gridPoints, var sinkVertices, var sourceVertices, var extraVertices) = MeshSolver.ClassifyMeshRegions(mesh, (List<int>)null, false);
            // The region classification here is called with a (List<int>)null cast, which selects
            // the overload that returns grid points; ComputeToolpathLayer calls it with a
            // List<Vector3d> instead.
            var gridPointsForSerializable = new List<TraceData.Range>();


            // Each grid point is packed as x into Minimum, y into Maximum and z into Average, so
            // (1, 2, 3) becomes Minimum 1, Maximum 2, Average 3; ComputeToolpathLayer unpacks in
            // the same order, and the slot names say nothing about the values.
            for (var I = 0; I < gridPoints.Count; I++)
            {
                gridPointsForSerializable.Add(new TraceData.Range() { Minimum = gridPoints[I].x, Maximum = gridPoints[I].y, Average = gridPoints[I].z });
            }

            return new TraceData.Mapping()
            {
                Forward = boundary,
                Backward = loops,
                Count = sinkIndex,
                Ranges = gridPointsForSerializable,
                Primary = sinkVertices,
                Secondary = sourceVertices,
                Tertiary = extraVertices
            };
        }

        /// <summary>
        /// Rotates the mesh and builds a reference distance field from the sink loop, or from one
        /// random vertex when there is no boundary. It solves for sink vectors weighted by channel,
        /// derives a heat field scaled by that reference maximum, and records ramp multipliers near
        /// all fixed vertices. The Transform it returns feeds SliceRaftLayers and
        /// BuildExtrusionPaths.
        /// </summary>
        public static TraceData.Transform ComputeToolpathLayer(DMesh3 mesh, Quaterniond rot, List<double> channel, TraceData.Mapping localizationData, List<int>? sourceIndicesOverrides, List<int>? sinkIndicesOverrides)
        {
            if (mesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);
            var gridPoints = new List<Vector3d>();
            for (var I = 0; I < localizationData.Ranges.Count; I++)
            {
                // Reverses the Range packing from ComputeSliceSetup: Minimum, Maximum and Average
                // become x, y and z.
                gridPoints.Add(new Vector3d(localizationData.Ranges[I].Minimum, localizationData.Ranges[I].Maximum, localizationData.Ranges[I].Average));
            }



            List<double> geodesicDistances = [], heatNormalized = [];

            double warpAmount = 0;


            // A zero handle means the native mesh could not be created, and the method stops
            // before any field is computed.
            nint meshPointer = CurveLib.PolylineTools.ComputeMeshHandle(mesh);
            if (meshPointer == IntPtr.Zero)
            {
                throw new Exception(StringTable.CachedText168());
            }


            List<double> initialDistances;

            // When Forward is non-empty, Count must be a valid index into it; a Count of -1 from
            // ComputeSliceSetup would make the indexer in the else branch throw.
            if (localizationData.Forward.Count == 0)
            {
                // Pick a random source vertex if there is no outline
                List<int> randomIndices = [];

                Random rand = new Random();
                // The loop runs exactly once, so a single random vertex index in [0, VertexCount)
                // is the source; Random is unseeded, so repeated runs on a mesh without boundaries
                // give different fields.
                for (int i = 0; i < 1; i++)
                {
                    randomIndices.Add(rand.Next(0, mesh.VertexCount));
                }

                initialDistances = MeshSolver.ComputeNormalizedFieldExcept(meshPointer, randomIndices);
            }
            else
            {
                initialDistances = MeshSolver.ComputeNormalizedFieldExcept(meshPointer, localizationData.Forward[localizationData.Count]);
            }

            // This maximum is the scale for every later step: the normalization ranges, the 10%
            // and 20% thresholds, and the Yaw slot of the result.
            var initialDistMax = initialDistances.Max();

            // A non-null override replaces the stored list entirely, even when it is empty; only
            // null falls back to the Mapping.
            var sourceIndices = sourceIndicesOverrides ?? localizationData.Secondary;
            var sinkIndices = sinkIndicesOverrides ?? localizationData.Primary;

            // Sources come first, then sinks, and duplicates are kept; this combined list pins the
            // falloff weights.
            var fixedSourceVerticesFinal = new List<int>();
            fixedSourceVerticesFinal.AddRange(sourceIndices);
            fixedSourceVerticesFinal.AddRange(sinkIndices);

            (var sinkVert, var _, var realSink, var actualOffset) = MeshSolver.ComputeWeightedSolution(mesh, gridPoints, sinkIndices, sourceIndices, localizationData.Tertiary, false);

            // The falloff weights are taken from channel as it stands before TriangleAverages runs
            // on the next line; their result is returned as Mins, which BuildExtrusionPaths uses
            // as its stop-print mask.
            var falloffWeights = CurveLib.PolylineTools.ComputeFalloffWeights(meshPointer, channel, fixedSourceVerticesFinal, 0.75);
            CurveLib.TriangleAverages(mesh, channel);

            // Sink vectors are rescaled by the channel with factor 1 and then normalized; the
            // result drives the second region classification and the weighted field below.
            var gridSink = CurveLib.PolylineTools.NormalizeWeights(CurveLib.PolylineTools.RescaleVertexNormals(mesh, sinkVert, channel, 1));

            List<TraceData.Range> sinkVertexForSerialization = [];



            // Uses the same x, y, z to Minimum, Maximum, Average packing as ComputeSliceSetup.
            for (var I = 0; I < gridSink.Count; I++)
            {
                sinkVertexForSerialization.Add(new TraceData.Range() { Minimum = gridSink[I].x, Maximum = gridSink[I].y, Average = gridSink[I].z });
            }

            // Passing the List<Vector3d> selects the overload that returns a distance list in
            // Item1 and vertex indices in Item2, unlike the (List<int>)null call in
            // ComputeSliceSetup.
            var currentTemperature = MeshSolver.ClassifyMeshRegions(mesh, gridSink, true);
            var currentDistances = currentTemperature.Item1;
            var vertexIndices = currentTemperature.Item2;

            // Normalizes the new distances against the range 0 to initialDistMax, so the weighted
            // field below works on the same scale as the reference field.
            var lengths = CurveLib.NormalizeMinMax(0, initialDistMax, currentDistances);

            // Collects every boundary vertex plus the extra, source and sink vertices, duplicates
            // included, as the seed set for the distance field used by the ramp below.
            var sinkIndexesAndSources = new List<int>();
            foreach (var subList in localizationData.Forward)
            {
                sinkIndexesAndSources.AddRange(subList);

            }

            sinkIndexesAndSources.AddRange(localizationData.Tertiary);
            sinkIndexesAndSources.AddRange(sourceIndices);
            sinkIndexesAndSources.AddRange(sinkIndices);
            var vertGeo = MeshSolver.ComputeNormalizedFieldExcept(meshPointer, sinkIndexesAndSources);

            // Define low and high thresholds for the geodesic distances
            var geodesicLowThreshold = initialDistMax * 0.1;
            // With initialDistMax 50 the ramp is 0 below 5, linear from 5 to 10, and stays at the
            // default 1.0 above 10.
            var geodesicHighThreshold = initialDistMax * 0.2;

            // Multipliers scaled between the low and high thresholds
            var geodesicMultipliers = Enumerable.Repeat(1.0, mesh.VertexCount).ToList();
            // The switch has no default, so distances above the high threshold, and any index past
            // vertGeo.Count, keep the initial 1.0.
            for (int i = 0; i < vertGeo.Count; i++)
            {
                double geodesicDistance = vertGeo[i];
                switch (geodesicDistance)
                {
                    // If below the low threshold, set the value to 0
                    case var _ when geodesicDistance < geodesicLowThreshold:
                        geodesicMultipliers[i] = 0;
                        break;
                    // If between the low and high thresholds, scale linearly
                    case var _ when geodesicDistance <= geodesicHighThreshold:
                        // Example with thresholds 5 and 10: a distance of 7.5 gives (7.5 - 5) / 5
                        // = 0.5. If initialDistMax is 0, both thresholds are 0 and a distance of
                        // exactly 0 reaches this line as 0 / 0, which yields NaN.
                        double scaledvalue = (geodesicDistance - geodesicLowThreshold) / (geodesicHighThreshold - geodesicLowThreshold);
                        geodesicMultipliers[i] = scaledvalue;
                        break;
                }
            }


            // Runs the weighted field solve with a fixed 1000 iterations and 0.0005 tolerance,
            // where ComputeLayerHeights takes these from Options; only Item1 is kept.
            var heatCalculations = MeshSolver.ComputeWeightedField(mesh, gridSink, lengths, vertexIndices, null, 1000, 0.0005);
            geodesicDistances = heatCalculations.Item1;
            (var vertexHeat, warpAmount) = CurveLib.PolylineTools.AreaWeightedVertexVectors(mesh, geodesicDistances);
            heatNormalized = CurveLib.PolylineTools.AreaWeightedVertexScalars(mesh, vertexHeat);

            // The heat field is normalized onto the 0 to initialDistMax range and returned as
            // Starts, which SliceRaftLayers cuts into iso-polylines.
            var setMaxHeat = CurveLib.NormalizeMinMax(0, initialDistMax, geodesicDistances);

            // Rows, Columns and Size echo the Mapping; Ranges holds the packed sink vectors, Mins
            // the falloff weights and Maxs the ramp multipliers; Scale, Shift, Pitch and Yaw carry
            // warpAmount, realSink, actualOffset and initialDistMax.
            return new TraceData.Transform()
            {
                Rows = localizationData.Forward,
                Columns = localizationData.Backward,
                Size = localizationData.Count,
                Ranges = sinkVertexForSerialization,
                Starts = setMaxHeat,
                Ends = heatNormalized,
                Indices = vertexIndices,
                Mins = falloffWeights,
                Maxs = geodesicMultipliers,
                Scale = warpAmount,
                Shift = realSink,
                Pitch = actualOffset,
                Yaw = initialDistMax
            };
        }


        /// <summary>
        /// Builds a brim field measured from the sink loop, which must exist. Starts holds raw
        /// distances from that loop, with its vertices pinned to 0. Mins and Maxs share one ramp
        /// list computed from distances to all boundary vertices, and Shift and Pitch return the
        /// 10% and 40% thresholds.
        /// </summary>
        public static TraceData.Transform ComputeBrimPlan(DMesh3 mesh, Quaterniond rot)
        {
            if (mesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            // Boundary loops are indexed in parallel with the label lists below; sinkIndex found
            // in the labels selects the matching loop here.
            List<List<int>> boundary = CurveLib.PolylineTools.GetMeshBoundaryLoops(mesh);
            var fixedSourceVerticesFinal = new List<int>();


            // Every boundary vertex, across all loops, becomes a seed for the second distance
            // field that feeds the ramp.
            foreach (var item in boundary)
            {
                fixedSourceVerticesFinal.AddRange(item);
            }

            var loops = CurveLib.PolylineTools.ClassifyTriangleLabels(mesh, 0.05, 10, 0.5001, false, false).Item2;
            var sinkIndex = -1;
            foreach (var loop in loops)
            {
                if (loop[0] == 3 || loop[0] == 4)
                {
                    sinkIndex = loops.IndexOf(loop);
                    break;
                }
            }

            List<int> sourceIndexes;
            // Unlike ComputeSliceSetup, a missing sink is fatal here, because the whole field is
            // measured from that loop.
            if (sinkIndex != -1)
            {
                sourceIndexes = boundary[sinkIndex];
            }
            else
            {
                throw new Exception(StringTable.CachedText169());
            }

            // The result is indexed by vertex id; the sink vertices are then set to exactly 0 so
            // the field starts from zero on the sink loop.
            var initialDistances = MeshSolver.BuildWeightedIndices(mesh, sourceIndexes);
            foreach (var loop in sourceIndexes)
            {
                initialDistances[loop] = 0;
            }

            // The check runs after the sink vertices are zeroed, so only negative values elsewhere
            // on the mesh cause the throw.
            if (initialDistances.Any(d => d < 0))
            {
                throw new Exception(StringTable.CachedText170());
            }

            var currentDistances = MeshSolver.BuildWeightedIndices(mesh, fixedSourceVerticesFinal);
            var initialDistMax = initialDistances.Max();


            // Define low and high thresholds for the geodesic distances
            var geodesicLowThreshold = initialDistMax * 0.1;
            // Example with initialDistMax 20: the geodesic thresholds are 2 and 8 and the heat
            // thresholds 2 and 4; only the heat pair shapes the ramp, while the geodesic pair is
            // returned as Shift and Pitch.
            var geodesicHighThreshold = initialDistMax * 0.4;
            var heatLowThreshold = initialDistMax * 0.1;
            var heatHighThreshold = initialDistMax * 0.2;

            // Multipliers scaled between the low and high thresholds
            var geodesicMultipliers = Enumerable.Repeat(1.0, mesh.VertexCount).ToList();
            // The ramp reads distances to any boundary vertex but uses the heat thresholds. With
            // thresholds 2 and 4, a distance of 3 gives (3 - 2) / 2 = 0.5, a distance below 2
            // gives 0, and a distance above 4 keeps 1.0.
            for (int i = 0; i < currentDistances.Count; i++)
            {
                double geodesicDistance = currentDistances[i];
                switch (geodesicDistance)
                {
                    // If below the low threshold, set the value to 0
                    case var _ when geodesicDistance < heatLowThreshold:
                        geodesicMultipliers[i] = 0;
                        break;
                    // If between the low and high thresholds, scale linearly
                    case var _ when geodesicDistance <= heatHighThreshold:
                        double scaledvalue = (geodesicDistance - heatLowThreshold) / (heatHighThreshold - heatLowThreshold);
                        geodesicMultipliers[i] = scaledvalue;
                        break;
                }
            }



            (List<double> heatNormalized, double maxHeat) = CurveLib.PolylineTools.AreaWeightedVertexVectors(mesh, initialDistances);
            // The area weighting runs on the raw sink distances, not on a rescaled field, and its
            // scalar maxHeat becomes Scale.
            List<double> lengthsSerialization = CurveLib.PolylineTools.AreaWeightedVertexScalars(mesh, heatNormalized);



            // Ranges is empty because no sink vectors are solved here. Starts holds the raw
            // distances, and Mins and Maxs refer to the same list, so BuildExtrusionPaths gets one
            // ramp as both its stop-print and warping channels.
            return new TraceData.Transform()
            {
                Rows = boundary,
                Columns = loops,
                Size = sinkIndex,
                Ranges = new List<TraceData.Range>(),
                Starts = initialDistances,
                Ends = lengthsSerialization,
                Indices = sourceIndexes,
                Mins = geodesicMultipliers,
                Maxs = geodesicMultipliers,
                Scale = maxHeat,
                Shift = geodesicLowThreshold,
                Pitch = geodesicHighThreshold,
                Yaw = initialDistMax,
            };
        }


        /// <summary>
        /// Slices the Starts field of a Transform into raft layers. A sample count is chosen from
        /// the field, the range and the density; iso-polylines are extracted at that count, joined
        /// and oriented, simplified with tolerance 0.05, and converted to Layer records.
        /// </summary>
        public static List<TraceData.Layer> SliceRaftLayers(DMesh3 mesh, TraceData.Transform localizationData, List<double> range, double density, Quaterniond rot)
        {

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);
            // The field maximum is passed to ChooseSampleCount together with the caller's range
            // and density.
            var maxHeat = localizationData.Starts.Max();

            // Only the first tuple element is used; it is the number of iso-levels extracted, the
            // role ComputeLayerCount's result plays in AssignLayerPaths.
            var (rafStart, _) =
                    CurveLib.PolylineTools.ChooseSampleCount(mesh, localizationData.Starts, range, maxHeat, 0, density);

            Console.WriteLine($"{StringTable.CachedText171()}{rafStart}");

            // The order matters: extraction yields loose pieces, the join step links them and sets
            // their direction, and simplification then removes vertices within 0.05 of the joined
            // curves.
            var initialRaft = CurveLib.PolylineTools.SimplifyAll(IsoCurveBuilder.JoinAndOrientPolylines(
                                           CurveLib.PolylineTools.ExtractIsoPolylinesParallel(mesh, localizationData.Starts, rafStart, false, 0.05, true),
                                           true, true),
                                           0.05);

            var raftPolyLines = new List<g4.PolyLine3d>();
            // Only the polyline of each simplified tuple is kept; the other elements are dropped.
            foreach (var raft in initialRaft)
                raftPolyLines.Add(raft.Item1);

            var rafForSerialization = CurveLib.PolylineTools.ToRecords(raftPolyLines);


            return rafForSerialization;
        }



        //Apply the input channel to the layers and create the nozzle trajectory
        public static TraceData.Reading BuildExtrusionPaths(DMesh3 mesh, TraceData.Transform localizationData, List<TraceData.Layer> rafJob, List<double> channel, Quaterniond rot)
        {

            // Mins and Maxs come from ComputeToolpathLayer or ComputeBrimPlan; stopPrintChannel
            // must have at least as many entries as channel.
            var stopPrintChannel = localizationData.Mins;
            var warpingCompensationChannel = localizationData.Maxs;


            // A one-value channel is broadcast: [0.4] on a 1000-vertex mesh becomes 1000 copies of
            // 0.4. This creates a new list, so only in this case is the caller's channel list left
            // untouched by the multiplication below.
            if (channel.Count == 1)
                channel = Enumerable.Repeat(channel[0], mesh.VertexCount).ToList();

            // The multiply writes into the channel list itself, so values at positions where the
            // stop-print weight is 0 become 0 and a weight of 0.5 halves them.
            for (int i = 0; i < channel.Count; i++)
                channel[i] *= stopPrintChannel[i];


            // The rotation happens after the channel masking but before any geometry is sampled,
            // so the paths are built against the rotated mesh.
            MeshTransforms.Rotate(mesh, new Vector3d(0, 0, 0), rot);

            (PolyLine3d stencilTimeLapse1, List<double> progresionalDistances) = CurveLib.PolylineTools.ComputeWeightsFromPolylines(
                CurveLib.PolylineTools.ToPolylines(rafJob), true, true, false, false, false, 1, 1);

            // Produces one angle score per path vertex, plus the maximum, which is returned in the
            // Bias slot.
            var (lengthsStenciltimeLapse1, maxStencilDistance) = CurveLib.PolylineTools.ScoreSegmentAngles(stencilTimeLapse1);


            var (interpolatedChannel, currentInitialDistances, baselines) =
                CurveLib.PolylineTools.InterpolateVertexValues(mesh, channel, stencilTimeLapse1, progresionalDistances);

            // Gaussian weights are built from the baselines and the sampled channel; the scalar
            // goes to the Gain slot.
            var (heatWeights, warpAmount) = CurveLib.PolylineTools.ComputeGaussianWeights(baselines, interpolatedChannel);


            var consequentialHeat = new List<double>();
            // Averages neighbouring weights to give one value per segment, so n weights yield n-1
            // entries: [1, 3, 5] gives [2, 4]. With no weights the loop does not run.
            for (int i = 0; i < heatWeights.Count - 1; i++)
            {
                consequentialHeat.Add((heatWeights[i] + heatWeights[i + 1]) / 2);
            }


            //Load the Printable Job
            TraceData.Reading printableJob = new TraceData.Reading
            {
                Source = CurveLib.PolylineTools.ToRecord(stencilTimeLapse1),
                Rates = progresionalDistances,
                Gains = currentInitialDistances,
                Biases = lengthsStenciltimeLapse1,
                Noises = consequentialHeat,
                Bias = maxStencilDistance,
                Gain = warpAmount,
                Baselines = warpingCompensationChannel
            };


            // GenerateGcode reads Source, Gains, Rates and Baselines from this record; Baselines
            // is the warping channel passed through unchanged.
            return printableJob;
        }


        // Creates the brim data for the G-code output from the given layers
        public static TraceData.Sensor BuildBrimData(List<TraceData.Layer> brimJob)
        {
            // The layers become polylines, are offset with the same 2, 10 and true arguments as
            // OffsetLayer, and are joined into one stencil with per-vertex lengths.
            var firstBrimJob = CurveLib.PolylineTools.ToPolylines(brimJob);

            var brimPolygon = new OffsetPolyLines().OffsetCurves(firstBrimJob, 2, 10, true);
            var (brimStencil, brimLengths) = CurveLib.PolylineTools.ComputeWeightsFromPolylines(brimPolygon, true, true, false, false, false, 1, 1);

            var progressiveHeat = new List<double>();
            var channelHeightCenter = new List<double>();
            // This is an int, but dividing it by the double lengths below still gives
            // floating-point results.
            var brimWidth = 2;


            foreach (var len in brimLengths)
            {
                // Lengths at or below 1e-5 are replaced by 1e-5 so the inverse stays finite: a
                // length of 0 gives 2e-5 and 200000, while a length of 0.5 gives 1.0 and 4.
                if (len <= 0.00001)
                {
                    progressiveHeat.Add(1e-5 * brimWidth);
                    channelHeightCenter.Add(brimWidth / 1e-5);
                }
                else
                {
                    progressiveHeat.Add(len * brimWidth);
                    channelHeightCenter.Add(brimWidth / len);
                }
            }


            // Angle scores are computed on the joined stencil; their maximum is not used.
            var (lengthVertices, _) = CurveLib.PolylineTools.ScoreSegmentAngles(brimStencil);
            (var progressiveArclengths, var _) =
                    CurveLib.PolylineTools.ComputeUniformWeights(channelHeightCenter, brimWidth);


            var consequentialBuildup = new List<double>();
            // Same neighbour averaging as BuildExtrusionPaths: n uniform weights give n-1
            // per-segment values.
            for (int i = 0; i < progressiveArclengths.Count - 1; i++)
            {
                consequentialBuildup.Add((progressiveArclengths[i] + progressiveArclengths[i + 1]) / 2);
            }


            // GenerateGcode uses Primary as the brim polyline and Latitudes as its per-vertex
            // heat; Longitudes, Altitudes and Headings are stored alongside.
            TraceData.Sensor returnObject = new TraceData.Sensor()
            {
                Primary = CurveLib.PolylineTools.ToRecord(brimStencil),
                Longitudes = brimLengths,
                Latitudes = progressiveHeat,
                Altitudes = lengthVertices,
                Headings = consequentialBuildup,
            };

            return returnObject;
        }





        /// <summary>
        /// Builds six lists that stay index-aligned: entry k of each describes path k. The optional
        /// brim goes first, then the sliced outline, and any swirl is appended to the outline path.
        /// The per-vertex values are filled from the channels, flow is capped, paths are ordered by
        /// BuildPaths and emitted by BuildGCode, and the result is returned as text plus a Tile of
        /// time and flow statistics.
        /// </summary>
        public static (string thermalGrid, TraceData.Tile toolheadMovements) GenerateGcode(DMesh3 mesh, Quaterniond rot, List<double> initialDistances, List<double> currentDistances, List<double> lengths,
            TraceData.Reading outline, TraceData.Sensor? brimData, TraceData.Calibration? swirlData, GCodeGenerator.PrintStrategy currentAxisPositions,
            double maximumFlow, double basicMaximumFlow,
            double gcodeLayerLength, double materialVolume, double materialArea,
            double shapeToGroundContactPoints, double shapeTijmp, double zHopHeight)
        {
            MeshTransforms.Rotate(mesh, new Vector3d(), rot);
            List<PolyLine3d> stencilBulk = [];
            List<List<double>> progressiveHeat = [];
            List<List<double>> consequentialBuildup = [];
            List<List<double>> channelThickness = [];
            List<List<double>> progressiveArclengths = [];
            List<List<double>> toolheadMovement = [];



            // The brim becomes path 0 and carries constants: buildup 1.0, flow at two thirds of
            // basicMaximumFlow (6 gives 4), and the first entries of currentDistances and lengths
            // as its thickness and arclength.
            if (brimData is not null)
            {
                var brim = CurveLib.PolylineTools.ToPolyline(brimData.Primary);
                stencilBulk.Add(brim);
                progressiveHeat.Add(brimData.Latitudes);
                consequentialBuildup.Add(CurveLib.PolylineTools.FillPerVertex(brim, 1.0));
                toolheadMovement.Add(CurveLib.PolylineTools.FillPerVertex(brim, basicMaximumFlow * 2 / 3));
                channelThickness.Add(CurveLib.PolylineTools.FillPerVertex(brim, currentDistances[0]));
                progressiveArclengths.Add(CurveLib.PolylineTools.FillPerVertex(brim, lengths[0]));
            }



            // Baselines is kept to drive per-vertex flow below when maximumFlow is under the basic
            // limit.
            var sliced = CurveLib.PolylineTools.ToPolyline(outline.Source);
            var sequentialIndexes = outline.Baselines;

            // A zero-filled per-vertex list is passed where other callers pass cumulative
            // distances.
            var initialStresorForChannel = CurveLib.PolylineTools.FillPerVertex(sliced, 0.0);

            // Only the first tuple element, the channel sampled onto the path, is used.
            var channelStenciledWithVariables = CurveLib.PolylineTools.InterpolateVertexValues(mesh, currentDistances, sliced, initialStresorForChannel).Item1;

            //If all values are the same, just apply the value to every vertex
            if (channelStenciledWithVariables.Distinct().Count() == 1)
                channelStenciledWithVariables = CurveLib.PolylineTools.FillPerVertex(sliced, channelStenciledWithVariables[0]);


            // Lengths are sampled the same way, and the same constant-collapse rule applies to the
            // result; an empty result skips the collapse because its distinct count is 0, not 1.
            var stencilSnapshot = CurveLib.PolylineTools.InterpolateVertexValues(mesh, lengths, sliced, initialStresorForChannel).Item1;


            if (stencilSnapshot.Distinct().Count() == 1)
                stencilSnapshot = CurveLib.PolylineTools.FillPerVertex(sliced, stencilSnapshot[0]);


            // This is the same list object as outline.Gains, so the swirl AddRange below appends
            // into the caller's Reading.
            var localConequential = outline.Gains;
            stencilBulk.Add(sliced);

            progressiveHeat.Add(localConequential);
            consequentialBuildup.Add(CurveLib.PolylineTools.FillPerVertex(sliced, 1.0));
            channelThickness.Add(channelStenciledWithVariables);
            progressiveArclengths.Add(stencilSnapshot);


            // maximumFlow is capped at basicMaximumFlow; the exact equality test below then
            // chooses between a constant fill and interpolation.
            if (maximumFlow > basicMaximumFlow)
            {
                maximumFlow = basicMaximumFlow;
            }


            if (maximumFlow == basicMaximumFlow)
                toolheadMovement.Add(CurveLib.PolylineTools.FillPerVertex(sliced, basicMaximumFlow));
            else
            {
                // Each Baselines value t is mapped linearly from maximumFlow at t = 0 to
                // basicMaximumFlow at t = 1: with 3 and 6, t = 0.5 gives 4.5.
                var linScale = new g4.Interval1d(maximumFlow, basicMaximumFlow);
                var scaleToApply = new List<double>();

                foreach (var item in sequentialIndexes)
                {
                    var scaled = linScale.Interpolate(item);
                    scaleToApply.Add(scaled);
                }

                // The per-baseline flows are resampled onto the path vertices, using the outline's
                // cumulative distances as positions.
                var prCalc = CurveLib.PolylineTools.InterpolateVertexValues(mesh, scaleToApply, sliced, outline.Rates).Item1;

                toolheadMovement.Add(prCalc);
            }



            // The swirl is appended to the last path, which is the outline, not added as a
            // separate path. Its vertices get heat from Shifts, flow from Rotations, buildup 1.0,
            // and thickness and arclength 0, and the five value lists are extended by the same
            // count to keep them aligned.
            if (swirlData is not null)
            {
                var spiralData = CurveLib.PolylineTools.ToPolyline(swirlData.Reference);
                GeometryExtensions.AppendVertices(stencilBulk.Last(), spiralData.Vertices, false);

                progressiveHeat.Last().AddRange(swirlData.Shifts);
                consequentialBuildup.Last().AddRange(CurveLib.PolylineTools.FillPerVertex(spiralData, 1.0));
                channelThickness.Last().AddRange(CurveLib.PolylineTools.FillPerVertex(spiralData, 0.0));
                progressiveArclengths.Last().AddRange(CurveLib.PolylineTools.FillPerVertex(spiralData, 0.0));
                toolheadMovement.Last().AddRange(swirlData.Rotations);
            }



            // BuildPaths takes the six parallel lists; a length mismatch between a polyline and
            // any of its value lists breaks the vertex-by-vertex pairing.
            var orderedPloydata = GCodeGenerator.BuildPaths(
                stencilBulk,
                progressiveHeat,
                consequentialBuildup,
                channelThickness,
                progressiveArclengths,
                toolheadMovement
            );

            // Argument order matches GenerateLayerGcode, including the literal 0 in the fifth
            // position.
            var cp =
            GCodeGenerator.BuildGCode(
                currentAxisPositions,
                orderedPloydata,
                gcodeLayerLength,
                materialVolume,
                0,
                materialArea,
                shapeToGroundContactPoints,
                shapeTijmp,
                zHopHeight
            );

            var front = string.Join(Environment.NewLine, cp.Labels);
            var middleBack = string.Join(Environment.NewLine, cp.Warnings);
            var end = string.Join(Environment.NewLine, cp.Notes);

            // The G-code text is the Labels lines, then the Warnings lines, then the Notes lines,
            // each section newline-joined and the three sections joined by newlines.
            var thermalGrid = string.Join(Environment.NewLine, front, middleBack, end);


            // The Tile carries the formatted time for the ordered paths, the min, max and mean
            // from the generator packed into a Range, and its histogram.
            var toolheadMovements = new TraceData.Tile()
            {
                Label = GCodeGenerator.FormatTime(orderedPloydata),
                Span = new TraceData.Range() { Minimum = cp.MinValue, Maximum = cp.MaxValue, Average = cp.Mean },
                Values = cp.Histogram,
            };


            return (thermalGrid, toolheadMovements);
        }

        /// <summary>
        /// Replaces the session mesh with its normalized form; no per-vertex weights are updated.
        /// </summary>
        public static void RefineMesh(MeshModel.MeshSession session)
        {
            var mesh = CurveLib.PolylineTools.PrepareNormalizedMesh(session.Mesh);

            session.Mesh = mesh;

        }

        /// <summary>
        /// Same fill, flip and normalize sequence as CleanMeshAndKeepValues, but the mesh and the
        /// fill step's per-vertex list are stored on the session through SetWeights.
        /// </summary>
        public static void RefineMeshWithChannels(MeshModel.MeshSession session)
        {


            var (mesh, edgeLengths) = CurveLib.PolylineTools.FillOpenHoles(session.Mesh, false);
            GeometryExtensions.FlipOrientation(mesh);
            mesh = CurveLib.PolylineTools.PrepareNormalizedMesh(mesh);

            session.Mesh = mesh;
            session.SetWeights(edgeLengths);
        }


        /// <summary>
        /// Session counterpart of ComputeSliceSetup. It works on copies, finds the boundary loops
        /// and their labels, and keeps loops labelled 3 or 4, coding 3 as 0 and 4 as 1. It solves
        /// sink vectors using the session's previous Groups, Labels and Seams, then overwrites
        /// those three with freshly classified sink, source and extra vertices. ComputeLayerHeights
        /// needs every field written here.
        /// </summary>
        public static void PlanLayerPaths(MeshModel.MeshSession session)
        {

            var mesh = new DMesh3(session.Mesh);

            Quaterniond rot = session.Rotation;
            // These copies let the falloff and triangle-averaging calls below act on local lists
            // without touching session.Weights, Groups, Labels or Seams.
            List<double> vertexIndices = new List<double>(session.Weights);
            List<int> initialDistances = new List<int>(session.Groups);
            List<int> currentDistances = new List<int>(session.Labels);
            List<int> listToAdd = new List<int>(session.Seams);


            // Sources first, then sinks, the same order ComputeToolpathLayer uses for its falloff
            // seed set.
            List<int> nozzle = new List<int>();
            nozzle.AddRange(currentDistances);
            nozzle.AddRange(initialDistances);


            if (mesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);
            // Each g4 boundary loop is converted to a vertex-id list; position i here must match
            // position i in the triangle loops and the label lists.
            List<List<int>> boundaryLoops = new MeshBoundaryLoops(mesh, true).Loops
                .Select(loop => loop.Vertices.ToList())
                .ToList();
            List<List<int>> boundary = CurveLib.PolylineTools.GetBoundaryLoopTriangles(mesh);

            // Item1 is kept here, unlike in ComputeSliceSetup, and stored as VentFaceDownVertices.
            var loops = CurveLib.PolylineTools.ClassifyTriangleLabels(mesh, 0.05, 10, 0.5001, false, false);
            var outline = loops.Item1;
            var outY = loops.Item2;
            var sinkIndex = -1;
            foreach (var loop in outY)
            {
                if (loop[0] == 3 || loop[0] == 4)
                {
                    sinkIndex = outY.IndexOf(loop);
                    break;
                }
            }

            session.VentFaceVertices = outY;
            session.VentFaceDownVertices = outline;
            // Mode holds the first sink loop index, or -1; ComputeLayerHeights treats -1 as having
            // no outline.
            session.Mode = sinkIndex;


            List<List<int>> fixedOutline = [];
            List<List<int>> fixedBoundary = [];
            List<int> fixedSource = [];


            // Example: labels starting with 2, 3 and 4 keep loops 1 and 2, giving DisjointSetData
            // [0, 1]. TileEdgesPlanar is appended to, not cleared, and ComputeLayerHeights indexes
            // it by the same position as DisjointSetData, so the two line up only if it started
            // empty.
            for (int i = 0; i < boundaryLoops.Count; i++)
            {
                var o = outY[i][0];
                if (o == 3 || o == 4)
                {
                    fixedOutline.Add(boundaryLoops[i]);
                    fixedBoundary.Add(boundary[i]);
                    fixedSource.Add((o != 3) ? 1 : 0);
                    session.TileEdgesPlanar.Add(true);
                }
            }
            session.TileVertexVertices = fixedOutline;
            session.DisjointSetPolylines = fixedBoundary;
            session.DisjointSetData = fixedSource;


            session.Distances = new List<double>();
            session.CardOriginalIndices = new List<int>();



            // Kept loops are copied into TileFaceVertices in the same order; CardOriginalIndices
            // collects the vertices of each kept loop with more than one vertex.
            for (var i = 0; i < session.DisjointSetData.Count; i++)
            {
                var value = session.DisjointSetData[i];
                var item = session.TileVertexVertices[i];

                if (value == 0 || value == 1)
                {
                    if (item is not null)
                    {
                        session.TileFaceVertices.Add(item);

                        if (item.Count > 1)
                        {
                            session.CardOriginalIndices.AddRange(item);
                        }

                    }
                }
            }




            // NativeHandle is checked for zero only here; ComputeLayerHeights uses it later
            // without checking again.
            var boundaryPointer = session.NativeHandle;
            if (boundaryPointer == IntPtr.Zero)
            {
                throw new Exception(StringTable.CachedText168());
            }



            (var localizationGridPlan, var sinkIndexes, var sourceIndexes, var realSourceVertices) = MeshSolver.ClassifyMeshRegions(mesh, (List<int>)null, false);

            // This solve uses the Groups, Labels and Seams the session held on entry, because the
            // assignments that replace them come at the end of the method.
            var fnocGridPlan = MeshSolver.ComputeWeightedSolution(mesh, localizationGridPlan, initialDistances, currentDistances, listToAdd, false).Item1;


            // Both calls act on the local copy of the weights; the falloff result is not kept
            // here, unlike in ComputeToolpathLayer.
            CurveLib.PolylineTools.ComputeFalloffWeights(boundaryPointer, vertexIndices, nozzle, 0.75);
            CurveLib.TriangleAverages(mesh, vertexIndices);

            // Built the same way as gridSink in ComputeToolpathLayer and stored as VentNormals,
            // which ComputeLayerHeights reads back as its sink vectors.
            List<Vector3d> sinkPoints = CurveLib.PolylineTools.NormalizeWeights(CurveLib.PolylineTools.RescaleVertexNormals(mesh, fnocGridPlan, vertexIndices, 1));

            // Loops stores the vertex loops; ComputeLayerHeights pairs Loops[i] with
            // VentFaceVertices[i].
            session.Loops = boundaryLoops;
            session.Normals = localizationGridPlan;
            session.Groups = sinkIndexes;
            session.Labels = sourceIndexes;
            session.Seams = realSourceVertices;
            session.VentNormals = sinkPoints;

        }


        /// <summary>
        /// Second session stage, reading what PlanLayerPaths wrote. It finds the largest reference
        /// distance over the relevant loops and stores it in Ratio. It then classifies distances
        /// from the stored sink vectors, averages them over each kept loop, and normalizes them.
        /// Finally it solves the weighted field with the Options settings and stores the result in
        /// Distances for the slicing stages, with MaskData and Threshold alongside.
        /// </summary>
        public static void ComputeLayerHeights(MeshModel.MeshSession session, MeshModel.Options options)
        {

            var mesh = new DMesh3(session.Mesh);

            Quaterniond rot = session.Rotation;
            List<Vector3d> soutsInput = new List<Vector3d>(session.VentNormals);

            if (mesh.VertexCount == 0)
            {
                throw new Exception(StringTable.CachedText167());
            }

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            double maxSource = 0;

            // Without loops or a sink, one random vertex is the source; Random is unseeded, so
            // Ratio can differ between runs.
            if (session.Loops.Count == 0 || session.Mode == -1)
            {
                // Pick a random source vertex if there is no outline
                List<int> sourceIndices = new List<int>();

                Random rand = new Random();
                sourceIndices.Add(rand.Next(0, mesh.VertexCount));

                maxSource = MeshSolver.ComputeNormalizedFieldExcept(session.NativeHandle, sourceIndices).Max();
            }
            else
            {
                // Track the greatest max source value over the outlines
                var hasSink = false;
                var GreatestMaxSource = 0.0d;

                // Iterate through the outlines
                for (var i = 0; i < session.VentFaceVertices.Count; i++)
                {
                    var currentOutline = session.VentFaceVertices[i];

                    //Does the boundary have a sink?
                    var isSink = currentOutline[0] == 3 || currentOutline[0] == 4;


                    // Before the first sink loop every loop is measured; after it, only sink loops
                    // are. Labels starting with 2, 3, 2 and 4 measure loops 0, 1 and 3 and skip
                    // loop 2.
                    if (!hasSink || isSink)
                    {
                        var indexSource = MeshSolver.ComputeNormalizedFieldExcept(session.NativeHandle, session.Loops[i]);
                        var maxSourceCurrentOutline = indexSource.Max();

                        if (isSink)
                        {
                            hasSink = true;
                        }

                        // GreatestMaxSource starts at 0, so if every measured field has a maximum
                        // of 0 or less, Ratio ends up 0.
                        if (maxSourceCurrentOutline > GreatestMaxSource)
                        {
                            GreatestMaxSource = maxSourceCurrentOutline;
                        }
                    }
                }

                maxSource = GreatestMaxSource;
            }



            session.Ratio = maxSource;

            _ = session.Saturation;
            _ = session.Tolerance;

            List<double> linearAmplified = MeshSolver.ClassifyMeshRegions(mesh, soutsInput, true).Item1;


            // Averages are written into this copy while sums are read from linearAmplified, so a
            // vertex shared by two loops contributes its original value to both.
            var lengthsAmplified = new List<double>(linearAmplified);

            for (var i = 0; i < session.DisjointSetData.Count; i++)
            {
                if (session.TileEdgesPlanar[i])
                {
                    var value = session.DisjointSetData[i];

                    if (value == 0 || value == 1 || value == 3)
                    {
                        var item = session.TileFaceVertices[i];

                        if (item is not null && item.Count != 0)
                        {
                            double sum = 0;

                            foreach (var v in item)
                            {
                                sum += linearAmplified[v];
                            }

                            // Each kept loop is flattened to one value: vertices at 2, 4 and 9 all
                            // become 5. Loops that are empty or null are skipped.
                            double average = sum / item.Count;


                            foreach (var v in item)
                            {
                                lengthsAmplified[v] = average;

                            }

                        }
                    }
                }
            }

            // Distinct vertices of all kept loops, in order of first appearance, become the fixed
            // vertices of the weighted field.
            List<int> sinksIndices = session.TileFaceVertices
                .SelectMany(i => i)
                .Distinct()
                .ToList();


            session.CardOriginalIndices = sinksIndices;




            // The range comes from the values before averaging; an average lies between its
            // inputs, so averaging cannot widen it. A minimum of 1.5 and a maximum of 9.5 give a
            // range of 8.
            var maxLengh = linearAmplified.Max();
            var minLeng = linearAmplified.Min();

            var XYZDifference = maxLengh - minLeng;

            var magLCNewWithMeltProgression = CurveLib.NormalizeMinMax(0, XYZDifference, lengthsAmplified);

            // Iterations and tolerance come from Options, where ComputeToolpathLayer hardcodes
            // 1000 and 0.0005.
            List<double> geodesicDistances = MeshSolver.ComputeWeightedField(mesh, soutsInput, magLCNewWithMeltProgression, sinksIndices, null, options.Iterations, options.Tolerance).Item1;

            (List<double> heatNormalized, double maxHeat) = CurveLib.PolylineTools.AreaWeightedVertexVectors(mesh, geodesicDistances);
            List<double> heatValues = CurveLib.PolylineTools.AreaWeightedVertexScalars(mesh, heatNormalized);


            // Distances is normalized onto the 0 to XYZDifference range; ComputeLayerCount and the
            // slicing methods read this field.
            var setMaxHeat = CurveLib.NormalizeMinMax(0, XYZDifference, geodesicDistances);


            session.Distances = setMaxHeat;
            session.MaskData = heatValues;

            session.CardOriginalIndices = sinksIndices;
            session.Threshold = maxHeat;
        }


        /// <summary>
        /// The layer count is the field's span plus one, so one unit of the field is one layer, and
        /// the levels are spaced evenly from the minimum. With a minimum of 0 and a maximum of 4.5,
        /// the count is 5.5, the step is 1, and levels 0 to 5 are produced, while the returned
        /// count truncates to 5. A flat field gives a count of 1 and a step of 0 / 0, so the single
        /// level is NaN.
        /// </summary>
        public static (int, List<double>) ComputeLayerCount(MeshModel.MeshSession session, double scale = 1)
        {
            var field = new List<double>(session.Distances);
            var levels = new List<double>();

            double layerCount = session.Distances.Max() - session.Distances.Min() + 1;
            double minValue = field.Min();
            double step = (field.Max() - minValue) / (layerCount - 1);

            for (int u = 0; u < layerCount; u++)
            {
                levels.Add(minValue + u * step);
            }

            return ((int)layerCount, levels);
        }


        /// <summary>
        /// Copies and rotates the mesh, then samples surface points from Distances at the count
        /// from ComputeLayerCount.
        /// </summary>
        public static List<TraceData.Graph> BuildPathSegments(MeshModel.MeshSession session, MeshModel.Options options)
        {
            var mesh = new DMesh3(session.Mesh);
            Quaterniond rot = session.Rotation;
            var field = new List<double>(session.Distances);

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            var (layerCount, _) = ComputeLayerCount(session, options.Scale);

            return CurveLib.PolylineTools.SampleSurfacePoints(mesh, field, layerCount, false, 0.05, true, true);
        }


        /// <summary>
        /// Same extract, join and simplify pipeline as SliceRaftLayers, but the number of levels
        /// comes from ComputeLayerCount; the resulting polylines replace layer.Polylines.
        /// </summary>
        public static void AssignLayerPaths(MeshModel.MeshSession session, MeshModel.PolyLineSet layer, MeshModel.Options options)
        {
            var mesh = new DMesh3(session.Mesh);
            Quaterniond rot = session.Rotation;
            var field = new List<double>(session.Distances);

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            var (layerCount, _) = ComputeLayerCount(session, options.Scale);

            var sections = CurveLib.PolylineTools.SimplifyAll(IsoCurveBuilder.JoinAndOrientPolylines(
                CurveLib.PolylineTools.ExtractIsoPolylinesParallel(mesh, field, layerCount, false, 0.05, true),
                true, true),
                0.05);

            var polylines = new List<PolyLine3d>();
            foreach (var section in sections)
            {
                polylines.Add(section.Item1);
            }

            layer.Polylines = polylines;
        }


        /// <summary>
        /// Session counterpart of the core of BuildExtrusionPaths, without the stop-print mask. It
        /// joins the layer's polylines, samples session weights along them, derives Gaussian
        /// weights, and stores the joined outline, per-vertex series and per-segment averages in
        /// the layer's numbered slots.
        /// </summary>
        public static void ComputeLayerProfile(MeshModel.MeshSession session, MeshModel.PolyLineSet layer)
        {
            var mesh = new DMesh3(session.Mesh);
            var weights = new List<double>(session.Weights);
            Quaterniond rot = session.Rotation;

            MeshTransforms.Rotate(mesh, new Vector3d(), rot);

            var (polyline, segmentLengths) = CurveLib.PolylineTools.ComputeWeightsFromPolylines(layer.Polylines, true, true, false, false, false, 1, 1);

            var (interpolated, gains, baselines) = CurveLib.PolylineTools.InterpolateVertexValues(mesh, weights, polyline, segmentLengths);

            var (gaussianWeights, total) = CurveLib.PolylineTools.ComputeGaussianWeights(baselines, interpolated);

            var weightMidpoints = new List<double>();
            var baselineMidpoints = new List<double>();
            // Both series are averaged per segment, so n weights yield n-1 entries: baselines [0,
            // 2, 6] give [1, 4]. baselines must be at least as long as gaussianWeights.
            for (int i = 0; i < gaussianWeights.Count - 1; i++)
            {
                weightMidpoints.Add((gaussianWeights[i] + gaussianWeights[i + 1]) / 2);
                baselineMidpoints.Add((baselines[i] + baselines[i + 1]) / 2);
            }

            // OffsetLayer and CreateStartLayer fill the same numbered slots with their own series;
            // GenerateLayerGcode reads Outline and Values5 from each set.
            layer.Outline = polyline;
            layer.Values1 = segmentLengths;
            layer.Values5 = gains;
            layer.Values14 = weightMidpoints;
            layer.Values15 = baselineMidpoints;
            layer.Values19 = baselines;
            layer.Scale = total;
        }


        //Build the brim around the given layer
        public static MeshModel.PolyLineSet OffsetLayer(MeshModel.PolyLineSet layer)
        {
            var polylines = layer.Polylines;

            OffsetPolyLines makeBrim = new OffsetPolyLines();

            // Same offset arguments as BuildBrimData, so both brim paths use the same offset
            // settings.
            var offsets = makeBrim.OffsetCurves(polylines, 2, 10, true);

            var (brimOutline, segmentLengths) = CurveLib.PolylineTools.ComputeWeightsFromPolylines(offsets, true, true, false, false, false, 1, 1);

            // Each segment length L gives L × 2 as heat, 2 / L as inverse length, and a constant
            // width of 2. L = 4 gives 8, 0.5 and 2; lengths at or below 1e-5 are treated as 1e-5.
            var brimWidth = 2.0;
            List<double> progressiveHeat = [];
            List<double> inverseLengths = [];
            List<double> widths = [];

            foreach (var item in segmentLengths)
            {
                if (item <= 0.00001)
                {
                    progressiveHeat.Add(0.00001 * brimWidth);
                    inverseLengths.Add(brimWidth / 0.00001);
                    widths.Add(brimWidth);
                }
                else
                {
                    progressiveHeat.Add(item * brimWidth);
                    inverseLengths.Add(brimWidth / item);
                    widths.Add(brimWidth);
                }
            }

            var (uniformWeights, _) = CurveLib.PolylineTools.ComputeUniformWeights(inverseLengths, brimWidth);

            List<double> weightMidpoints = [];
            List<double> inverseMidpoints = [];

            // Produces per-segment averages of both the uniform weights and the inverse lengths;
            // inverseLengths must be at least as long as uniformWeights.
            for (int i = 0; i < uniformWeights.Count - 1; i++)
            {
                weightMidpoints.Add((uniformWeights[i] + uniformWeights[i + 1]) / 2);
                inverseMidpoints.Add((inverseLengths[i] + inverseLengths[i + 1]) / 2);
            }

            var brimBPD = new MeshModel.PolyLineSet();
            brimBPD.Values5 = progressiveHeat;
            brimBPD.Outline = brimOutline;
            brimBPD.Polylines = offsets;
            brimBPD.Values1 = segmentLengths;
            brimBPD.Values2 = widths;
            brimBPD.Values14 = weightMidpoints;
            brimBPD.Values15 = inverseMidpoints;
            brimBPD.Values19 = inverseLengths;

            return brimBPD;
        }


        /// <summary>
        /// Builds a ring-shaped start layer. Among the session's Groups vertices it picks the one
        /// closest to the outline's last polyline and builds a ring there from the session weights.
        /// The ring is lifted by one unit in z and paired with constant and derived per-vertex
        /// series. With no Groups, every slot holds an empty list and an empty polyline.
        /// </summary>
        public static MeshModel.PolyLineSet CreateStartLayer(MeshModel.MeshSession session, MeshModel.PolyLineSet outline)
        {
            var mesh = new DMesh3(session.Mesh);

            var hots = new List<double>(session.Weights);

            List<int> faults = new List<int>(session.Groups);



            PolyLine3d stintyVort = new PolyLine3d();

            List<double> steres = [];
            List<double> fretis = [];
            List<double> reques = [];
            List<double> hersd1 = [];
            List<double> hers = [];

            if (faults.Count != 0)
            {

                // Only reached when Groups is non-empty, and it then requires outline.Polylines to
                // hold at least one polyline.
                var dSer = outline.Polylines.Last();

                var sost = faults[0];

                // Starting at double.MaxValue lets the first candidate always win; the strict
                // less-than keeps the earlier vertex on ties.
                double PowerMovements = double.MaxValue;
                foreach (var item in faults)
                {
                    var vtx = mesh.GetVertex(item);
                    var (pzim, _) = PolyLineExtensions.FindClosestPoint(dSer, vtx);
                    var diffs = pzim - vtx;
                    var len = diffs.Length;
                    if (len < PowerMovements)
                    {
                        sost = item;
                        PowerMovements = len;
                    }
                }


                List<double> preba;
                (stintyVort, preba) = CurveLib.PolylineTools.BuildPolylineRing(mesh, hots, sost);


                for (int i = 0; i < stintyVort.VertexCount; i++)
                {
                    var stlfg = stintyVort[i];
                    // Each ring vertex is raised by one mesh unit in z; x and y are unchanged.
                    stintyVort[i] = new Vector3d(stlfg.x, stlfg.y, stlfg.z + 1);
                }



                steres = Enumerable.Repeat(0.5, (preba).Count).ToList();

                fretis = preba;
                reques = Enumerable.Repeat(0.5, (preba).Count).ToList();
                // With the constant 0.5 as the divisor base, each value is divided by 0.25, so
                // preba [1, 2] gives hersd1 [4, 8], and the midpoints below give [6].
                hersd1 = Enumerable.Zip(fretis, steres, (s,
                i) => s / (i * i)).ToList();

                for (int i = 0; i < hersd1.Count - 1; i++)
                {
                    hers.Add((hersd1[i] + hersd1[i + 1]) / 2);
                }


            }




            // The ring goes to Outline and the ring values to Values5; the constant 0.5 lists fill
            // Values1 and Values14.
            MeshModel.PolyLineSet brimBPD = new MeshModel.PolyLineSet();
            brimBPD.Values5 = fretis;
            brimBPD.Outline = stintyVort;
            brimBPD.Values1 = steres;
            brimBPD.Values14 = reques;
            brimBPD.Values19 = hersd1;
            brimBPD.Values15 = hers;
            return brimBPD;
        }



        /// <summary>
        /// Turns PolyLineSet layers into G-code. For each layer it zips Values8 to Values11 into
        /// four-number rows, pairs them with the outline, Values5 and Values12 as a Contour, and
        /// passes the contours to BuildGCode with the Tuning values. The output text and Tile are
        /// assembled as in GenerateGcode.
        /// </summary>
        public static (string thermalGrid, TraceData.Tile toolheadMovements) GenerateLayerGcode(List<MeshModel.PolyLineSet> cords, GCodeGenerator.PrintStrategy currentAxisPositions, MeshModel.Tuning tuning)
        {
            var firstColumns = cords.Select(b => b.Values8).ToList();
            var secondColumns = cords.Select(b => b.Values9).ToList();
            var thirdColumns = cords.Select(b => b.Values10).ToList();
            var fourthColumns = cords.Select(b => b.Values11).ToList();
            var midpoints = cords.Select(b => b.Values12).ToList();
            var weights = cords.Select(b => b.Values5).ToList();
            var outsData = cords.Select(b => b.Outline).ToList();

            // Tuning slots are mapped by position onto BuildGCode's layer length, material volume,
            // material area, contact points, shape offset and z-hop arguments.
            double layerLength = tuning.Primary;
            double materialVolume = tuning.Secondary;
            double materialArea = tuning.FactorA;
            double contactPoints = tuning.FactorB;
            double shapeOffset = tuning.FactorC;
            double zHopHeight = tuning.FactorD;


            var dictatesOrderedPolyData = new List<List<List<double>>>();

            for (var i = 0; i < outsData.Count; i++)
            {
                dictatesOrderedPolyData.Add(new List<List<double>>());

                // Row count follows Values8, so Values9 to Values11 must be at least as long.
                // Values8 [1, 2] with Values9 [3, 4], Values10 [5, 6] and Values11 [7, 8] gives
                // rows [1, 3, 5, 7] and [2, 4, 6, 8].
                for (var j = 0; j < firstColumns[i].Count; j++)
                {
                    dictatesOrderedPolyData[i].Add(new List<double> { firstColumns[i][j], secondColumns[i][j], thirdColumns[i][j], fourthColumns[i][j] });
                }
            }

            var localMap = new List<TraceData.Contour>();

            for (var i = 0; i < outsData.Count; i++)
            {
                localMap.Add(new TraceData.Contour(outsData[i], weights[i], dictatesOrderedPolyData[i], midpoints[i]));
            }


            var cp =
            GCodeGenerator.BuildGCode(
                currentAxisPositions,
                localMap,
                layerLength, materialVolume, 0, materialArea, contactPoints, shapeOffset, zHopHeight
            );


            // Same three-section text as GenerateGcode: Labels, Warnings and Notes, each
            // newline-joined.
            string q_new = string.Join(Environment.NewLine,
                string.Join(Environment.NewLine, cp.Labels),
                string.Join(Environment.NewLine, cp.Warnings),
                string.Join(Environment.NewLine, cp.Notes));




            var toolheadMovements = new TraceData.Tile()
            {
                Label = GCodeGenerator.FormatTime(localMap),
            };
            toolheadMovements.Span = new TraceData.Range() { Minimum = cp.MinValue, Maximum = cp.MaxValue, Average = cp.Mean };
            toolheadMovements.Values = cp.Histogram;

            // The Tile receives the generator's Vertices and then its Indices through two
            // SetIndices calls, in that order.
            toolheadMovements.SetIndices(cp.Vertices);
            toolheadMovements.SetIndices(cp.Indices);


            return (q_new, toolheadMovements);
        }


        /// <summary>
        /// Works on session.Mesh directly, with no copy and no rotation. An empty Distances list is
        /// accepted; only null is rejected.
        /// </summary>
        public static void SetLayerFills(MeshModel.MeshSession session)
        {
            var mesh = session.Mesh;

            List<double> field;
            if (session.Distances != null)
            {
                field = session.Distances;
            }
            else
            {
                throw new Exception(StringTable.CachedText172());
            }

            // Called here with the double field, where other methods pass vertex-id lists, so a
            // different overload handles it; the result becomes session.Markers.
            var markers = MeshSolver.BuildWeightedIndices(mesh, field);
            session.Markers = markers;
        }



        /// <summary>
        /// Takes an arbitrary DMesh3 and applies the received float channels to its vertices.
        /// If there are no channels or more than 3 channels, or if one of the channels length is different from
        /// the mesh vertices, the function exits with exception.
        /// </summary>
        /// <param name="mesh">A mesh that contains a list of vertices</param>
        /// <param name="channels">A List of received data (max 3)</param>
        /// <returns>The UVW channels and a mesh ready to be used for drawing</returns>
        public static (List<List<double>>, DMesh3) EncodeChannelsAsColors(DMesh3 mesh, params List<double>[] channels)
        {
            // Check if there's enough data
            if (channels.Length is 0 or > 3)
            {
                throw new ArgumentException(StringTable.CachedText173());
            }

            // Each channel must have exactly VertexCount entries, one per live vertex, not
            // MaxVertexID.
            var maxVertexID = mesh.VertexCount;
            foreach (var channel in channels)
            {
                if (channel.Count != maxVertexID)
                {
                    throw new ArgumentException(StringTable.CachedText174());
                }
            }

            // Enable vertex colors on the supplied mesh
            mesh.EnableVertexColors(Vector3f.Zero);

            // Assign UVW data to the mesh
            var index = 0;
            // The loop walks every id up to MaxVertexID and skips ids with no vertex, while index
            // counts only live vertices. With ids 0, 1 and 3 live, channel entries 0, 1 and 2 land
            // on vertices 0, 1 and 3.
            for (var I = 0; I < mesh.MaxVertexID; I++)
            {
                if (!mesh.IsVertex(I)) continue;

                // Values are stored as float, so they come back at single precision: 0.1 reads
                // back as 0.100000001490116.
                var x = channels.Length is not 0 ? (float)channels[0][index] : 0;
                var y = channels.Length > 1 ? (float)channels[1][index] : 0;
                var z = channels.Length > 2 ? (float)channels[2][index] : 0;
                mesh.SetVertexColor(I, new Vector3f(x, y, z));
                index++;
            }

            // Make a simple mesh from the mesh, then prepare a new structure to hold UVW channels
            var simpleMesh = PrepareMesh(mesh);
            var vertexChannels = new List<List<double>>();
            for (var I = 0; I < channels.Length; I++)
            {
                // The argument only sets capacity; each list starts empty and is filled in the
                // prepared mesh's VertexIndices order.
                vertexChannels.Add(new List<double>(simpleMesh.MaxVertexID));
            }

            // Read the channels back from each vertex
            foreach (var vertexID in simpleMesh.VertexIndices())
            {
                var vertexColor = simpleMesh.GetVertexColor(vertexID);
                if (channels.Length is not 0) vertexChannels[0].Add(vertexColor.x);
                if (channels.Length > 1) vertexChannels[1].Add(vertexColor.y);
                if (channels.Length > 2) vertexChannels[2].Add(vertexColor.z);
            }

            // The returned lists are indexed by the prepared mesh's vertex order, not the input's,
            // so callers should pair them with simpleMesh.
            return (vertexChannels, simpleMesh);
        }
    }
}
