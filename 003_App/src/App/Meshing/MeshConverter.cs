/*
 * Converts between the MeshModel types (MeshSession, PolyLineSet, Options, Tuning) and the
 * TraceData types in both directions, and adds two helpers: one derives normalized per-vertex
 * values and one splits index lists by type code. FromMeshFull builds on FromMeshWithValues, which
 * builds on FromMesh, so every session starts from a mesh rotated in place. Polylines are held as
 * PolyLine3d of Vector3d on the MeshModel side and as Layer objects holding Scale3 channels on the
 * TraceData side. Range triples travel as Vector3d with Minimum, Maximum and Average in x, y and
 * z. ToDataSettings calls PartitionIndices and IsoCurveBuilder.ComputeLevelValues to fill Order,
 * Ids, Ranks and Weights of the Grid it returns.
 */
using System.Collections.Generic;
using System.Linq;

using g4;

namespace App.Meshing;

public static class MeshConverter
{
    public static MeshModel.MeshSession FromMesh(DMesh3 mesh, Quaterniond globalOrientation)
    {
        // g4's MeshTransforms.Rotate moves the vertices of the given mesh itself about the origin,
        // so the caller's mesh is changed and the session holds that same rotated instance;
        // passing one mesh through here twice rotates it twice.
        g4.MeshTransforms.Rotate(mesh, Vector3d.Zero, globalOrientation);
        MeshModel.MeshSession meshInfo = new MeshModel.MeshSession();
        meshInfo.Mesh = mesh;
        meshInfo.Rotation = globalOrientation;
        return meshInfo;
    }

    public static MeshModel.MeshSession FromMeshWithValues(
        DMesh3 mesh,
        Quaterniond globalOrientation,
        List<double> volumeFractions
    )
    {
        var meshInfo = FromMesh(mesh, globalOrientation);
        // The list is assigned as passed, so a null argument leaves Weights null.
        meshInfo.Weights = volumeFractions;
        return meshInfo;
    }

    public static MeshModel.MeshSession FromMeshFull(
        DMesh3 mesh,
        Quaterniond globalOrientation,
        List<double> volumeFractions,
        List<double> trashBeamWidths,
        List<double> trashBeamHeights,
        List<double> trashVertexBeamWidths,
        List<double> trashVertexBeamHeights,
        TraceData.Grid meshInfoHolder)
    {
        var meshInfo = FromMeshWithValues(mesh, globalOrientation, volumeFractions);
        // Each of the four series is replaced only when its argument is non-null and has at least
        // one element; a null or empty list keeps whatever value the new session already held for
        // that series.
        meshInfo.Series3 = trashBeamWidths is { } && trashBeamWidths.Any<double>() ? trashBeamWidths : meshInfo.Series3;
        meshInfo.Series4 = trashBeamHeights is { } && trashBeamHeights.Any<double>() ? trashBeamHeights : meshInfo.Series4;
        meshInfo.Series5 = trashVertexBeamWidths is { } && trashVertexBeamWidths.Any<double>() ? trashVertexBeamWidths : meshInfo.Series5;
        meshInfo.Series6 = trashVertexBeamHeights is { } && trashVertexBeamHeights.Any<double>() ? trashVertexBeamHeights : meshInfo.Series6;
        // meshInfoHolder is dereferenced without a check, so it must be non-null; these Grid
        // fields land on differently named session members, and ToDataSettings maps the same pairs
        // back.
        meshInfo.Loops = meshInfoHolder.Faces;
        meshInfo.TileVertexVertices = meshInfoHolder.Edges;
        meshInfo.DisjointSetData = meshInfoHolder.Vertices;
        meshInfo.TileEdgesPlanar = meshInfoHolder.Flags;
        meshInfo.TileFaceVertices = meshInfoHolder.Loops;
        meshInfo.Mode = meshInfoHolder.Count;
        // Each Range becomes one Vector3d through ToRVector, in the same order.
        meshInfo.VentNormals = ToRVectors(meshInfoHolder.Ranges);
        meshInfo.Series8 = meshInfoHolder.Offsets;
        meshInfo.MinRadius = meshInfoHolder.Lower;
        meshInfo.MaxRadius = meshInfoHolder.Upper;
        return meshInfo;
    }

    public static List<MeshModel.PolyLineSet> ToModels(List<TraceData.Model2> meshInfoParts)
    {
        // One PolyLineSet per part, in input order; Enumerable.Select throws on a null list.
        return Enumerable.ToList<MeshModel.PolyLineSet>(Enumerable.Select<TraceData.Model2, MeshModel.PolyLineSet>(meshInfoParts, ToModel));
    }

