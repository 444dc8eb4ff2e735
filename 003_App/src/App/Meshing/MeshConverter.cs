using System.Collections.Generic;
using System.Linq;

using g4;

namespace App.Meshing;

public static class MeshConverter
{
    public static MeshModel.MeshSession FromMesh(DMesh3 mesh, Quaterniond globalOrientation)
    {
        g4.MeshTransforms.Rotate(mesh, Vector3d.Zero, globalOrientation);
        MeshModel.MeshSession meshInfo = new MeshModel.MeshSession();
        meshInfo.Mesh = mesh;
        meshInfo.A(globalOrientation);
        return meshInfo;
    }

    public static MeshModel.MeshSession FromMeshWithValues(
        DMesh3 mesh,
        Quaterniond globalOrientation,
        List<double> volumeFractions
    )
    {
        var meshInfo = FromMesh(mesh, globalOrientation);
        meshInfo.A(volumeFractions);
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
        meshInfo.D(trashBeamWidths is { } && trashBeamWidths.Any<double>() ? trashBeamWidths : meshInfo.p());
        meshInfo.d(trashBeamHeights is { } && trashBeamHeights.Any<double>() ? trashBeamHeights : meshInfo.Q());
        meshInfo.E(trashVertexBeamWidths is { } && trashVertexBeamWidths.Any<double>() ? trashVertexBeamWidths : meshInfo.q());
        meshInfo.e(trashVertexBeamHeights is { } && trashVertexBeamHeights.Any<double>() ? trashVertexBeamHeights : meshInfo.R());
        meshInfo.A(meshInfoHolder.Faces);
        meshInfo.d(meshInfoHolder.Edges);
        meshInfo.D(meshInfoHolder.Vertices);
        meshInfo.A(meshInfoHolder.Flags);
        meshInfo.D(meshInfoHolder.Loops);
        meshInfo.A(meshInfoHolder.Count);
        meshInfo.vi(ToRVectors(meshInfoHolder.Ranges));
        meshInfo.G(meshInfoHolder.Offsets);
        meshInfo.vi(meshInfoHolder.Lower);
        meshInfo.B(meshInfoHolder.Upper);
        return meshInfo;
    }

    public static List<MeshModel.PolyLineSet> ToModels(List<TraceData.Model2> meshInfoParts)
    {
        return Enumerable.ToList<MeshModel.PolyLineSet>(Enumerable.Select<TraceData.Model2, MeshModel.PolyLineSet>((IEnumerable<TraceData.Model2>)meshInfoParts, ToModel));
    }

    public static MeshModel.PolyLineSet ToModel(TraceData.Model2 meshInfoPart)
    {
        var meshInfo = new MeshModel.PolyLineSet();
        meshInfo.Polylines = ToPolyLines(meshInfoPart.Layers);
        meshInfo.Outline = ToPolyLine(meshInfoPart.ActiveLayer);
        meshInfo.A(meshInfoPart.Heights);
        meshInfo.C(meshInfoPart.Widths);
        meshInfo.c(meshInfoPart.Depths);
        meshInfo.D(meshInfoPart.Offsets);
        meshInfo.d(meshInfoPart.Normals);
        meshInfo.E(meshInfoPart.Tangents);
        meshInfo.e(meshInfoPart.Samples);
        meshInfo.F(meshInfoPart.Ranges);
        meshInfo.f(meshInfoPart.Ids);
        meshInfo.G(meshInfoPart.Labels);
        meshInfo.H(meshInfoPart.Lows);
        meshInfo.h(meshInfoPart.Highs);
        meshInfo.I(meshInfoPart.Starts);
        meshInfo.i(meshInfoPart.Ends);
        meshInfo.J(meshInfoPart.Mids);
        meshInfo.j(meshInfoPart.Spans);
        meshInfo.a(meshInfoPart.Scale);
        meshInfo.K(meshInfoPart.Extras);
        return meshInfo;
    }

