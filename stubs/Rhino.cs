// Plain stand-in for the CAD host (RhinoCommon, Grasshopper, GH_IO and the Windows Forms menu type they hand in),
// which no registry serves. It holds only the members that the plug-in calls, enough for its code to run outside the host;
// it draws nothing and keeps no document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Closing;

        /// <summary>
        /// Null until a caller sets it; in Rhino it has no setter and reports the version that is
        /// running.
        /// </summary>
        public static Version Version { get; set; }

        /// <summary>Called by the host when it shuts down.</summary>
        public static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);

        /// <summary>The host's command line: the stand-in writes to the console.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        /// <summary>
        /// Fixed at 0.001 unless a caller sets it; in Rhino the value comes from the open
        /// document's settings and units.
        /// </summary>
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public DocObjects.Tables.ObjectTable Objects { get; } = new();
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes { }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        public List<object> Added { get; } = new();

        /// <summary>
        /// Only records this very polyline instance in Added and returns a fresh id, so nothing is
        /// drawn or kept in a document; Rhino adds the polyline to the document as a new object and
        /// returns Guid.Empty when that fails.
        /// </summary>
        public Guid AddPolyline(Rhino.Geometry.Polyline polyline)
        {
            Added.Add(polyline);
            return Guid.NewGuid();
        }
    }
}