    public static MeshModel.PolyLineSet ToModel(TraceData.Model2 meshInfoPart)
    {
        // Layers become Polylines and ActiveLayer becomes Outline through ToPolyLine; the
        // remaining lists are assigned by reference under other member names, the reverse of the
        // mapping in ToDataModels.
        var meshInfo = new MeshModel.PolyLineSet();
        meshInfo.Polylines = ToPolyLines(meshInfoPart.Layers);
        meshInfo.Outline = ToPolyLine(meshInfoPart.ActiveLayer);
        meshInfo.Values1 = meshInfoPart.Heights;
        meshInfo.Values5 = meshInfoPart.Widths;
        meshInfo.Values6 = meshInfoPart.Depths;
        meshInfo.Values7 = meshInfoPart.Offsets;
        meshInfo.Values8 = meshInfoPart.Normals;
        meshInfo.Values9 = meshInfoPart.Tangents;
        meshInfo.Values10 = meshInfoPart.Samples;
        meshInfo.Values11 = meshInfoPart.Ranges;
        meshInfo.Values12 = meshInfoPart.Ids;
        meshInfo.Values13 = meshInfoPart.Labels;
        meshInfo.Values14 = meshInfoPart.Lows;
        meshInfo.Values15 = meshInfoPart.Highs;
        meshInfo.Values16 = meshInfoPart.Starts;
        meshInfo.Values17 = meshInfoPart.Ends;
        meshInfo.Values18 = meshInfoPart.Mids;
        meshInfo.Values19 = meshInfoPart.Spans;
        meshInfo.Scale = meshInfoPart.Scale;
        meshInfo.VertexFactors = meshInfoPart.Extras;
        return meshInfo;
    }

    public static MeshModel.Options CreateFlags(double length, bool useStrongLimitsForBorders, bool adjustUnderSide, bool printOnlySurface)
    {
        return new MeshModel.Options()
        {
            Scale = length, FlagA = useStrongLimitsForBorders, FlagB = adjustUnderSide, FlagC = printOnlySurface,
        };
    }

    public static MeshModel.Tuning CreateMaterial(
        double nozzleDiameter,
        double underhangPenalty,
        double maximumSlopeAcceptanceInDegrees,
        double maximumStairAcceptanceInMm,
        double initialPlateIndent,
        double initialPlateHeight,
        double beamWidthModifiers
    )
    {
        // The Tuning is built with its bool constructor, then each argument is written to exactly
        // one property in parameter order.
        var fusionManufacturingSettings = new MeshModel.Tuning(true);
        fusionManufacturingSettings.Angle = nozzleDiameter;
        fusionManufacturingSettings.Primary = underhangPenalty;
        fusionManufacturingSettings.Secondary = maximumSlopeAcceptanceInDegrees;
        fusionManufacturingSettings.FactorA = maximumStairAcceptanceInMm;
        fusionManufacturingSettings.FactorB = initialPlateIndent;
        fusionManufacturingSettings.FactorC = initialPlateHeight;
        fusionManufacturingSettings.FactorD = beamWidthModifiers;
        return fusionManufacturingSettings;
    }

    private static List<PolyLine3d> ToPolyLines(ICollection<TraceData.Layer> paths)
    {
        return Enumerable.ToList<PolyLine3d>(Enumerable.Select<TraceData.Layer, PolyLine3d>(paths, ToPolyLine));
    }

    private static PolyLine3d ToPolyLine(TraceData.Layer path)
    {
        // Only the channel points are read; the layer's locked and hidden flags play no part in
        // the resulting polyline.
        return GeometryExtensions.FromVertexSources(ToVectors(path.GetChannels()));
    }

    private static List<Vector3d> ToVectors(ICollection<TraceData.Scale3> vertices)
    {
        return Enumerable.ToList<Vector3d>(Enumerable.Select<TraceData.Scale3, Vector3d>(vertices, ToVector));
    }

    private static List<Vector3d> ToRVectors(ICollection<TraceData.Range> vertices)
    {
        return Enumerable.ToList<Vector3d>(Enumerable.Select<TraceData.Range, Vector3d>(vertices, ToRVector));
    }

    private static Vector3d ToVector(TraceData.Scale3 vertex)
    {
        return new Vector3d(vertex.GetScaleX(), vertex.GetScaleY(), vertex.GetScaleZ());
    }

