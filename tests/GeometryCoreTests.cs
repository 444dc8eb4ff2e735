/*
 * Exercises the mesh core on small hand-built meshes: a tetrahedron that can be shifted along x, a
 * 2 x 2 grid in z = 0, and two disjoint tetrahedra combined into one mesh. The tests split meshes
 * into connected parts and solve vertex weights from a per-triangle field. They also cover
 * welding, file round trips for three extensions and refusal of others, document and record
 * conversions, curve projection and offsetting, direction flipping, and count checks in the scaler
 * and sampler. Tests that write files use a fresh temp path on each call and delete it in a
 * finally block, so a failing assertion still removes the file.
 */
using Annotations;
using App.Meshing;
using g4;
using Xunit;

namespace Security.Tests;

public class GeometryCoreTests
{
    /// <summary>
    /// Places four vertices at x, one unit further along x, and one unit up in y and in z, then
    /// joins them with four consistently wound triangles into one closed shell. The argument only
    /// translates the shape, so two calls with far-apart x give disjoint copies.
    /// </summary>
    private static DMesh3 Tetrahedron(double x)
    {
        var mesh = new DMesh3();
        mesh.AppendVertex(new Vector3d(x, 0, 0));
        mesh.AppendVertex(new Vector3d(x + 1, 0, 0));
        mesh.AppendVertex(new Vector3d(x, 1, 0));
        mesh.AppendVertex(new Vector3d(x, 0, 1));
        mesh.AppendTriangle(0, 2, 1);
        mesh.AppendTriangle(0, 1, 3);
        mesh.AppendTriangle(1, 2, 3);
        mesh.AppendTriangle(2, 0, 3);
        return mesh;
    }

    // a 2 x 2 grid of squares in the plane z = 0, two triangles each
    private static DMesh3 Plane()
    {
        var mesh = new DMesh3();
        // Vertices are added row by row, so vertex (i, j) gets id j * 3 + i and sits at (i, j, 0),
        // nine vertices in all.
        for (int j = 0; j <= 2; j++)
            for (int i = 0; i <= 2; i++)
                mesh.AppendVertex(new Vector3d(i, j, 0));
        for (int j = 0; j < 2; j++)
            for (int i = 0; i < 2; i++)
            {
                // a is the lower-left corner of square (i, j): a + 1 lies to its right, a + 3
                // above it and a + 4 diagonally opposite, so both triangles share the diagonal a
                // to a + 4. For i = 1, j = 0 this gives a = 1 and the triangles (1, 2, 5) and (1,
                // 5, 4).
                int a = j * 3 + i;
                mesh.AppendTriangle(a, a + 1, a + 4);
                mesh.AppendTriangle(a, a + 4, a + 3);
            }
        return mesh;
    }

    /// <summary>
    /// Appends a second tetrahedron at x = 5 after the one at x = 0, offsetting its triangle
    /// indices by the first mesh's vertex count. The result is one mesh with two unconnected closed
    /// shells of four triangles each.
    /// </summary>
    private static DMesh3 TwoShells()
    {
        var mesh = Tetrahedron(0);
        var other = Tetrahedron(5);
        // Read before any vertex is copied, so first is 4, the id the first copied vertex receives
        // after the ids 0..3 of the fresh tetrahedron.
        int first = mesh.VertexCount;
        foreach (int vid in other.VertexIndices()) mesh.AppendVertex(other.GetVertex(vid));
        foreach (int tid in other.TriangleIndices())
        {
            Index3i t = other.GetTriangle(tid);
            mesh.AppendTriangle(t.a + first, t.b + first, t.c + first);
        }
        return mesh;
    }

    [Fact]
    public void MeshSplitsIntoItsShells()
    {
        // No cut edges are given, so the two parts expected here can only come from the two
        // unconnected shells.
        List<DMesh3> parts = MeshSplitter.SplitIntoConnectedMeshes(TwoShells(), new List<int>());

        Assert.Equal(2, parts.Count);
        Assert.All(parts, part => Assert.Equal(4, part.TriangleCount));
    }

