/*
 * Holds a named table whose columns each carry one value or one list of values per row, and writes
 * it out as text or binary. Columns are kept in one ordered list, and that order is the column
 * order in every output. Writers first call WriteText for the header lines, then WriteTextRows,
 * WriteBinary or WriteBigEndianBinary for the body, which is row-major: each row visits every
 * column in list order. Validate checks names and row counts before writing, and the getters
 * rebuild typed lists from the stored columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Meshing;
using App.Text;

namespace Annotations
{
    /// <summary>
    /// A named table of columns. Each column holds one value or one list of values per row.
    /// </summary>
    public class Table
    {
        /// <summary>
        /// Table name.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Number of rows each column contains.
        /// </summary>
        private readonly int rowCount;

        public string Name() => this.name;
        public int RowCount() => this.rowCount;

        /// <summary>
        /// The columns.
        /// </summary>
        private readonly List<ColumnSerializerBase> columns = new List<ColumnSerializerBase>();

        public List<ColumnSerializerBase> Columns() => this.columns;

        /// <summary>
        /// The row count is fixed here, and every column added later must hold exactly this many
        /// items; SetValues and Validate both enforce it.
        /// </summary>
        public Table(string d, int e)
        {
            this.name = d;
            this.rowCount = e;
        }

        public bool HasColumn(string d) => this.Columns().Any(column => column.GetName() == d);

        /// <summary>
        /// Only a scalar ValueColumn of exactly T matches, so an ArrayColumn&lt;T&gt; or a column
        /// of another numeric type with the same name returns false.
        /// </summary>
        public bool HasTypedColumn<T>(string target) where T : struct
            => this.Columns().Any(column => column.GetName() == target && column is ValueColumn<T>);

        public List<string> ColumnNames() => this.Columns().Select(column => column.GetName()).ToList();

        /// <summary>
        /// Returns the first column with the name; throws rather than returning null when none
        /// exists.
        /// </summary>
        private ColumnSerializerBase GetColumn(string d)
        {
            ColumnSerializerBase c = this.Columns().FirstOrDefault(column => column.GetName() == d);
            if (c == null)
            {
                throw new InvalidOperationException(StringTable.CachedText47() + this.Name() + StringTable.CachedText48() + d);
            }

            return c;
        }

        /// <summary>
        /// Any existing column with this name is removed whatever its type, and the new one is
        /// appended, so replacing a column moves it to the end of the output order.
        /// </summary>
        public void SetValues<T>(string propertyName, List<T> data) where T : struct
        {
            if (data.Count != this.RowCount())
            {
                throw new System.ArgumentException(StringTable.CachedText49() + propertyName + StringTable.CachedText50());
            }

            this.Columns().RemoveAll(c => c.GetName() == propertyName);
            this.Columns().Add(new ValueColumn<T>(propertyName, data));
        }

        /// <summary>
        /// Same replace-and-append rule as the scalar overload; ArrayColumn flattens the inner
        /// lists and records one offset per row.
        /// </summary>
        public void SetValues<T>(string propertyName, List<List<T>> data) where T : struct
        {
            if (data.Count != this.RowCount())
            {
                throw new System.ArgumentException(StringTable.CachedText49() + propertyName + StringTable.CachedText50());
            }

            this.Columns().RemoveAll(c => c.GetName() == propertyName);
            this.Columns().Add(new ArrayColumn<T>(propertyName, data));
        }

        /// <summary>
        /// The stored type must match T exactly; an int column requested as float throws instead of
        /// converting.
        /// </summary>
        public List<T> GetScalarValues<T>(string propertyName) where T : struct => this.GetColumn(propertyName) is ValueColumn<T> column ? column.Items : throw new InvalidOperationException(StringTable.CachedText51() + propertyName + StringTable.CachedText52() + typeof(T).Name);

        /// <summary>
        /// Rows are rebuilt from the flat values and offsets by SplitByOffsets, so each inner list
        /// is a new list from GetRange.
        /// </summary>
        public List<List<T>> GetArrayValues<T>(string propertyName) where T : struct => this.GetColumn(propertyName) is ArrayColumn<T> column ? SplitByOffsets(column.Values, column.GetOffsets()) : throw new InvalidOperationException(StringTable.CachedText51() + propertyName + StringTable.CachedText53() + typeof(T).Name);

        /// <summary>
        /// Checks run in order: whitespace in names, then duplicate names, then per-column item
        /// counts; the first failure throws.
        /// </summary>
        public void Validate()
        {
            foreach (ColumnSerializerBase data in this.Columns())
            {
                if (data.GetName().Any(char.IsWhiteSpace))
                {
                    throw new InvalidOperationException(StringTable.CachedText54() + data.GetName());
                }
            }

            // Columns() exposes the mutable list, so duplicates can still appear through direct
            // adds even though SetValues removes same-named columns.
            if (this.Columns().GroupBy(a => a.GetName()).Where(a => a.Count() > 1).Select(a => a.Key).Any())
            {
                throw new InvalidOperationException(StringTable.CachedText55() + string.Join(StringTable.CachedText36(), this.Columns().GroupBy(a => a.GetName()).Where(a => a.Count() > 1).Select(a => a.Key)));
            }

            foreach (ColumnSerializerBase d in this.Columns())
            {
                if (d.GetItemCount() != this.RowCount())
                {
                    throw new InvalidOperationException(StringTable.CachedText51() + d.GetName() + StringTable.CachedText56() + d.GetItemCount() + StringTable.CachedText57() + this.RowCount() + StringTable.CachedText37());
                }
            }
        }

        /// <summary>
        /// Writes the table line, then one header line per column, in the same order WriteTextRows
        /// uses for values.
        /// </summary>
        public void WriteText(StreamWriter d)
        {
            d.WriteLine(StringTable.CachedText58() + this.Name() + StringTable.CachedText59() + this.RowCount());
            foreach (ColumnSerializerBase data in this.Columns())
            {
                data.WriteHeader(d);
            }
        }

        public void WriteTextRows(StreamWriter d)
        {
            for (int row = 0; row < this.RowCount(); row++)
            {
                for (int column = 0; column < this.Columns().Count; column++)
                {
                    if (column > 0)
                    {
                        d.Write(' ');
                    }

                    // Each column writes only its own value for this row; array columns write
                    // their count followed by their values.
                    this.Columns()[column].WriteText(d, row);
                }

                d.WriteLine();
            }
        }

        /// <summary>
        /// Row-major layout: row 0 of every column, then row 1, and so on, with no separators or
        /// lengths beyond what each column writes.
        /// </summary>
        public void WriteBinary(BinaryWriter d)
        {
            for (int i = 0; i < this.RowCount(); i++)
            {
                foreach (ColumnSerializerBase data in this.Columns())
                {
                    data.WriteNativeBinary(d, i);
                }
            }
        }

        /// <summary>
        /// Same layout as WriteBinary, but each column writes big-endian bytes through
        /// WritePortableBinary.
        /// </summary>
        public void WriteBigEndianBinary(BinaryWriter d)
        {
            for (int i = 0; i < this.RowCount(); i++)
            {
                foreach (ColumnSerializerBase data in this.Columns())
                {
                    data.WritePortableBinary(d, i);
                }
            }
        }

        /// <summary>
        /// The list holds offsets, not counts: offsets [0,2,2,5] give three rows of 2, 0 and 3
        /// values (ranges 0–2, 2–2, 2–5).
        /// </summary>
        private static List<List<T>> SplitByOffsets<T>(List<T> values, List<int> counts)
        {
            List<List<T>> lists = new List<List<T>>();
            for (int valueCountI = 0; valueCountI < counts.Count - 1; valueCountI++)
            {
                int startValueI = counts[valueCountI];
                int elementValueCount = counts[valueCountI + 1] - startValueI;
                lists.Add(values.GetRange(startValueI, elementValueCount));
            }

            return lists;
        }
    }
}