    private static Vector3d ToRVector(TraceData.Range vertex)
    {
        // Minimum, Maximum and Average go to x, y and z; ToDataRVector unpacks them in the same
        // order.
        return new Vector3d(vertex.Minimum, vertex.Maximum, vertex.Average);
    }

    public static TraceData.Grid ToDataSettings(MeshModel.MeshSession meshInfo)
    {
        List<int> index1;
        List<int> index2;
        List<int> triangleIndicesWithUnderhang;
        List<int> triangleIndicesWithStair;
        List<int> triangleIndicesWithSlopeLimitation;
        // index1 collects the single indices of type-1 entries and index2 those of type-0 entries,
        // stored below as Order and Ids; triangleIndicesWithSlopeLimitation collects type-4
        // entries and is stored as Ranks.
        PartitionIndices(meshInfo.DisjointSetData, meshInfo.TileVertexVertices, out index1, out index2, out triangleIndicesWithUnderhang, out triangleIndicesWithStair, out triangleIndicesWithSlopeLimitation);
        // Weights is recomputed from the session by IsoCurveBuilder rather than taken from the
        // session's Weights member.
        List<double> volumeFractions = IsoCurveBuilder.ComputeLevelValues(meshInfo);
        return new TraceData.Grid()
        {
            Faces = meshInfo.Loops,
            Edges = meshInfo.TileVertexVertices,
            Vertices = meshInfo.DisjointSetData,
            Flags = meshInfo.TileEdgesPlanar,
            Loops = meshInfo.TileFaceVertices,
            Count = meshInfo.Mode,
            Ids = index2,
            Order = index1,
            Ranks = triangleIndicesWithSlopeLimitation,
            Ranges = ToDataRVectors(meshInfo.VentNormals),
            Weights = volumeFractions,
            Offsets = meshInfo.Series8,
            Lower = meshInfo.MinRadius,
            Upper = meshInfo.MaxRadius,
        };
    }

    public static List<TraceData.Model2> ToDataModels(List<MeshModel.PolyLineSet> list)
    {
        List<TraceData.Model2> meshInfoParts = new List<TraceData.Model2>();
        // Each PolyLineSet yields one Model2; polylines go through ToDataPolyLine, AngleScores and
        // AngleScore land in Weights and Threshold, and the other lists are passed by reference.
        foreach (var meshInfo in list)
        {
            TraceData.Model2 meshInfoPart = new TraceData.Model2()
            {
                Layers = ToDataPolyLines(meshInfo.Polylines), ActiveLayer = ToDataPolyLine(meshInfo.Outline), Heights = meshInfo.Values1, Widths = meshInfo.Values5, Depths = meshInfo.Values6, Offsets = meshInfo.Values7, Normals = meshInfo.Values8, Tangents = meshInfo.Values9, Samples = meshInfo.Values10, Ranges = meshInfo.Values11, Ids = meshInfo.Values12, Labels = meshInfo.Values13, Weights = meshInfo.AngleScores, Threshold = meshInfo.AngleScore, Lows = meshInfo.Values14, Highs = meshInfo.Values15, Starts = meshInfo.Values16, Ends = meshInfo.Values17, Mids = meshInfo.Values18, Spans = meshInfo.Values19, Scale = meshInfo.Scale, Extras = meshInfo.VertexFactors,
            };
            meshInfoParts.Add(meshInfoPart);
        }

        return meshInfoParts;
    }

    public static TraceData.Tile CloneSettings(TraceData.Tile meshInfo)
    {
        // Only Label, Span and Values are carried over from the source; every other member of the
        // new Tile keeps its default.
        return new TraceData.Tile()
        {
            Label = meshInfo.Label, Span = meshInfo.Span, Values = meshInfo.Values,
        };
    }

    private static List<TraceData.Layer> ToDataPolyLines(ICollection<PolyLine3d> paths)
    {
        return Enumerable.ToList<TraceData.Layer>(Enumerable.Select<PolyLine3d, TraceData.Layer>(paths, ToDataPolyLine));
    }

    private static TraceData.Layer ToDataPolyLine(PolyLine3d line)
    {
        TraceData.Layer meshPath = new TraceData.Layer();
        meshPath.SetChannels(ToDataVectors(line.Vertices));
        // Both flags are recomputed from the geometry on every conversion: IsLocked from IsClosed
        // with tolerance 0.0001, IsHidden from HasNoRepeatedVertices.
        meshPath.SetIsLocked(GeometryExtensions.IsClosed(line, 0.0001));
        meshPath.SetIsHidden(GeometryExtensions.HasNoRepeatedVertices(line));
        return meshPath;
    }

