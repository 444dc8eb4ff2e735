/*
 * Reads and writes a mesh file made of a text header and a body stored as text or one of two
 * binary layouts, modelled as a list of named tables with typed columns. Loading parses the header
 * to build each table and its columns in declaration order, then hands the same reader to one of
 * three body readers chosen by the header's mode token. Saving stores the requested mode,
 * validates every table, writes the header, flushes it, and then writes the rows in the matching
 * layout. Typed helpers fill or extract position, colour, normal and index columns, creating a
 * table when one is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Meshing;
using App.Text;

namespace Annotations;

public class MeshDocument
{
    /// <summary>
    /// Free-text header entries; the list is returned live by Comments(), so callers and Load add
    /// to it directly, and Write emits each one with the same prefix Load strips.
    /// </summary>
    private readonly List<string> comments = new();
    /// <summary>
    /// Second kind of header entry, handled like comments but with its own prefix.
    /// </summary>
    private readonly List<string> objInfos = new();
    /// <summary>
    /// Tables in declaration order; the body is read and written in this same order, so reordering
    /// the list changes how rows are matched to tables.
    /// </summary>
    private List<Table> elements = new();
    /// <summary>
    /// Body layout used by Write; only Save sets it, just before writing.
    /// </summary>
    private Mode mode;

    public List<string> Comments()
    {
        return comments;
    }

    public List<string> ObjInfos()
    {
        return objInfos;
    }

    public MeshDocument()
    {
    }

    /// <summary>
    /// The file is opened read-only and disposed when the constructor returns, so everything, body
    /// included, is read into memory during Load.
    /// </summary>
    public MeshDocument(string path, bool all = false)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);

        this.Load(fs, all);
    }

    public MeshDocument(Stream stream, bool all = false)
    {
        this.Load(stream, all);
    }

    /// <summary>
    /// FileMode.Create truncates an existing file, but Validate runs first, so a validation failure
    /// throws before the target file is opened or changed.
    /// </summary>
    public void Save(string path, Mode valueMode = Mode.Zero)
    {
        mode = valueMode;

        this.Validate();

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        this.Write(fs);
    }

    public void Save(Stream stream, Mode valueMode = Mode.Zero)
    {
        mode = valueMode;

        this.Validate();
        this.Write(stream);
    }

    /// <summary>
    /// Returns the first table with an exact, case-sensitive name match; with no match it throws
    /// instead of returning null, so call HasElement first when absence is expected.
    /// </summary>
    public Table GetElement(string name)
    {
        var result = elements.FirstOrDefault(e => e.Name() == name);

        return result == null
            ? throw new InvalidOperationException(
                       StringTable.CachedText60()
                       + name) : result;
    }

    public bool HasElement(string name)
    {
        return elements.Any(e => e.Name() == name);
    }

    public List<string> GetElementNames()
    {
        return elements.Select(e => e.Name())
                   .ToList();
    }

    /// <summary>
    /// No duplicate check here; a repeated name is only rejected later by Validate, while
    /// GetElement keeps returning the first one.
    /// </summary>
    public void AddElement(string name, int count)
    {
        elements.Add(new Table(name, count));
    }

    /// <summary>
    /// Checks run in a fixed order: names containing whitespace fail first, then duplicate names,
    /// then each table's own validation. Whitespace is forbidden because header lines are split on
    /// single spaces when read back.
    /// </summary>
    public void Validate()
    {
        foreach (var e in elements)
        {
            if (e.Name()
                  .Any(
            char.IsWhiteSpace))
            {
                throw new InvalidOperationException(
                        StringTable.CachedText61()
                        + e.Name());
            }
        }

        // All duplicated names are gathered so the message lists every one, joined by a separator,
        // not only the first.
        var dups = elements.GroupBy(e => e.Name())
                       .Where(e => e.Count() > 1)
                       .Select(e => e.Key);

        if (dups.Any())
        {
            throw new InvalidOperationException(
                    StringTable.CachedText62()
                    + string.Join(StringTable.CachedText36(), dups));
        }

        foreach (var e in elements)
        {
            e.Validate();
        }
    }

    /// <summary>
    /// The first line must match a fixed signature; the second must hold exactly three
    /// space-separated tokens, where the first and third are fixed and the middle one selects the
    /// body mode.
    /// </summary>
    private void Load(Stream stream, bool all)
    {
        using (var r = new LineReader(stream))
        {
            if (r.ReadLine()
                 ?.Trim() != StringTable.CachedText63())
            {
                throw new InvalidOperationException(
                    StringTable.CachedText64());
            }

            var split =
                r.ReadLine()
                 ?.Trim()
                 .Split(' ');

            if (split == null)
            {
                throw new InvalidOperationException(
                        StringTable.CachedText65());
            }

            if (split.Length != 3
             || split[0] != StringTable.CachedText66())
            {
                throw new InvalidOperationException(
                        StringTable.CachedText65());
            }

            Mode vm;

            if (split[1] == StringTable.CachedText67())
            {
                vm = Mode.Zero;
            }
            else if (split[1] == StringTable.CachedText68())
            {
                vm = Mode.One;
            }
            else if (split[1] == StringTable.CachedText69())
            {
                vm = Mode.Two;
            }
            else
            {
                throw new InvalidOperationException(
                        StringTable.CachedText70());
            }

            if (split[2] != StringTable.CachedText71())
            {
                throw new InvalidOperationException(
                        StringTable.CachedText72());
            }

            // Header lines are trimmed and dispatched by prefix until the end marker or end of
            // stream; lines matching no prefix are skipped.
            while (true)
            {
                var line = r.ReadLine()
                            ?.Trim();

                if (line == null
                 || line == StringTable.CachedText73())
                {
                    break;
                }

                if (line.StartsWith(StringTable.CachedText74()))
                {
                    // Keeps everything after the first 8 characters of the line.
                    this.Comments()
                        .Add(line.Substring(8));
                }
                else if (line.StartsWith(StringTable.CachedText75()))
                {
                    // Keeps everything after the first 9 characters of the line.
                    this.ObjInfos()
                        .Add(line.Substring(9));
                }
                else if (line.StartsWith(StringTable.CachedText58()))
                {
                    // A table declaration needs exactly three tokens, a keyword, a name and an
                    // integer row count; a count that does not parse as int throws.
                    var sp = line.Split(' ');

                    if (sp.Length != 3)
                    {
                        throw new InvalidOperationException(
                                StringTable.CachedText76());
                    }

                    var na = sp[1];

                    if (!int.TryParse(sp[2], out var nu))
                    {
                        throw new InvalidOperationException(
                                StringTable.CachedText77());
                    }

                    elements.Add(new Table(na, nu));
                }
                else if (line.StartsWith(StringTable.CachedText78()))
                {
                    // A column line must follow some table declaration, and each column is
                    // attached to the most recently declared table.
                    if (elements.Count == 0)
                    {
                        throw new InvalidOperationException(
                                StringTable.CachedText79());
                    }

                    var el = elements[^1];

                    var spl = line.Split(' ');

                    if (spl[1] == StringTable.CachedText80())
                    {
                        // List column lines need five tokens: keyword, list marker, counter type,
                        // item type and name, so spl[4] is the name and spl[3] the item type
                        // passed to CreateColumn.
                        if (spl.Length != 5)
                        {
                            throw new InvalidOperationException(
                                    StringTable.CachedText81());
                        }

                        var counterType = spl[2];
                        int t;

                        // t is the byte width of the counter type, matching the groups in
                        // CreateColumn: both 8-bit type names give 1, both 16-bit give 2, both
                        // 32-bit give 4. Float or double counter types are rejected.
                        if (counterType == StringTable.CachedText39()
                         || counterType == StringTable.CachedText85()
                         || counterType == StringTable.CachedText40()
                         || counterType == StringTable.CachedText82())
                        {
                            t = 1;
                        }
                        else if (counterType == StringTable.CachedText41()
                              || counterType == StringTable.CachedText83()
                              || counterType == StringTable.CachedText42()
                              || counterType == StringTable.CachedText86())
                        {
                            t = 2;
                        }
                        else if (counterType == StringTable.CachedText43()
                              || counterType == StringTable.CachedText84()
                              || counterType == StringTable.CachedText44()
                              || counterType == StringTable.CachedText87())
                        {
                            t = 4;
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                    StringTable.CachedText88()
                                 + counterType);
                        }

                        el.Columns()
                          .Add(
                                    CreateColumn(
                                        spl[4],
                                        spl[3],
                                        true,
                                        t));
                    }
                    else
                    {
                        // Scalar column lines need exactly three tokens: keyword, type and name.
                        if (spl.Length != 3)
                        {
                            throw new InvalidOperationException(
                                    StringTable.CachedText89());
                        }

                        var t = spl[1];
                        var na = spl[2];

                        el.Columns()
                          .Add(CreateColumn(na, t));
                    }
                }
            }

            // ReSharper disable once SwitchStatementHandlesSomeKnownEnumValuesWithDefault
            switch (vm)
            {
                case Mode.Zero:
                    // LineReader is also passed to the binary readers below, so the same reader
                    // continues right after the header with no re-seeking.
                    this.ReadAscii(r);

                    return;

                case Mode.One:
                    this.ReadNativeBinary(r);

                    return;

                default:
                    this.ReadPortableBinary(r);

                    return;
            }
        }
    }

    /// <summary>
    /// Each row must sit on its own line; tokens are split on spaces with empty entries dropped,
    /// and running out of lines before all rows are read throws.
    /// </summary>
    private void ReadAscii(LineReader r)
    {
        foreach (var e in elements)
        {
            for (var i = 0; i < e.RowCount(); i++)
            {
                var line = r.ReadLine();

                if (line == null)
                {
                    throw new InvalidOperationException(
                            StringTable.CachedText90());
                }

                var split = line
                           .Trim()
                           .Split(
                                ' ',
                                StringSplitOptions.RemoveEmptyEntries);

                // pi is a token cursor reset to 0 per row and passed by ref through every column
                // in order, so each column starts where the previous one stopped.
                var pi = 0;

                foreach (var p in e.Columns())
                {
                    p.ParseFrom(split, ref pi);
                }
            }
        }
    }

    /// <summary>
    /// Rows are read column by column with no separators, so the column order built during Load
    /// must match the file exactly.
    /// </summary>
    private void ReadNativeBinary(BinaryReader r)
    {
        foreach (var e in elements)
        {
            for (var i = 0; i < e.RowCount(); i++)
            {
                foreach (var p in e.Columns())
                {
                    p.ReadNativeBinary(r);
                }
            }
        }
    }

    private void ReadPortableBinary(BinaryReader r)
    {
        foreach (var e in elements)
        {
            for (var i = 0; i < e.RowCount(); i++)
            {
                foreach (var p in e.Columns())
                {
                    p.ReadPortableBinary(r);
                }
            }
        }
    }

    private void Write(Stream stream)
    {
        // The text writer leaves the stream open so a BinaryWriter can keep writing the body on
        // the same stream afterwards.
        using (var writer = new StreamWriter(stream, null, -1, true))
        {
            writer.WriteLine(StringTable.CachedText63());
            // The second header line is assembled from fixed text, the mode token and fixed text,
            // the same three tokens Load checks.
            writer.WriteLine(StringTable.CachedText91() + GetModeName(mode) + StringTable.CachedText92());

            foreach (var o in this.Comments())
            {
                writer.WriteLine(StringTable.CachedText74() + o);
            }

            foreach (var o in this.ObjInfos())
            {
                writer.WriteLine(StringTable.CachedText75() + o);
            }

            foreach (var e in elements)
            {
                e.WriteText(writer);
            }

            writer.WriteLine(StringTable.CachedText73());
            // The flush pushes the buffered header text into the stream before any binary writer
            // touches it; otherwise body bytes could land ahead of the header.
            writer.Flush();

            // ReSharper disable once SwitchStatementHandlesSomeKnownEnumValuesWithDefault
            switch (mode)
            {
                case Mode.Zero:
                    foreach (var e in elements)
                    {
                        e.WriteTextRows(writer);
                    }

                    return;

                default:
                    using (var bw = new BinaryWriter(
                                 stream,
                                 System.Text.Encoding.Default,
                                 true))
                    {
                        // Mode.One writes with WriteBinary; every other mode reaching here,
                        // Mode.Two in practice, writes big-endian rows.
                        if (mode == Mode.One)
                        {
                            foreach (var e in elements)
                            {
                                e.WriteBinary(bw);
                            }

                            return;
                        }

                        foreach (var e in elements)
                        {
                            e.WriteBigEndianBinary(bw);
                        }

                        return;
                    }
            }
        }
    }

    /// <summary>
    /// Maps a mode to the header token Load recognises; any other enum value throws.
    /// </summary>
    private static string GetModeName(Mode ve)
    {
        string result;
        switch (ve)
        {
            case Mode.Zero:
                result = StringTable.CachedText67();
                return result;

            case Mode.One:
                result = StringTable.CachedText68();
                return result;

            case Mode.Two:
                result = StringTable.CachedText69();
                return result;

            default:
                throw new ArgumentException(StringTable.CachedText93());
        }
    }

    /// <summary>
    /// Each type group accepts two spellings and maps to one .NET type; list columns carry size,
    /// the counter width chosen in Load, while scalar columns ignore it. Unknown type names throw.
    /// </summary>
    private static ColumnSerializerBase CreateColumn(string name, string type, bool list = false, int size = 0)
    {
        return type switch
        {
            _ when type == StringTable.CachedText39() || type == StringTable.CachedText85() => list
                ? new ArrayColumn<sbyte>(name, size)
                : new ValueColumn<sbyte>(name),
            _ when type == StringTable.CachedText40() || type == StringTable.CachedText82() => list
                ? new ArrayColumn<byte>(name, size)
                : new ValueColumn<byte>(name),
            _ when type == StringTable.CachedText41() || type == StringTable.CachedText83() => list
                ? new ArrayColumn<short>(name, size)
                : new ValueColumn<short>(name),
            _ when type == StringTable.CachedText42() || type == StringTable.CachedText86() => list
                ? new ArrayColumn<ushort>(name, size)
                : new ValueColumn<ushort>(name),
            _ when type == StringTable.CachedText43() || type == StringTable.CachedText84() => list
                ? new ArrayColumn<int>(name, size)
                : new ValueColumn<int>(name),
            _ when type == StringTable.CachedText44() || type == StringTable.CachedText87() => list
                ? new ArrayColumn<uint>(name, size)
                : new ValueColumn<uint>(name),
            _ when type == StringTable.CachedText45() || type == StringTable.CachedText94() => list
                ? new ArrayColumn<float>(name, size)
                : new ValueColumn<float>(name),
            _ when type == StringTable.CachedText46() || type == StringTable.CachedText95() => list
                ? new ArrayColumn<double>(name, size)
                : new ValueColumn<double>(name),
            _ => throw new ArgumentException(StringTable.CachedText96() + type
             + StringTable.CachedText97()),
        };
    }

    /// <summary>
    /// All three coordinate columns are read as double, and the result length follows the first
    /// column's count.
    /// </summary>
    public List<(double x, double y, double z)> GetPositions(string element
                                               = "vertex")
    {
        var xs = this.GetElement(element)
                      .GetScalarValues<double>(StringTable.CachedText28());

        var ys = this.GetElement(element)
                      .GetScalarValues<double>(StringTable.CachedText29());

        var zs = this.GetElement(element)
                      .GetScalarValues<double>(StringTable.CachedText30());

        return Enumerable.Range(0, xs.Count)
                          .Select(i => (xs[i], ys[i], zs[i]))
                          .ToList();
    }

    /// <summary>
    /// Same as GetPositions but for float-typed columns, widening each coordinate to double.
    /// </summary>
    public List<(double x, double y, double z)> GetPositionsFromSingle(string element
                                               = "vertex")
    {
        var xs = this.GetElement(element)
                      .GetScalarValues<float>(StringTable.CachedText28());

        var ys = this.GetElement(element)
                      .GetScalarValues<float>(StringTable.CachedText29());

        var zs = this.GetElement(element)
                      .GetScalarValues<float>(StringTable.CachedText30());

        return Enumerable.Range(0, xs.Count)
                          .Select(
                               i => ((double)xs[i], (double)ys[i],
                                   (double)zs[i]))
                          .ToList();
    }

    /// <summary>
    /// Reads three byte columns from the named table; the result length follows the first colour
    /// column.
    /// </summary>
    public List<(byte r, byte g, byte b)> GetColors(
        string element = "vertex")
    {
        var rs = this.GetElement(element)
                      .GetScalarValues<byte>(StringTable.CachedText22());

        var gs = this.GetElement(element)
                      .GetScalarValues<byte>(StringTable.CachedText23());

        var bs = this.GetElement(element)
                      .GetScalarValues<byte>(StringTable.CachedText24());

        return Enumerable.Range(0, rs.Count)
                          .Select(i => (rs[i], gs[i], bs[i]))
                          .ToList();
    }

    /// <summary>
    /// Tries each candidate column name in turn on the face-style table and returns the first that
    /// reads as lists of T; any exception, including a missing table or a wrong type, moves on to
    /// the next name, and only when all fail does it throw.
    /// </summary>
    public List<List<T>> GetIndices<T>() where T : struct
    {
        foreach (var elem in new[] { StringTable.CachedText15() })
        {
            foreach (var prop in new[] { StringTable.CachedText98(), StringTable.CachedText99() })
            {
                try
                {
                    return this.GetElement(elem)
                               .GetArrayValues<T>(prop);
                }
                catch
                {
                    // ignored
                }
            }
        }

        throw new InvalidOperationException(StringTable.CachedText100());
    }

    /// <summary>
    /// The table is created with one row per position only if it does not exist; an existing table
    /// keeps its row count. Values are split into three lists, one per coordinate column.
    /// </summary>
    public void SetPositions(List<(double x, double y, double z)> positions)
    {
        var elem = StringTable.CachedText14();

        var num = positions.Count;

        if (!this.HasElement(elem))
        {
            this.AddElement(elem, num);
        }

        var xs = positions.Select(e => e.x)
                      .ToList();

        var ys = positions.Select(e => e.y)
                      .ToList();

        var zs = positions.Select(e => e.z)
                      .ToList();

        this.GetElement(elem)
            .SetValues(StringTable.CachedText28(), xs);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText29(), ys);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText30(), zs);
    }

    /// <summary>
    /// Same pattern as SetPositions, writing one byte column per channel into the same table.
    /// </summary>
    public void SetColors(List<(byte r, byte g, byte b)> colors)
    {
        var elem = StringTable.CachedText14();

        var num = colors.Count;

        if (!this.HasElement(elem))
        {
            this.AddElement(elem, num);
        }

        var rs = colors.Select(e => e.r)
                       .ToList();

        var gs = colors.Select(e => e.g)
                       .ToList();

        var bs = colors.Select(e => e.b)
                       .ToList();

        this.GetElement(elem)
            .SetValues(StringTable.CachedText22(), rs);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText23(), gs);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText24(), bs);
    }

    public void SetColors(
        List<(double r,
            double g, double b)> colors)
    {
        // Scales 0..1 channels to bytes: 0.5 gives 127.5, truncated to 127; 1.2 gives 306, clamped
        // to 255; -0.1 clamps to 0.
        var bytes = colors
                .Select(
                     e => ((byte)Math.Clamp(e.r * 255, 0, 255),
                         (byte)Math.Clamp(e.g * 255,
                             0, 255), (byte)Math.Clamp(e.b * 255, 0, 255)))
                .ToList();

        this.SetColors(bytes);
    }

    /// <summary>
    /// Same create-if-missing pattern as SetPositions, writing float columns.
    /// </summary>
    public void SetNormals(
        List<(float x, float y, float z)>
            normals)
    {
        var elem = StringTable.CachedText14();

        var num = normals.Count;

        if (!this.HasElement(elem))
        {
            this.AddElement(elem, num);
        }

        var xs = normals.Select(e => e.x)
                        .ToList();

        var ys = normals.Select(e => e.y)
                        .ToList();

        var zs = normals.Select(e => e.z)
                        .ToList();

        this.GetElement(elem)
            .SetValues(StringTable.CachedText18(), xs);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText101(), ys);

        this.GetElement(elem)
            .SetValues(StringTable.CachedText102(), zs);
    }

    public void SetIndices<T>(
        List<List<T>> indices)
        where T : struct
    {
        var elem = StringTable.CachedText15();

        var num = indices.Count;

        if (!this.HasElement(elem))
        {
            this.AddElement(elem, num);
        }

        // Each index is converted to int whatever T is, so values outside int range make
        // Convert.ToInt32 throw an OverflowException.
        var inds = indices.Select(
                               e => e.Select(v => Convert.ToInt32(v))
                                   .ToList())
                           .ToList();

        this.GetElement(elem)
            .SetValues(StringTable.CachedText98(), inds);
    }
}
