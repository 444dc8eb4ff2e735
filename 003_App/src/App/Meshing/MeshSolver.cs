/*
 * Runs mesh computations in a native core library and turns the results into managed lists. Most
 * methods flatten a g4 DMesh3 into flat vertex and triangle arrays and pass them, with their
 * lengths, to one CoreNative entry point. They read the returned pointer, often as a TraceData
 * struct, and copy its buffers into managed arrays. They regroup packed xyz triples into Vector3d
 * values and release the native memory with that entry point's Free call before returning. The
 * class holds no state. The only link across calls is the heat-data handle from
 * ExportMeshToNative, which ComputeNormalizedFieldExcept takes; PartitionByDistance reuses the
 * divergence overload of BuildWeightedIndices.
 */
#nullable enable
using g4;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using App.Text;

namespace App.Meshing
{
    /// <summary>
    /// Mesh computations backed by the native core library
    /// </summary>
    
    public class MeshSolver
    {
        /// <summary>
        /// Converts the list to an array and delegates, so it returns the same result as
        /// CountSolutions.
        /// </summary>
        public static int CountSolutionsFromList(System.Collections.Generic.List<int> values) { return CountSolutions(values.ToArray()); }
        /// <summary>
        /// The native side gets the array and its element count separately, so the count must be
        /// values.Length; an empty array passes a count of zero.
        /// </summary>
        public static int CountSolutions(int[] values) { return CoreNative.SumArrayCpp(values, values.Length); }

        /// <summary>
        /// A list wrapper that converts to an array and delegates to CountHoles, mirroring
        /// CountSolutionsFromList.
        /// </summary>
        public static int CountHolesFromList(System.Collections.Generic.List<int> values) { return CountHoles(values.ToArray()); }
        /// <summary>
        /// Uses the same array-plus-length convention as CountSolutions, but through the
        /// Eigen-vector native entry point.
        /// </summary>
        public static int CountHoles(int[] values) { return CoreNative.SumEigenVectorCpp(values, values.Length); }

        public static int[] ReadLastIndexResult()
        {
            // Receives the element count through the out parameter of the native call;
            // Marshal.Copy uses it as the number of ints to read.
            int length;
            var pointer = CoreNative.AllocateAndReturnArrayCpp(out length);
            // The copy must finish before FreeArrayCpp releases the native buffer, because the
            // managed array is the only thing that outlives this method. Swapping the last two
            // steps would read freed memory.
            var result = new int[length]; Marshal.Copy(pointer, result, 0, length); CoreNative.FreeArrayCpp(pointer); return result;
        }

        public static int[] ReadLastIndexResultAlt()
        {
            // Follows the same allocate, copy, free order as ReadLastIndexResult; only the native
            // producer differs.
            int length;
            var pointer = CoreNative.AllocateAndReturnArrayFromEigenVectorCpp(out length);
            // The buffer is released with FreeArrayCpp, the same release call used for the other
            // allocating entry point.
            var result = new int[length]; Marshal.Copy(pointer, result, 0, length); CoreNative.FreeArrayCpp(pointer); return result;
        }
        
        /// <summary>
        /// Precomputes the heat data for the mesh
        /// </summary>
        /// <returns>Native handle of the heat data</returns>
        public static IntPtr ExportMeshToNative(DMesh3 mesh)
        {
            // The flat arrays come from the mesh, and their lengths are passed on as counts; the
            // other methods read vertices.Length / 3 as the vertex count, so vertices hold one xyz
            // triple per vertex.
            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;
            
            // The returned handle is the input expected by ComputeNormalizedFieldExcept, so a mesh
            // can be prepared once and then queried with several source sets.
            return CoreNative.CreateHeatData(vertices, vertices.Length, triangles, triangles.Length);

        }

        /// <summary>
        /// Calculates the geodesics on the mesh
        /// </summary>
        /// <returns>Normalised distances</returns>
        public static System.Collections.Generic.List<double> ComputeNormalizedFieldExcept(IntPtr heatData, System.Collections.Generic.List<int> sources)
        {
            int count;
            // The heat data handle must come from ExportMeshToNative. The native call writes the
            // number of distances to count, and Marshal.Copy uses that count as the number of
            // doubles to read.
            IntPtr result = CoreNative.CalculateHeatGeodesicDistanceWithPrecompute(heatData, sources.ToArray(), sources.Count, out count);
            double[] distances = new double[count];
            Marshal.Copy(result, distances, 0, count);

            // Normalise, using the max as the reference
            double maximum = distances.Max();

            // The lower bound is fixed at 0 and the upper bound is the largest distance, not the
            // smallest one. Distances.Max() throws on an empty result, so a zero count stops here.
            System.Collections.Generic.List<double> normalised = CurveLib.NormalizeMinMax(0, maximum, distances.ToList());
            // Each source value is used as an index into the normalised list, and its entry is
            // forced to 0. A source outside the list's range throws, and repeated sources simply
            // set the same entry again.
            foreach (var source in sources)
            {
                normalised[source] = 0;
            }

            // The native distance buffer is freed only after its values have been copied into the
            // managed array and normalised.
            CoreNative.FreeArrayCpp(result);
            return normalised.ToList();

        }

