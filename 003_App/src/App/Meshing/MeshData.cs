/*
 * Defines plain data containers for mesh topology, per-element attributes, running counters and
 * index sets, all nested inside one static holder class. None of the types has behaviour beyond
 * construction, so every invariant between the arrays and lists lives in whatever code fills them.
 * The constructors give most members empty collections or zero-length arrays, so readers can take
 * a Length or Count of zero instead of first checking for null. A few members are left unassigned
 * and start as null, or as zero for the counters and enum.
 */
using System;
using System.Collections.Generic;
using Annotations;
using g4;

namespace App.Meshing;

/// <summary>
/// Being static, this class cannot be instantiated and only groups the nested types, so callers
/// create the stores directly, for example new MeshData.TopologyStore().
/// </summary>
public static class MeshData
{
    /// <summary>
    /// Groups many independent per-vertex, per-edge, per-face and per-shell collections; nothing
    /// here ties their lengths together, so a caller that fills one array must size the related
    /// ones itself.
    /// </summary>
    public class TopologyStore
    {
        public List<List<double>> DoubleGroups = new List<List<double>>();

        public List<int> IndexBuffer = new List<int>();

        public List<List<int>> PathBuffer = new List<List<int>>();

        /// <summary>
        /// Each slot of these arrays is a separate List, and the arrays start at length zero, so
        /// filling them means assigning a new array of the needed size and creating every slot's
        /// List; an element stays null until it is given one.
        /// </summary>
        public List<int>[] VertexNeighbors { get; set; }

        public List<int>[] EdgeFaces { get; set; }

        public List<int>[] VertexFaces { get; set; }

        public List<int>[] FaceEdges { get; set; }

        public List<int>[] FaceVertices { get; set; }

        public List<int>[] EdgeVertices { get; set; }

        public List<int>[] TriangleGroups { get; set; }

        public List<int>[] NeighborGroups { get; set; }

        public List<int>[] BoundaryLoops { get; set; }

        public List<int>[] HoleLoops { get; set; }

        public List<int>[] ShellLists { get; set; }

        public List<int>[] ComponentLists { get; set; }

        public int[] VertexFlags { get; set; }

        /// <summary>
        /// A rectangular two-dimensional array that starts as 0 by 0, so both GetLength(0) and
        /// GetLength(1) return zero until a larger array is assigned.
        /// </summary>
        public double[,] VertexPositions { get; set; }

        public int[] FaceFlags { get; set; }

        public int[] EdgeFlags { get; set; }

        public int[] VertexGroups { get; set; }

        public int[] FaceGroups { get; set; }

        public int[] EdgeGroups { get; set; }

        public int[] VertexLabels { get; set; }

        public int[] FaceLabels { get; set; }

        public int[] EdgeLabels { get; set; }

        public int[] VertexWeights { get; set; }

        public int[] FaceWeights { get; set; }

        public int[] EdgeWeights { get; set; }

        public int[] VertexOrder { get; set; }

        public int[] FaceOrder { get; set; }

        public List<List<int>> VertexPaths { get; set; }

        public List<List<int>> EdgePaths { get; set; }

        public List<Vec3> VertexSegments { get; set; }

        public List<List<int>> FacePaths { get; set; }

        public List<List<int>> FaceSegments { get; set; }

        public List<Vec3> EdgeSegments { get; set; }

        public List<List<int>> LoopPaths { get; set; }

        public List<List<int>> LoopSegments { get; set; }

        public List<Vec3> LoopRecords { get; set; }

        public int[] ShellFlags { get; set; }

        public int[] ShellOrder { get; set; }

        public int[] ShellGroups { get; set; }

        /// <summary>
        /// Neither this property nor ShellIndices is assigned in the constructor, so both read as
        /// null until set.
        /// </summary>
        public int[] ShellLabels { get; set; }

        public int[] ShellWeights { get; set; }

        public int[] ShellIndices { get; set; }

        public int[] ShellOffsets { get; set; }