namespace Rhino.Geometry
{
    public partial struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double DistanceTo(Point3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));

        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator /(Point3d a, double d) => new(a.X / d, a.Y / d, a.Z / d);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public double DistanceTo(Point3f p) => ((Point3d)this).DistanceTo(p);

        public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    }

    public partial struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public partial struct Line
    {
        public Point3d From, To;

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ);
            Max = new Point3d(maxX, maxY, maxZ);
        }

        /// <summary>The box around nothing: not valid, and a union with it gives the other box.</summary>
        public static BoundingBox Empty => new(1, 1, 1, -1, -1, -1);

        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    public struct Transform { }

    public abstract class SpaceMorph { }

    public enum CurveKnotStyle { Uniform, Chord }

    public partial class Curve
    {
        public List<Point3d> Points { get; } = new();

        public bool IsValid => Points.Count > 1;

        /// <summary>
        /// The accurate flag is ignored and the box is taken from the stored point list, so a curve
        /// from CreateInterpolatedCurve is bounded by its fit points; Rhino bounds the curve
        /// itself, which can bulge past those points.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => Points.Count == 0 ? BoundingBox.Empty
            : new(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z), Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z));

        /// <summary>The curve's points as a polyline, where the curve is one (a polyline curve).</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            // Only a PolylineCurve yields a polyline here; Rhino also succeeds for other curves
            // made of straight segments, such as a degree-1 NURBS curve.
            polyline = this is PolylineCurve ? new Polyline(Points) : null;
            return polyline != null;
        }

        /// <summary>
        /// Degree and knot style are ignored, and the curve simply holds the given points; Rhino
        /// fits a smooth curve through them and gives null where it cannot, as with too few points.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            var curve = new NurbsCurve();
            curve.Points.AddRange(points);
            return curve;
        }
    }

    public class NurbsCurve : Curve { }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }

        public PolylineCurve(IEnumerable<Point3d> points) => Points.AddRange(points);
    }

    public class Polyline : Rhino.Collections.RhinoList<Point3d>
    {
        public Polyline() { }

        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) == 0;

        public PolylineCurve ToPolylineCurve()
        {
            var curve = new PolylineCurve();
            curve.Points.AddRange(this);
            return curve;
        }

        public NurbsCurve ToNurbsCurve()
        {
            var curve = new NurbsCurve();
            curve.Points.AddRange(this);
            return curve;
        }
    }

    public partial struct MeshFace
    {
        public int A, B, C, D;

        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }

        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public bool IsTriangle => C == D;

        public bool IsQuad => C != D;
    }

    public partial class MeshPoint
    {
        public int FaceIndex { get; set; } = -1;
    }

    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly List<Point3f> points = new();

        public int Count => points.Count;

        public Point3f this[int index] { get => points[index]; set => points[index] = value; }

        public int Add(float x, float y, float z)
        {
            points.Add(new Point3f(x, y, z));
            return points.Count - 1;
        }

        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);

        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);

        public Point3d Point3dAt(int index) => points[index];

        internal void RemoveAt(int index) => points.RemoveAt(index);

        public IEnumerator<Point3f> GetEnumerator() => points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly List<MeshFace> faces = new();

        public int Count => faces.Count;

        public MeshFace this[int index] { get => faces[index]; set => faces[index] = value; }

        public int AddFace(int a, int b, int c)
        {
            faces.Add(new MeshFace(a, b, c));
            return faces.Count - 1;
        }

        public int AddFace(int a, int b, int c, int d)
        {
            faces.Add(new MeshFace(a, b, c, d));
            return faces.Count - 1;
        }

        public void RemoveAt(int index) => faces.RemoveAt(index);

        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        private readonly List<Vector3f> normals = new();

        internal MeshVertexNormalList(Mesh mesh) => this.mesh = mesh;

        public int Count => normals.Count;

        public Vector3f this[int index] => normals[index];

        public int Add(float x, float y, float z)
        {
            normals.Add(new Vector3f(x, y, z));
            return normals.Count - 1;
        }

        /// <summary>Sets each vertex normal to the normalized sum of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            var sums = new double[mesh.Vertices.Count, 3];
            foreach (var f in mesh.Faces)
            {
                Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C];
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                foreach (int i in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C })
                {
                    sums[i, 0] += nx; sums[i, 1] += ny; sums[i, 2] += nz;
                }
            }

            normals.Clear();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                double len = Math.Sqrt(sums[i, 0] * sums[i, 0] + sums[i, 1] * sums[i, 1] + sums[i, 2] * sums[i, 2]);
                normals.Add(len > 0 ? new Vector3f((float)(sums[i, 0] / len), (float)(sums[i, 1] / len), (float)(sums[i, 2] / len)) : new Vector3f(0, 0, 1));
            }

            return true;
        }
    }

    public class MeshNgon
    {
        private readonly uint[] boundary;

        public MeshNgon(uint[] boundary) => this.boundary = boundary;

        public uint[] BoundaryVertexIndexList() => boundary;
    }

    public class MeshNgonList : IEnumerable<MeshNgon>
    {
        private readonly Mesh mesh;
        private readonly List<MeshNgon> ngons = new();

        internal MeshNgonList(Mesh mesh) => this.mesh = mesh;

        public int Count => ngons.Count;

        /// <summary>Makes one n-gon of each face (the stand-in does not merge coplanar faces).</summary>
        public int AddPlanarNgons(double tolerance)
        {
            foreach (var f in mesh.Faces)
                ngons.Add(new MeshNgon(f.IsQuad ? new[] { (uint)f.A, (uint)f.B, (uint)f.C, (uint)f.D } : new[] { (uint)f.A, (uint)f.B, (uint)f.C }));
            return mesh.Faces.Count;
        }

        public IEnumerator<MeshNgon> GetEnumerator() => ngons.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Mesh : GeometryBase
    {
        public Mesh()
        {
            Normals = new MeshVertexNormalList(this);
            Ngons = new MeshNgonList(this);
            Vertices.Mesh = this;
        }

        public MeshVertexList Vertices { get; } = new();

        public MeshFaceList Faces { get; } = new();

        public MeshVertexNormalList Normals { get; }

        public MeshNgonList Ngons { get; }

        public bool IsValid => Vertices.Count > 0 && Faces.Count > 0;

        /// <summary>A fan of triangles over the polyline's points (its closing point left out).</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            var mesh = new Mesh();
            // An open polyline is fanned as it stands instead of being rejected; Rhino fails on it
            // and gives null.
            int count = polyline.Count > 1 && polyline[0].DistanceTo(polyline[polyline.Count - 1]) == 0 ? polyline.Count - 1 : polyline.Count;
            for (int i = 0; i < count; i++) mesh.Vertices.Add(polyline[i]);
            for (int i = 1; i + 1 < count; i++) mesh.Faces.AddFace(0, i, i + 1);
            return mesh;
        }

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            foreach (var p in other.Vertices) Vertices.Add(p.X, p.Y, p.Z);
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
            // Vertex normals of the other mesh are not carried over, while Rhino's Append copies
            // them along with the vertices and faces.
            if (VertexColors.Count == offset && other.VertexColors.Count == other.Vertices.Count) VertexColors.AppendColors(other.VertexColors.ToArray());
        }

        /// <summary>
        /// Only recomputes vertex normals and flips no face; Rhino turns faces so their
        /// orientations agree and returns the number of faces it changed, an int rather than a
        /// bool.
        /// </summary>
        public bool UnifyNormals() => Normals.ComputeNormals();

        /// <summary>Removes the vertices that no face uses.</summary>
        public bool Compact()
        {
            var used = new HashSet<int>(Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }));
            // Only unused vertex points are removed, and vertex normals and colours are left as
            // they were; Rhino compacts those together with the vertices.
            for (int i = Vertices.Count - 1; i >= 0; i--)
            {
                if (used.Contains(i)) continue;
                Vertices.RemoveAt(i);
                for (int k = 0; k < Faces.Count; k++)
                {
                    var f = Faces[k];
                    Faces[k] = new MeshFace(f.A > i ? f.A - 1 : f.A, f.B > i ? f.B - 1 : f.B, f.C > i ? f.C - 1 : f.C, f.D > i ? f.D - 1 : f.D);
                }
            }
            return true;
        }

        /// <summary>Marks the vertices that lie on an edge used by only one face.</summary>
        public bool[] GetNakedEdgePointStatus()
        {
            var edges = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
            {
                var v = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int i = 0; i < v.Length; i++)
                {
                    var key = (Math.Min(v[i], v[(i + 1) % v.Length]), Math.Max(v[i], v[(i + 1) % v.Length]));
                    edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }
            var naked = new bool[Vertices.Count];
            foreach (var (key, n) in edges.Where(e => e.Value == 1)) { naked[key.Item1] = true; naked[key.Item2] = true; }
            return naked;
        }

        /// <summary>The point of the mesh nearest to the point (a quad taken as the triangles ABC and ACD): its face and the
        /// weights of the face's corners A, B, C, D there.</summary>
        public MeshPoint ClosestMeshPoint(Point3d point, double maximumDistance)
        {
            g4.Vector3d V(Point3d x) => new(x.X, x.Y, x.Z);
            // Where no face lies within maximumDistance, or the mesh has no faces, this still
            // returns a MeshPoint with FaceIndex -1; Rhino returns null in that case.
            var result = new MeshPoint();
            double best = double.MaxValue;
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                foreach (var (a, b, c, corner) in f.IsQuad ? new[] { (f.A, f.B, f.C, 1), (f.A, f.C, f.D, 2) } : new[] { (f.A, f.B, f.C, 1) })
                {
                    var t = new g4.Triangle3d(V(Vertices[a]), V(Vertices[b]), V(Vertices[c]));
                    var q = g4.MeshQueries.ClosestOnTriangle(V(point), t.V0, t.V1, t.V2);
                    var (p, bc) = (new Point3d(q.x, q.y, q.z), t.BarycentricCoords(q));
                    double d = p.DistanceTo(point);
                    if (d >= best || (maximumDistance > 0 && d > maximumDistance)) continue;
                    best = d;
                    result.FaceIndex = i;
                    result.Point = p;
                    result.T = corner == 1 ? new[] { bc.x, bc.y, bc.z, 0 } : new[] { bc.x, 0, bc.y, bc.z };
                }
            }
            return result;
        }
    }
}

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        public bool SupportsShading { get; set; }

        public void DrawPolyline(IEnumerable<Rhino.Geometry.Point3d> polyline, Color color) { }

        public void DrawPolyline(IEnumerable<Rhino.Geometry.Point3d> polyline, Color color, int thickness) { }

        public void DrawCurve(Rhino.Geometry.Curve curve, Color color, int thickness) { }

        public void DrawPoint(Rhino.Geometry.Point3d point, PointStyle style, int radius, Color color) { }

        public void DrawMeshShaded(Rhino.Geometry.Mesh mesh, DisplayMaterial material) { }

        public void DrawMeshWires(Rhino.Geometry.Mesh mesh, Color color) { }
    }

    public partial class DisplayMaterial
    {
        public Color Diffuse { get; set; } = Color.White;

        public double Transparency { get; set; }
    }
}

