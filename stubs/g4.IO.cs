// Small working replacement for the g4 geometry library, which no registry serves (see g4.cs).
// This file: mesh file input and output: the reader and writer interfaces, the builder a reader fills, and the
// standard reader and writer, which handle OBJ and STL files themselves and pass other formats to added handlers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace g4
{
    /// <summary>
    /// Saves a DMesh3 and loads mesh files into whatever IMeshBuilder the reader's MeshBuilder
    /// holds, so that property must be set before Read is called. Both sides pick the format from
    /// the lower-cased file extension. The reader first asks each added handler, in the order they
    /// were added, and the first whose extensions match reads the file itself. Otherwise, when
    /// built-in formats are on, it parses OBJ or STL into a new DMesh3 that always carries vertex
    /// normals, then passes that mesh to the builder once. Parse errors, bad indices and file
    /// access errors come back as IOCode values rather than exceptions.
    /// </summary>
    public enum IOCode { Ok, FileAccessError, UnknownFormatError, FormatNotSupportedError, FileParsingError, GarbageDataError }

    public struct IOWriteResult
    {
        public IOCode code;
        public string message;

        public IOWriteResult(IOCode code, string message) { this.code = code; this.message = message; }
    }

    public struct IOReadResult
    {
        public IOCode code;
        public string message;

        public IOReadResult(IOCode code, string message) { this.code = code; this.message = message; }
    }

    public delegate void ParsingMessagesHandler(string message, object extraData);

    public class ReadOptions
    {
        public static readonly ReadOptions Defaults = new();
    }

    /// <summary>Where a reader puts what it reads: one or more meshes, their vertices, triangles and metadata.</summary>
    public interface IMeshBuilder
    {
        int AppendNewMesh(bool normals, bool colors, bool uvs, bool groups);
        int AppendNewMesh(DMesh3 mesh);
        int AppendVertex(NewVertexInfo info);
        int AppendTriangle(int a, int b, int c);
        void AppendMetaData(string key, object data);
    }

    public class DMesh3Builder : IMeshBuilder
    {
        public List<DMesh3> Meshes { get; } = new();

        private DMesh3 Current => Meshes[Meshes.Count - 1];

        public int AppendNewMesh(bool normals, bool colors, bool uvs, bool groups)
        {
            Meshes.Add(new DMesh3(normals, colors, uvs, groups));
            return Meshes.Count - 1;
        }

        public int AppendNewMesh(DMesh3 mesh)
        {
            Meshes.Add(mesh);
            return Meshes.Count - 1;
        }

        public int AppendVertex(NewVertexInfo info) => Current.AppendVertex(info);

        public int AppendTriangle(int a, int b, int c) => Current.AppendTriangle(a, b, c);

        public void AppendMetaData(string key, object data) => Current.AttachMetadata(key, data);
    }

    public interface IMeshReader
    {
        IOReadResult Read(BinaryReader reader, ReadOptions options, IMeshBuilder builder);

        IOReadResult Read(TextReader reader, ReadOptions options, IMeshBuilder builder);
    }

    public interface MeshFormatReader
    {
        List<string> SupportedExtensions { get; }

        IOReadResult ReadFile(string filename, IMeshBuilder builder, ReadOptions options, ParsingMessagesHandler messages);
    }

    public class WriteOptions
    {
        public bool bPerVertexNormals;
        public bool bPerVertexColors;
        public bool bPerVertexUVs;
        public Action<int, int> ProgressFunc;
    }

    public struct WriteMesh
    {
        public IMesh Mesh;
        public string Name;
        public object UVs;

        public WriteMesh(IMesh mesh, string name = "") { Mesh = mesh; Name = name; UVs = null; }
    }

    public interface IMeshWriter
    {
        IOWriteResult Write(BinaryWriter writer, List<WriteMesh> meshes, WriteOptions options);

        IOWriteResult Write(TextWriter writer, List<WriteMesh> meshes, WriteOptions options);
    }

    /// <summary>Writes a mesh to a file in the format its extension names: OBJ (text) or STL (binary).</summary>
    public static class StandardMeshWriter
    {
        public static IOWriteResult WriteMesh(string filename, DMesh3 mesh, WriteOptions options)
        {
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            try
            {
                if (ext == ".obj")
                {
                    using var writer = new StreamWriter(filename);
                    WriteObj(writer, mesh, options);
                }
                else if (ext == ".stl")
                {
                    using var writer = new BinaryWriter(File.Open(filename, FileMode.Create, FileAccess.Write));
                    WriteStl(writer, mesh);
                }
                else
                {
                    // Only OBJ and STL are written in this stub; g4's StandardMeshWriter also
                    // writes other formats, such as OFF.
                    return new IOWriteResult(IOCode.FormatNotSupportedError, "format " + ext + " is not supported");
                }
            }
            catch (IOException e)
            {
                return new IOWriteResult(IOCode.FileAccessError, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                return new IOWriteResult(IOCode.FileAccessError, e.Message);
            }
            return new IOWriteResult(IOCode.Ok, "");
        }

        private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static void WriteObj(TextWriter writer, DMesh3 mesh, WriteOptions options)
        {
            bool normals = options.bPerVertexNormals && mesh.HasVertexNormals;
            bool colors = options.bPerVertexColors && mesh.HasVertexColors;
            var index = new Dictionary<int, int>();
            foreach (int vid in mesh.VertexIndices())
            {
                var v = mesh.GetVertex(vid);
                string line = "v " + F(v.x) + " " + F(v.y) + " " + F(v.z);
                if (colors)
                {
                    var c = mesh.GetVertexColor(vid);
                    line += " " + F(c.x) + " " + F(c.y) + " " + F(c.z);
                }
                writer.WriteLine(line);
                if (normals)
                {
                    var n = mesh.GetVertexNormal(vid);
                    writer.WriteLine("vn " + F(n.x) + " " + F(n.y) + " " + F(n.z));
                }
                index[vid] = index.Count + 1;
            }
            foreach (var t in mesh.Triangles())
            {
                string Corner(int vid) => normals ? index[vid] + "//" + index[vid] : index[vid].ToString(CultureInfo.InvariantCulture);
                writer.WriteLine("f " + Corner(t.a) + " " + Corner(t.b) + " " + Corner(t.c));
            }
        }

        private static void WriteStl(BinaryWriter writer, DMesh3 mesh)
        {
            writer.Write(new byte[80]);
            writer.Write((uint)mesh.TriangleCount);
            foreach (int tid in mesh.TriangleIndices())
            {
                var n = mesh.GetTriNormal(tid);
                var t = mesh.GetTriangle(tid);
                foreach (var p in new[] { n, mesh.GetVertex(t.a), mesh.GetVertex(t.b), mesh.GetVertex(t.c) })
                {
                    writer.Write((float)p.x);
                    writer.Write((float)p.y);
                    writer.Write((float)p.z);
                }
                writer.Write((ushort)0);
            }
        }
    }

    /// <summary>
    /// Reads a mesh file into <see cref="MeshBuilder"/>: through the first added handler that claims the file's extension,
    /// else (when made with built-in formats) as OBJ or STL (binary or text).
    /// </summary>
    public class StandardMeshReader
    {
        private readonly bool builtInFormats;
        private readonly List<MeshFormatReader> handlers = new();

        public StandardMeshReader(bool includeBuiltInFormats = true) => builtInFormats = includeBuiltInFormats;

        public IMeshBuilder MeshBuilder { get; set; }

        public void AddFormatHandler(MeshFormatReader handler) => handlers.Add(handler);

        public IOReadResult Read(string filename, ReadOptions options)
        {
            if (!File.Exists(filename))
                return new IOReadResult(IOCode.FileAccessError, "file " + filename + " does not exist");
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            var handler = handlers.FirstOrDefault(h => h.SupportedExtensions.Any(s => ("." + s.TrimStart('.')).ToLowerInvariant() == ext));
            if (handler != null)
                return handler.ReadFile(filename, MeshBuilder, options, null);
            if (!builtInFormats || (ext != ".obj" && ext != ".stl"))
                return new IOReadResult(IOCode.UnknownFormatError, "format " + ext + " is not supported");
            try
            {
                byte[] data = File.ReadAllBytes(filename);
                var mesh = new DMesh3(true, false, false, false);
                if (ext == ".obj")
                    ReadObj(Encoding.UTF8.GetString(data), mesh);
                else if (IsBinaryStl(data))
                    ReadBinaryStl(data, mesh);
                else
                    ReadTextStl(Encoding.UTF8.GetString(data), mesh);
                MeshBuilder.AppendNewMesh(mesh);
                return new IOReadResult(IOCode.Ok, "");
            }
            catch (FormatException e)
            {
                return new IOReadResult(IOCode.FileParsingError, e.Message);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                return new IOReadResult(IOCode.GarbageDataError, e.Message);
            }
        }

        private static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static void ReadObj(string text, DMesh3 mesh)
        {
            var normals = new List<Vector3f>();
            var normalOf = new Dictionary<int, int>();
            int count = 0;
            foreach (var raw in text.Split('\n'))
            {
                var parts = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v")
                {
                    mesh.AppendVertex(new Vector3d(D(parts[1]), D(parts[2]), D(parts[3])));
                    count++;
                }
                else if (parts[0] == "vn")
                {
                    normals.Add(new Vector3f(D(parts[1]), D(parts[2]), D(parts[3])));
                }
                else if (parts[0] == "f")
                {
                    // "v", "v/vt", "v//vn" or "v/vt/vn"; negative indices count back from the last vertex read
                    var corners = parts.Skip(1).Select(p =>
                    {
                        var f = p.Split('/');
                        int v = int.Parse(f[0], CultureInfo.InvariantCulture);
                        v = v < 0 ? count + v : v - 1;
                        if (f.Length > 2 && f[2].Length > 0)
                        {
                            int n = int.Parse(f[2], CultureInfo.InvariantCulture);
                            normalOf[v] = n < 0 ? normals.Count + n : n - 1;
                        }
                        return v;
                    }).ToList();
                    // a polygon becomes a fan of triangles
                    for (int i = 1; i + 1 < corners.Count; i++)
                        mesh.AppendTriangle(corners[0], corners[i], corners[i + 1]);
                }
            }
            foreach (var (vid, nid) in normalOf)
                mesh.SetVertexNormal(vid, normals[nid]);
            if (normalOf.Count < mesh.VertexCount)
                MeshNormals.QuickCompute(mesh);
        }

        // A binary STL is 84 bytes of header and count, then 50 bytes for each triangle.
        private static bool IsBinaryStl(byte[] data) =>
            data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length;

        /// <summary>The mesh vertex at a position, the same one for every corner there.</summary>
        private static int Weld(DMesh3 mesh, Dictionary<Vector3d, int> ids, Vector3d p)
        {
            if (!ids.TryGetValue(p, out int id)) ids[p] = id = mesh.AppendVertex(p);
            return id;
        }

        private static void ReadBinaryStl(byte[] data, DMesh3 mesh)
        {
            var ids = new Dictionary<Vector3d, int>();
            uint count = BitConverter.ToUInt32(data, 80);
            for (int t = 0; t < count; t++)
            {
                int offset = 84 + 50 * t + 12;
                var corners = new int[3];
                for (int k = 0; k < 3; k++, offset += 12)
                    corners[k] = Weld(mesh, ids, new Vector3d(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8)));
                mesh.AppendTriangle(corners[0], corners[1], corners[2]);
            }
            MeshNormals.QuickCompute(mesh);
        }

        private static void ReadTextStl(string text, DMesh3 mesh)
        {
            var ids = new Dictionary<Vector3d, int>();
            var corners = new List<int>();
            foreach (var raw in text.Split('\n'))
            {
                var parts = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4 && parts[0] == "vertex")
                    corners.Add(Weld(mesh, ids, new Vector3d(D(parts[1]), D(parts[2]), D(parts[3]))));
                else if (parts.Length > 0 && parts[0] == "endfacet")
                {
                    if (corners.Count == 3) mesh.AppendTriangle(corners[0], corners[1], corners[2]);
                    corners.Clear();
                }
            }
            MeshNormals.QuickCompute(mesh);
        }
    }
}