        public int[] ShellCounts { get; set; }

        /// <summary>
        /// Not set by the constructor, so it is null until a dictionary is assigned, and lookups
        /// need that assignment first.
        /// </summary>
        public Dictionary<int, List<int>> EdgeLookup { get; set; }

        public List<Vec3> VertexRecords { get; set; }

        public List<Vec3> FaceRecords { get; set; }

        public List<int> IndexList { get; set; }

        /// <summary>
        /// These counts start at zero and are stored separately from the array and list lengths; no
        /// code in this class updates them when the collections change.
        /// </summary>
        public int VertexCount { get; set; }

        public int EdgeCount { get; set; }

        public int FaceCount { get; set; }

        public List<List<double>> NormalGroups { get; set; }

        public List<List<double>> NormalLists { get; set; }

        public List<List<double>> UvGroups { get; set; }

        public List<List<double>> UvLists { get; set; }

        public List<List<double>> ColorGroups { get; set; }

        public List<List<double>> ColorLists { get; set; }

        public List<List<double>> WeightGroups { get; set; }

        public List<PolyLine3d> Polylines { get; set; }

        public List<PolyLine3d> PolylineCache { get; set; }

        /// <summary>
        /// SelectionFlags and SelectionOrder are not assigned in the constructor and read as null
        /// until set.
        /// </summary>
        public int[] SelectionFlags { get; set; }

        public int[] SelectionOrder { get; set; }

        /// <summary>
        /// Replaces the default nulls with empty instances so that freshly built stores report a
        /// length or count of zero; the few members it skips keep their null default.
        /// </summary>
        public TopologyStore() {
            VertexNeighbors = new List<int>[0];
            EdgeFaces = new List<int>[0];
            VertexFaces = new List<int>[0];
            FaceEdges = new List<int>[0];
            FaceVertices = new List<int>[0];
            EdgeVertices = new List<int>[0];
            TriangleGroups = new List<int>[0];
            NeighborGroups = new List<int>[0];
            BoundaryLoops = new List<int>[0];
            HoleLoops = new List<int>[0];
            ShellLists = new List<int>[0];
            ComponentLists = new List<int>[0];
            VertexFlags = new int[0];
            VertexPositions = new double[0, 0];
            FaceFlags = new int[0];
            EdgeFlags = new int[0];
            VertexGroups = new int[0];
            FaceGroups = new int[0];
            EdgeGroups = new int[0];
            VertexLabels = new int[0];
            FaceLabels = new int[0];
            EdgeLabels = new int[0];
            VertexWeights = new int[0];
            FaceWeights = new int[0];
            EdgeWeights = new int[0];
            VertexOrder = new int[0];
            FaceOrder = new int[0];
            VertexPaths = new List<List<int>>();
            EdgePaths = new List<List<int>>();
            VertexSegments = new List<Vec3>();
            FacePaths = new List<List<int>>();
            FaceSegments = new List<List<int>>();
            EdgeSegments = new List<Vec3>();
            LoopPaths = new List<List<int>>();
            LoopSegments = new List<List<int>>();
            LoopRecords = new List<Vec3>();
            ShellFlags = new int[0];
            ShellOrder = new int[0];
            ShellGroups = new int[0];
            ShellWeights = new int[0];
            ShellOffsets = new int[0];
            ShellCounts = new int[0];
            VertexRecords = new List<Vec3>();
            FaceRecords = new List<Vec3>();
            IndexList = new List<int>();
            VertexCount = 0;
            EdgeCount = 0;
            FaceCount = 0;
            NormalGroups = new List<List<double>>();
            NormalLists = new List<List<double>>();
            DoubleGroups = new List<List<double>>();
            UvGroups = new List<List<double>>();
            UvLists = new List<List<double>>();
            ColorGroups = new List<List<double>>();
            ColorLists = new List<List<double>>();
            WeightGroups = new List<List<double>>();
            Polylines = new List<PolyLine3d>();
            PolylineCache = new List<PolyLine3d>();
        }

    }