namespace GH_IO.Serialization
{
    public partial interface GH_IWriter
    {
        void SetByteArray(string name, byte[] value);
    }

    public partial interface GH_IReader
    {
        bool ItemExists(string name);

        byte[] GetByteArray(string name);
    }

    /// <summary>A chunk of named items, as the host keeps them in a document.</summary>
    public partial class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, byte[]> items = new();

        public void SetByteArray(string name, byte[] value) => items[name] = value;

        public bool ItemExists(string name) => items.ContainsKey(name);

        public byte[] GetByteArray(string name) => items[name];
    }
}

namespace System.Windows.Forms
{
    public partial class ToolStripItem
    {
        public string Text { get; set; }

        public event EventHandler Click;

        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class ToolStripDropDown
    {
        public List<ToolStripItem> Items { get; } = new();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed, Abort }

    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    public class GH_PreviewWireArgs
    {
        public Rhino.Display.DisplayPipeline Pipeline { get; set; } = new();
    }

    public class GH_PreviewMeshArgs
    {
        public Rhino.Display.DisplayPipeline Pipeline { get; set; } = new();

        public Rhino.Display.DisplayMaterial Material { get; set; } = new();
    }

    public interface IGH_PreviewData
    {
        Rhino.Geometry.BoundingBox ClippingBox { get; }

