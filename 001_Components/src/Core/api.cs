/*
 * Defines the Grasshopper plumbing for two model types: MeshParameter is a canvas parameter that
 * holds MeshGoo items and draws their preview unless Hidden is set, ModelGoo wraps a FrameData
 * reference, and MeshGoo wraps a MeshData session. MeshGoo keeps its own copies by cloning on
 * construction and in CastFrom. It converts its g4 DMesh3 to a Rhino mesh through
 * GeometryConverter for previews, baking and casts, and it persists the session through Write and
 * Read. Those two methods share one positional binary format built from paired private helpers
 * that each write an int32 count before their items, so every field must be read back in the order
 * it was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using g4;
using Components;

using Vector3d = g4.Vector3d;
using FrameData = App.Meshing.MeshModel.Registry;
using MeshData = App.Meshing.MeshModel.MeshSession;

namespace Core
{

    /// <summary>
    /// Mesh model parameter.
    /// </summary>
    public class MeshParameter : GH_PersistentParam<MeshGoo>, IGH_PreviewObject
    {
        /// <summary>
        /// Registers the parameter under the shared category and setting key; the same string is
        /// passed as name, nickname and description, so the canvas shows identical text for all
        /// three.
        /// </summary>
        public MeshParameter() : base("building", "building", "building", DefaultCategory.CategoryName, SettingKeys.SettingKeyOne)
        {
        }

        /// <summary>
        /// Fixed identity that Grasshopper uses to match saved definitions to this parameter type;
        /// changing it stops existing files from finding this parameter.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("5d75a3df-677e-4d68-9eaf-db52e8dfcd1e"); }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public bool IsPreviewCapable => true;

        private bool _Hidden = false;
        /// <summary>
        /// Preview visibility flag checked by both draw methods; it is held only in memory here, so
        /// every new instance starts visible.
        /// </summary>
        public bool Hidden { get => _Hidden; set => _Hidden = value; }


        /// <summary>
        /// Delegates to the base class, which computes the box from the preview-capable data the
        /// parameter currently holds.
        /// </summary>
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();

        /// <summary>
        /// Draw the preview wires unless the parameter is hidden.
        /// </summary>
        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;

            Preview_DrawWires(args);
        }

        /// <summary>
        /// Draw the preview meshes unless the parameter is hidden.
        /// </summary>
        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden) return;

            Preview_DrawMeshes(args);
        }

        /// <summary>
        /// Returns an icon (PNG bitmap) for representing this parameter on canvas.
        /// Returns null if the resource is missing.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The loaded bitmap is copied into a fresh Bitmap because a GDI+ Bitmap built from
                // a stream needs that stream open for its whole life; the copy stays usable after
                // both using blocks dispose the stream and the first bitmap.
                using (var iconstream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AWPDramevik.Resources.AC_Gem.png"))
                {
                    if (iconstream == null) return null;
                    using (var loaded = new System.Drawing.Bitmap(iconstream)) return new System.Drawing.Bitmap(loaded);
                }
            }
        }

        /// <summary>
        /// Returning cancel means values cannot be picked interactively from the Rhino document, so
        /// data only arrives through wires or stored values; the plural prompt below behaves the
        /// same way.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref MeshGoo value)
        {
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Plural(ref List<MeshGoo> values)
        {
            return GH_GetterResult.cancel;
        }


    }

    /// <summary>
    /// Grasshopper wrapper around a FrameData reference; Duplicate passes the current Value to a
    /// new wrapper instead of cloning it, and CastTo hands out that same reference.
    /// </summary>
    public class ModelGoo : GH_Goo<FrameData>, IGH_Goo, GH_IO.GH_ISerializable
    {

        public ModelGoo() : base()
        {

        }

        public ModelGoo(FrameData f) : base(f)
        {

        }

        /// <summary>
        /// Valid means only that a value is present; its contents are not inspected.
        /// </summary>
        public override bool IsValid => Value != null;
        public override string TypeName => "RLPGrid";
        public override string TypeDescription => "RLPDramevik RlpGrid container";

        public override IGH_Goo Duplicate()
        {
            return new ModelGoo(Value);
        }

        public override string ToString()
        {
            if (Value == null) return "<invalid rlp grid>";
            return $"Dramevik RLP Grid Area: {Value.Spacing}, Edges: {Value.Groups.Count}, Corners: {Value.LeafGroups.Count}, Walls: {Value.OtherGroups.Count}";
        }

        public override object ScriptVariable()
        {
            return Value;
        }

        /// <summary>
        /// Explicit interface implementation that succeeds when T is FrameData or any type
        /// FrameData derives from or implements, such as object, and hands out the wrapped
        /// reference, which may be null. Every other target fails with default.
        /// </summary>
        bool IGH_Goo.CastTo<T>(out T target)
        {
            if (typeof(T).IsAssignableFrom(typeof(FrameData)))
            {
                target = (T)(object)this.Value;
                return true;
            }
            else
            {
                target = default;
                return false;
            }
        }

        /// <summary>
        /// Accepts only FrameData instances; a null or other-typed source returns false and leaves
        /// the current Value unchanged.
        /// </summary>
        bool IGH_Goo.CastFrom(object source)
        {
            FrameData temp = source as FrameData;
            if (temp != null)
            {
                Value = temp;
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Geometric Grasshopper wrapper around a MeshData session; the constructors, CopyMesh and
    /// CastFrom clone the session so separate wrappers do not edit one shared object.
    /// </summary>
    public class MeshGoo : GH_GeometricGoo<MeshData>, IGH_PreviewData, IGH_BakeAwareData
    {

        /// <summary>
        /// Wraps a mesh model.
        /// </summary>
        public MeshGoo()
        {
            // A fresh MeshData keeps Value non-null on a new instance, so members that dereference
            // Value do not meet null here.
            Value = new MeshData();
        }
        public MeshGoo(MeshData cuboid)
        {
            // A null argument yields an empty MeshData instead of a null Value; otherwise the
            // input is cloned so later edits to the caller's object do not reach this wrapper.
            if (cuboid == null)
                Value = new MeshData();
            else
                Value = cuboid.Clone();
        }
        /// <summary>
        /// Used by Duplicate, DuplicateGeometry, Transform and Morph; a null Value produces a
        /// wrapper holding an empty MeshData.
        /// </summary>
        public MeshGoo CopyMesh()
        {
            if (Value != null)
                return new MeshGoo(Value.Clone());
            else
                return new MeshGoo();
        }

        #region IGH_Goo overrides
        public override IGH_Goo Duplicate()
        {
            return CopyMesh();
        }
        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return CopyMesh();
        }
        /// <summary>
        /// Null is invalid; otherwise the result comes from MeshData.IsValid, which BakeGeometry
        /// also requires before adding anything.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (Value == null) return false;
                return Value.IsValid();
            }
        }
        /// <summary>
        /// ToString overrides IGH_Goo.ToString to handle the case where the value is null
        /// </summary>
        public override string ToString()
        {
            if (Value == null) return "Null cuboid";
            else return TypeName;
        }
        public override string TypeDescription
        {
            get { return "Grasshopper cuboid semantic object"; }
        }
        public override string TypeName
        {
            get { return "cuboid"; }
        }
        /// <summary>
        /// Computed from the axis-aligned bounds that GetBounds2 reports, converted to a Rhino box
        /// by GeometryConverter.
        /// </summary>
        public override BoundingBox Boundingbox
        {
            get { return GeometryConverter.AxisBoxToBoundingBox(Value.GetBounds2()); }
        }
        /// <summary>
        /// Returns the same untransformed box as Boundingbox; xform is not applied.
        /// </summary>
        public override BoundingBox GetBoundingBox(Transform xform)
        {
            return Boundingbox;
        }
        /// <summary>
        /// Returns false without touching the document when the value is null or fails IsValid.
        /// </summary>
        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = Guid.Empty;
            if (Value == null) return false;
            if (!Value.IsValid()) return false;

            //  Only the mesh is baked.
            doc.Objects.AddMesh(GeometryConverter.DMesh3ToMesh(Value.Mesh));
            return true;
        }
        /// <summary>
        /// ScriptVariable returns the wrapped value.
        /// </summary>
        public override object ScriptVariable()
        {
            return Value;
        }
        /// <summary>
        /// Checks run in order. MeshData targets, including object and any base type, match first,
        /// so a request for object receives the raw session rather than a Rhino mesh, and that
        /// branch succeeds even with a null Value by yielding default. GH_Mesh and its base types
        /// get a converted Rhino mesh, while Mesh and GeometryBase match only by exact type.
        /// </summary>
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(MeshData)))
            {
                if (Value == null)
                {
                    target = default(Q);
                }
                else
                {
                    target = (Q)(object)Value;
                }
                return true;
            }


            if (typeof(Q).IsAssignableFrom(typeof(GH_Mesh)))
            {
                target = (Q)(object)(new GH_Mesh(GeometryConverter.DMesh3ToMesh(Value.Mesh)));
                return true;
            }

            if ((typeof(Q) == typeof(Mesh)) || (typeof(Q) == typeof(GeometryBase)))
            {
                target = (Q)(object)GeometryConverter.DMesh3ToMesh(Value.Mesh);
                return true;
            }


            target = default(Q);
            return false;
        }
        /// <summary>
        /// Both branches clone. When the source is a MeshGoo whose Value is null, Value becomes
        /// null and true is still returned.
        /// </summary>
        public override bool CastFrom(object source)
        {

            if (source is MeshData cuboid)
            {
                Value = cuboid.Clone();
                return true;
            }

            if (source is MeshGoo goo)
            {
                Value = (goo.Value?.Clone());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serialises the whole session into one byte array under the key "api"; a null Value
        /// stores nothing extra, and Read then rebuilds an empty MeshData.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (Value == null) return base.Write(writer);

            using (var stream = new MemoryStream())
            using (var binaryWriter = new BinaryWriter(stream))
            {
                //  MESHES
                Write(binaryWriter, Value.Mesh);


                //  SEMANTIC STUFF
                Write(binaryWriter, Value.Weights);
                // The layout carries no field tags or version number: each field is written in
                // exactly the order Read consumes it. Adding, removing or reordering a field here
                // needs the same change in Read, and files saved with the old layout would then be
                // misread from that point on.
                Write(binaryWriter, Value.VertexColors);
                Write(binaryWriter, Value.Groups);
                Write(binaryWriter, Value.Labels);
                Write(binaryWriter, Value.Seams);
                Write(binaryWriter, Value.Holes);
                Write(binaryWriter, Value.VentUpWedgeVertices);
                Write(binaryWriter, Value.Loops);
                Write(binaryWriter, Value.VentFaceUpVertices);
                Write(binaryWriter, Value.VentFaceDownWedgeVertices);
                Write(binaryWriter, Value.VentFaceDownVertices);
                Write(binaryWriter, Value.VentFaceVertices);
                // Scalars are written raw: Mode as a 4-byte int, each double as 8 bytes and
                // Reversed as a single byte.
                binaryWriter.Write(Value.Mode);  //int
                Write(binaryWriter, Value.Normals);
                Write(binaryWriter, Value.VentNormals);
                Write(binaryWriter, Value.Distances);
                Write(binaryWriter, Value.MaskData);
                Write(binaryWriter, Value.CardOriginalIndices);
                Write(binaryWriter, Value.PersistenceLandscape);
                binaryWriter.Write(Value.Threshold);  //double
                binaryWriter.Write(Value.MinRadius);  //double
                binaryWriter.Write(Value.MaxRadius);  //double
                binaryWriter.Write(Value.Saturation);  //double
                binaryWriter.Write(Value.Tolerance);  //double
                binaryWriter.Write(Value.Ratio);  //double
                Write(binaryWriter, Value.Series1);
                Write(binaryWriter, Value.Series2);
                Write(binaryWriter, Value.Series3);
                Write(binaryWriter, Value.Series4);
                Write(binaryWriter, Value.Series5);
                Write(binaryWriter, Value.Series6);
                Write(binaryWriter, Value.Rotations);
                Write(binaryWriter, Value.Series7);
                Write(binaryWriter, Value.Series8);
                binaryWriter.Write(Value.Reversed);  //bool
                Write(binaryWriter, Value.DisjointSetData);
                Write(binaryWriter, Value.DisjointSetPolylines);
                Write(binaryWriter, Value.Tiles);
                Write(binaryWriter, Value.TileFaceVertices);
                Write(binaryWriter, Value.TileVertexVertices);
                Write(binaryWriter, Value.TileEdgeVertices);
                Write(binaryWriter, Value.TileAreas);
                Write(binaryWriter, Value.TileEdgesPlanar);
                Write(binaryWriter, Value.TileVerticesPlanar);
                binaryWriter.Write(Value.Spacing);  //double
                binaryWriter.Write(Value.Factor);  //double

                // ToArray copies only the bytes actually written, not the stream's spare capacity.
                writer.SetByteArray("api", stream.ToArray());
                return base.Write(writer);

            }
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files that lack the "api" item fall back to an empty session instead of failing.
            if (!reader.ItemExists("api"))
            {
                Value = new MeshData();
                return base.Read(reader);
            }

            using (var stream = new MemoryStream(reader.GetByteArray("api")))
            using (var binaryReader = new BinaryReader(stream))
            {
                // Fields are filled into a new object, and Value is replaced only after every read
                // succeeds; a truncated blob makes BinaryReader throw EndOfStreamException while
                // the old Value is still in place.
                MeshData cuboid = new MeshData();

                //  MESHES 
                cuboid.Mesh = ReadDMesh(binaryReader);


                //  SEMANTICS

                cuboid.Weights = ReadDoublesList(binaryReader);
                cuboid.VertexColors = ReadColorsList(binaryReader);
                cuboid.Groups = ReadIntegerList(binaryReader);
                cuboid.Labels = ReadIntegerList(binaryReader);
                cuboid.Seams = ReadIntegerList(binaryReader);
                cuboid.Holes = ReadIntegerList(binaryReader);
                cuboid.VentUpWedgeVertices = ReadIntegerList(binaryReader);
                cuboid.Loops = Ints2DList(binaryReader);
                cuboid.VentFaceUpVertices = Ints2DList(binaryReader);
                cuboid.VentFaceDownWedgeVertices = Ints2DList(binaryReader);
                cuboid.VentFaceDownVertices = Ints2DList(binaryReader);
                cuboid.VentFaceVertices = Ints2DList(binaryReader);
                // Mode, the doubles and Reversed are read back with the same widths they were
                // written with.
                cuboid.Mode = binaryReader.ReadInt32();  //int
                cuboid.Normals = ReadVectorsList(binaryReader);
                cuboid.VentNormals = ReadVectorsList(binaryReader);
                cuboid.Distances = ReadDoublesList(binaryReader);
                cuboid.MaskData = ReadDoublesList(binaryReader);
                cuboid.CardOriginalIndices = ReadIntegerList(binaryReader);
                cuboid.PersistenceLandscape = ReadDoublesList(binaryReader);
                cuboid.Threshold = binaryReader.ReadDouble();  //double
                cuboid.MinRadius = binaryReader.ReadDouble();  //double
                cuboid.MaxRadius = binaryReader.ReadDouble();  //double
                cuboid.Saturation = binaryReader.ReadDouble();  //double
                cuboid.Tolerance = binaryReader.ReadDouble();  //double
                cuboid.Ratio = binaryReader.ReadDouble();  //double
                cuboid.Series1 = ReadDoublesList(binaryReader);
                cuboid.Series2 = ReadDoublesList(binaryReader);
                cuboid.Series3 = ReadDoublesList(binaryReader);
                cuboid.Series4 = ReadDoublesList(binaryReader);
                cuboid.Series5 = ReadDoublesList(binaryReader);
                cuboid.Series6 = ReadDoublesList(binaryReader);
                cuboid.Rotations = ReadDoublesList(binaryReader);
                cuboid.Series7 = ReadDoublesList(binaryReader);
                cuboid.Series8 = ReadDoublesList(binaryReader);
                cuboid.Reversed = binaryReader.ReadBoolean();  //bool
                cuboid.DisjointSetData = ReadIntegerList(binaryReader);
                cuboid.DisjointSetPolylines = Ints2DList(binaryReader);
                // Tiles is the only nested vector list; it pairs with the List<List<Vector3d>>
                // writer overload.
                cuboid.Tiles = Vector3ds2DList(binaryReader);
                cuboid.TileFaceVertices = Ints2DList(binaryReader);
                cuboid.TileVertexVertices = Ints2DList(binaryReader);
                cuboid.TileEdgeVertices = Ints2DList(binaryReader);
                cuboid.TileAreas = ReadDoublesList(binaryReader);
                cuboid.TileEdgesPlanar = ReadBoolList(binaryReader);
                cuboid.TileVerticesPlanar = ReadBoolList(binaryReader);
                cuboid.Spacing = binaryReader.ReadDouble();  //double
                cuboid.Factor = binaryReader.ReadDouble();  //double

                Value = cuboid;
                return base.Read(reader);
            }
        }


        //LIST READING SERIALIZATOR STUFF.


        //MESH SERIALIZERS
        private static void Write(BinaryWriter writer, DMesh3 mesh)
        {
            // A null mesh is written as two zero counts, which ReadDMesh turns into an empty
            // DMesh3, so null does not survive a round trip.
            if (mesh == null)
            {
                writer.Write(0); // Write vertex count as 0
                writer.Write(0); // Write index count as 0
                return;
            }

            // DMesh3 indices can have gaps after removals. VertexIndices and TriangleIndices
            // enumerate only live elements, and vertexMap renumbers the vertices densely in
            // enumeration order.
            var vertices = mesh.VertexIndices().ToList();
            var indices = mesh.TriangleIndices().ToList();
            var vertexMap = new Dictionary<int, int>(); // Map original indices to serialized order

            // Serialize vertices
            writer.Write(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                int originalIndex = vertices[i];
                vertexMap[originalIndex] = i; // Track index remapping

                var vertex = mesh.GetVertex(originalIndex);
                writer.Write(vertex.x);
                writer.Write(vertex.y);
                writer.Write(vertex.z);
            }

            // Serialize triangles
            writer.Write(indices.Count);
            foreach (var index in indices)
            {
                var tri = mesh.GetTriangle(index);
                // Example: live vertices 0, 2 and 5 are written as positions 0, 1 and 2, so
                // triangle (0, 2, 5) is stored as (0, 1, 2), matching the indices AppendVertex
                // assigns when ReadDMesh rebuilds the mesh.
                writer.Write(vertexMap[tri.a]);  // Use remapped index
                writer.Write(vertexMap[tri.b]);
                writer.Write(vertexMap[tri.c]);
            }
        }
        /// <summary>
        /// Layout: the vertex count, three doubles per vertex, then the triangle count and three
        /// int indices per triangle. Vertices are appended first so the fresh mesh numbers them 0
        /// to n-1, the same dense numbers the writer stored.
        /// </summary>
        private static DMesh3 ReadDMesh(BinaryReader reader)
        {
            int vertexCount = reader.ReadInt32();
            var mesh = new DMesh3();

            // Read and add vertices
            for (int i = 0; i < vertexCount; i++)
            {
                mesh.AppendVertex(new Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
            }

            // Read and add triangles
            int triangleCount = reader.ReadInt32();
            for (int i = 0; i < triangleCount; i++)
            {
                int a = reader.ReadInt32();
                int b = reader.ReadInt32();
                int c = reader.ReadInt32();

                // Only positions and connectivity are rebuilt; the writer stores no normals,
                // colors or UVs, so none are restored.
                mesh.AppendTriangle(a, b, c);
            }

            return mesh;
        }


        //READING/WRITING DOUBLE LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<double> list)
        {
            // Common list layout: an int32 count followed by the items. A null list is written as
            // count 0 and reads back as an empty list, not as null; the other flat overloads below
            // follow the same rule.
            if (list == null) list = new List<double>();

            writer.Write(list.Count);
            foreach (var item in list)
            {
                writer.Write(item);
            }
        }
        private static List<double> ReadDoublesList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(reader.ReadDouble());
            }
            return list;
        }

        //READING/WRITING INTEGER LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<int> list)
        {
            if (list == null) list = new List<int>();

            writer.Write(list.Count);
            foreach (var item in list)
            {
                writer.Write(item);
            }
        }
        private static List<int> ReadIntegerList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(reader.ReadInt32());
            }
            return list;
        }

        //READING/WRITING BOOL LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<bool> list)
        {
            // Each bool occupies one byte, so a list of three takes 4 + 3 = 7 bytes.
            if (list == null) list = new List<bool>();

            writer.Write(list.Count);
            foreach (var item in list)
            {
                writer.Write(item);
            }
        }
        private static List<bool> ReadBoolList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<bool>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(reader.ReadBoolean());
            }
            return list;
        }

        //READING/WRITING COLOR LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<System.Drawing.Color> list)
        {
            // Colors round-trip by ARGB value only; FromArgb produces unnamed colors, so Color.Red
            // reads back with the same channels but no longer counts as a named color.
            if (list == null) list = new List<System.Drawing.Color>();

            writer.Write(list.Count);
            foreach (var item in list)
            {
                writer.Write(item.ToArgb()); // Store color as an ARGB integer
            }
        }
        private static List<System.Drawing.Color> ReadColorsList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<System.Drawing.Color>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(System.Drawing.Color.FromArgb(reader.ReadInt32())); // Convert ARGB integer to Color
            }
            return list;
        }

        //READING/WRITING Vector3d LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<Vector3d> list)
        {
            // Vector3d here is the g4 type from the alias at the top. Each vector is written as
            // three doubles, 24 bytes, which is the same layout that ReadVectorsList and the mesh
            // vertex writer use.
            if (list == null) list = new List<Vector3d>();

            writer.Write(list.Count);
            foreach (var item in list)
            {
                writer.Write(item.x);
                writer.Write(item.y);
                writer.Write(item.z);
            }
        }
        private static List<Vector3d> ReadVectorsList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<Vector3d>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(new Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
            }
            return list;
        }

        //Integer 2D LIST SERIALIZER
        private static void Write(BinaryWriter writer, List<List<int>> list)
        {
            // Nested lists write an outer count, then each inner list through the flat overload
            // with its own count; for example [[1, 2], []] becomes 2, 2, 1, 2, 0. A null inner
            // list is written as 0 and reads back as an empty list.
            if (list == null) list = new List<List<int>>();

            writer.Write(list.Count);
            foreach (var innerList in list)
            {
                Write(writer, innerList);
            }
        }
        private static List<List<int>> Ints2DList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<List<int>>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(ReadIntegerList(reader));
            }
            return list;
        }

        /// <summary>
        /// Same nested layout as the integer version, with each inner list going through the
        /// Vector3d list overload.
        /// </summary>
        private static void Write(BinaryWriter writer, List<List<Vector3d>> list)
        {
            if (list == null) list = new List<List<Vector3d>>();

            writer.Write(list.Count);
            foreach (var innerList in list)
            {
                Write(writer, innerList);
            }
        }
        private static List<List<Vector3d>> Vector3ds2DList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var list = new List<List<Vector3d>>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(ReadVectorsList(reader));
            }
            return list;
        }

        #endregion

        #region Preview overrides
        /// <summary>
        /// Returns an unchanged copy: neither xform here nor xmorph in Morph is applied to the
        /// mesh.
        /// </summary>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            return CopyMesh();
        }
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return CopyMesh();
        }


        /// <summary>
        /// Returns the bounding box of the model.
        /// </summary>
        public BoundingBox ClippingBox
        {
            get
            {
                return GeometryConverter.AxisBoxToBoundingBox(Value.GetBounds2());
            }
        }
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
        }
        /// <summary>
        /// Nothing is drawn when Value is null or the display pipeline cannot shade. Otherwise the
        /// mesh is converted to a Rhino mesh on every call and drawn with the material Grasshopper
        /// supplies.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (Value == null)
                return;

            if (args.Pipeline.SupportsShading)
            {
                var c = args.Material.Diffuse;
                c = Color.FromArgb((int)(args.Material.Transparency * 255), c);

                args.Pipeline.DrawMeshShaded(GeometryConverter.DMesh3ToMesh(Value.Mesh), args.Material);  
            }
        }
        #endregion

    }
}
