// More of the plain stand-in for the CAD host (see Rhino.cs): what the preview, mesh-data, polyline and parameter
// components call that Rhino.cs lacks (colour gradients, vertex colours, mesh topology and texture coordinates, saved
// strings, menu items with their state, render textures). Only the members they call; it draws and renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Rhino
{
    public struct IndexPair
    {
        public int I, J;

        public IndexPair(int i, int j) { I = i; J = j; }
    }
}

namespace Rhino.Collections
{
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }

        public RhinoList(IEnumerable<T> items) : base(items) { }
    }
}

namespace Rhino.Commands
{
    /// <summary>Holds the namespace the plug-in imports (VertexColorComponent.cs); the plug-in uses none of its members.</summary>
    public enum Result { }
}

namespace Rhino.DocObjects
{
    /// <summary>A texture of the document: the bitmap it shows.</summary>
    public class Texture : IDisposable
    {
        public Texture(Bitmap bitmap) => Bitmap = bitmap;

        public void Dispose() { }

        public Bitmap Bitmap { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        /// <summary>
        /// The mesh is recorded in Added, and the id returned is a new random Guid tied to nothing;
        /// Rhino instead returns the id of the object it adds to the document.
        /// </summary>
        public Guid AddMesh(Rhino.Geometry.Mesh mesh)
        {
            Added.Add(mesh);
            return Guid.NewGuid();
        }
    }
}

namespace Rhino.Render
{
    /// <summary>A render texture made from a bitmap; the stand-in renders nothing and keeps the bitmap.</summary>
    public class RenderTexture : IDisposable
    {
        public enum TextureGeneration { Disallow }

        private readonly Bitmap bitmap;

        private RenderTexture(Bitmap bitmap) => this.bitmap = bitmap;

        public void Dispose() { }

        public static RenderTexture NewBitmapTexture(Bitmap bitmap, RhinoDoc doc) => new(bitmap);

        /// <summary>
        /// The generation argument is ignored, and the result always wraps the bitmap this render
        /// texture was made from.
        /// </summary>
        public Rhino.Render.SimulatedTexture SimulatedTexture(TextureGeneration generation) => new(bitmap);
    }

    public class SimulatedTexture : IDisposable
    {
        private readonly Bitmap bitmap;

        internal SimulatedTexture(Bitmap bitmap) => this.bitmap = bitmap;

        public void Dispose() { }

        public Rhino.DocObjects.Texture Texture() => new(bitmap);
    }
}

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        /// <summary>
        /// Draws nothing and ignores every argument, whereas Rhino draws the line in the viewport.
        /// </summary>
        public void DrawLine(Rhino.Geometry.Line line, Color color, int thickness) { }
    }

    public partial class DisplayMaterial : IDisposable
    {
        public DisplayMaterial() { }

        public DisplayMaterial(Color diffuse) => Diffuse = diffuse;

        public void Dispose() { }

        public Rhino.DocObjects.Texture BitmapTexture { get; private set; }

        /// <summary>
        /// The front flag is ignored, so front and back share one texture here, whereas Rhino sets
        /// the texture of the front or the back material as the flag says.
        /// </summary>
        public bool SetBitmapTexture(Rhino.DocObjects.Texture texture, bool front)
        {
            BitmapTexture = texture;
            return texture != null;
        }
    }

    public class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) => Bitmap = bitmap;

        public void Dispose() { }

        public Bitmap Bitmap { get; }
    }
}

namespace Rhino.Geometry
{
    public class GeometryBase { }

    public partial struct Point3d
    {
        public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    }

    public partial struct Vector3d
    {
        /// <summary>Scales the vector to length 1; false (and unchanged) for the zero vector.</summary>
        public bool Unitize()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (length == 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d operator *(Vector3d v, double d) => new(v.X * d, v.Y * d, v.Z * d);
    }

    public struct Point2f
    {
        public float X, Y;

        public Point2f(float x, float y) { X = x; Y = y; }
    }

    /// <summary>A plane through the origin, with the normal (unitized) as its z axis.</summary>
    public struct Plane
    {
        public Point3d Origin;
        public Vector3d ZAxis;

        /// <summary>
        /// Only Origin and ZAxis are set; Rhino's plane from a normal also builds X and Y axes at
        /// right angles to it, which this stub has no fields for.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            normal.Unitize();
            ZAxis = normal;
        }
    }

    public partial struct Line
    {
        public bool IsValid => From.DistanceTo(To) > 0 && !double.IsNaN(From.DistanceTo(To)) && !double.IsInfinity(From.DistanceTo(To));