    // the native core fits the vertex values whose gradient is the triangles' field: here f = x
    [Fact]
    public void MeshWeightsAreSolvedFromTheField()
    {
        DMesh3 plane = Plane();
        var field = Enumerable.Repeat(new Vector3d(1, 0, 0), plane.TriangleCount).ToList();
        var initial = Enumerable.Repeat(0.0, plane.VertexCount).ToList();

        // The function x has gradient (1, 0, 0) on every triangle and is 0 at vertex 0, the
        // origin, which is the one index passed in the list. The expected weights are therefore
        // the vertex x coordinates, and every per-triangle misfit is expected to be 0.
        var (_, weights, misfits, _) = new MeshWeightSolver().SolveWeights(plane, field, initial, new List<int> { 0 }, 1000, 1e-12, new List<double>(), false);

        Assert.All(plane.VertexIndices(), vid => Assert.Equal(plane.GetVertex(vid).x, weights[vid], 6));
        Assert.All(misfits, misfit => Assert.Equal(0, misfit, 6));
    }

    [Fact]
    public void CutEdgesSeparateTheTrianglesBesideThem()
    {
        DMesh3 plane = Plane();
        // the edges of the middle column x = 1 cut the grid into its left and right halves
        var cut = plane.EdgeIndices().Where(eid =>
        {
            // An edge is cut only when both of its ends lie on x = 1, which picks the two vertical
            // edges (1,0)-(1,1) and (1,1)-(1,2). The diagonals and horizontal edges that touch x =
            // 1 have one end elsewhere and stay. Exact == is sound here because every coordinate
            // is a whole number.
            Index2i v = plane.GetEdgeV(eid);
            return plane.GetVertex(v.a).x == 1 && plane.GetVertex(v.b).x == 1;
        }).ToList();

        List<DMesh3> parts = MeshSplitter.SplitIntoConnectedMeshes(plane, cut);

        // Each half holds two squares, so four triangles.
        Assert.Equal(2, parts.Count);
        Assert.All(parts, part => Assert.Equal(4, part.TriangleCount));
    }

    [Fact]
    public void ShellClassifierKeepsOpenShellsApartFromClosedOnes()
    {
        DMesh3 mesh = TwoShells();
        // One lone triangle far from both tetrahedra adds a third component, an open one, beside
        // the two closed shells.
        int first = mesh.AppendVertex(new Vector3d(20, 0, 0));
        mesh.AppendVertex(new Vector3d(21, 0, 0));
        mesh.AppendVertex(new Vector3d(20, 1, 0));
        mesh.AppendTriangle(first, first + 1, first + 2);
        // With KeepSeparateShells set, the two closed tetrahedra are expected as two entries.
        var classifier = new MeshSplitter.MeshShellClassifier(mesh) { KeepSeparateShells = true };

        classifier.Classify(false);

        Assert.Equal(2, classifier.ClosedShells.Count);
        Assert.Single(classifier.OpenShells);
    }

    [Fact]
    public void ExactWeldJoinsCoincidentVertices()
    {
        // Vertices 3 and 5 repeat the positions of vertices 1 and 2, so the triangles meet only by
        // position. Merging those two pairs leaves 6 - 2 = 4 vertices, while both triangles are
        // kept.
        var mesh = new DMesh3();
        mesh.AppendVertex(new Vector3d(0, 0, 0));
        mesh.AppendVertex(new Vector3d(1, 0, 0));
        mesh.AppendVertex(new Vector3d(0, 1, 0));
        mesh.AppendVertex(new Vector3d(1, 0, 0));
        mesh.AppendVertex(new Vector3d(1, 1, 0));
        mesh.AppendVertex(new Vector3d(0, 1, 0));
        mesh.AppendTriangle(0, 1, 2);
        mesh.AppendTriangle(3, 4, 5);

        DMesh3 welded = MeshSplitter.VertexWelder.WeldVerticesWithMode(mesh, MeshSplitter.VertexWelder.WeldMode.Exact);

        Assert.Equal(4, welded.VertexCount);
        Assert.Equal(2, welded.TriangleCount);
    }