        void DrawViewportWires(GH_PreviewWireArgs args);

        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, out Guid obj_guid);
    }

    public enum GH_ParamAccess { item, list, tree }

    public enum GH_GetterResult { success, cancel, accept }

    /// <summary>A parameter of a component: its names, access and the data it holds in this solution.</summary>
    public class GH_ParamSpec
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public virtual object Default { get; set; }
        public bool Hidden { get; set; }
    }

    public abstract partial class GH_ParamManager
    {
        internal readonly List<GH_ParamSpec> Params = new();

        public int ParamCount => Params.Count;

        public GH_ParamSpec this[int index] => Params[index];

        protected int Add(string name, string nick, string description, GH_ParamAccess access, object defaultValue = null)
        {
            Params.Add(new GH_ParamSpec { Name = name, NickName = nick, Description = description, Access = access, Default = defaultValue });
            return Params.Count - 1;
        }

        public int AddNumberParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddNumberParameter(string name, string nick, string description, GH_ParamAccess access, double defaultValue) => Add(name, nick, description, access, defaultValue);
        public int AddIntegerParameter(string name, string nick, string description, GH_ParamAccess access) => AddParameter(new Parameters.Param_Integer { Name = name, NickName = nick, Description = description, Access = access });
        public int AddIntegerParameter(string name, string nick, string description, GH_ParamAccess access, int defaultValue) => AddParameter(new Parameters.Param_Integer { Name = name, NickName = nick, Description = description, Access = access, Default = defaultValue });
        public int AddTextParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddBooleanParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddBooleanParameter(string name, string nick, string description, GH_ParamAccess access, bool defaultValue) => Add(name, nick, description, access, defaultValue);
        public int AddColourParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddCurveParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddGenericParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddMeshParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddVectorParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddPointParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddGeometryParameter(string name, string nick, string description, GH_ParamAccess access) => Add(name, nick, description, access);
        public int AddParameter(IGH_Param param)
        {
            if (param is not GH_ParamSpec spec) return Add(param.Name, param.NickName, param.Description, param.Access);
            Params.Add(spec);
            return Params.Count - 1;
        }

        /// <summary>Turns the parameter's preview off.</summary>
        public void HideParameter(int index) => Params[index].Hidden = true;
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        GH_ParamAccess Access { get; }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(string name, out Data.GH_Structure<T> tree) where T : Types.IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, object tree);
    }

    /// <summary>The data of one solution: the inputs the host hands in and the outputs the component sets, by parameter.</summary>
    public class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;

        public GH_DataAccess(GH_Component component) => this.component = component;

        public Dictionary<int, object> Inputs { get; } = new();

        public Dictionary<int, object> Outputs { get; } = new();

        private int In(string name) => component.InputParams.FindIndex(p => p.Name == name);

        private int Out(string name) => component.OutputParams.FindIndex(p => p.Name == name);

        private object Input(int index) => Inputs.TryGetValue(index, out var value) ? value : index >= 0 && index < component.InputParams.Count ? component.InputParams[index].Default : null;

        /// <summary>Unwraps a goo and converts the value to <typeparamref name="T"/> where it can.</summary>
        private static bool TryCast<T>(object value, out T result)
        {
            if (value is Types.IGH_Goo goo && !(goo is T)) value = goo.ScriptVariable();
            if (value is T typed) { result = typed; return true; }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T))) { result = (T)Convert.ChangeType(value, typeof(T)); return true; }
            result = default;
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (!TryCast(Input(index), out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(In(name), ref destination);

        public bool GetDataList<T>(string name, List<T> list)
        {
            if (Input(In(name)) is not IEnumerable values) return false;
            foreach (var value in values)
            {
                if (TryCast(value, out T item)) list.Add(item);
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out Data.GH_Structure<T> tree) where T : Types.IGH_Goo
        {
            // an input that nothing feeds hands in an empty tree
            int index = In(name);
            object value = Input(index);
            tree = value as Data.GH_Structure<T> ?? (value == null && index >= 0 ? new Data.GH_Structure<T>() : null);
            return tree != null;
        }

        public bool SetData(int index, object data) { Outputs[index] = data; return true; }

        public bool SetData(string name, object data) => SetData(Out(name), data);

        public bool SetDataList(int index, IEnumerable data) { Outputs[index] = data?.Cast<object>().ToList(); return true; }

        public bool SetDataList(string name, IEnumerable data) => SetDataList(Out(name), data);

        public bool SetDataTree(int index, object tree) { Outputs[index] = tree; return true; }
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        Rhino.Geometry.BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        public List<GH_ScheduleDelegate> Scheduled { get; } = new();

        /// <summary>
        /// Only stores the callback, ignores the delay and never runs it, so a caller must invoke
        /// the entries of Scheduled itself; Grasshopper calls the callback as it starts the next
        /// solution once the delay has passed.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback) => Scheduled.Add(callback);
    }

    /// <summary>A parameter that keeps data of its own, as the host's persistent parameters do.</summary>
    public abstract class GH_PersistentParam<T> where T : class, Types.IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Data.GH_Structure<T> PersistentData { get; } = new();

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        /// <summary>
        /// Draws nothing and reports a default box; Grasshopper's persistent parameters preview and
        /// bound their own geometry.
        /// </summary>
        public Rhino.Geometry.BoundingBox Preview_ComputeClippingBox() => default;
        public void Preview_DrawWires(IGH_PreviewArgs args) { }
        public void Preview_DrawMeshes(IGH_PreviewArgs args) { }
    }

    public abstract partial class GH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public class GH_InputParamManager : GH_ParamManager { }

        public class GH_OutputParamManager : GH_ParamManager { }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Message { get; set; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        /// <summary>
        /// Each component starts with a document of its own, so OnPingDocument gives null here only
        /// if a caller sets Document to null; in Grasshopper it is null for a component that is not
        /// placed on a document.
        /// </summary>
        public GH_Document Document { get; set; } = new();
        public int ExpireCount { get; private set; }
        public bool Locked { get; set; }
        public GH_ComponentParamServer Params => new(this);
        public List<GH_ParamSpec> InputParams => inputs.Params;
        public List<GH_ParamSpec> OutputParams => outputs.Params;

        private GH_InputParamManager inputs;
        private GH_OutputParamManager outputs;

        public GH_Document OnPingDocument() => Document;

        /// <summary>
        /// Only counts the calls; in Grasshopper it also expires everything downstream and, when
        /// recompute is true, starts a new solution.
        /// </summary>
        public void ExpireSolution(bool recompute) => ExpireCount++;

        /// <summary>What the host does when it places the component: it asks for its parameters.</summary>
        public void CreateParameters()
        {
            inputs = new GH_InputParamManager();
            outputs = new GH_OutputParamManager();
            RegisterInputParams(inputs);
            RegisterOutputParams(outputs);
        }
        public int RunCount { get; protected set; }
        public TimeSpan ProcessorTime { get; protected set; }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected virtual void BeforeSolveInstance() { }
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void AfterSolveInstance() { }

        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => false;
        public virtual Rhino.Geometry.BoundingBox ClippingBox => default;
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual void ClearData() { }

        public virtual void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu) { }

        public System.Windows.Forms.ToolStripItem Menu_AppendItem(System.Windows.Forms.ToolStripDropDown menu, string text, EventHandler click)
        {
            var item = new System.Windows.Forms.ToolStripItem { Text = text };
            item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        /// <summary>What the host does to solve the component once: before, one solve, after.</summary>
        public void ComputeData(IGH_DataAccess access)
        {
            messages.Clear();
            BeforeSolveInstance();
            RunCount++;
            SolveInstance(access);
            AfterSolveInstance();
        }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>
        /// A canvas with its own document is present unless a caller replaces it; in Grasshopper
        /// this is null while no canvas is open.
        /// </summary>
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; set; } = new();
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public Kernel.GH_Document Document { get; set; } = new();
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Holds the namespace the plug-in imports; the stand-in draws no component.</summary>
    public class GH_ComponentAttributes { }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_ParamSpec, IGH_Param
    {
        public Data.GH_Structure<Types.GH_Integer> PersistentData { get; } = new();

        /// <summary>The named values the parameter offers to pick from, in the order added.</summary>
        public List<(string Name, int Value)> NamedValues { get; } = new();

        public void AddNamedValue(string name, int value) => NamedValues.Add((name, value));

        /// <summary>Its persistent data is what it hands in when nothing is connected.</summary>
        public override object Default
        {
            get => PersistentData.AllData(true).FirstOrDefault() ?? base.Default;
            set => base.Default = value;
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) => Indices = indices;

        public int[] Indices { get; }

        public GH_Path AppendElement(int index) => new(Indices.Append(index).ToArray());

        public GH_Path PrependElement(int index) => new(Indices.Prepend(index).ToArray());

        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>A data tree: lists of items under paths, in the order the paths were first used.</summary>
    public partial class GH_Structure<T> : IEnumerable<T> where T : Types.IGH_Goo
    {
        private readonly List<GH_Path> paths = new();
        private readonly Dictionary<GH_Path, List<T>> branches = new();

        public IList<GH_Path> Paths => paths;

        public IEnumerable<T> AllData(bool skipNulls) => paths.SelectMany(p => branches[p]).Where(x => !skipNulls || x != null);

        public int DataCount => branches.Values.Sum(b => b.Count);

        public IList<List<T>> Branches => paths.Select(p => branches[p]).ToList();

        public IEnumerator<T> GetEnumerator() => AllData(false).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public List<T> get_Branch(GH_Path path) => branches.TryGetValue(path, out var branch) ? branch : null;

        private List<T> Branch(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                branches[path] = branch;
                paths.Add(path);
            }
            return branch;
        }

        public void Append(T item) => Branch(new GH_Path(0)).Add(item);

        public void Append(T item, GH_Path path) => Branch(path).Add(item);

        public void AppendRange(IEnumerable<T> items, GH_Path path) => Branch(path).AddRange(items);

        public void Clear()
        {
            paths.Clear();
            branches.Clear();
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public partial interface IGH_Goo
    {
        bool IsValid { get; }

        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        Rhino.Geometry.BoundingBox Boundingbox { get; }
    }

    public abstract partial class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }

        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public virtual object ScriptVariable() => Value;
        public virtual bool CastTo<Q>(out Q target) { target = default; return false; }
        public virtual bool CastFrom(object source) => false;
        public virtual bool Write(GH_IO.Serialization.GH_IWriter writer) => true;
        public virtual bool Read(GH_IO.Serialization.GH_IReader reader) => true;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        public abstract Rhino.Geometry.BoundingBox Boundingbox { get; }
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract Rhino.Geometry.BoundingBox GetBoundingBox(Rhino.Geometry.Transform xform);
        public abstract IGH_GeometricGoo Transform(Rhino.Geometry.Transform xform);
        public abstract IGH_GeometricGoo Morph(Rhino.Geometry.SpaceMorph xmorph);
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number(double value) => Value = value;

        public override bool IsValid => !double.IsNaN(Value);
        public override string TypeName => nameof(GH_Number);
        public override string TypeDescription => nameof(GH_Number);
        public override IGH_Goo Duplicate() => new GH_Number(Value);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer(int value) => Value = value;

        public override bool IsValid => true;
        public override string TypeName => nameof(GH_Integer);
        public override string TypeDescription => nameof(GH_Integer);
        public override IGH_Goo Duplicate() => new GH_Integer(Value);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String(string value) => Value = value;

        public override bool IsValid => Value != null;
        public override string TypeName => nameof(GH_String);
        public override string TypeDescription => nameof(GH_String);
        public override IGH_Goo Duplicate() => new GH_String(Value);
    }

    public class GH_Curve : GH_Goo<Rhino.Geometry.Curve>
    {
        public GH_Curve(Rhino.Geometry.Curve curve) => Value = curve;

        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => nameof(GH_Curve);
        public override string TypeDescription => nameof(GH_Curve);
        public override IGH_Goo Duplicate() => new GH_Curve(Value);
    }
}