        public BoundingBox BoundingBox => new(Math.Min(From.X, To.X), Math.Min(From.Y, To.Y), Math.Min(From.Z, To.Z), Math.Max(From.X, To.X), Math.Max(From.Y, To.Y), Math.Max(From.Z, To.Z));
    }

    public partial class Curve
    {
        /// <summary>The length of the polyline through the curve's points.</summary>
        public double GetLength() => Points.Zip(Points.Skip(1), (a, b) => a.DistanceTo(b)).Sum();

        /// <summary>Points at <paramref name="count"/> equal lengths along the polyline through the curve's points.</summary>
        public bool DivideByCount(int count, bool includeEnds, out Point3d[] points)
        {
            points = null;
            // Length and division both follow straight segments between Points; Rhino measures and
            // divides along the curve itself, so on a curve that is not a polyline the points
            // differ.
            double length = GetLength();
            if (count < 1 || Points.Count < 2 || length <= 0) return false;
            var result = new List<Point3d>();
            for (int k = includeEnds ? 0 : 1; k <= (includeEnds ? count : count - 1); k++)
            {
                double rest = length * k / count;
                int i = 0;
                while (i < Points.Count - 2 && rest > Points[i].DistanceTo(Points[i + 1])) { rest -= Points[i].DistanceTo(Points[i + 1]); i++; }
                double segment = Points[i].DistanceTo(Points[i + 1]), t = segment > 0 ? Math.Min(1, rest / segment) : 0;
                Point3d a = Points[i], b = Points[i + 1];
                result.Add(new Point3d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z)));
            }
            points = result.ToArray();
            return true;
        }
    }

    public partial struct MeshFace
    {
        public int this[int index] => index switch { 0 => A, 1 => B, 2 => C, 3 => D, _ => throw new IndexOutOfRangeException() };
    }

    public partial class MeshPoint
    {
        public Point3d Point { get; set; }

        /// <summary>The weights of the face's corners A, B, C, D at the point.</summary>
        public double[] T { get; set; } = new double[4];
    }

    public partial class MeshVertexList
    {
        internal Mesh Mesh { get; set; }

        public bool AddVertices(IEnumerable<Point3d> vertices)
        {
            foreach (var p in vertices) Add(p);
            return true;
        }

        /// <summary>Merges the vertices that lie at the same place.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditionalData)
        {
            // Both flags are ignored and only equal float positions count, so vertices with
            // different normals, colours or texture coordinates are merged too; Rhino keeps those
            // apart unless told to ignore them.
            var first = new Dictionary<(float, float, float), int>();
            var map = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                var key = (points[i].X, points[i].Y, points[i].Z);
                if (!first.TryGetValue(key, out int kept)) first[key] = kept = first.Count;
                map[i] = kept;
            }
            Mesh.Renumber(map, first.Count);
            return true;
        }

        /// <summary>Removes the vertices that no face uses; returns how many.</summary>
        public int CullUnused()
        {
            var used = new HashSet<int>(Mesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }));
            var map = new int[Count];
            int kept = 0;
            for (int i = 0; i < Count; i++) map[i] = used.Contains(i) ? kept++ : -1;
            int removed = Count - kept;
            Mesh.Renumber(map, kept);
            return removed;
        }
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        private readonly List<Color> colors = new();

        public int Count => colors.Count;

        public void Clear() => colors.Clear();

        public int Add(Color color)
        {
            colors.Add(color);
            return colors.Count - 1;
        }

        public bool AppendColors(Color[] values)
        {
            colors.AddRange(values);
            return true;
        }

        internal void Renumber(int[] map, int count) => Mesh.Renumber(colors, map, count);

        public IEnumerator<Color> GetEnumerator() => colors.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList
    {
        private readonly List<Point2f> coordinates = new();

        public int Count => coordinates.Count;

        public Point2f this[int index] => coordinates[index];

        public int Add(Point2f coordinate)
        {
            coordinates.Add(coordinate);
            return coordinates.Count - 1;
        }

        public void Clear() => coordinates.Clear();

        /// <summary>Sets the vertex's texture coordinate, adding zero coordinates up to it where the list is shorter.</summary>
        public bool SetTextureCoordinate(int index, Point2f coordinate)
        {
            while (coordinates.Count <= index) coordinates.Add(new Point2f(0, 0));
            // Rhino's list does not grow here: an index past its end gives false, where this stub
            // pads with zero coordinates and succeeds.
            coordinates[index] = coordinate;
            return true;
        }
    }

    /// <summary>The mesh's vertices merged where they lie at the same place, numbered in the order first met.</summary>
    public class MeshTopologyVertexList
    {
        private readonly int[] topologyIndex;
        private readonly List<List<int>> faces = new();

        internal MeshTopologyVertexList(Mesh mesh)
        {
            var first = new Dictionary<(float, float, float), int>();
            topologyIndex = new int[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var p = mesh.Vertices[i];
                if (!first.TryGetValue((p.X, p.Y, p.Z), out int t)) { first[(p.X, p.Y, p.Z)] = t = first.Count; faces.Add(new List<int>()); }
                topologyIndex[i] = t;
            }
            for (int f = 0; f < mesh.Faces.Count; f++)
                foreach (int t in Mesh.Corners(mesh.Faces[f]).Select(v => topologyIndex[v]).Distinct())
                    faces[t].Add(f);
        }

        public int Count => faces.Count;

        public int TopologyVertexIndex(int vertexIndex) => topologyIndex[vertexIndex];

        public int[] MeshVertexIndices(int topologyVertexIndex) => Enumerable.Range(0, topologyIndex.Length).Where(v => topologyIndex[v] == topologyVertexIndex).ToArray();

        public int[] ConnectedFaces(int topologyVertexIndex) => faces[topologyVertexIndex].ToArray();
    }

    /// <summary>The edges between the mesh's topology vertices, in the order the faces meet them.</summary>
    public class MeshTopologyEdgeList
    {
        private readonly List<IndexPair> ends = new();
        private readonly List<List<int>> faces = new();

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            var vertices = mesh.TopologyVertices;
            var index = new Dictionary<(int, int), int>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var corners = Mesh.Corners(mesh.Faces[f]).Select(vertices.TopologyVertexIndex).ToArray();
                for (int k = 0; k < corners.Length; k++)
                {
                    int a = corners[k], b = corners[(k + 1) % corners.Length];
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!index.TryGetValue(key, out int e)) { index[key] = e = ends.Count; ends.Add(new IndexPair(a, b)); faces.Add(new List<int>()); }
                    faces[e].Add(f);
                }
            }
        }

        public int Count => ends.Count;

        public int[] GetConnectedFaces(int edgeIndex) => faces[edgeIndex].ToArray();

        public IndexPair GetTopologyVertices(int edgeIndex) => ends[edgeIndex];
    }

    public partial class Mesh
    {
        public MeshVertexColorList VertexColors { get; } = new();

        public MeshTextureCoordinateList TextureCoordinates { get; } = new();

        public MeshTopologyVertexList TopologyVertices => new(this);

        public MeshTopologyEdgeList TopologyEdges => new(this);

        internal static int[] Corners(MeshFace f) => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };

        public Mesh DuplicateMesh()
        {
            // Normals are recomputed on the copy rather than copied, so normals set by hand do not
            // survive; Rhino's duplicate keeps them as they are.
            var copy = new Mesh();
            copy.Append(this);
            if (Normals.Count == Vertices.Count) copy.Normals.ComputeNormals();
            for (int i = 0; i < TextureCoordinates.Count; i++) copy.TextureCoordinates.Add(TextureCoordinates[i]);
            return copy;
        }

        /// <summary>Merges the vertices that lie at the same place (the stand-in welds them whatever the angle).</summary>
        public bool Weld(double angleToleranceRadians) => Vertices.CombineIdentical(true, true);

        public bool RebuildNormals() => Normals.ComputeNormals();

        public BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (Point3d p in Vertices) box.Union(new BoundingBox(p.X, p.Y, p.Z, p.X, p.Y, p.Z));
            return box;
        }

        public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0).Point;

        /// <summary>
        /// Manifold where no edge has more than two faces; oriented where the two faces of every edge run it in opposite
        /// directions; with a boundary where an edge has one face.
        /// </summary>
        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var runs = new Dictionary<(int, int), List<bool>>();
            var vertices = TopologyVertices;
            foreach (var face in Faces)
            {
                var corners = Corners(face).Select(vertices.TopologyVertexIndex).ToArray();
                for (int k = 0; k < corners.Length; k++)
                {
                    int a = corners[k], b = corners[(k + 1) % corners.Length];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!runs.TryGetValue(key, out var list)) runs[key] = list = new List<bool>();
                    list.Add(a < b);
                }
            }
            hasBoundary = runs.Values.Any(r => r.Count == 1);
            isOriented = runs.Values.All(r => r.Count != 2 || r[0] != r[1]);
            return runs.Values.All(r => r.Count <= 2);
        }

        /// <summary>Renumbers the vertices by <paramref name="map"/> (-1: removed), merging those mapped together.</summary>
        internal void Renumber(int[] map, int count)
        {
            bool hadNormals = Normals.Count == Vertices.Count && Normals.Count > 0;
            var points = new Point3f[count];
            for (int i = Vertices.Count - 1; i >= 0; i--) if (map[i] >= 0) points[map[i]] = Vertices[i];
            if (VertexColors.Count == Vertices.Count) VertexColors.Renumber(map, count);
            while (Vertices.Count > 0) Vertices.RemoveAt(Vertices.Count - 1);
            foreach (var p in points) Vertices.Add(p.X, p.Y, p.Z);
            for (int k = 0; k < Faces.Count; k++)
            {
                var f = Faces[k];
                Faces[k] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            if (hadNormals) Normals.ComputeNormals();
        }

        internal static void Renumber<T>(List<T> values, int[] map, int count)
        {
            var kept = new T[count];
            for (int i = values.Count - 1; i >= 0; i--) if (map[i] >= 0) kept[map[i]] = values[i];
            values.Clear();
            values.AddRange(kept);
        }
    }
}

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);

        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public partial interface GH_IWriter
    {
        void SetString(string name, string value);
    }

    public partial interface GH_IReader
    {
        string GetString(string name);
    }

    public partial class GH_Chunk
    {
        public void SetString(string name, string value) => SetByteArray(name, Encoding.UTF8.GetBytes(value));

        public string GetString(string name) => Encoding.UTF8.GetString(GetByteArray(name));
    }
}