        /// <summary>
        /// Calculates the geodesics on the mesh
        /// </summary>
        /// <returns>Normalised distances</returns>
        public static System.Collections.Generic.List<double> BuildWeightedIndices(DMesh3 mesh, System.Collections.Generic.List<int> sources)
        {
            // Unlike ComputeNormalizedFieldExcept, this overload sends the whole mesh to the
            // native call each time instead of reusing a prepared handle.
            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);

            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            int count;
            // Sources are passed as an array with their count; the native side reports how many
            // distances it wrote through count.
            IntPtr result = CoreNative.CalculateHeatGeodesicDistance(vertices, vertices.Length, triangles, triangles.Length, sources.ToArray(), sources.Count, out count);
            double[] distances = new double[count];
            Marshal.Copy(result, distances, 0, count);

            // Normalise, using the max as the reference
            double maximum = distances.Max();

            // Normalisation and the zeroing of source entries follow the same steps as
            // ComputeNormalizedFieldExcept, so both overloads give the same kind of output for the
            // same sources.
            System.Collections.Generic.List<double> normalised = CurveLib.NormalizeMinMax(0, maximum, distances.ToList());
            foreach (var source in sources)
            {
                normalised[source] = 0;
            }

            CoreNative.FreeArrayCpp(result);
            return normalised.ToList();
        }


