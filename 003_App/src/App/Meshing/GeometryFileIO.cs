/*
 * Writes and reads meshes, polylines, points and plain value lists on disk. Mesh saving and
 * loading pick a format from the path's extension, checked against the shared writeFileTypes list,
 * with ".mesh.gz" matched before Path.GetExtension because that would return only ".gz". Polylines
 * go through CurveLib.PolylineTools as TraceData.Layer records serialized to indented JSON with
 * Newtonsoft, and LoadPolyLines reads the list form back. Every Save* method first empties an
 * existing file and then writes the full content with File.WriteAllText.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using g4;
using MathNet.Numerics.LinearAlgebra;
using SharpGLTF.Scenes;
using Newtonsoft.Json;
using Annotations;

namespace App.Meshing
{
    public class GeometryFileIO
    {
        /// <summary>
        /// The format has two sections: the first covers positive values and zero, the second
        /// negatives, each fixed at four decimals with an explicit sign. Example: (1.5, -0.25, 0)
        /// becomes "+1.5000 -0.2500 +0.0000". The decimal separator follows the current culture.
        /// </summary>
        public static string LinesToString(List<Vector3d> verts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var v in verts)
            {
                sb.AppendFormat("{0:+0.0000;-0.0000} {1:+0.0000;-0.0000} {2:+0.0000;-0.0000}", v.x, v.y, v.z);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints Origin and Direction as two V[...] triples, so the second triple is the direction
        /// vector rather than an end point, and numbers use default formatting instead of fixed
        /// decimals.
        /// </summary>
        public static string LinesToString(List<Line3d> lines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var l in lines)
            {
                sb.AppendFormat("V[{0}, {1}, {2}], V[{3}, {4}, {5}]",
                    l.Origin.x, l.Origin.y, l.Origin.z,
                    l.Direction.x, l.Direction.y, l.Direction.z
                );
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces one dictionary per vector with keys "x", "y" and "z", in input order.
        /// </summary>
        public static List<Dictionary<string, double>> VectorsToDictionaries(List<Vector3d> verts)
        {
            List<Dictionary<string, double>> output = new List<Dictionary<string, double>>();
            foreach (var v in verts)
            {
                var vdict = new Dictionary<string, double>{
                    {"x", v.x},
                    {"y", v.y},
                    {"z", v.z}};
                output.Add(vdict);
            }
            return output;
        }

        public static void SaveMesh(DMesh3 mesh, string filepath)
        {
            // For a null path Path.GetExtension yields null, which is not in writeFileTypes, so
            // the call throws NotSupportedException instead of failing later.
            string ext = filepath != null && filepath.EndsWith(".mesh.gz", StringComparison.OrdinalIgnoreCase) ? ".mesh.gz" : Path.GetExtension(filepath)?.ToLower();
            bool isValid = writeFileTypes.Contains(ext);
            if (!isValid)
            {
                throw new NotSupportedException("Unsupported file type: " + ext + ".");
            }
            Console.WriteLine("Writing Multi-Line 3D path to " + filepath);
            var write_options = new WriteOptions
            {
                bPerVertexColors = true,
                bPerVertexNormals = true
            };
            IOWriteResult result;
            // Only ".mesh" and ".off" get explicit writers on a stream opened here; ".stl", ".obj"
            // and ".mesh.gz" fall through to StandardMeshWriter.
            if (ext == ".mesh")
            {
                using (var fs = File.Open(filepath, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    var mesh_writer = new GltfMeshWriter();
                    // result is taken before the using blocks dispose the writers, so an error
                    // while flushing or closing throws rather than showing up in result.code.
                    result = mesh_writer.Write(bw, new List<WriteMesh> { new WriteMesh(mesh) }, write_options);
                }
            }
            else if (ext == ".off")
            {
                using (var fs = File.Open(filepath, FileMode.Create, FileAccess.Write))
                using (var sw = new StreamWriter(fs))
                {
                    var mesh_writer = new MeshWriter();
                    result = mesh_writer.Write(sw, new List<WriteMesh> { new WriteMesh(mesh) }, write_options);
                }
            }
            else
            {
                result = StandardMeshWriter.WriteMesh(filepath, mesh, write_options);
            }
            // Any non-Ok code becomes a plain Exception carrying the writer's message.
            if (result.code != IOCode.Ok)
            {
                throw new Exception("Error writing mesh to " + filepath + ": " + result.message);
            }
        }

        /// <summary>
        /// Despite the name, writes one indented JSON array of polyline records, the same shape
        /// LoadPolyLines reads.
        /// </summary>
        public static void SaveItemsAsLines(List<PolyLine3d> polylines, string fpath)
        {
            Console.WriteLine("Wrting Multiple PolyLines3d " + fpath); // may be an empty file
            if (File.Exists(fpath))
            {
                // Erase all previous existing content
                File.WriteAllText(fpath, string.Empty);
            }
            var gldata = CurveLib.PolylineTools.ToRecords(polylines);
            string json = JsonConvert.SerializeObject(gldata, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(fpath, json);
        }

        public static void SavePolyLineJson(PolyLine3d polyline, string fpath)
        {
            Console.WriteLine("Writing Single Open PolyLine 3D " + fpath); // may be an empty file
            if (File.Exists(fpath))
            {
                // Erase all previous existing content
                File.WriteAllText(fpath, string.Empty);
            }
            var glpolyline = CurveLib.PolylineTools.ToRecord(polyline);
            // Wrapping the single record in a list gives the file the same array shape as the
            // multi-polyline save, so LoadPolyLines can read it.
            string json = JsonConvert.SerializeObject(new List<TraceData.Layer> { glpolyline }, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(fpath, json);
        }



        /// <summary>
        /// Builds a TraceData.Layer by hand and serializes it as one object rather than a list, so
        /// this file does not match the array that LoadPolyLines expects.
        /// </summary>
        public static void SavePolyLineVertices(PolyLine3d polyline, string filepath)
        {
            Console.WriteLine("Writing Multi-Line 3D path to " + filepath); // may be an empty file
            // Erase all previous existing content
            if (File.Exists(filepath))
            {
                File.WriteAllText(filepath, string.Empty);
            }
            List<TraceData.Scale3> lineverts = new List<TraceData.Scale3>();
            foreach (var vert in polyline.Vertices)
            {
                var linevert = new TraceData.Scale3();
                linevert.SetScaleX(vert.x);
                linevert.SetScaleY(vert.y);
                linevert.SetScaleZ(vert.z);
                lineverts.Add(linevert);
            }
            var lineobj = new TraceData.Layer();
            lineobj.SetChannels(lineverts);
            // IsLocked takes the closed test at a tolerance of 0.0001 and IsHidden takes the
            // no-repeated-vertices test.
            lineobj.SetIsLocked(GeometryExtensions.IsClosed(polyline, 0.0001));
            lineobj.SetIsHidden(GeometryExtensions.HasNoRepeatedVertices(polyline));
            string json = JsonConvert.SerializeObject(lineobj, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(filepath, json);
        }

        /// <summary>
        /// Calls to SaveItemsAsLines with List&lt;Vector3d&gt; or List&lt;PolyLine3d&gt; resolve to
        /// the non-generic overloads, because C# prefers a non-generic match. Any other list lands
        /// here.
        /// </summary>
        public static void SaveItemsAsLines<T>(List<T> data, string filepath)
        {
            Console.WriteLine("Writing generic data structure to: Directory/filename " + filepath);
            // Erase all previous existing content
            if (File.Exists(filepath))
            {
                File.WriteAllText(filepath, string.Empty);
            }
            // Each item's ToString is joined with newlines and no trailing newline; null items
            // become empty lines.
            string content = String.Join(Environment.NewLine, data);
            File.WriteAllText(filepath, content);
        }

        public static void SaveItemsAsLines(List<Vector3d> verts, string filepath)
        {
            Console.WriteLine("Writing Vertex Points to File " + filepath);
            // Erase all previous existing content
            if (File.Exists(filepath))
            {
                File.WriteAllText(filepath, string.Empty);
            }
            // Uses the fixed signed four-decimal format from LinesToString, one vertex per line.
            var content = LinesToString(verts);
            File.WriteAllText(filepath, content);
        }



        public static DMesh3 LoadMesh(string filepath)
        {
            string ext = filepath != null && filepath.EndsWith(".mesh.gz", StringComparison.OrdinalIgnoreCase) ? ".mesh.gz" : Path.GetExtension(filepath)?.ToLower();
            // Loading is validated against the same list as saving, so only extensions this class
            // can write are accepted.
            bool isValid = writeFileTypes.Contains(ext);
            if (!isValid)
            {
                throw new NotSupportedException("Unsupported file type: " + ext + ".");
            }
            DMesh3Builder meshBuilder = new DMesh3Builder();
            StandardMeshReader reader = new StandardMeshReader(true) { MeshBuilder = meshBuilder };

            // Registers extra format handlers alongside the reader's defaults before Read runs, so
            // they are consulted for this path.
            reader.AddFormatHandler(new MeshReaders.StreamMeshReader());
            reader.AddFormatHandler(new MeshReaders.BinaryMeshReader());

            var readResult = reader.Read(filepath, ReadOptions.Defaults);
            if (readResult.code != IOCode.Ok)
            {
                throw new Exception("Failed to read polyline from file: " + filepath + ": " + readResult.message);
            }
            // Zero meshes or more than one both throw, so the caller always gets exactly the
            // single mesh in the file.
            if (meshBuilder.Meshes.Count != 1)
                throw new Exception("Expected only one mesh to be present here, but found " + meshBuilder.Meshes.Count);

            DMesh3 mesh = meshBuilder.Meshes[0];
            return mesh;
        }

        public static List<PolyLine3d> LoadPolyLines(string filepath)
        {
            /*
            Converts deserialized Gl_Polyline list into PolyLine3d list
            */
            var data = File.ReadAllText(filepath);
            // Expects a JSON array of TraceData.Layer; a single-object file fails to deserialize
            // here.
            var polylinedata = JsonConvert.DeserializeObject<List<TraceData.Layer>>(data);
            var result = CurveLib.PolylineTools.ToPolylines(polylinedata);
            return result;
        }

        /// <summary>
        /// Each non-blank line is trimmed and converted whole, so a line must hold exactly one
        /// value; failures are skipped silently. For T=int, lines "3", "", " 7 ", "1 2" give [3,
        /// 7]. Conversion uses the current culture.
        /// </summary>
        public static List<T> ReadValueLines<T>(string filepath) where T : struct, IConvertible
        {

            /*
            Converts a list of space-separated elements of some arbitrary type into a C# list of those elements
            */
            List<T> result = new List<T>();
            var lines = File.ReadAllLines(filepath);
            var conv = TypeDescriptor.GetConverter(typeof(T));
            foreach (var line in lines)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var x = (T)conv.ConvertFromString(line.Trim());
                        result.Add(x);
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// Compared against an already lowercased extension, so entries must stay lowercase; the
        /// ".mesh.gz" entry is only reachable through the EndsWith check in SaveMesh and LoadMesh.
        /// </summary>
        static string[] writeFileTypes =
        [
            ".stl",
            ".off",
            ".obj",
            ".mesh",
            ".mesh.gz"
        ];

    }
}