    private static List<TraceData.Scale3> ToDataVectors(ICollection<Vector3d> vector3d)
    {
        return Enumerable.ToList<TraceData.Scale3>(Enumerable.Select<Vector3d, TraceData.Scale3>(vector3d, ToDataVector));
    }

    private static TraceData.Scale3 ToDataVector(Vector3d vector3d)
    {
        TraceData.Scale3 vertex = new TraceData.Scale3();
        // Components are written one by one through the Scale3 setters, mirroring GetScaleX/Y/Z in
        // ToVector.
        vertex.SetScaleX(vector3d.x);
        vertex.SetScaleY(vector3d.y);
        vertex.SetScaleZ(vector3d.z);
        return vertex;
    }

    private static List<TraceData.Range> ToDataRVectors(ICollection<Vector3d> vector3d)
    {
        return Enumerable.ToList<TraceData.Range>(Enumerable.Select<Vector3d, TraceData.Range>(vector3d, ToDataRVector));
    }

    private static TraceData.Range ToDataRVector(Vector3d vector3d)
    {
        return new TraceData.Range() { Minimum = vector3d.x, Maximum = vector3d.y, Average = vector3d.z };
    }

    public static List<double> ComputeNormalizedValues(MeshModel.MeshSession meshInfo)
    {
        var volumeFractions = new List<double>();
        var vertices = meshInfo.VentNormals;
        // VentNormals is preferred; when it is null or empty the session's Normals are used
        // instead, and when both are null or empty an empty list is returned without touching the
        // mesh.
        if (vertices == null || vertices.Count == 0)
        {
            vertices = meshInfo.Normals;
            if (vertices == null || vertices.Count == 0)
            {
                return volumeFractions;
            }
        }

        // Only the first item of the tuple from ClassifyMeshRegions is used, with its flag
        // argument set to true.
        var heights = MeshSolver.ClassifyMeshRegions(meshInfo.Mesh, vertices, true).Item1;
        // For heights 2, 5 and 9 the range is 9 − 2 = 7, which is passed with 0.0 as the bounds to
        // NormalizeMinMax.
        double range = heights.Max() - heights.Min();
        volumeFractions = CurveLib.NormalizeMinMax(0.0, range, heights);
        return volumeFractions;
    }

    public static void PartitionIndices(
        List<int> typeInfo, List<List<int>> sideInformation, out List<int> topCornerInDirection,
        out List<int> topCornersOutDirection, out List<int> bottomCornersInDirection,
        out List<int> bottomCornersOutDirection, out List<int> triangleIndicesWithSlopeLimitation)
    {
        // All five outputs are assigned first, so callers always get non-null lists, even on early
        // return.
        topCornerInDirection = new List<int>();
        topCornersOutDirection = new List<int>();
        bottomCornersInDirection = new List<int>();
        bottomCornersOutDirection = new List<int>();
        triangleIndicesWithSlopeLimitation = new List<int>();
        // Null inputs or differing counts leave all five lists empty; entry i of typeInfo pairs
        // with entry i of sideInformation.
        if (typeInfo == null || sideInformation == null || typeInfo.Count != sideInformation.Count)
        {
            return;
        }

        for (int i = 0; i < typeInfo.Count; i++)
        {
            int type = typeInfo[i];
            var sideInfo = sideInformation[i];
            // Only entries holding exactly one index are routed; for typeInfo [1, 0, 4] and
            // sideInformation [[7], [3, 5], [9]], 7 goes to the first output, the second entry is
            // skipped, and 9 goes to the last.
            if (sideInfo == null || sideInfo.Count == 0 || sideInfo.Count > 1)
            {
                continue;
            }

            var triangleIndex = sideInfo[0];
            // Code 0 fills the second output and code 1 the first; codes outside 0 to 4 are
            // dropped.
            switch (type)
            {
                case 0:
                    topCornersOutDirection.Add(triangleIndex);
                    break;
                case 1:
                    topCornerInDirection.Add(triangleIndex);
                    break;
                case 2:
                    bottomCornersInDirection.Add(triangleIndex);
                    break;
                case 3:
                    bottomCornersOutDirection.Add(triangleIndex);
                    break;
                case 4:
                    triangleIndicesWithSlopeLimitation.Add(triangleIndex);
                    break;
            }
        }
    }
}
