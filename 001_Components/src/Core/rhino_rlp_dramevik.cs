/*
 * Hooks the plugin into Grasshopper loading and wraps a PolyLineSet as Grasshopper geometry data,
 * along with static holders for the category name, setting keys and assembly metadata.
 * PriorityLoad runs first and lets loading continue only if the application context accepts a
 * ProductInfoProvider. PolylineGoo stores the result of Copy() rather than the caller's reference.
 * It serializes the set into one byte array, and Write and Read must handle fields in the same
 * order. The string table supplies every name, key and label, and LicensedComponent reads
 * DefaultCategory.CategoryName as the category of every component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Components;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Text;

namespace Core
{
    #region GH Hooks
    /// <summary>
    /// Registers the plugin with the application context when Grasshopper loads it.
    /// </summary>
    public class PluginLoadPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Grasshopper calls this before loading the assembly's components, and the returned
        /// instruction decides whether that loading goes on.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // The Closing handler is attached before the registration call, so it stays subscribed
            // even when the method goes on to return Abort.
            RhinoApp.Closing += (s, eArgs) => global::A.AppContext.B();

            // Loading proceeds only when AppContext.A returns true for the provider; a false
            // result aborts this assembly.
            if (global::A.AppContext.A(new ProductInfoProvider()))
                return GH_LoadingInstruction.Proceed;

            return GH_LoadingInstruction.Abort;
        }

        /// <summary>
        /// The g members are implemented explicitly, so the four members below are reachable only
        /// through a g-typed reference.
        /// </summary>
        internal class ProductInfoProvider : global::A.g
        {
            string global::A.g.A() => StringTable.GetString034();

            /// <summary>
            /// Appends the Rhino version text to a table string; if RhinoApp.Version is null, the
            /// null-conditional yields null and the concatenation adds nothing.
            /// </summary>
            string global::A.g.a() => StringTable.GetString059() + RhinoApp.Version?.ToString();

            string global::A.g.B() => ae.Da;

            object global::A.g.b() => null;
        }
    }
    #endregion

    #region Polyline Geometry
    /// <summary>
    /// The same object serves as Grasshopper data, preview data and bakeable data for one
    /// PolyLineSet, with Outline used for drawing, baking and curve casts.
    /// </summary>
    public class PolylineGoo : GH_GeometricGoo<App.Meshing.MeshModel.PolyLineSet>, IGH_PreviewData, IGH_BakeAwareData
    {
        #region Constructors
        public PolylineGoo()
        {
            this.Value = new App.Meshing.MeshModel.PolyLineSet();
        }

        /// <summary>
        /// A null argument gives an empty set, so Value is non-null after either constructor.
        /// </summary>
        public PolylineGoo(App.Meshing.MeshModel.PolyLineSet b)
        {
            if (b == null)
            {
                this.Value = new App.Meshing.MeshModel.PolyLineSet();
                return;
            }

            this.Value = b.Copy();
        }

        /// <summary>
        /// Creates a new instance holding a copy of the value.
        /// </summary>
        public PolylineGoo CloneValue()
        {
            // Duplicate and DuplicateGeometry both route through here, so any copy made by
            // Grasshopper goes through Copy().
            if (this.Value == null)
            {
                return new PolylineGoo();
            }
            else
            {
                return new PolylineGoo(this.Value.Copy());
            }
        }
        #endregion

        #region Overrides
        public override IGH_Goo Duplicate() => CloneValue();

        public override IGH_GeometricGoo DuplicateGeometry() => CloneValue();

        /// <summary>
        /// Grasshopper treats the data as valid only when a set exists and its IsClosed reports
        /// true.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (this.Value == null)
                {
                    return false;
                }

                return this.Value.IsClosed();
            }
        }

        /// <summary>
        /// The text depends only on whether Value is null; the non-null text is the same table
        /// entry used for TypeName and the serialization key.
        /// </summary>
        public override string ToString()
        {
            if (this.Value == null)
            {
                return StringTable.GetString020();
            }

            return StringTable.GetString021();
        }

        public override string TypeDescription
        {
            get { return StringTable.GetString022(); }
        }

        public override string TypeName
        {
            get { return StringTable.GetString021(); }
        }
        #endregion

        #region Bounding Box Methods
        /// <summary>
        /// Converts the set's axis-aligned bounds into a Rhino BoundingBox through
        /// GeometryConverter.
        /// </summary>
        public override Rhino.Geometry.BoundingBox Boundingbox
        {
            get { return GeometryConverter.AxisBoxToBoundingBox(this.Value.Bounds()); }
        }

        public override Rhino.Geometry.BoundingBox GetBoundingBox(Rhino.Geometry.Transform xform)
        {
            return this.Boundingbox;
        }
        #endregion

        #region Baking Methods
        /// <summary>
        /// Only the Outline is added to the document; the inner Polylines and the value lists are
        /// not baked. Null or open sets return false and add nothing.
        /// </summary>
        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes obj_att, out Guid obj_guid)
        {
            obj_guid = Guid.Empty;

            if (this.Value == null)
            {
                return false;
            }

            if (this.Value.IsClosed() == false)
            {
                return false;
            }

            doc.Objects.AddPolyline(GeometryConverter.PolyLine3dToPolyline(this.Value.Outline));
            return true;
        }

        public override object ScriptVariable()
        {
            return this.Value;
        }

        public override bool CastTo<Q>(out Q target)
        {
            // Any Q that can hold a PolyLineSet, object included, receives the held reference
            // itself, and the cast reports success even when Value is null and target is default.
            if (typeof(Q).IsAssignableFrom(typeof(App.Meshing.MeshModel.PolyLineSet)))
            {
                if (this.Value == null)
                {
                    target = default(Q);
                }
                else
                {
                    target = (Q)(object)this.Value;
                }
                return true;
            }

            // A GH_Curve request gets a PolylineCurve built from Outline alone.
            if (typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                target = (Q)(object)new GH_Curve(GeometryConverter.PolyLine3dToPolyline(this.Value.Outline).ToPolylineCurve());
                return true;
            }

            target = default;
            return false;
        }

        /// <summary>
        /// Accepts a raw PolyLineSet or another PolylineGoo; from a goo whose Value is null, Value
        /// becomes null and the cast still returns true.
        /// </summary>
        public override bool CastFrom(object source)
        {
            App.Meshing.MeshModel.PolyLineSet source2 = source as App.Meshing.MeshModel.PolyLineSet;
            if (source2 != null)
            {
                this.Value = source2.Copy();
                return true;
            }

            PolylineGoo source3 = source as PolylineGoo;
            if (source3 != null)
            {
                this.Value = source3.Value?.Copy();
                return true;
            }

            return false;
        }
        #endregion

        #region Read and Write
        /// <summary>
        /// The byte layout is Outline, Kind as Int32, Polylines, Values1 through Values19, Scale,
        /// then VertexFactors; Read consumes the same order, so a change on one side alone breaks
        /// stored data.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // With no value, no byte item is written, and Read then finds the key missing and
            // restores an empty set.
            if (this.Value == null)
            {
                return base.Write(writer);
            }

            using (var stream = new MemoryStream())
            {
                using (var bw = new BinaryWriter(stream))
                {
                    WritePolyline(bw, this.Value.Outline);
                    bw.Write((int)this.Value.Kind);
                    WritePolylines(bw, this.Value.Polylines);
                    WriteDoubles(bw, this.Value.Values1);
                    WriteDoubles(bw, this.Value.Values2);
                    WriteDoubles(bw, this.Value.Values3);
                    WriteDoubles(bw, this.Value.Values4);
                    WriteDoubles(bw, this.Value.Values5);
                    WriteDoubles(bw, this.Value.Values6);
                    WriteDoubles(bw, this.Value.Values7);
                    WriteDoubles(bw, this.Value.Values8);
                    WriteDoubles(bw, this.Value.Values9);
                    WriteDoubles(bw, this.Value.Values10);
                    WriteDoubles(bw, this.Value.Values11);
                    WriteDoubles(bw, this.Value.Values12);
                    WriteDoubles(bw, this.Value.Values13);
                    WriteDoubles(bw, this.Value.Values14);
                    WriteDoubles(bw, this.Value.Values15);
                    WriteDoubles(bw, this.Value.Values16);
                    WriteDoubles(bw, this.Value.Values17);
                    WriteDoubles(bw, this.Value.Values18);
                    WriteDoubles(bw, this.Value.Values19);
                    bw.Write(this.Value.Scale);
                    WriteDoubles(bw, this.Value.VertexFactors);
                    writer.SetByteArray(StringTable.GetString021(), stream.ToArray());

                    return base.Write(writer);
                }
            }
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A missing item leaves an empty set instead of null, so later members that call Value
            // methods get an object.
            if (!reader.ItemExists(StringTable.GetString021()))
            {
                this.Value = new App.Meshing.MeshModel.PolyLineSet();
                return base.Read(reader);
            }

            using (var stream = new MemoryStream(reader.GetByteArray(StringTable.GetString021())))
            {
                using (var br = new BinaryReader(stream))
                {
                    App.Meshing.MeshModel.PolyLineSet data = new App.Meshing.MeshModel.PolyLineSet();

                    data.Outline = ReadPolyline(br);
                    // The integer is cast without a range check, so an unknown number becomes an
                    // undefined ProfileKind value rather than an error.
                    data.Kind = (App.Meshing.MeshModel.PolyLineSet.ProfileKind)br.ReadInt32();
                    data.Polylines = ReadPolylines(br);
                    data.Values1 = ReadDoubles(br);
                    data.Values2 = ReadDoubles(br);
                    data.Values3 = ReadDoubles(br);
                    data.Values4 = ReadDoubles(br);
                    data.Values5 = ReadDoubles(br);
                    data.Values6 = ReadDoubles(br);
                    data.Values7 = ReadDoubles(br);
                    data.Values8 = ReadDoubles(br);
                    data.Values9 = ReadDoubles(br);
                    data.Values10 = ReadDoubles(br);
                    data.Values11 = ReadDoubles(br);
                    data.Values12 = ReadDoubles(br);
                    data.Values13 = ReadDoubles(br);
                    data.Values14 = ReadDoubles(br);
                    data.Values15 = ReadDoubles(br);
                    data.Values16 = ReadDoubles(br);
                    data.Values17 = ReadDoubles(br);
                    data.Values18 = ReadDoubles(br);
                    data.Values19 = ReadDoubles(br);
                    data.Scale = br.ReadDouble();
                    data.VertexFactors = ReadDoubles(br);

                    this.Value = data;

                    return base.Read(reader);
                }
            }
        }

        /// <summary>
        /// Writes an Int32 count followed by 8 bytes per double; for [1.5, 2.0] that is 4 + 16 = 20
        /// bytes. A null list is written as count 0 and reads back as an empty list, not null.
        /// </summary>
        private static void WriteDoubles(BinaryWriter bw, List<double> values)
        {
            if (values == null)
            {
                values = new List<double>();
            }

            bw.Write(values.Count);
            foreach (double value in values)
            {
                bw.Write(value);
            }
        }

        /// <summary>
        /// The count read first pre-sizes the list; a negative count makes the List constructor
        /// throw, and truncated data makes ReadDouble throw at end of stream.
        /// </summary>
        private static List<double> ReadDoubles(BinaryReader br)
        {
            int count = br.ReadInt32();
            var values = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(br.ReadDouble());
            }

            return values;
        }

        /// <summary>
        /// Writes the vertex count, then x, y and z per vertex; a three-vertex polyline takes 4 + 9
        /// × 8 = 76 bytes. A null polyline is written as count 0.
        /// </summary>
        private static void WritePolyline(BinaryWriter bw, g4.PolyLine3d polyline)
        {
            bw.Write(polyline?.VertexCount ?? 0);
            if (polyline == null)
            {
                return;
            }

            foreach (g4.Vector3d vertex in polyline.Vertices)
            {
                bw.Write(vertex.x);
                bw.Write(vertex.y);
                bw.Write(vertex.z);
            }
        }

        /// <summary>
        /// C# evaluates the constructor arguments left to right, so the three reads match the x, y,
        /// z order used by WritePolyline; a zero count passes an empty list to FromVertexSources.
        /// </summary>
        private static g4.PolyLine3d ReadPolyline(BinaryReader br)
        {
            int count = br.ReadInt32();
            var vertices = new List<g4.Vector3d>(count);
            for (int i = 0; i < count; i++)
            {
                vertices.Add(new g4.Vector3d(br.ReadDouble(), br.ReadDouble(), br.ReadDouble()));
            }

            return App.Meshing.GeometryExtensions.FromVertexSources(vertices);
        }

        /// <summary>
        /// Writes an Int32 polyline count, then each polyline in the WritePolyline format; a null
        /// list is written as count 0.
        /// </summary>
        private static void WritePolylines(BinaryWriter bw, List<g4.PolyLine3d> polylines)
        {
            if (polylines == null)
            {
                polylines = new List<g4.PolyLine3d>();
            }

            bw.Write(polylines.Count);
            foreach (g4.PolyLine3d polyline in polylines)
            {
                WritePolyline(bw, polyline);
            }
        }

        private static List<g4.PolyLine3d> ReadPolylines(BinaryReader br)
        {
            int count = br.ReadInt32();
            var polylines = new List<g4.PolyLine3d>(count);
            for (int i = 0; i < count; i++)
            {
                polylines.Add(ReadPolyline(br));
            }

            return polylines;
        }
        #endregion

        #region Grasshopper Methods
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            return this.CloneValue();
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return this.CloneValue();
        }

        /// <summary>
        /// The preview clipping box is the same box as Boundingbox.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox
        {
            get { return GeometryConverter.AxisBoxToBoundingBox(this.Value.Bounds()); }
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
        }

        /// <summary>
        /// Draws only when the pipeline supports shading, and draws the Outline in black.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (this.Value == null)
            {
                return;
            }

            var pipeline = args.Pipeline;
            var material = args.Material;

            if (pipeline.SupportsShading)
            {
                var c = material.Diffuse;
                c = System.Drawing.Color.FromArgb((int)(material.Transparency * 255), c);
                pipeline.DrawPolyline(GeometryConverter.PolyLine3dToPolyline(this.Value.Outline), System.Drawing.Color.Black);
            }
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Holder for the category the components are listed in
    /// </summary>
    public static class DefaultCategory
    {
        /// <summary>
        /// Read once when the class is first used; LicensedComponent passes it as the category of
        /// every component.
        /// </summary>
        public static string CategoryName = StringTable.GetString023();
    }

    /// <summary>
    /// Holder for the keys of the plugin settings
    /// </summary>
    public static class SettingKeys
    {
        /// <summary>
        /// Each key is loaded once from the string table on first use of the class; the fields are
        /// public and writable.
        /// </summary>
        public static string SettingKeyOne = StringTable.GetString024();
        public static string SettingKeyTwo = StringTable.GetString025();
        public static string SettingKeyThree = StringTable.GetString026();
        public static string SettingKeyFour = StringTable.GetString027();
        public static string SettingKeyFive = StringTable.GetString028();
        public static string SettingKeySix = StringTable.GetString029();
        public static string SettingKeySeven = StringTable.GetString030();
        public static string SettingKeyEight = StringTable.GetString031();
        public static string SettingKeyNine = StringTable.GetString032();
        public static string SettingKeyTen = StringTable.GetString033();
    }
}

namespace Components
{
    #region AssemblyInfo
    /// <summary>
    /// Identifies this DLL as a plugin to Grasshopper
    /// </summary>
    public class PluginAssemblyInfo : GH_AssemblyInfo
    {
        /// <summary>
        /// Uses the same table entry as DefaultCategory.CategoryName.
        /// </summary>
        public override string Name => StringTable.GetString023();

        public override Bitmap Icon => null;

        public override string Description => StringTable.GetString050();

        /// <summary>
        /// Parsed on every access; the Guid constructor throws FormatException if the table string
        /// is not in a GUID format.
        /// </summary>
        public override Guid Id => new(StringTable.GetString051());

        public override string AuthorName => StringTable.GetString052();

        public override string AuthorContact => StringTable.GetString053();

        //Returns major, minor and patch of the informational version, keeping a pre-release suffix but no build metadata.
        public override string AssemblyVersion
        {
            get
            {
                string[] parts = GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('.');
                if (parts.Length == 4)
                {
                    string separator = StringTable.GetString054();
                    string version = parts[0] + separator + parts[1] + separator + parts[2];
                    string suffix = StringTable.GetString034();

                    // Without a dash in the fourth part, suffix keeps its initial table value.
                    int dashIndex = parts[3].IndexOf('-');
                    if (dashIndex >= 0)
                    {
                        suffix = parts[3].Substring(dashIndex);
                    }

                    // The plus search runs on suffix only, so "4+abc" without a dash never copies
                    // its metadata into the suffix.
                    int plusIndex = suffix.IndexOf('+');
                    if (plusIndex >= 0)
                    {
                        suffix = suffix.Substring(0, plusIndex);
                    }

                    return version + suffix;
                }

                // Used when the informational version does not have exactly four dot-separated
                // parts, as with "1.2.3".
                return GetType().Assembly.GetName().Version.ToString();
            }
        }
    }
    #endregion
}
