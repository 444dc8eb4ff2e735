/*
 * Reads a mesh from a tokenized stream into an IMeshBuilder. Both Read overloads lead to
 * ReadStream, which wraps the stream in a MeshDocument and passes it to ReadDocument. ReadDocument
 * checks that the vertex and face elements have rows and decides from the vertex columns whether
 * normals and colors are present. It then appends each vertex through readVertex and each face
 * through addTriangle, splitting four-index faces into two triangles. Rejected triangles are
 * reported through emitMessage, which limits messages per prefix using counts kept on the
 * instance.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using g4;
using App.Text;

namespace Annotations
{
public class MeshReader : IMeshReader
{
	// add (remove) a handler to get notified about general warnings/errors
	// We limit the number of messages of simlar-enough type, since there are
	// a lot of situations where we can get millions of warnings...
	event ParsingMessagesHandler OnParseMessage;
	/// <summary>
	/// Per-prefix message counts used by emitMessage. Nothing in this class clears them, so counts
	/// carry over between reads on the same instance.
	/// </summary>
	Dictionary<string, int> AccumMessageCounts = new Dictionary<string, int>();

	public void AddMessageHandler(ParsingMessagesHandler handler)
	{
		OnParseMessage += handler;
	}

	public void RemoveMessageHandler(ParsingMessagesHandler handler)
	{
		OnParseMessage -= handler;
	}


    public IOReadResult Read(BinaryReader reader, ReadOptions options, IMeshBuilder builder)
    {
        return ReadStream(reader.BaseStream, options, builder);
    }

    public IOReadResult Read(TextReader reader, ReadOptions options, IMeshBuilder builder)
    {
        // The text is written into memory so that the stream-based parser can read it.
        // StreamWriter encodes it as UTF-8 by default.
        MemoryStream stream = new MemoryStream();
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(reader.ReadToEnd());
        // The flush must come before rewinding, or characters still buffered in the writer would
        // be missing from the stream. The writer is not disposed, which also leaves the stream
        // open.
        writer.Flush();
        stream.Position = 0;
        return ReadStream(stream, options, builder);
    }

    public IOReadResult ReadStream(Stream stream, ReadOptions options, IMeshBuilder builder)
    {
        // tokenize input stream
        MeshDocument tokenizer = new MeshDocument(stream, false);
        return ReadDocument(tokenizer, options, builder);
    }

    IOReadResult ReadDocument(MeshDocument tokenizer, ReadOptions options, IMeshBuilder builder)
    {
        // find vertex and face elements
        Table vertexElem = tokenizer.GetElement(StringTable.CachedText14());
        Table faceElem = tokenizer.GetElement(StringTable.CachedText15());
        // If either element has zero rows, the whole read fails before anything is sent to the
        // builder.
        if (vertexElem.RowCount() == 0)
            return new IOReadResult(IOCode.GarbageDataError, StringTable.CachedText16());
        if (faceElem.RowCount() == 0)
            return new IOReadResult(IOCode.GarbageDataError, StringTable.CachedText17());

        string sNormalElemName = null;

        // check for what are probably being unified standards...
        if ( vertexElem.HasColumn(StringTable.CachedText18()) )
        {
            sNormalElemName = StringTable.CachedText19();
        }
        // When both normal columns are present, this second check wins because it runs last and
        // overwrites the name. A null name means no normals, and that alone sets bHaveN for every
        // vertex.
        if ( vertexElem.HasColumn(StringTable.CachedText20()) )
        {
            sNormalElemName = StringTable.CachedText21();
        }

        // Colors count only if all three channel columns exist, so a vertex table with two of them
        // is read without colors.
        bool bHaveVtxColors 
            = vertexElem.HasColumn(StringTable.CachedText22())
              && vertexElem.HasColumn(StringTable.CachedText23())
              && vertexElem.HasColumn(StringTable.CachedText24());
        // UV reading is never turned on here, so the builder is always told there are no UVs.
        bool bHaveVtxUVs = false;

        // MapV keeps the id the builder returns for each vertex row, in row order.
        int[] MapV = new int[vertexElem.RowCount()];

        // let builder know we are about to build a mesh
        builder.AppendNewMesh(sNormalElemName != null, bHaveVtxColors, bHaveVtxUVs, false);

        // read vertices
        for (int i = 0; i < vertexElem.RowCount(); ++i) {
            MapV[i] = readVertex(vertexElem, builder, i, sNormalElemName != null, bHaveVtxColors, bHaveVtxUVs, sNormalElemName);
        }

        // read faces
        List<List<int>> tris = new List<List<int>>();
        // Face lists are first read as unsigned indices and widened to int. If that throws, they
        // are read again as signed ints, and the read ends with an error only if both attempts
        // fail.
        try {
            List<List<uint>> triangles = tokenizer.GetIndices<uint>();   // read all faces
            for (int i = 0; i < triangles.Count; ++i) {
                tris.Add(triangles[i].Select(u => (int)u).ToList());   // promote to list of int
            }
        } catch {
            // read all faces as ints
            try {
                tris = tokenizer.GetIndices<int>();
            } catch {
                return new IOReadResult(IOCode.GarbageDataError, StringTable.CachedText25());
            }
        }

        // read vertex positions, used to split quads
        List<(double, double, double)> vertexTuples = new List<(double, double, double)>();
        // Positions are fetched even when every face is a triangle, so a failure here fails the
        // read regardless. The second attempt reads them through GetPositionsFromSingle.
        try {
            vertexTuples = tokenizer.GetPositions(StringTable.CachedText14());
        } catch {
            try {
                vertexTuples = tokenizer.GetPositionsFromSingle(StringTable.CachedText14());
            } catch {
                return new IOReadResult(IOCode.GarbageDataError, StringTable.CachedText26());
            }
        }

        foreach (List<int> hTri in tris)
        {
            // A three-index face goes straight to addTriangle, with Index3i built from the list's
            // array.
            if ( hTri.Count == 3) {
                addTriangle(builder, new TriangleRecord() { VertexIndices = new Index3i(hTri.ToArray()) });

            }
            else if (hTri.Count == 4)
            {
                // A quad is split along its shorter diagonal. For example, corners (0,0,0),
                // (2,0,0), (3,1,0) and (0,1,0) give a 0–2 diagonal of about 3.16 and a 1–3
                // diagonal of about 2.24. The else branch then emits (0,1,3) and (1,2,3). Equal
                // diagonals also take the else branch.
                var vs = hTri.Select(tt => vertexTuples[tt]).Select(p => new Vector3d(p.Item1, p.Item2, p.Item3)).ToArray();
                if ( (vs[0] - vs[2]).Length < (vs[1] - vs[3]).Length) {
                    // split [0],[1],[2] and [0],[2],[3]
                    addTriangle(builder, new TriangleRecord() { VertexIndices = new Index3i(hTri[0], hTri[1], hTri[2]) });
                    addTriangle(builder, new TriangleRecord() { VertexIndices = new Index3i(hTri[0], hTri[2], hTri[3]) });
                } else {
                    // split [0],[1],[3] and [1],[2],[3]
                    addTriangle(builder, new TriangleRecord() { VertexIndices = new Index3i(hTri[0], hTri[1], hTri[3]) });
                    addTriangle(builder, new TriangleRecord() { VertexIndices = new Index3i(hTri[1], hTri[2], hTri[3]) });
                }
            } else {
                // A face with any count other than three or four stops the read with an error.
                // Triangles already appended for earlier faces stay in the builder.
                return new IOReadResult(IOCode.GarbageDataError, StringTable.CachedText27());
            }
        }

        return new IOReadResult(IOCode.Ok, StringTable.CachedText13());
    }

    // helper function to read one vertex
    int readVertex(Table vertex, 
                    IMeshBuilder builder, 
                    int i,
                    bool bHaveN, 
                    bool bHaveC, 
                    bool bHaveUV,
                    string sNormalElemName = "n") {

        // ReadDocument passes null when no normal column was found. In that case bHaveN is also
        // false, so the fallback name is never used to look up columns on that path.
        sNormalElemName = sNormalElemName ?? StringTable.CachedText19();

        NewVertexInfo vinfo = new NewVertexInfo();
        vinfo.bHaveC = vinfo.bHaveN = vinfo.bHaveUV = false;

        // read vertex as floats, or as doubles if that fails
        try {
            // Position columns are tried as float first. If any lookup or cast throws, all three
            // are read again as double.
            vinfo.v = new Vector3d((double)vertex.GetScalarValues<float>(StringTable.CachedText28())[i],
                                    (double)vertex.GetScalarValues<float>(StringTable.CachedText29())[i],
                                    (double)vertex.GetScalarValues<float>(StringTable.CachedText30())[i]);
        } catch {
            vinfo.v = new Vector3d(vertex.GetScalarValues<double>(StringTable.CachedText28())[i],
                                    vertex.GetScalarValues<double>(StringTable.CachedText29())[i],
                                    vertex.GetScalarValues<double>(StringTable.CachedText30())[i]);
        }

        if (bHaveN) {
            vinfo.bHaveN = true;
            // Normal column names join the normal prefix with the same per-axis suffixes used for
            // positions, and they are read only as float.
            vinfo.n = new Vector3f(vertex.GetScalarValues<float>(sNormalElemName + StringTable.CachedText28())[i],
                                   vertex.GetScalarValues<float>(sNormalElemName + StringTable.CachedText29())[i],
                                   vertex.GetScalarValues<float>(sNormalElemName + StringTable.CachedText30())[i]);
        }
        if (bHaveC)
        {
            vinfo.bHaveC = true;
            // Color channels are stored as bytes and scaled to 0..1, so 255 becomes 1.0 and 128
            // about 0.502.
            vinfo.c = new Vector3f(vertex.GetScalarValues<byte>(StringTable.CachedText22())[i] / 255.0,
                                    vertex.GetScalarValues<byte>(StringTable.CachedText23())[i] / 255.0,
                                    vertex.GetScalarValues<byte>(StringTable.CachedText24())[i] / 255.0);
        }
        // Returns the id the builder assigned, which ReadDocument stores in MapV.
        return builder.AppendVertex(vinfo);
    }

    // helper function to check validity of index triplet
    int addTriangle(IMeshBuilder builder, TriangleRecord item) {
        // A triangle with any negative index is reported and skipped, and -1 is returned instead
        // of a builder id.
        if (item.VertexIndices[0] < 0 || item.VertexIndices[1] < 0 || item.VertexIndices[2] < 0) {
            emitMessage(string.Format(StringTable.CachedText31(), item.VertexIndices[0], item.VertexIndices[1], item.VertexIndices[2]));
            return -1;
        }

        return builder.AppendTriangle(item.VertexIndices[0], item.VertexIndices[1], item.VertexIndices[2]);
    }


    void emitMessage(string msg) 
    {
        // Messages are grouped by their first fifteen characters, so messages built from the same
        // format string share one count.
        string key = msg.Substring(0, 15);  // hash by prefix.
        int accum_count = (AccumMessageCounts.ContainsKey(key)) ? AccumMessageCounts[key] : 0;
        accum_count++;
        AccumMessageCounts[key] = accum_count;
        // Each key gets nine plain messages and a tenth with a suffix appended. From the eleventh
        // on, nothing is sent.
        if (accum_count > 10)
            return;
        else if ( accum_count == 10 )
            msg = msg + StringTable.CachedText32();

        // The delegate is copied to a local before the null check, so a handler removed between
        // the check and the call cannot cause a null invocation.
        ParsingMessagesHandler h = OnParseMessage;
        if (h != null)
            h(msg, null);
    }


    /// <summary>
    /// Holds per-corner vertex, normal and UV indices plus material and group ids. -1 marks an
    /// unset slot, and both constants name that value.
    /// </summary>
    internal struct TriangleRecord
    {
        public const int Unassigned = -1;
        public const int Unset = -1;

        public Index3i VertexIndices;
        public Index3i NormalIndices;
        public Index3i UvIndices;
        public int MaterialId;
        public int GroupId;

        public void Reset()
        {
            MaterialId = -1;
            GroupId = -1;
            VertexIndices = NormalIndices = UvIndices = new Index3i(-1, -1, -1);
        }

        /// <summary>
        /// A normal or UV index of -1 leaves that slot as it was rather than writing -1 into it.
        /// </summary>
        public void SetIndex(int j, int vi, int ni = -1, int ui = -1)
        {
            VertexIndices[j] = vi;
            if (ni != -1)
                NormalIndices[j] = ni;
            if (ui != -1)
                UvIndices[j] = ui;
        }

        public void CopyIndex(int from, int to)
        {
            VertexIndices[to] = VertexIndices[from];
            NormalIndices[to] = NormalIndices[from];
            UvIndices[to] = UvIndices[from];
        }

        /// <summary>
        /// True when any corner has a set normal or UV index that differs from its vertex index.
        /// For example, NormalIndices (4,-1,-1) against VertexIndices (5,6,7) returns true at
        /// corner 0.
        /// </summary>
        public bool HasInconsistentIndex()
        {
            for (int j = 0; j < 3; j++) {
                if (NormalIndices[j] != -1 && NormalIndices[j] != VertexIndices[j])
                    return true;
                if (UvIndices[j] != -1 && UvIndices[j] != VertexIndices[j])
                    return true;
            }
            return false;
        }
    }

}
}
