/*
 * Declares P/Invoke bindings into the native core.dll for mesh computations such as heat geodesic
 * distances, scalar gradients and divergence, vector-field maps, scalar optimization and Morse
 * analysis. Meshes cross the boundary as flat double[] vertex and int[] triangle arrays with
 * separate size arguments. Results come back as IntPtr values whose layout only the native library
 * defines. Several calls have a matching Free* entry taking that pointer, so a caller reads the
 * result first and only then hands the pointer back. Every import uses Cdecl, which has to match
 * how core.dll exports each function.
 */
using System;
using System.Runtime.InteropServices;
using g4;
using Newtonsoft.Json;

namespace App.Meshing
{
    /// <summary>
    /// Holds only extern declarations and no state, so every call goes straight to native code and
    /// any failure to find core.dll or an export surfaces at the first call of that method.
    /// </summary>
    internal class CoreNative
    {

        /// <summary>
        /// Takes a raw pointer of the kind the AllocateAndReturnArray* imports return; pass each
        /// such pointer once and only after its contents have been copied out.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeArrayCpp(IntPtr array);
        /// <summary>
        /// An int[] is blittable, so it is pinned and passed as a pointer to its first element for
        /// the duration of the call; size is the only length the native side receives, so it must
        /// not exceed array.Length.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SumArrayCpp(int[] array, int size);
        /// <summary>
        /// Same marshaling as SumArrayCpp; size again has to stay within data.Length.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SumEigenVectorCpp(int[] data, int size);

        /// <summary>
        /// The managed side gets only a raw pointer plus the count written to outSize, so outSize
        /// elements must be copied out before the pointer goes to FreeArrayCpp.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AllocateAndReturnArrayCpp(out int outSize);
        /// <summary>
        /// Returns the same pointer-plus-count pair as AllocateAndReturnArrayCpp and is read the
        /// same way.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AllocateAndReturnArrayFromEigenVectorCpp(out int outSize);


        // ---- Heat Data ----
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateHeatData(
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize);
            

        /// <summary>
        /// Takes the IntPtr that CreateHeatData returns; once released, that pointer must not be
        /// passed to any other call.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeHeatData(IntPtr heatDataPtr);