        /// <summary>
        /// Scalar field gradient
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<Vector3d>, System.Collections.Generic.List<Vector3d>) ClassifyMeshRegions(DMesh3 mesh, System.Collections.Generic.List<double> scalars, bool flag = true)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2; 

            double[] values = scalars.ToArray();

            // Convert.ToInt32 maps true to 1 and false to 0, because the native call takes the
            // flag as an int.
            int flagValue = Convert.ToInt32(flag);

            IntPtr result = CoreNative.CalculateScalarGradient(vertices, vertices.Length, triangles, triangles.Length, values, flagValue);
            // The result pointer is read as a Window struct, whose fields give the start and end
            // buffers and their lengths.
            TraceData.Window window = Marshal.PtrToStructure<TraceData.Window>(result);

            // Both buffers are copied before FreeScalarGradientResult runs further down; the
            // copies are the only data kept afterwards.
            double[] startValues = CurveLib.CopyFromPointer<double>(window.Start, window.StartIndex);
            double[] endValues = CurveLib.CopyFromPointer<double>(window.End, window.EndIndex);

            System.Collections.Generic.List<Vector3d> endVectors = [];
            // Doubles are packed as xyz triples, so six values give two vectors: (v0,v1,v2) and
            // (v3,v4,v5).
            for (int i = 0; i < endValues.Length; i += 3)
            {
                endVectors.Add(new Vector3d(endValues[i], endValues[i + 1], endValues[i + 2]));
            }

            System.Collections.Generic.List<Vector3d> startVectors = [];
            for (int i = 0; i < startValues.Length; i += 3)
            {
                startVectors.Add(new Vector3d(startValues[i], startValues[i + 1], startValues[i + 2]));
            }

            // The end vectors are built before the start vectors, but the tuple still returns
            // start first and end second.
            CoreNative.FreeScalarGradientResult(result);
            return (startVectors, endVectors);

        }



        /// <summary>
        /// Initial vector field map
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<Vector3d>, System.Collections.Generic.List<int>, System.Collections.Generic.List<int>, System.Collections.Generic.List<int>) ClassifyMeshRegions(DMesh3 mesh, System.Collections.Generic.List<int>? boundaryClassifications = null, bool flag = false)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // Classify triangles if unclassified

            if (boundaryClassifications == null || boundaryClassifications.Count() != triangles.Length / 3)
            {
                boundaryClassifications = CurveLib.PolylineTools.TriangleLabels(mesh, true, 0.05, 10, 0.5001);
            }

            // Labels go to the native call as an array with its count. After the check above, that
            // count always equals the number of triangles.
            IntPtr result = CoreNative.InitialVectorFieldMap(vertices, vertices.Length, triangles, triangles.Length, boundaryClassifications.ToArray(), boundaryClassifications.Count);
            // The result is read as a Batch struct holding five buffer-and-count pairs; each pair
            // is copied below before the result is freed.
            TraceData.Batch batch = Marshal.PtrToStructure<TraceData.Batch>(result);

            double[] vertexValues = CurveLib.CopyFromPointer<double>(batch.First, batch.FirstCount);
            double[] normalValues = CurveLib.CopyFromPointer<double>(batch.Second, batch.SecondCount);
            int[] triangleValues = CurveLib.CopyFromPointer<int>(batch.Third, batch.ThirdCount);
            int[] triangleInfo = CurveLib.CopyFromPointer<int>(batch.Fourth, batch.FourthCount);
            int[] originalIndexing = CurveLib.CopyFromPointer<int>(batch.Fifth, batch.FifthCount);

            System.Collections.Generic.List<Vector3d> _outputTetMeshVertices = [];
            System.Collections.Generic.List<Vector3d> _outputTetMeshNodeNormals = [];


            System.Collections.Generic.List<int> _outputTetMeshTriangles = [];
            System.Collections.Generic.List<int> _outputTetMeshTriInfo = [];
            System.Collections.Generic.List<int> _outputTetMeshTriOriginalIndexingInfo = [];


            // Each vertex triple is scaled to unit length with Normalize before it is stored, so
            // the returned positions are directions rather than raw coordinates.
            for (int i = 0; i < vertexValues.Length; i += 3)
            {
                var _nV = new Vector3d(vertexValues[i], vertexValues[i + 1], vertexValues[i + 2]);
                _nV.Normalize();
                _outputTetMeshVertices.Add(_nV);
                
            }

            for (int i = 0; i < normalValues.Length; i += 3)
            {
                var _nV = new Vector3d(normalValues[i], normalValues[i + 1], normalValues[i + 2]);
                _nV.Normalize();
                _outputTetMeshNodeNormals.Add(_nV);
            }

            // The integer buffers are copied into lists element by element, without regrouping, so
            // a caller sees the flat triangle indices as the native side produced them.
            for (int i = 0; i < triangleValues.Length; i++)
            {
                _outputTetMeshTriangles.Add(triangleValues[i]);
            }

            for (int i = 0; i < triangleInfo.Length; i++)
            {
                _outputTetMeshTriInfo.Add(triangleInfo[i]);
            }

            for (int i = 0; i < originalIndexing.Length; i++)
            {
                _outputTetMeshTriOriginalIndexingInfo.Add(originalIndexing[i]);
            }


            // The whole Batch result is released with its matching Free call once every buffer has
            // been copied.
            CoreNative.FreeInitialVectorFieldMapResult(result);
            return (_outputTetMeshVertices, _outputTetMeshTriangles, _outputTetMeshTriInfo, _outputTetMeshTriOriginalIndexingInfo);

        }

        /// <summary>
        /// Combed vector field map
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<Vector3d>, System.Collections.Generic.List<Vector3d>, double, double) ComputeWeightedSolution(DMesh3 mesh, System.Collections.Generic.List<Vector3d> vectors, System.Collections.Generic.List<int> indicesA, System.Collections.Generic.List<int> indicesB, System.Collections.Generic.List<int> indicesC, bool flag = false)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // Vectors are flattened into xyz triples, so vector i fills slots 3i, 3i+1 and 3i+2;
            // two vectors give an array of six doubles.
            double[] vectorValues = new double[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                vectorValues[i * 3] = vectors[i].x;
                vectorValues[i * 3 + 1] = vectors[i].y;
                vectorValues[i * 3 + 2] = vectors[i].z;
            }

            // Unlike the other calls, the vector array sits between the triangle array and the
            // triangle length. This argument order has to match the CoreNative declaration.
            IntPtr result = CoreNative.CombedVectorFieldMap(vertices, vertices.Length, triangles, vectorValues, triangles.Length, indicesA.ToArray(), indicesA.Count, indicesB.ToArray(), indicesB.Count, indicesC.ToArray(), indicesC.Count);
            TraceData.Pairing pairing = Marshal.PtrToStructure<TraceData.Pairing>(result);

            double[] firstValues = CurveLib.CopyFromPointer<double>(pairing.First, pairing.FirstCount);
            double[] secondValues = CurveLib.CopyFromPointer<double>(pairing.Second, pairing.SecondCount);

            // Scale and Offset are plain scalar fields of the Pairing struct, so they are copied
            // by value and stay valid after the result is freed.
            double scale = pairing.Scale;
            double offset = pairing.Offset;

            System.Collections.Generic.List<Vector3d> firstVectors = [];
            // Both vector buffers are regrouped into triples and normalised the same way, so each
            // returned vector has unit length.
            for (int i = 0; i < firstValues.Length; i += 3)
            {
                var _nV = new Vector3d(firstValues[i], firstValues[i + 1], firstValues[i + 2]);
                _nV.Normalize();
                firstVectors.Add(_nV);
            }

            System.Collections.Generic.List<Vector3d> secondVectors = [];
            for (int i = 0; i < secondValues.Length; i += 3)
            {
                var _nV = new Vector3d(secondValues[i], secondValues[i + 1], secondValues[i + 2]);
                _nV.Normalize();
                secondVectors.Add(_nV);
            }

            CoreNative.FreeCombedVectorFieldMapResult(result);
            return (firstVectors, secondVectors, scale, offset);

        }

        /// <summary>
        /// Initial vector field map with ambiguous boundaries
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<Vector3d>, System.Collections.Generic.List<int>) ComputeMeshSmoothing(DMesh3 mesh, System.Collections.Generic.List<int>? boundaryClassifications = null)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // Classify triangles if unclassified

            if (boundaryClassifications == null || boundaryClassifications.Count() != triangles.Length / 3)
            {
                boundaryClassifications = CurveLib.PolylineTools.TriangleLabels(mesh, true, 0.05, 10, 0.5001);
            }

            // The final literal argument is fixed here and is not exposed as a parameter of this
            // method.
            IntPtr result = CoreNative.InitialVectorFieldMapAmbigBoundaries(vertices, vertices.Length, triangles, triangles.Length, boundaryClassifications.ToArray(), boundaryClassifications.Count, 0.2);
            TraceData.Triple triple = Marshal.PtrToStructure<TraceData.Triple>(result);

            // The three buffers of the Triple result are copied before
            // FreeInitialMapAmbigBoundariesResult releases them.
            double[] vertexValues = CurveLib.CopyFromPointer<double>(triple.Alpha, triple.AlphaCount);
            double[] normalValues = CurveLib.CopyFromPointer<double>(triple.Beta, triple.BetaCount);
            int[] triangleValues = CurveLib.CopyFromPointer<int>(triple.Gamma, triple.GammaCount);

            System.Collections.Generic.List<Vector3d> _outputTriMeshVertices = [];
            System.Collections.Generic.List<Vector3d> _outputTriMeshNormals = [];
            System.Collections.Generic.List<int> _outputTriMeshTriangles = [];


            // Vertex triples are normalised to unit length, as in the other vector field overload.
            for (int i = 0; i < vertexValues.Length; i += 3)
            {
                var _nV = new Vector3d(vertexValues[i], vertexValues[i + 1], vertexValues[i + 2]);
                _nV.Normalize();
                _outputTriMeshVertices.Add(_nV);

            }

            for (int i = 0; i < normalValues.Length; i += 3)
            {
                var _nV = new Vector3d(normalValues[i], normalValues[i + 1], normalValues[i + 2]);
                _nV.Normalize();
                _outputTriMeshNormals.Add(_nV);
            }

            for (int i = 0; i < triangleValues.Length; i++)
            {
                _outputTriMeshTriangles.Add(triangleValues[i]);
            }

            CoreNative.FreeInitialMapAmbigBoundariesResult(result);
            return (_outputTriMeshVertices, _outputTriMeshTriangles);

        }

        /// <summary>
        /// Divergence of a per-triangle vector field
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<double>, System.Collections.Generic.List<int>) BuildWeightedIndices(DMesh3 mesh, System.Collections.Generic.List<Vector3d> vectors)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            double[] vectorValues = new double[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                vectorValues[i * 3] = vectors[i].x;
                vectorValues[i * 3 + 1] = vectors[i].y;
                vectorValues[i * 3 + 2] = vectors[i].z;
            }

            // The field must hold one vector per triangle: with 100 triangles, triangles.Length is
            // 300, so exactly 100 vectors (300 doubles) pass. The check runs before the native
            // call, so a mismatch throws before anything is allocated natively.
            if (vectorValues.Length != triangles.Length)
            {
                throw new Exception(StringTable.CachedText126());
            }

            System.Collections.Generic.List<double> values = [];
            System.Collections.Generic.List<int> indices = [];


            // The native result is read as a Buffer struct. Handle and Length describe the
            // divergence values; Pointer and Capacity describe the index values.
            IntPtr result = CoreNative.CalculateGradientDivergence(vertices, vertices.Length, triangles, triangles.Length, vectorValues);
            TraceData.Buffer buffer = Marshal.PtrToStructure<TraceData.Buffer>(result);

            double[] divergence = CurveLib.CopyFromPointer<double>(buffer.Handle, buffer.Length);
            int[] indexValues = CurveLib.CopyFromPointer<int>(buffer.Pointer, buffer.Capacity);

            for (int i = 0; i < divergence.Length; i++)
            {
                values.Add(divergence[i]);
            }
            for (int i = 0; i < indexValues.Length; i++)
            {
                indices.Add(indexValues[i]);
            }

            // FreeDivergenceInfo runs after both lists are filled, so the returned lists don't
            // depend on native memory.
            CoreNative.FreeDivergenceInfo(result);
            return (values, indices);

        }

        /// <summary>
        /// Splits the divergence indices into three bands of normalised value
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<int>, System.Collections.Generic.List<int>, System.Collections.Generic.List<int>) PartitionByDistance(DMesh3 mesh, System.Collections.Generic.List<Vector3d> scaleFactors, double tolerance = 0.0001)
        {
            // Reuses the divergence overload, so its rule applies here too: scaleFactors needs one
            // vector per triangle, or an exception is thrown.
            var divergence = BuildWeightedIndices(mesh, scaleFactors);

            var values = divergence.Item1;
            var indices = divergence.Item2;

            // Min and Max throw on an empty list, so an empty divergence result stops here.
            double minimum = values.Min();

            var maximum = values.Max();

            double range = maximum - minimum;

            // The values are mapped into 0..1 by min-max scaling. For 2, 5 and 8, the range is 6,
            // which gives 0, 0.5 and 1. When the range is below tolerance, every value becomes 0.5
            // and every index falls in the middle band.
            System.Collections.Generic.List<double> normalised = values.Select(value => range < tolerance ? 0.5 : (value - minimum) / range).ToList();


            System.Collections.Generic.List<int> low = [];
            System.Collections.Generic.List<int> middle = [];
            System.Collections.Generic.List<int> high = [];

            // Each returned index is used as a position in the normalised list, so the divergence
            // indices must address entries of the values list. An index listed twice lands in a
            // band twice.
            foreach (var index in indices)
            {
                double value = normalised[index];

                // The bands are [0, 0.33], (0.33, 0.66) and [0.66, 1]. An exact 0.33 goes to low
                // and an exact 0.66 goes to high. Min-max scaling keeps every value in 0..1, so
                // one of the three branches always matches.
                if (value >= 0 && value <= 0.33)
                {
                    low.Add(index);
                }
                else if (value > 0.33 && value < 0.66)
                {
                    middle.Add(index);
                }
                else if (value >= 0.66 && value <= 1.0)
                {
                    high.Add(index);
                }
            }

            return (low, middle, high);

        }

        /// <summary>
        /// Parameterizes a per-triangle vector field
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<double>, System.Collections.Generic.List<int>) ClassifyMeshRegions(DMesh3 mesh, System.Collections.Generic.List<Vector3d> vectors, bool flag = true)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            double[] vectorValues = new double[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                // Each vector is negated as it is flattened, so the native call receives the
                // reverse of the given field.
                vectorValues[i * 3] = -1 * vectors[i].x;
                vectorValues[i * 3 + 1] = -1 * vectors[i].y;
                vectorValues[i * 3 + 2] = -1 * vectors[i].z;
            }

            // As in the divergence overload, there must be exactly one vector per triangle, and
            // the check runs before any native call.
            if (vectorValues.Length != triangles.Length)
            {
                throw new Exception(StringTable.CachedText126());
            }

            IntPtr result = CoreNative.ParameterizeVectorField(vertices, vertices.Length, triangles, triangles.Length, vectorValues);

            // The result is a bare array rather than a struct. Its length is not returned, so it
            // is read as one double per vertex, using the xyz packing of the vertex array.
            int vertexCount = vertices.Length / 3;
            double[] scalarValues = CurveLib.CopyFromPointer<double>(result, vertexCount);

            System.Collections.Generic.List<double> scalars = [];
            for (int i = 0; i < scalarValues.Length; i++)
            {
                scalars.Add(scalarValues[i]);
            }

            System.Collections.Generic.List<int> indices = [];

            // The bare array is released with FreeArrayCpp, not with a struct-specific Free call.
            CoreNative.FreeArrayCpp(result);
            return (scalars, indices);

        }


        /// <summary>
        /// Optimizes a scalar field against the given vector field
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<double>, System.Collections.Generic.List<double>) ComputeDoubleArrayField(DMesh3 mesh, double[] cosValues, double[] sinValues, int[] selectedTriangles, int iterations, double stepValue, double[] externalWeights)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // ToArray on an array creates a new array, so the native call receives copies of the
            // caller's cosine, sine, triangle and weight arrays.
            double[] cosVec = cosValues.ToArray();
            double[] sinVec = sinValues.ToArray();
            int[] selectedTris = selectedTriangles.ToArray();
            double[] externalLamb = externalWeights.ToArray();


            // Only the number of selected triangles is passed as a length. The cosine, sine and
            // weight arrays go without counts, so their expected sizes are set by the native side.
            IntPtr result = CoreNative.OptimizeScalar(vertices, vertices.Length, triangles, triangles.Length, cosVec, sinVec, selectedTris, selectedTris.Length, iterations, stepValue, externalLamb);
            TraceData.Region region = Marshal.PtrToStructure<TraceData.Region>(result);

            // The Region result has two buffers, each with its own count. Both are copied before
            // FreeOptimizeScalarResult runs.
            double[] lowValues = CurveLib.CopyFromPointer<double>(region.Low, region.LowCount);
            double[] highValues = CurveLib.CopyFromPointer<double>(region.High, region.HighCount);

            System.Collections.Generic.List<double> lowList = lowValues.ToList();
            System.Collections.Generic.List<double> highList = highValues.ToList();

            CoreNative.FreeOptimizeScalarResult(result);
            return (lowList, highList);

        }


        /// <summary>
        /// Optimizes a scalar field against the given vector field
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<double>, System.Collections.Generic.List<double>) ComputeWeightedField(DMesh3 mesh, System.Collections.Generic.List<Vector3d> cosVec, System.Collections.Generic.List<double> sinVec, System.Collections.Generic.List<int> selectedTris, System.Collections.Generic.List<double>? weights = null, int numIterations = 1000, double internaValue = 0.0005)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // Each Vector3d in cosVec is flattened into an xyz triple, so this list form feeds the
            // same OptimizeScalar call as ComputeDoubleArrayField.
            double[] cVec = new double[cosVec.Count * 3];
            for (int i = 0; i < cosVec.Count; i++)
            {
                cVec[i * 3] = cosVec[i].x;
                cVec[i * 3 + 1] = cosVec[i].y;
                cVec[i * 3 + 2] = cosVec[i].z;
            }

            // Weights are replaced when missing or when their count differs from mesh.VertexCount.
            // The replacement has one entry per cosVec element, each set to 1. For example, 50
            // weights on a 60-vertex mesh are discarded.
            if (weights == null || (weights.Count != mesh.VertexCount))
            {
                // The list is created from an array of zeros, so it already has cosVec.Count
                // entries and can be filled by index in the loop.
                weights = new(new double[cosVec.Count]);
                for (int i = 0; i < cosVec.Count; i++)
                {
                    weights[i] = 1;
                }
            }

            double[] ts = sinVec.ToArray();
            int[] st = selectedTris.ToArray();
            double[] extWeights = weights.ToArray();


            // numIterations and internaValue go in as the iteration count and the step argument of
            // OptimizeScalar.
            IntPtr result = CoreNative.OptimizeScalar(vertices, vertices.Length, triangles, triangles.Length, cVec, ts, st, st.Length, numIterations, internaValue, extWeights);
            TraceData.Region region = Marshal.PtrToStructure<TraceData.Region>(result);

            double[] lowValues = CurveLib.CopyFromPointer<double>(region.Low, region.LowCount);
            double[] highValues = CurveLib.CopyFromPointer<double>(region.High, region.HighCount);

            System.Collections.Generic.List<double> lowList = lowValues.ToList();
            System.Collections.Generic.List<double> highList = highValues.ToList();

            CoreNative.FreeOptimizeScalarResult(result);
            return (lowList, highList);

        }

        /// <summary>
        /// Vertex areas
        /// </summary>
        /// <returns>Area per vertex</returns>
        public static System.Collections.Generic.List<double> ComputeVertexValues(DMesh3 mesh)
        {
            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            IntPtr result = CoreNative.CalculateVertexAreas(vertices, vertices.Length, triangles, triangles.Length);

            // No length comes back from the native call, so the result is read as one area per
            // vertex, using vertices.Length / 3 entries.
            int vertexCount = vertices.Length / 3;
            System.Collections.Generic.List<double> areas = new(CurveLib.CopyFromPointer<double>(result, vertexCount));

            CoreNative.FreeArrayCpp(result);
            return areas;

        }


        /// <summary>
        /// Closest point on the mesh
        /// </summary>
        /// <returns></returns>
        public static (Vector3d, int, Vector3d) FindNearestPoint(DMesh3 mesh, Vector3d point, double maxDistance = double.MaxValue)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // The query point is passed as a three-element xyz array.
            double[] query =  { point.x, point.y, point.z };
            // By default, maxDistance is double.MaxValue, the largest value a double can hold.
            IntPtr result = CoreNative.MeshClosestPoint(vertices, vertices.Length, triangles, triangles.Length, query, maxDistance);

            // The Vertex struct carries the position and normal as three-element arrays and the
            // index as an int. All three are copied out before FreeClosestPointResult runs.
            TraceData.Vertex hit = Marshal.PtrToStructure<TraceData.Vertex>(result);

            Vector3d position = new(hit.Position[0], hit.Position[1], hit.Position[2]);
            int index = hit.Index;
            Vector3d normal = new(hit.Normal[0], hit.Normal[1], hit.Normal[2]);

            CoreNative.FreeClosestPointResult(result);
            return (position, index, normal);

        }

        /// <summary>
        /// Initial scalar guess from the vector field
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<double>, System.Collections.Generic.List<int>) ComputeClusterLabels(DMesh3 mesh, System.Collections.Generic.List<Vector3d> vectors, System.Collections.Generic.List<System.Collections.Generic.List<int>> groups, double weight = 100, double threshold = 0.94, double step = 0.05)
        {

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // The vectors are negated while flattened, as in the parameterisation overload of
            // ClassifyMeshRegions, and must number one per triangle.
            double[] vectorValues = new double[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                vectorValues[i * 3] = -1 * vectors[i].x;
                vectorValues[i * 3 + 1] = -1 * vectors[i].y;
                vectorValues[i * 3 + 2] = -1 * vectors[i].z;
            }

            if (vectorValues.Length != triangles.Length)
            {
                throw new Exception(StringTable.CachedText126());
            }

            int groupCount = groups.Count;

            // groupSizes records the length of each group in the same order as groups. The native
            // side gets the flattened members plus these sizes and the group count. For groups
            // [1,2] and [7], the sizes are 2 and 1 and the group count is 2.
            System.Collections.Generic.List<int> groupSizes = [];
            foreach (var group in groups)
            {
                groupSizes.Add(group.Count);
            }

            System.Collections.Generic.List<int> flattened = CurveLib.Flatten<int>(groups);

            // Weight, threshold and step are passed straight through, with their defaults of 100,
            // 0.94 and 0.05 unless the caller overrides them.
            IntPtr result = CoreNative.InitialScalarGuessFromVectorField(vertices, vertices.Length, triangles, triangles.Length, vectorValues, weight, threshold, step, flattened.ToArray(), flattened.Count, groupSizes.ToArray(), groupCount);
            TraceData.Link link = Marshal.PtrToStructure<TraceData.Link>(result);

            // The Link result holds the scalar values in Left and the labels in Right, each with
            // its own count.
            double[] scalarValues = CurveLib.CopyFromPointer<double>(link.Left, link.LeftCount);

            int[] labelValues = CurveLib.CopyFromPointer<int>(link.Right, link.RightCount);

            System.Collections.Generic.List<double> scalars = scalarValues.ToList();
            System.Collections.Generic.List<int> labels = labelValues.ToList();

            CoreNative.FreeInitialScalarGuessResult(result);
            return (scalars, labels);

        }

        /// <summary>
        /// Morse points of a scalar field
        /// </summary>
        /// <returns></returns>
        public static System.Collections.Generic.List<TraceData.Marker> BuildWeightedIndices(DMesh3 mesh, System.Collections.Generic.List<double> scalars)
        {
            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            double[] values = scalars.ToArray();

            IntPtr result = CoreNative.AnalyzeMorsePoints(vertices, vertices.Length, triangles, triangles.Length, values);

            TraceData.Span3 span = Marshal.PtrToStructure<TraceData.Span3>(result);

            // All three buffers are read with span.Depth as their length, so the native result
            // holds the same number of start, middle and end entries.
            double[] startValues = CurveLib.CopyFromPointer<double>(span.Start, span.Depth);
            int[] middleValues = CurveLib.CopyFromPointer<int>(span.Middle, span.Depth);
            int[] endValues = CurveLib.CopyFromPointer<int>(span.End, span.Depth);

            System.Collections.Generic.List<TraceData.Marker> markers = [];
            // Each Marker combines the i-th value of the three buffers, so marker i pairs one
            // double with two ints.
            for (int i = 0; i < middleValues.Length; i++)
            {
                markers.Add(new(startValues[i], middleValues[i], endValues[i]));
            }

            CoreNative.FreeMorseInfoResult(result);
            return markers;

        }

        /// <summary>
        /// Interpolates an alignment field from the given triangle vectors
        /// </summary>
        /// <returns></returns>
        public static System.Collections.Generic.List<Vector3d> RelaxVectorField(DMesh3 mesh, System.Collections.Generic.List<Vector3d> vectors, System.Collections.Generic.List<int> selectedTriangles, System.Collections.Generic.List<double> weights, double strength = 1, bool normalize = true)
        {
            // Returns an empty list without calling native code when there are no vectors or no
            // selected triangles, or when their counts differ, since each vector belongs to one
            // selected triangle.
            if (vectors.Count == 0 || selectedTriangles.Count == 0 || vectors.Count != selectedTriangles.Count)
            {
                return [];
            }

            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            double[] vectorValues = new double[vectors.Count * 3];
            for (int i = 0; i < vectors.Count; i++)
            {
                vectorValues[i * 3] = vectors[i].x;
                vectorValues[i * 3 + 1] = vectors[i].y;
                vectorValues[i * 3 + 2] = vectors[i].z;
            }

            int[] selected = selectedTriangles.ToArray();

            // Weights are replaced by all ones when null or when they don't match the number of
            // selected triangles, so the native call always gets one weight per selected triangle.
            if (weights == null || weights.Count != selectedTriangles.Count)
            {
                weights = new System.Collections.Generic.List<double>(selectedTriangles.Count);
                for (int i = 0; i < selectedTriangles.Count; i++)
                {
                    weights.Add(1);
                }
            }

            double[] weightValues = weights.ToArray();

            const int maxAttempts = 100;
            // The same native call is repeated with unchanged inputs, up to 100 times. A result
            // counts as usable as soon as at least one vector has a squared length of 1e-12 or
            // more.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                IntPtr result = CoreNative.InterpolateAlignmentField(vertices, vertices.Length, triangles, triangles.Length, vectorValues, selected, weightValues, selectedTriangles.Count, strength);
                TraceData.Cursor cursor = Marshal.PtrToStructure<TraceData.Cursor>(result);

                // The field is read through the Cursor struct's Head buffer and HeadCount, as
                // packed xyz triples.
                double[] fieldValues = CurveLib.CopyFromPointer<double>(cursor.Head, cursor.HeadCount);

                System.Collections.Generic.List<Vector3d> field = [];
                for (int i = 0; i < fieldValues.Length; i += 3)
                {
                    var _nV = new Vector3d(fieldValues[i], fieldValues[i + 1], fieldValues[i + 2]);
                    if (normalize)
                    {
                        _nV.Normalize();
                    }
                    field.Add(_nV);
                }

                // Each attempt frees its own native result before the zero-field test, so failed
                // attempts leave nothing allocated.
                CoreNative.FreeAlignmentFieldResult(result);

                // All returns true for an empty list, so an empty native result is treated like an
                // all-zero field and triggers another attempt.
                if (!field.All(vector => vector.LengthSquared < 1e-12))
                {
                    return field;
                }
            }

            // After maxAttempts attempts with no usable field, this throws
            // InvalidOperationException with the attempt count inside the message built from the
            // string table.
            throw new InvalidOperationException($"{StringTable.CachedText127()}{maxAttempts}{StringTable.CachedText128()}");
        }

        /// <summary>
        /// Mesh adjacency
        /// </summary>
        /// <returns></returns>
        public static (System.Collections.Generic.List<System.Collections.Generic.List<int>>, System.Collections.Generic.List<System.Collections.Generic.List<int>>, System.Collections.Generic.List<System.Collections.Generic.List<int>>, System.Collections.Generic.List<System.Collections.Generic.List<int>>, System.Collections.Generic.List<System.Collections.Generic.List<int>>) ExtractAdjacencyLists(DMesh3 mesh)
        {
            var arrays = CurveLib.PolylineTools.ExtractMeshArrays(mesh);
            var vertices = arrays.Item1;
            var triangles = arrays.Item2;

            // The Chain result packs several adjacency tables as flat value arrays plus per-vertex
            // counts, which are split back into nested lists below.
            IntPtr result = CoreNative.GetMeshAdjacency(vertices, vertices.Length, triangles, triangles.Length);

            TraceData.Chain chain = Marshal.PtrToStructure<TraceData.Chain>(result);

            int[] neighbourValues = CurveLib.CopyFromPointer<int>(chain.Head, chain.Count1);
            int vertexCount = mesh.VertexCount;
            // The per-vertex counts are read with mesh.VertexCount entries, so the native result
            // must hold one count for each vertex of the mesh.
            int[] neighbourCounts = CurveLib.CopyFromPointer<int>(chain.Tail, vertexCount);

            System.Collections.Generic.List<System.Collections.Generic.List<int>> vertexNeighbours = new(vertexCount);
            int offset = 0;
            // The running offset slices the flat neighbour array by the counts. With counts 2 and
            // 3, vertex 0 gets entries 0 and 1, and vertex 1 gets entries 2, 3 and 4.
            for (int v = 0; v < vertexCount; v++)
            {
                int count = neighbourCounts[v];
                System.Collections.Generic.List<int> neighbours = new(count);
                for (int n = 0; n < count; n++)
                {
                    neighbours.Add(neighbourValues[offset++]);
                }
                vertexNeighbours.Add(neighbours);
            }

            int[] firstValues = CurveLib.CopyFromPointer<int>(chain.Mid, chain.Count2);
            int[] secondValues = CurveLib.CopyFromPointer<int>(chain.Aux, chain.Count2);
            int[] ringCounts = CurveLib.CopyFromPointer<int>(chain.Aux2, vertexCount);

            System.Collections.Generic.List<System.Collections.Generic.List<int>> vertexFirst = [];
            System.Collections.Generic.List<System.Collections.Generic.List<int>> vertexSecond = [];
            // The offset is reset because this section uses its own flat arrays. The two parallel
            // arrays of length Count2 are split by the same ring counts, so first[i] and second[i]
            // stay paired.
            offset = 0;
            for (int v = 0; v < vertexCount; v++)
            {
                int count = ringCounts[v];
                System.Collections.Generic.List<int> first = new(count);
                System.Collections.Generic.List<int> second = new(count);
                for (int n = 0; n < count; n++)
                {
                    first.Add(firstValues[offset]);
                    second.Add(secondValues[offset]);
                    offset++;
                }

                vertexFirst.Add(first);
                vertexSecond.Add(second);
            }

            int triangleCount = mesh.TriangleCount;
            int[] triangleFirstValues = CurveLib.CopyFromPointer<int>(chain.Extra, chain.Count3);
            int[] triangleSecondValues = CurveLib.CopyFromPointer<int>(chain.Extra2, chain.Count3);

            System.Collections.Generic.List<System.Collections.Generic.List<int>> triangleFirst = [];
            System.Collections.Generic.List<System.Collections.Generic.List<int>> triangleSecond = [];
            offset = 0;
            // Every triangle takes exactly three entries from each triangle array, so Count3 must
            // be at least three times mesh.TriangleCount.
            for (int t = 0; t < triangleCount; t++)
            {
                System.Collections.Generic.List<int> first = new(3);
                System.Collections.Generic.List<int> second = new(3);
                for (int n = 0; n < 3; n++)
                {
                    first.Add(triangleFirstValues[offset]);
                    second.Add(triangleSecondValues[offset]);
                    offset++;
                }

                triangleFirst.Add(first);
                triangleSecond.Add(second);
            }

            // The adjacency result is freed only after all five nested lists have been built from
            // its buffers.
            CoreNative.FreeMeshAdjacencyResult(result);

            return (vertexNeighbours, vertexFirst, vertexSecond, triangleFirst, triangleSecond);
        }

    }
}