    [Theory]
    [InlineData(".obj")]
    [InlineData(".off")]
    [InlineData(".mesh")]
    public void MeshFileReadsBackTheSame(string extension)
    {
        string path = TempFile(extension);
        DMesh3 mesh = Tetrahedron(2);
        // Only .mesh files also carry vertex colours. Every vertex gets (0.25, 0.5, 1) and vertex
        // 3 is set to red, so the compared colour buffer is not uniform.
        if (extension == ".mesh")
        {
            mesh.EnableVertexColors(new Vector3f(0.25f, 0.5f, 1));
            mesh.SetVertexColor(3, new Vector3f(1, 0, 0));
        }
        try
        {
            GeometryFileIO.SaveMesh(mesh, path);

            DMesh3 read = GeometryFileIO.LoadMesh(path);
            AssertSameTriangles(mesh, read);
            if (extension == ".mesh")
            {
                // ColorsBuffer? gives null when the read mesh has no colours, which makes the
                // equality fail rather than throw.
                Assert.Equal(mesh.ColorsBuffer.ToArray(), read.ColorsBuffer?.ToArray());
                // under glTF's vertex colour attribute, where other loaders look for them
                using var file = File.OpenRead(path);
                // The saved .mesh file opens directly as binary glTF, with one logical mesh and
                // one primitive.
                Assert.NotNull(SharpGLTF.Schema2.ModelRoot.ReadGLB(file).LogicalMeshes[0].Primitives[0].GetVertexAccessor("COLOR_0"));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AMeshFileWithTwoMeshesIsNotReadAsOne()
    {
        string path = TempFile(".mesh");
        try
        {
            // Two meshes are written straight through the glTF writer, bypassing SaveMesh, to
            // build a file that LoadMesh must reject. The exception message is expected to contain
            // the number of meshes found.
            using (var writer = new BinaryWriter(File.Create(path)))
                new GltfMeshWriter().Write(writer, new List<WriteMesh> { new(Tetrahedron(1)), new(Tetrahedron(2)) }, new WriteOptions());

            Assert.Contains("found 2", Assert.Throws<Exception>(() => GeometryFileIO.LoadMesh(path)).Message);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(Mode.Zero)]
    [InlineData(Mode.One)]
    [InlineData(Mode.Two)]
    public void MeshDocumentReadsBackItsModeCommentsAndObjectInfos(Mode mode)
    {
        var document = new MeshDocument();
        document.Comments().Add("first comment");
        document.ObjInfos().Add("info 1");
        document.SetPositions([(0, 0, 0), (1, 0, 0), (0, 1, 0.5)]);
        document.SetIndices(new List<List<int>> { new() { 0, 1, 2 } });
        var stream = new MemoryStream();
        // The same document is saved once for each Mode value and must read back identically.
        document.Save(stream, mode);

        // Save leaves the stream at its end, so it is rewound before the reading constructor gets
        // it.
        stream.Position = 0;
        var read = new MeshDocument(stream);

        Assert.Equal(["first comment"], read.Comments());
        Assert.Equal(["info 1"], read.ObjInfos());
        // Positions are fetched with the same StringTable argument on both sides, so only their
        // agreement is checked.
        Assert.Equal(document.GetPositions(App.Text.StringTable.CachedText14()), read.GetPositions(App.Text.StringTable.CachedText14()));
        Assert.Equal([0, 1, 2], Assert.Single(read.GetIndices<int>()));
    }

    /// <summary>
    /// The GUID in "N" format, 32 hex digits without dashes, gives every call its own file name.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "geometry-core-" + Guid.NewGuid().ToString("N") + extension);

    private static void AssertSameTriangles(DMesh3 expected, DMesh3 actual)
    {
        Assert.Equal(expected.TriangleCount, actual.TriangleCount);
        Assert.Equal(Corners(expected), Corners(actual));
    }

    /// <summary>
    /// Flattens every triangle into its three corner positions, rounds them to 5 decimals so tiny
    /// differences from writing and reading don't count, and sorts the tuples. The comparison
    /// therefore ignores triangle order, grouping, winding and vertex ids, but not which positions
    /// occur or how often.
    /// </summary>
    private static List<(double, double, double)> Corners(DMesh3 mesh) => mesh.TriangleIndices()
        .SelectMany(tid =>
        {
            Index3i t = mesh.GetTriangle(tid);
            return new[] { mesh.GetVertex(t.a), mesh.GetVertex(t.b), mesh.GetVertex(t.c) };
        })
        .Select(v => (Math.Round(v.x, 5), Math.Round(v.y, 5), Math.Round(v.z, 5)))
        .Order().ToList();

    [Fact]
    public void MeshFileOfAnotherTypeIsRefused()
    {
        // The .ply file never exists, yet loading must throw NotSupportedException rather than a
        // file error. So the extension decides the outcome before any file is read.
        Assert.Throws<NotSupportedException>(() => GeometryFileIO.SaveMesh(Tetrahedron(0), Path.Combine(Path.GetTempPath(), "mesh.ply")));
        Assert.Throws<NotSupportedException>(() => GeometryFileIO.LoadMesh(Path.Combine(Path.GetTempPath(), "mesh.ply")));
    }

    [Fact]
    public void PolylineFileReadsBackTheSame()
    {
        string path = TempFile(".json");
        // The third vertex has negative and fractional coordinates, and the vertices are later
        // compared exactly, so JSON must reproduce each double unchanged.
        var polyline = new PolyLine3d(new[] { new Vector3d(0, 0, 0), new Vector3d(1, 2, 3), new Vector3d(-1, 0.5, 2) });
        try
        {
            GeometryFileIO.SavePolyLineJson(polyline, path);
            List<PolyLine3d> read = GeometryFileIO.LoadPolyLines(path);

            Assert.Single(read);
            Assert.Equal(polyline.Vertices, read[0].Vertices);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void PolylineSetRecordReadsBackTheSame()
    {
        var set = new MeshModel.PolyLineSet
        {
            Polylines = new List<PolyLine3d> { new(new[] { new Vector3d(0, 0, 0), new Vector3d(0, 0, 1) }) },
            Outline = new PolyLine3d(new[] { new Vector3d(0, 0, 0), new Vector3d(1, 0, 0.5), new Vector3d(1, 1, 1) }),
            Values1 = new List<double> { 1 },
            Values13 = new List<double> { 13 },
            Values19 = new List<double> { 19 },
            VertexFactors = new List<double> { 2, 2, 2 },
            Scale = 0.5,
        };

        // Converts to the data model and back, using only the single element of the converted
        // list.
        MeshModel.PolyLineSet read = MeshConverter.ToModel(MeshConverter.ToDataModels(new List<MeshModel.PolyLineSet> { set })[0]);

        Assert.Equal(set.Outline.Vertices, read.Outline.Vertices);
        Assert.Equal(set.Polylines[0].Vertices, read.Polylines[0].Vertices);
        Assert.Equal(set.Values1, read.Values1);
        Assert.Equal(set.Values13, read.Values13);
        Assert.Equal(set.Values19, read.Values19);
        Assert.Equal(set.VertexFactors, read.VertexFactors);
        Assert.Equal(0.5, read.Scale);
    }

    [Fact]
    public void SessionRecordReadsBackTheSame()
    {
        var grid = new TraceData.Grid
        {
            Faces = new List<List<int>> { new() { 0, 1, 2 } },
            Edges = new List<List<int>> { new() { 3 }, new() { 1 } },
            Vertices = new List<int> { 1, 4 },
            Flags = new List<bool> { true, false },
            Loops = new List<List<int>> { new() { 0, 2 }, new() },
            Count = 2,
            Ranges = Enumerable.Range(0, 4).Select(i => new TraceData.Range { Minimum = i, Maximum = 2, Average = 3 }).ToList(), // one direction a triangle
            Offsets = new List<double> { 0.5 },
            Lower = 5,
            Upper = 30,
        };

        // The weights list has one entry per tetrahedron vertex, and session.Weights must hold it
        // unchanged.
        MeshModel.MeshSession session = MeshConverter.FromMeshFull(Tetrahedron(0), Quaterniond.Identity, new List<double> { 1, 1, 1, 1 }, null, null, null, null, grid);
        TraceData.Grid read = MeshConverter.ToDataSettings(session);

        Assert.Equal(new List<double> { 1, 1, 1, 1 }, session.Weights);
        Assert.Equal(grid.Faces, read.Faces);
        Assert.Equal(grid.Edges, read.Edges);
        Assert.Equal(grid.Vertices, read.Vertices);
        Assert.Equal(grid.Flags, read.Flags);
        Assert.Equal(grid.Loops, read.Loops);
        Assert.Equal(2, read.Count);
        // Ranges are compared field by field as tuples of minimum, maximum and average.
        Assert.Equal(grid.Ranges.Select(r => (r.Minimum, r.Maximum, r.Average)), read.Ranges.Select(r => (r.Minimum, r.Maximum, r.Average)));
        Assert.Equal(grid.Offsets, read.Offsets);
        Assert.Equal((5.0, 30.0), (read.Lower, read.Upper));
        // the seeds are split by kind: kind 1 into Order, kind 4 into Ranks
        Assert.Equal(new List<int> { 3 }, read.Order);
        Assert.Equal(new List<int> { 1 }, read.Ranks);
    }

    [Fact]
    public void CurvesAreProjectedOntoTheMesh()
    {
        var curve = new DCurve3();
        // The curve runs at height 0.3 above the grid, within the size of 1 given in the list.
        curve.AppendVertex(new Vector3d(0.2, 0.5, 0.3));
        curve.AppendVertex(new Vector3d(1.8, 0.5, 0.3));

        var (_, polylines) = new PolyLineConverter().ConvertCurves(Plane(), new List<DCurve3> { curve }, new List<double> { 1 });

        Assert.Single(polylines);
        Assert.True(polylines[0].VertexCount >= 2);
        // Every projected point lies on z = 0, while the ends keep their x values of 0.2 and 1.8
        // to 9 decimals.
        Assert.All(polylines[0].Vertices, v => Assert.Equal(0, v.z, 9));
        Assert.Equal(0.2, polylines[0].Start.x, 9);
        Assert.Equal(1.8, polylines[0].End.x, 9);
    }

    [Fact]
    public void CurvesBeyondTheSearchSizeAreDropped()
    {
        var curve = new DCurve3();
        // The same curve raised to z = 3, three times the size of 1, so nothing is projected and
        // no polyline is returned.
        curve.AppendVertex(new Vector3d(0.2, 0.5, 3));
        curve.AppendVertex(new Vector3d(1.8, 0.5, 3));

        var (_, polylines) = new PolyLineConverter().ConvertCurves(Plane(), new List<DCurve3> { curve }, new List<double> { 1 });

        Assert.Empty(polylines);
    }

    [Fact]
    public void OffsetCurvesGiveRingsBelowTheStrip()
    {
        // A closed 10 x 10 square at z = 5, with its first point repeated at the end.
        var square = new PolyLine3d(new[] { new Vector3d(0, 0, 5), new Vector3d(10, 0, 5), new Vector3d(10, 10, 5), new Vector3d(0, 10, 5), new Vector3d(0, 0, 5) });

        List<PolyLine3d> rings = new OffsetPolyLines().OffsetCurves(new List<PolyLine3d> { square }, 2, 10);

        Assert.True(rings.Count > 1);
        // Every vertex of every ring lies strictly below z = 5.
        Assert.All(rings, ring => Assert.All(ring.Vertices, v => Assert.True(v.z < 5)));
    }

    [Fact]
    public void FacesWhoseDirectionPointsDownAreFoundAndFlipped()
    {
        DMesh3 plane = Plane();
        // Every triangle gets a direction with negative z except triangle 0, whose (0, 1, 0) has
        // none. The aligned list is expected to be triangles 1..7 of the eight. Negating only
        // those turns (0, 0.2, -1) into (0, -0.2, 1) and leaves triangle 0 as given.
        var directions = Enumerable.Repeat(new Vector3d(0, 0.2, -1), plane.TriangleCount).ToList();
        directions[0] = new Vector3d(0, 1, 0);

        List<int> aligned = ToolpathBuilder2.FindAlignedTriangles(plane, directions);
        List<Vector3d> flipped = ToolpathBuilder2.NegateVectors(directions, aligned);

        Assert.Equal(Enumerable.Range(1, plane.TriangleCount - 1), aligned);
        Assert.Equal(new Vector3d(0, 1, 0), flipped[0]);
        Assert.Equal(new Vector3d(0, -0.2, 1), flipped[1]);
    }

    [Fact]
    public void ScalingRefusesDirectionsOfTheWrongCount()
    {
        // One direction for an eight-triangle grid is a count mismatch. It is reported as a
        // message with an empty result, not as an exception.
        var (message, scaled) = new VectorScaler().ScaleVectors(Plane(), new List<Vector3d> { new(1, 0, 0) }, new List<double>());

        Assert.NotEmpty(message);
        Assert.Empty(scaled);
    }

    [Fact]
    public void SamplingRefusesScalarsOfTheWrongCount()
    {
        // One scalar for nine vertices is a count mismatch, giving a count of 0 and no levels.
        var (_, count, levels) = new MeshSampler().SampleMesh(Plane(), new List<double> { 1 }, new List<double>(), 1);

        Assert.Equal(0, count);
        Assert.Empty(levels);
    }
}
