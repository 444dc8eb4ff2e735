/*
 * Stores one list of numeric values per row as a single flat value list plus a list of boundary
 * offsets, and converts it to and from text, host-independent little-endian binary and big-endian
 * binary. The offsets list always starts with 0, and each parsed or read row appends the new flat
 * length, so row i spans offsets[i] to offsets[i+1] and the row count is one less than the offsets
 * count. Readers append rows in call order; writers take a row index and emit a count followed by
 * that row's values. Typed reads and writes pick a BinaryReader/BinaryWriter call or a
 * BitConverter conversion by testing typeof(T) against eight numeric types.
 */
using System.Collections.Generic;
using System.IO;
using Annotations;
using App.Text;

namespace App.Meshing
{
    /// <summary>
    /// List-style column: stores a flat list of numeric values together with per-element offsets.
    /// </summary>
    /// <typeparam name="T">Numeric value type (byte, short, int, float, double, …)</typeparam>
    public class ArrayColumn<T> : ColumnSerializerBase where T : struct
    {
        /// <summary>
        /// Size in bytes of the per-element value count read from binary input (1, 2 or 4).
        /// </summary>
        private readonly int elementWidth;

        /// <summary>
        /// Flat storage of all values concatenated across all elements.
        /// </summary>
        public List<T> Values
        {
            get => this.values;
        }

        private readonly List<T> values = new List<T>();

        /// <summary>
        /// Cumulative value boundaries. index i and i+1 give the range of values for element i.
        /// </summary>
        private readonly List<int> offsets = new List<int>();

        public List<int> GetOffsets() => this.offsets;
        public int GetElementWidth() => this.elementWidth;

        /// <summary>
        /// Reading constructor: starts the offsets with 0 so the first appended row has a start
        /// boundary, and rejects T unless PrimitiveTypeNames accepts it.
        /// </summary>
        public ArrayColumn(string d, int e) : base(d)
        {
            this.elementWidth = e;
            if (!PrimitiveTypeNames.IsPrimitiveType<T>())
            {
                throw new System.ArgumentException(StringTable.CachedText225() + typeof(T).Name + StringTable.CachedText226());
            }

            this.GetOffsets().Add(0);
        }

        /// <summary>
        /// Builds a filled column: each inner sequence is appended and its end recorded, so
        /// [[1,2],[],[3]] gives values [1,2,3] and offsets [0,2,2,3].
        /// </summary>
        public ArrayColumn(string d, IEnumerable<IEnumerable<T>> data) : base(d)
        {
            if (!PrimitiveTypeNames.IsPrimitiveType<T>())
            {
                throw new System.ArgumentException(StringTable.CachedText225() + typeof(T).Name + StringTable.CachedText226());
            }

            this.GetOffsets().Add(0);
            foreach (var item in data)
            {
                this.Values.AddRange(item);
                this.GetOffsets().Add(this.Values.Count);
            }
        }

        /// <summary>
        /// Pre-sizes for d rows: d*3 values and d+1 offsets, e.g. 100 rows reserve 300 values and
        /// 101 offsets; the value list still grows if rows are longer.
        /// </summary>
        public override void SetCapacity(int d)
        {
            this.Values.Capacity = d * 3;
            this.GetOffsets().Capacity = d + 1;
        }

        /// <summary>
        /// Consumes one count word and then that many value words from the shared word array,
        /// advancing wordIndex past them so the caller can parse the next column from the same
        /// line.
        /// </summary>
        public override void ParseFrom(string[] words, ref int wordIndex)
        {
            if (wordIndex >= words.Length)
            {
                throw new System.InvalidOperationException(StringTable.CachedText228());
            }

            int count = int.Parse(words[wordIndex]);
            wordIndex++;
            // Fails before parsing any value, so a short line adds nothing to Values or the
            // offsets.
            if (wordIndex + count > words.Length)
            {
                throw new System.InvalidOperationException($"{StringTable.CachedText229()}{count}");
            }

            for (int i = 0; i < count; i++)
            {
                // Small types go through int.Parse first, and Convert.ChangeType then throws on
                // out-of-range values such as 300 for byte.
                if (typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte))
                {
                    int rawValue = int.Parse(words[wordIndex]);
                    this.Values.Add((T)System.Convert.ChangeType(rawValue, typeof(T)));
                }
                else
                {
                    // Invariant culture makes "1.5" parse the same on every host.
                    this.Values.Add((T)System.Convert.ChangeType(words[wordIndex], typeof(T), System.Globalization.CultureInfo.InvariantCulture));
                }

                wordIndex++;
            }

            // Example: words ["3","1","2","4"] from index 0 yield count 3, values 1, 2, 4,
            // wordIndex 4, and a new offset equal to the old value count plus 3.
            this.GetOffsets().Add(this.Values.Count);
        }

