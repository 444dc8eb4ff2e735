/*
 * Defines the column type used for element data. ColumnSerializerBase fixes a name plus the
 * operations to parse from text tokens, read and write one value in two binary byte orders, write
 * a header line, and report type name and count. PrimitiveTypeNames maps the eight supported
 * numeric types to their format names and decides which types a column may hold. ValueColumn<T>
 * implements the base for one of those types. It stores values in a list, appends one value per
 * read call and writes the value at a given index per write call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Text;

namespace Annotations
{

/// <summary>
/// Each read call appends one value, and each write call takes the index of the value to write. The
/// name is set once by the constructor and cannot change afterwards.
/// </summary>
public abstract class ColumnSerializerBase {
    /// <summary>
    /// Name of element
    /// </summary>
    private readonly string name;

    /// <summary>
    /// pre-allocate size of array for efficiency
    /// </summary>
    public abstract void SetCapacity(int k);

    /// <summary>
    /// parse one element of element list from given tokens, starting at ref nIndex
    /// </summary>
    public abstract void ParseFrom(string[] tokens, ref int nIndex);

    /// <summary>
    /// read one element from the binary file 
    /// </summary>
    public abstract void ReadNativeBinary(BinaryReader reader);

    /// <summary>
    /// read one element from the binary file, with endianness conversion
    /// </summary>
    public abstract void ReadPortableBinary(BinaryReader reader);

    /// <summary>
    /// write ascii header line to stream
    /// </summary>
    public abstract void WriteHeader(StreamWriter writer);

    /// <summary>
    /// write ascii element to stream
    /// </summary>
    public abstract void WriteText(StreamWriter writer, int i);

    /// <summary>
    /// write binary element to stream
    /// </summary>
    public abstract void WriteNativeBinary(BinaryWriter writer, int i);

    /// <summary>
    /// write binary element to stream with endianness conversion
    /// </summary>
    public abstract void WritePortableBinary(BinaryWriter writer, int i);

    /// <summary>
    /// Number of elements in list
    /// </summary>
    public abstract int GetItemCount();

    /// <summary>
    /// Format-compatible name of the element type
    /// </summary>
    public abstract string GetTypeName();

    public string GetName()
    { return name; }

    protected ColumnSerializerBase(string setname) {
        name = setname;
    }
}


public static class PrimitiveTypeNames {
    /// <summary>
    /// Only these eight types are supported. long, ulong, char, bool and decimal are absent, so a
    /// ValueColumn of any of them fails in its constructor.
    /// </summary>
    static readonly Dictionary<Type, string> extendedTypeCodeMap = new Dictionary<Type, string> {
        { typeof(System.SByte),     StringTable.CachedText39() },
        { typeof(System.Byte),      StringTable.CachedText40() },
        { typeof(System.Int16),     StringTable.CachedText41() },
        { typeof(System.UInt16),    StringTable.CachedText42() },
        { typeof(System.Int32),     StringTable.CachedText43() },
        { typeof(System.UInt32),    StringTable.CachedText44() },
        { typeof(System.Single),    StringTable.CachedText45() },
        { typeof(System.Double),    StringTable.CachedText46() },
    };
    /// <summary>
    /// Returns a format-compatible typename
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static string GetPrimitiveTypeName<T>() where T : struct {
        // Types outside the map get a fallback name rather than an exception.
        string sTypeName;
        if (extendedTypeCodeMap.TryGetValue(typeof(T), out sTypeName))
            return sTypeName;

        return StringTable.CachedText38();
    }
    public static bool IsPrimitiveType<T>() where T : struct {
        return extendedTypeCodeMap.ContainsKey(typeof(T));
    }
}
}

namespace App.Meshing
{
/// <summary>
/// List of values of one primitive type that can be read and written
/// as ascii text or as binary.
/// </summary>
public class ValueColumn<T> : Annotations.ColumnSerializerBase
        where T : struct 
    {
        /// <summary>
        /// List of elements in element list
        /// </summary>
        public List<T> Items {
            // Items exposes the backing list itself, so callers that add or remove through it
            // change what is counted and written.
            get { return values; }
        }

        readonly List<T> values = new List<T>();


        /// <summary>
        /// The type check runs before any data is added, including when reached through the
        /// constructor that takes data.
        /// </summary>
        public ValueColumn(string name) : base(name) {
            if (!Annotations.PrimitiveTypeNames.IsPrimitiveType<T>())
                throw new ArgumentException(StringTable.CachedText225() + typeof(T).Name + StringTable.CachedText226());
        }

        public ValueColumn(string name, IEnumerable<T> data) : this(name) {
            Items.AddRange(data);
        }

        public override void SetCapacity(int c) {
            // Setting Capacity below the current Count makes List throw, so call this before
            // adding items.
            Items.Capacity = c;
        }

        public override void ParseFrom(string[] tokens, ref int tokenIndex) {
            // Byte and sbyte tokens go through int.Parse and then Convert.ChangeType, which throws
            // OverflowException for out-of-range text such as 300 for a byte. Other types parse
            // with the invariant culture, so a token like 1.5 reads the same whatever the machine
            // locale.
            if (typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte)) {
                int b = int.Parse(tokens[tokenIndex]);
                Items.Add((T)Convert.ChangeType(b, typeof(T)));
            } else
                Items.Add((T)Convert.ChangeType(tokens[tokenIndex], typeof(T), System.Globalization.CultureInfo.InvariantCulture));
            // Moves past the single token consumed. If parsing throws, this line is not reached
            // and tokenIndex stays on the bad token.
            tokenIndex++;
        }

        /// <summary>
        /// BinaryReader always reads little-endian, so the native form is little-endian regardless
        /// of the host.
        /// </summary>
        public override void ReadNativeBinary(BinaryReader reader) {
            T v = ReadAnyType(reader);
            Items.Add(v);
        }
        /// <summary>
        /// The portable form is big-endian, because ReadAndReverseAnyType reverses the bytes on a
        /// little-endian host before converting.
        /// </summary>
        public override void ReadPortableBinary(BinaryReader reader) {
            T v = ReadAndReverseAnyType(reader);
            Items.Add(v);
        }

        public override void WriteHeader(StreamWriter writer) {
            // Writes one header line built from fixed text, the format type name and the column
            // name.
            writer.WriteLine(StringTable.CachedText78() + Annotations.PrimitiveTypeNames.GetPrimitiveTypeName<T>() + StringTable.CachedText59() + GetName()) ;
        }

        /// <summary>
        /// Writes only the value, with no separator or line break, so the caller adds spacing. Byte
        /// and sbyte values are widened to int first.
        /// </summary>
        public override void WriteText(StreamWriter writer, int id) {
            if (typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte))
                writer.Write(Convert.ToInt32(Items[id]));
            else
                writer.Write(Items[id]);
        }

        public override void WriteNativeBinary(BinaryWriter writer, int id) {
            WriteAnyType(writer, this.Items[id]);
        }

        public override void WritePortableBinary(BinaryWriter writer, int id) {
            WriteAndReverseAnyType(writer, this.Items[id]);
        }

        public override int GetItemCount() {
            return Items.Count;
        }

        public override string GetTypeName() {
            return Annotations.PrimitiveTypeNames.GetPrimitiveTypeName<T>();
        }

    /// <summary>
    /// The (T)(object) casts box and unbox because a generic T cannot be cast directly to or from a
    /// concrete numeric type. Each branch reads exactly the size of its type.
    /// </summary>
    static T ReadAnyType(BinaryReader reader) {
            if (typeof(T) == typeof(byte))
                return (T)(object)reader.ReadByte();
            if (typeof(T) == typeof(sbyte))
                return (T)(object)reader.ReadSByte();
            if (typeof(T) == typeof(short))
                return (T)(object)reader.ReadInt16();
            if (typeof(T) == typeof(ushort))
                return (T)(object)reader.ReadUInt16();
            if (typeof(T) == typeof(int))
                return (T)(object)reader.ReadInt32();
            if (typeof(T) == typeof(uint))
                return (T)(object)reader.ReadUInt32();
            if (typeof(T) == typeof(float))
                return (T)(object)reader.ReadSingle();
            if (typeof(T) == typeof(double))
                return (T)(object)reader.ReadDouble();

            throw new NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
        }

    static T ReadAndReverseAnyType(BinaryReader reader)
    {
        // Marshal.SizeOf gives the byte count, such as 4 for int or 8 for double. If the stream
        // ends early, it returns a shorter array and the conversion then throws.
        byte[] read = reader.ReadBytes(Marshal.SizeOf<T>());
        // For example, for an int the stream bytes 00 00 00 01 are reversed on a little-endian
        // host to 01 00 00 00, which BitConverter.ToInt32 reads as 1.
        if(BitConverter.IsLittleEndian)
            Array.Reverse(read);
        if (typeof(T) == typeof(byte))
            return (T)(object)read[0];
        if (typeof(T) == typeof(sbyte))
            return (T)(object)(sbyte)read[0];
        if (typeof(T) == typeof(short))
            return (T)(object)BitConverter.ToInt16(read);
        if (typeof(T) == typeof(ushort))
                return (T)(object)BitConverter.ToUInt16(read);
        if (typeof(T) == typeof(int))
                return (T)(object)BitConverter.ToInt32(read);
        if (typeof(T) == typeof(uint))
                return (T)(object)BitConverter.ToUInt32(read);
        if (typeof(T) == typeof(float))
                return (T)(object)BitConverter.ToSingle(read);
        if (typeof(T) == typeof(double))
                return (T)(object)BitConverter.ToDouble(read);

            throw new NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
    }

        /// <summary>
        /// Mirrors ReadAnyType. BinaryWriter writes little-endian, which matches ReadNativeBinary.
        /// </summary>
        static void WriteAnyType(BinaryWriter writer, T value) {
            if (typeof(T) == typeof(byte))
                writer.Write((byte)(object)value);
            else if (typeof(T) == typeof(sbyte))
                writer.Write((sbyte)(object)value);
            else if (typeof(T) == typeof(short))
                writer.Write((short)(object)value);
            else if (typeof(T) == typeof(ushort))
                writer.Write((ushort)(object)value);
            else if (typeof(T) == typeof(int))
                writer.Write((int)(object)value);
            else if (typeof(T) == typeof(uint))
                writer.Write((uint)(object)value);
            else if (typeof(T) == typeof(float))
                writer.Write((float)(object)value);
            else if (typeof(T) == typeof(double))
                writer.Write((double)(object)value);
            else
                throw new NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
        }
        static void WriteAndReverseAnyType(BinaryWriter writer, T value)
        {
            byte[] bytes;
            if (typeof(T) == typeof(byte))
                bytes = new byte[] {(byte)(object)value};
            else if (typeof(T) == typeof(sbyte))
                bytes = new byte[] { (byte)(sbyte)(object)value };
            else if (typeof(T) == typeof(short))
                bytes = System.BitConverter.GetBytes((short)(object)value);
            else if (typeof(T) == typeof(ushort))
                bytes = System.BitConverter.GetBytes((ushort)(object)value);
            else if (typeof(T) == typeof(int))
                bytes = System.BitConverter.GetBytes((int)(object)value);
            else if (typeof(T) == typeof(uint))
                bytes = System.BitConverter.GetBytes((uint)(object)value);
            else if (typeof(T) == typeof(float))
                bytes = System.BitConverter.GetBytes((float)(object)value);
            else if (typeof(T) == typeof(double))
                bytes = System.BitConverter.GetBytes((double)(object)value);
            else
                throw new NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
            // BitConverter produces host-order bytes, so reversing on a little-endian host gives
            // big-endian output. Int 1 becomes 01 00 00 00 and is written as 00 00 00 01, which
            // ReadPortableBinary turns back into 1.
            if(BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            writer.Write(bytes);
        }
}
}