namespace System.Windows.Forms
{
    public partial class ToolStripItem
    {
        public Font Font { get; set; }

        public bool Enabled { get; set; } = true;
    }

    public class ToolStripMenuItem : ToolStripItem
    {
        public bool Checked { get; set; }
    }

    public class ToolStripSeparator : ToolStripItem { }
}

namespace Grasshopper.GUI.Gradient
{
    /// <summary>A colour gradient: colours (grips) at parameters, blended linearly between them.</summary>
    public class GH_Gradient
    {
        private readonly List<(double Parameter, Color Colour)> grips = new();

        public void AddGrip(double parameter, Color colour)
        {
            int index = grips.FindIndex(g => g.Parameter > parameter);
            grips.Insert(index < 0 ? grips.Count : index, (parameter, colour));
        }

        /// <summary>The colour at the parameter: that of the nearest grip outside the grips, blended between them inside.</summary>
        public Color ColourAt(double t)
        {
            if (grips.Count == 0) return Color.Black;
            if (t <= grips[0].Parameter) return grips[0].Colour;
            if (t >= grips[^1].Parameter) return grips[^1].Colour;
            int i = grips.FindIndex(g => g.Parameter > t);
            var (t0, c0) = grips[i - 1];
            var (t1, c1) = grips[i];
            double f = t1 > t0 ? (t - t0) / (t1 - t0) : 0;
            int Mix(int a, int b) => (int)Math.Round(a + f * (b - a));
            return Color.FromArgb(Mix(c0.A, c1.A), Mix(c0.R, c1.R), Mix(c0.G, c1.G), Mix(c0.B, c1.B));
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>
    /// The host's menu fonts. System.Drawing's fonts need GDI+, which Linux lacks, and the stand-in draws no menu:
    /// it holds none.
    /// </summary>
    public static class GH_FontServer
    {
        public static Font StandardItalic => null;

        public static Font StandardBold => null;
    }

    public abstract partial class GH_ParamManager
    {
        public GH_ParamSpec get_Param(int index) => Params[index];
    }

    public abstract partial class GH_Component
    {
        /// <summary>Writes the component's state into the document's chunk; the host's part keeps nothing more.</summary>
        public virtual bool Write(GH_IO.Serialization.GH_IWriter writer) => true;

        /// <summary>
        /// Reads nothing and always reports success; Grasshopper's component restores its saved
        /// state from the reader.
        /// </summary>
        public virtual bool Read(GH_IO.Serialization.GH_IReader reader) => true;

        public System.Windows.Forms.ToolStripMenuItem Menu_AppendItem(System.Windows.Forms.ToolStripDropDown menu, string text, EventHandler click, bool enabled) =>
            Menu_AppendItem(menu, text, click, enabled, false);

        public System.Windows.Forms.ToolStripMenuItem Menu_AppendItem(System.Windows.Forms.ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem { Text = text, Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public void Menu_AppendSeparator(System.Windows.Forms.ToolStripDropDown menu) => menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
    }

    public partial class GH_Structure<T> : IGH_Structure where T : Types.IGH_Goo
    {
        public int PathCount => paths.Count;

        public bool PathExists(GH_Path path) => branches.ContainsKey(path);

        public List<T> get_DataList(GH_Path path) => get_Branch(path);
    }
}

namespace Grasshopper.Kernel.Types
{
    public partial interface IGH_Goo
    {
        bool CastTo<T>(out T target);

        bool CastFrom(object source);
    }

    public abstract partial class GH_Goo<T>
    {
        protected GH_Goo() { }

        protected GH_Goo(T value) => Value = value;
    }
}