        /// <summary>
        /// Reuses a heatDataPtr from CreateHeatData instead of raw mesh arrays, so it must run
        /// before FreeHeatData releases that pointer; outSize is written by the native side
        /// alongside the returned pointer.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CalculateHeatGeodesicDistanceWithPrecompute(
                IntPtr heatDataPtr,      
                int[] sourceIndices,    
                int sourceSize,         
                out int outSize      
        );
            // ---- Heat Geodesics ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CalculateHeatGeodesicDistance(
                double[] vertices, int vertexSize,
                int[] triangles, int triangleSize,
                int[] sourceIndices, int sourceSize,
                out int outSize
        );

        // ---- Scalar Gradient ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CalculateScalarGradient(
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,
            double[] function, int numFunctions
        );

        /// <summary>
        /// Releases the IntPtr returned by CalculateScalarGradient; numFunctions in that call is
        /// the only count given for the function array.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeScalarGradientResult(IntPtr gradPtr);

        // ---- Divergence ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CalculateGradientDivergence(
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,
            double[] functions
        );

        /// <summary>
        /// Releases the IntPtr from CalculateGradientDivergence, whose functions array is passed
        /// with no length of its own.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeDivergenceInfo(IntPtr divInfoPtr);

        // ---- Vector Field ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr ParameterizeVectorField(
            double[] vertexPositions, int vertexSize,
            int[] triangles, int triangleSize,
            double[] vectorField
        );

        // ---- Scalar Optimization ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr OptimizeScalar(
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,
            double[] initialGuess,
            double[] coefficients, int[] indices, int coeffSize,
            int maxIterations, double tolerance,
            double[] outMinimum
        );

        /// <summary>
        /// Releases the IntPtr from OptimizeScalar. That call's outMinimum is a blittable double[],
        /// so it is pinned rather than copied and values written by native code land directly in
        /// the caller's array, which the caller must allocate large enough.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeOptimizeScalarResult(IntPtr optPtr);

        // ---- Vertex Areas ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CalculateVertexAreas(
            double[] vertexPositions, int vertexSize,
            int[] triangles, int triangleSize
        );

        // ---- Closest Point ----

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr MeshClosestPoint(
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,
            double[] inputPoint, double searchDistance
        );

        /// <summary>
        /// Releases the IntPtr returned by MeshClosestPoint; inputPoint and searchDistance there
        /// are passed without a count for the point array.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeClosestPointResult(IntPtr cpPtr);


        /// -- initial vector field map

        [DllImport("core.dll", EntryPoint = "initialVectorFieldMap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr InitialVectorFieldMap(
            // The mesh (vertices, triangles)
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,
            // The boundary-singularity indices
            int[] indices, int indexCount);

        /// <summary>
        /// EntryPoint maps this name onto the camelCase export; without it the C# method name would
        /// be looked up. The triangles array is passed with no size, while triangleCenters and each
        /// index array carry their own count.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "combedVectorFieldMap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CombedVectorFieldMap(
            // The mesh
            double[] vertices, int vertexSize,
            int[] triangles,
            double[] triangleCenters, int triCenterSize,
            // Reference boundaries
            int[] refBoundaries, int refBoundarySize,
            // Curated indices
            int[] curBoundaries, int curBoundarySize,
            // Polite vertices
            int[] politeVertices, int politeVertSize);

        /// <summary>
        /// innerAngle is the only scalar argument and is passed by value after the three array/size
        /// pairs, so argument order has to match the export exactly.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "initialVectorFieldMapAmbigBoundaries", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr InitialVectorFieldMapAmbigBoundaries(
            // The mesh
            double[] verts, int vsize,
            int[] triangles, int tsize,
            // Ambiguous boundaries
            int[] indices, int isize,
            // Single double arg
            double innerAngle
        );

        /// <summary>
        /// Releases the IntPtr from InitialVectorFieldMap.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeInitialVectorFieldMapResult(IntPtr resultPtr);

        /// <summary>
        /// Releases the IntPtr from CombedVectorFieldMap.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeCombedVectorFieldMapResult(IntPtr resultPtr);

        /// <summary>
        /// Releases the IntPtr from InitialVectorFieldMapAmbigBoundaries.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeInitialMapAmbigBoundariesResult(IntPtr resultPtr);


        /// -- MORSE

        [DllImport("core.dll", EntryPoint = "initialScalarGuessFromVectorField", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr InitialScalarGuessFromVectorField(
            // Vertices + triangles
            double[] vertices, int vertexSize,
            int[] triangles, int triangleSize,

            // Mesh data
            double[] zoneAreas,

            // Extra doubles
            double phiOverPi,
            double intercept,
            double messy,

            // Tells reference frames
            int[] frame, int frameSize,

            // Miscellanous constants
            int[] constants, int constantsSize);


        /// <summary>
        /// Releases the IntPtr from InitialScalarGuessFromVectorField, whose zoneAreas array is
        /// passed without a count.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeInitialScalarGuessResult(IntPtr resultPtr);


        /// <summary>
        /// scalarValues carries no size argument, so its length is never told to the native side
        /// separately.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AnalyzeMorsePoints(
        double[] vertices, int vertexSize,
        int[] triangles, int triangleSize,
        double[] scalarValues);

        /// <summary>
        /// Releases the IntPtr from AnalyzeMorsePoints.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeMorseInfoResult(IntPtr resultPtr);


        /// -- Alignment field interpolation

        [DllImport("core.dll", EntryPoint = "interpolateAlignmentField", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr InterpolateAlignmentField(
            // Mesh
            double[] vertices, int vertexSize,
            int[]    triangles, int triangleSize,
            // Field data
            double[] vectorField,
            int[]    singularities,
            double[] sources,       int sourceSize,
            // Extra double
            double tol
        );

        /// <summary>
        /// Releases the IntPtr from InterpolateAlignmentField; only sources has a count in that
        /// call, while vectorField and singularities do not.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeAlignmentFieldResult(IntPtr resultPtr);


        /// -- Get adjacency

        [DllImport("core.dll", EntryPoint = "getMeshAdjacency", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetMeshAdjacency(
            // Mesh
            double[] vertices, int vertexSize,
            int[]    triangles, int triangleSize
        );

        /// <summary>
        /// Releases the IntPtr from GetMeshAdjacency.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeMeshAdjacencyResult(IntPtr resultPtr);



    }
}