        public override void ReadNativeBinary(BinaryReader reader)
        {
            int count = this.ReadNativeCount(reader);
            // With a four-byte count, a value of 2^31 or more becomes negative after the cast and
            // is rejected here.
            if (count < 0)
            {
                throw new System.InvalidOperationException(StringTable.CachedText230());
            }

            for (int i = 0; i < count; i++)
            {
                this.Values.Add(ReadNativeValue(reader));
            }

            this.GetOffsets().Add(this.Values.Count);
        }

        public override void ReadPortableBinary(BinaryReader reader)
        {
            int count = this.ReadPortableCount(reader);
            if (count < 0)
            {
                throw new System.InvalidOperationException(StringTable.CachedText230());
            }

            for (int i = 0; i < count; i++)
            {
                this.Values.Add(ReadPortableValue(reader));
            }

            this.GetOffsets().Add(this.Values.Count);
        }

        /// <summary>
        /// The type name in the header comes from PrimitiveTypeNames so a reader can choose T
        /// again.
        /// </summary>
        public override void WriteHeader(StreamWriter d)
        {
            d.WriteLine(StringTable.CachedText231() + PrimitiveTypeNames.GetPrimitiveTypeName<T>() + StringTable.CachedText59() + this.GetName());
        }

        public override void WriteText(StreamWriter d, int e)
        {
            int c = this.GetOffsets()[e];
            int count = this.GetOffsets()[e + 1];
            int difference = count - c;
            // The count is limited to 255 in every writer because the binary writers store it in
            // one byte; text keeps the same limit.
            if (difference > 255)
            {
                throw new System.InvalidOperationException(StringTable.CachedText232());
            }

            d.Write(difference);
            for (int i = c; i < count; i++)
            {
                d.Write(' ');
                // Byte values are written through an int so the text holds their number.
                if (typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte))
                {
                    d.Write(System.Convert.ToInt32(this.Values[i]));
                }
                else
                {
                    d.Write((object)this.Values[i]);
                }
            }
        }

        public override void WriteNativeBinary(BinaryWriter d, int e)
        {
            // Reads the row boundaries; e must be below GetItemCount or offsets[e+1] is out of
            // range.
            int c = this.GetOffsets()[e];
            int count = this.GetOffsets()[e + 1];
            int difference = count - c;
            if (difference > 255)
            {
                throw new System.InvalidOperationException(StringTable.CachedText232());
            }

            // One-byte count precedes the values, in both native and portable output.
            d.Write((byte)difference);
            for (int i = c; i < count; i++)
            {
                WriteNativeValue(d, this.Values[i]);
            }
        }

        public override void WritePortableBinary(BinaryWriter d, int e)
        {
            int c = this.GetOffsets()[e];
            int count = this.GetOffsets()[e + 1];
            int difference = count - c;
            if (difference > 255)
            {
                throw new System.InvalidOperationException(StringTable.CachedText232());
            }

            d.Write((byte)difference);
            for (int i = c; i < count; i++)
            {
                WritePortableValue(d, this.Values[i]);
            }
        }

        /// <summary>
        /// One less than the offsets count, because the leading 0 is a boundary and not a row.
        /// </summary>
        public override int GetItemCount() => this.GetOffsets().Count - 1;

        public override string GetTypeName() => PrimitiveTypeNames.GetPrimitiveTypeName<T>();

        /// <summary>
        /// The count width comes from the constructor; any width other than 1, 2 or 4 throws, and
        /// running out of input is reported as InvalidOperationException.
        /// </summary>
        private int ReadNativeCount(BinaryReader reader)
        {
            try
            {
                var c = this.GetElementWidth();
                int difference = c switch
                {
                    1 => reader.ReadByte(),
                    2 => reader.ReadUInt16(),
                    4 => (int)reader.ReadUInt32(),
                    _ => throw new System.InvalidOperationException(StringTable.CachedText233() + this.GetElementWidth()),
                };
                return difference;
            }
            catch (EndOfStreamException)
            {
                throw new System.InvalidOperationException(StringTable.CachedText234());
            }
        }

        private int ReadPortableCount(BinaryReader reader)
        {
            try
            {
                var c = this.GetElementWidth();
                // Big-endian count: bytes 0x01 0x02 give 258 once reversed into little-endian
                // order on a little-endian host.
                int difference = c switch
                {
                    1 => reader.ReadByte(),
                    2 => System.BitConverter.ToUInt16(ReadReversedBytes(reader, 2)),
                    4 => (int)System.BitConverter.ToUInt32(ReadReversedBytes(reader, 4)),
                    _ => throw new System.InvalidOperationException(StringTable.CachedText233() + this.GetElementWidth()),
                };
                return difference;
            }
            catch (EndOfStreamException)
            {
                throw new System.InvalidOperationException(StringTable.CachedText234());
            }
        }

        /// <summary>
        /// BinaryReader reads multi-byte values in little-endian order, whatever the host.
        /// </summary>
        private static T ReadNativeValue(BinaryReader reader)
        {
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

            throw new System.NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
        }

        private static T ReadPortableValue(BinaryReader reader)
        {
            // Reads exactly the size of T and puts the bytes in host order before BitConverter
            // decodes them.
            int numBytes = GetValueSize();
            byte[] bytes = ReadReversedBytes(reader, numBytes);
            if (typeof(T) == typeof(byte))
                return (T)(object)bytes[0];
            if (typeof(T) == typeof(sbyte))
                return (T)(object)(sbyte)bytes[0];
            if (typeof(T) == typeof(short))
                return (T)(object)System.BitConverter.ToInt16(bytes);
            if (typeof(T) == typeof(ushort))
                return (T)(object)System.BitConverter.ToUInt16(bytes);
            if (typeof(T) == typeof(int))
                return (T)(object)System.BitConverter.ToInt32(bytes);
            if (typeof(T) == typeof(uint))
                return (T)(object)System.BitConverter.ToUInt32(bytes);
            if (typeof(T) == typeof(float))
                return (T)(object)System.BitConverter.ToSingle(bytes);
            if (typeof(T) == typeof(double))
                return (T)(object)System.BitConverter.ToDouble(bytes);

            throw new System.NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
        }

        /// <summary>
        /// BinaryWriter writes multi-byte values in little-endian order, matching ReadNativeValue.
        /// </summary>
        private static void WriteNativeValue(BinaryWriter writer, T value)
        {
            if (typeof(T) == typeof(byte))
            {
                writer.Write((byte)(object)value);
            }
            else if (typeof(T) == typeof(sbyte))
            {
                writer.Write((sbyte)(object)value);
            }
            else if (typeof(T) == typeof(short))
            {
                writer.Write((short)(object)value);
            }
            else if (typeof(T) == typeof(ushort))
            {
                writer.Write((ushort)(object)value);
            }
            else if (typeof(T) == typeof(int))
            {
                writer.Write((int)(object)value);
            }
            else if (typeof(T) == typeof(uint))
            {
                writer.Write((uint)(object)value);
            }
            else if (typeof(T) == typeof(float))
            {
                writer.Write((float)(object)value);
            }
            else if (typeof(T) == typeof(double))
            {
                writer.Write((double)(object)value);
            }
            else
            {
                throw new System.NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
            }
        }

        /// <summary>
        /// BitConverter gives host-order bytes; reversing them on a little-endian host yields
        /// big-endian, so int 1 is written as 00 00 00 01.
        /// </summary>
        private static void WritePortableValue(BinaryWriter writer, T value)
        {
            byte[] bytes;
            if (typeof(T) == typeof(byte))
            {
                bytes = new byte[] { (byte)(object)value };
            }
            else if (typeof(T) == typeof(sbyte))
            {
                bytes = new byte[] { (byte)(sbyte)(object)value };
            }
            else if (typeof(T) == typeof(short))
            {
                bytes = System.BitConverter.GetBytes((short)(object)value);
            }
            else if (typeof(T) == typeof(ushort))
            {
                bytes = System.BitConverter.GetBytes((ushort)(object)value);
            }
            else if (typeof(T) == typeof(int))
            {
                bytes = System.BitConverter.GetBytes((int)(object)value);
            }
            else if (typeof(T) == typeof(uint))
            {
                bytes = System.BitConverter.GetBytes((uint)(object)value);
            }
            else if (typeof(T) == typeof(float))
            {
                bytes = System.BitConverter.GetBytes((float)(object)value);
            }
            else if (typeof(T) == typeof(double))
            {
                bytes = System.BitConverter.GetBytes((double)(object)value);
            }
            else
            {
                throw new System.NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
            }

            if (System.BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(bytes);
            }

            writer.Write(bytes);
        }

        /// <summary>
        /// Input is big-endian, so on a little-endian host the bytes are reversed to host order
        /// before BitConverter reads them.
        /// </summary>
        private static byte[] ReadReversedBytes(BinaryReader d, int e)
        {
            byte[] b = d.ReadBytes(e);
            if (System.BitConverter.IsLittleEndian)
                System.Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// Byte widths of the supported types: 1 for byte/sbyte, 2 for short/ushort, 4 for
        /// int/uint/float, 8 for double.
        /// </summary>
        private static int GetValueSize()
        {
            if (typeof(T) == typeof(byte) || typeof(T) == typeof(sbyte))
                return 1;
            if (typeof(T) == typeof(short) || typeof(T) == typeof(ushort))
                return 2;
            if (typeof(T) == typeof(int) || typeof(T) == typeof(uint) || typeof(T) == typeof(float))
                return 4;
            if (typeof(T) == typeof(double))
                return 8;

            throw new System.NotSupportedException(StringTable.CachedText227() + typeof(T).Name);
        }
    }
}