    public static MeshModel.Options CreateFlags(double length, bool useStrongLimitsForBorders, bool adjustUnderSide, bool printOnlySurface)
    {
        return new MeshModel.Options()
        {
            iG = length, ie = useStrongLimitsForBorders, iF = adjustUnderSide, ij = printOnlySurface,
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
        var fusionManufacturingSettings = new MeshModel.Tuning(true);
        fusionManufacturingSettings.E(nozzleDiameter);
        fusionManufacturingSettings.A(underhangPenalty);
        fusionManufacturingSettings.a(maximumSlopeAcceptanceInDegrees);
        fusionManufacturingSettings.B(maximumStairAcceptanceInMm);
        fusionManufacturingSettings.b(initialPlateIndent);
        fusionManufacturingSettings.C(initialPlateHeight);
        fusionManufacturingSettings.vl(beamWidthModifiers);
        return fusionManufacturingSettings;
    }

    private static List<PolyLine3d> ToPolyLines(ICollection<TraceData.Layer> paths)
    {
        return Enumerable.ToList<PolyLine3d>(Enumerable.Select<TraceData.Layer, PolyLine3d>((IEnumerable<TraceData.Layer>)paths, ToPolyLine));
    }

    private static PolyLine3d ToPolyLine(TraceData.Layer path)
    {
        return GeometryExtensions.FromVertexSources(ToVectors(path.GetChannels()));
    }

    private static List<Vector3d> ToVectors(ICollection<TraceData.Scale3> vertices)
    {
        return Enumerable.ToList<Vector3d>(Enumerable.Select<TraceData.Scale3, Vector3d>((IEnumerable<TraceData.Scale3>)vertices, ToVector));
    }

    private static List<Vector3d> ToRVectors(ICollection<TraceData.Range> vertices)
    {
        return Enumerable.ToList<Vector3d>(Enumerable.Select<TraceData.Range, Vector3d>((IEnumerable<TraceData.Range>)vertices, ToRVector));
    }

    private static Vector3d ToVector(TraceData.Scale3 vertex)
    {
        return new Vector3d(vertex.GetScaleX(), vertex.GetScaleY(), vertex.GetScaleZ());
    }

    private static Vector3d ToRVector(TraceData.Range vertex)
    {
        return new Vector3d(vertex.Minimum, vertex.Maximum, vertex.Average);
    }

    public static TraceData.Grid ToDataSettings(MeshModel.MeshSession meshInfo)
    {
        List<int> index1;
        List<int> index2;
        List<int> triangleIndicesWithUnderhang;
        List<int> triangleIndicesWithStair;
        List<int> triangleIndicesWithSlopeLimitation;
        PartitionIndices(meshInfo.U(), meshInfo.W(), out index1, out index2, out triangleIndicesWithUnderhang, out triangleIndicesWithStair, out triangleIndicesWithSlopeLimitation);
        List<double> volumeFractions = IsoCurveBuilder.ComputeLevelValues(meshInfo);
        return new TraceData.Grid()
        {
            Faces = meshInfo.Loops,
            Edges = meshInfo.W(),
            Vertices = meshInfo.U(),
            Flags = meshInfo.x(),
            Loops = meshInfo.v(),
            Count = meshInfo.Mode,
            Ids = index2,
            Order = index1,
            Ranks = triangleIndicesWithSlopeLimitation,
            Ranges = ToDataRVectors(meshInfo.J()),
            Weights = volumeFractions,
            Offsets = meshInfo.s(),
            Lower = meshInfo.MinRadius,
            Upper = meshInfo.MaxRadius,
        };
    }

    public static List<TraceData.Model2> ToDataModels(List<MeshModel.PolyLineSet> list)
    {
        List<TraceData.Model2> meshInfoParts = new List<TraceData.Model2>();
        foreach (var meshInfo in list)
        {
            TraceData.Model2 meshInfoPart = new TraceData.Model2()
            {
                Layers = ToDataPolyLines(meshInfo.Polylines), ActiveLayer = ToDataPolyLine(meshInfo.Outline), Heights = meshInfo.b(), Widths = meshInfo.d(), Depths = meshInfo.E(), Offsets = meshInfo.e(), Normals = meshInfo.F(), Tangents = meshInfo.f(), Samples = meshInfo.G(), Ranges = meshInfo.g(), Ids = meshInfo.H(), Labels = meshInfo.h(), Weights = meshInfo.I(), Threshold = meshInfo.i(), Lows = meshInfo.J(), Highs = meshInfo.j(), Starts = meshInfo.K(), Ends = meshInfo.k(), Mids = meshInfo.L(), Spans = meshInfo.l(), Scale = meshInfo.M(), Extras = meshInfo.m(),
            };
            meshInfoParts.Add(meshInfoPart);
        }

        return meshInfoParts;
    }

    public static TraceData.Tile CloneSettings(TraceData.Tile meshInfo)
    {
        return new TraceData.Tile()
        {
            Label = meshInfo.Label, Span = meshInfo.Span, Values = meshInfo.Values,
        };
    }

    private static List<TraceData.Layer> ToDataPolyLines(ICollection<PolyLine3d> paths)
    {
        return Enumerable.ToList<TraceData.Layer>(Enumerable.Select<PolyLine3d, TraceData.Layer>((IEnumerable<PolyLine3d>)paths, ToDataPolyLine));
    }

    private static TraceData.Layer ToDataPolyLine(PolyLine3d line)
    {
        TraceData.Layer meshPath = new TraceData.Layer();
        meshPath.SetChannels(ToDataVectors(line.Vertices));
        meshPath.SetIsLocked(GeometryExtensions.IsClosed(line, 0.0001));
        meshPath.SetIsHidden(GeometryExtensions.HasNoRepeatedVertices(line));
        return meshPath;
    }

    private static List<TraceData.Scale3> ToDataVectors(ICollection<Vector3d> vector3d)
    {
        return Enumerable.ToList<TraceData.Scale3>(Enumerable.Select<Vector3d, TraceData.Scale3>((IEnumerable<Vector3d>)vector3d, ToDataVector));
    }

    private static TraceData.Scale3 ToDataVector(Vector3d vector3d)
    {
        TraceData.Scale3 vertex = new TraceData.Scale3();
        vertex.SetScaleX(vector3d.x);
        vertex.SetScaleY(vector3d.y);
        vertex.SetScaleZ(vector3d.z);
        return vertex;
    }

    private static List<TraceData.Range> ToDataRVectors(ICollection<Vector3d> vector3d)
    {
        return Enumerable.ToList<TraceData.Range>(Enumerable.Select<Vector3d, TraceData.Range>((IEnumerable<Vector3d>)vector3d, ToDataRVector));
    }

    private static TraceData.Range ToDataRVector(Vector3d vector3d)
    {
        return new TraceData.Range() { Minimum = vector3d.x, Maximum = vector3d.y, Average = vector3d.z };
    }

    public static List<double> ComputeNormalizedValues(MeshModel.MeshSession meshInfo)
    {
        var volumeFractions = new List<double>();
        var vertices = meshInfo.J();
        if (vertices == null || vertices.Count == 0)
        {
            vertices = meshInfo.Normals;
            if (vertices == null || vertices.Count == 0)
            {
                return volumeFractions;
            }
        }

        var heights = MeshSolver.ClassifyMeshRegions(meshInfo.Mesh, vertices, true).Item1;
        double range = heights.Max() - heights.Min();
        volumeFractions = CurveLib.NormalizeMinMax(0.0, range, heights);
        return volumeFractions;
    }

    public static void PartitionIndices(
        List<int> typeInfo, List<List<int>> sideInformation, out List<int> topCornerInDirection,
        out List<int> topCornersOutDirection, out List<int> bottomCornersInDirection,
        out List<int> bottomCornersOutDirection, out List<int> triangleIndicesWithSlopeLimitation)
    {
        topCornerInDirection = new List<int>();
        topCornersOutDirection = new List<int>();
        bottomCornersInDirection = new List<int>();
        bottomCornersOutDirection = new List<int>();
        triangleIndicesWithSlopeLimitation = new List<int>();
        if (typeInfo == null || sideInformation == null || typeInfo.Count != sideInformation.Count)
        {
            return;
        }

        for (int i = 0; i < typeInfo.Count; i++)
        {
            int type = typeInfo[i];
            var sideInfo = sideInformation[i];
            if (sideInfo == null || sideInfo.Count == 0 || sideInfo.Count > 1)
            {
                continue;
            }

            var triangleIndex = sideInfo[0];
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