    /// <summary>
    /// Holds per-element ids, parents and tags as plain arrays, plus nested lists and jagged
    /// blocks, with no code here enforcing matching sizes.
    /// </summary>
    public class AttributeStore
    {
        /// <summary>
        /// Not set in the constructor, so it starts at the int default of zero.
        /// </summary>
        public int Count { get; set; }

        public int[] VertexIds { get; set; }

        public int[] FaceIds { get; set; }

        public int[] EdgeIds { get; set; }

        public int[] VertexParents { get; set; }

        public int[] FaceParents { get; set; }

        public int[] EdgeParents { get; set; }

        public int[] VertexTags { get; set; }

        public int[] FaceTags { get; set; }

        public int[] EdgeTags { get; set; }

        /// <summary>
        /// Three levels deep: an outer list whose items are lists of int lists, each level needing
        /// its own allocation before use.
        /// </summary>
        public List<List<List<int>>> VertexLists { get; set; }

        public List<List<List<int>>> FaceLists { get; set; }

        public List<List<List<int>>> EdgeLists { get; set; }

        public int[][] Blocks { get; set; }

        public List<int> Order { get; set; }

        /// <summary>
        /// Array.Empty returns a cached zero-length instance per element type, so several of these
        /// properties may refer to the same empty array; storing data means assigning a new array
        /// rather than writing into it.
        /// </summary>
        public AttributeStore() {
            VertexIds = Array.Empty<int>();
            FaceIds = Array.Empty<int>();
            EdgeIds = Array.Empty<int>();
            VertexParents = Array.Empty<int>();
            FaceParents = Array.Empty<int>();
            EdgeParents = Array.Empty<int>();
            VertexTags = Array.Empty<int>();
            FaceTags = Array.Empty<int>();
            EdgeTags = Array.Empty<int>();
            VertexLists = new List<List<List<int>>>();
            FaceLists = new List<List<List<int>>>();
            EdgeLists = new List<List<List<int>>>();
            Blocks = Array.Empty<int[]>();
            Order = new List<int>();
        }

    }

    /// <summary>
    /// Public fields that start at zero through default initialization, since the constructor body
    /// is empty.
    /// </summary>
    public class CountersA
    {
        public int TotalVertices;

        public int TotalEdges;

        public int TotalFaces;

        public int TotalShells;

        public int TotalLoops;

        public int TotalGroups;

        public int TotalLabels;

        public int TotalWeights;
        public CountersA()
        {
        }
    }

    /// <summary>
    /// None is zero, so it is the value any default-initialized ElementKind field or array element
    /// holds.
    /// </summary>
    public enum ElementKind
    {
        None = 0,
        Vertex = 1,
        Edge = 2,
        Face = 3,
    }

    /// <summary>
    /// Same zero-start behaviour as CountersA, with an empty constructor; instances are what
    /// SetStore.BlockList holds.
    /// </summary>
    public class CountersB
    {
        public int ReadVertices;

        public int ReadEdges;

        public int ReadFaces;

        public int ReadShells;

        public int ReadLoops;

        public int ReadGroups;

        public int ReadLabels;

        public int ReadWeights;
        public CountersB()
        {
        }
    }

    /// <summary>
    /// Field initializers give each new instance its own empty lists, so two stores never share
    /// these collections.
    /// </summary>
    public class SetStore
    {
        /// <summary>
        /// Each HashSet ignores repeated ids, so adding the same vertex index twice leaves one
        /// entry.
        /// </summary>
        public List<HashSet<int>> VertexSets = new List<HashSet<int>>();

        /// <summary>
        /// Holds int arrays by reference, so later changes to an added array show through this
        /// list.
        /// </summary>
        public List<int[]> FaceIndexLists = new List<int[]>();

        public List<CountersB> BlockList = new List<CountersB>();

        public List<HashSet<int>> EdgeSets = new List<HashSet<int>>();
    }
}
