// Stand-in for the IRDB server: a result read from SQLite, written as the project's wire table
// with its own InMemoryColumn, BinaryWriterArray and SerialWriter.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using irdbProvider.io;
using Microsoft.Data.Sqlite;

namespace IrdbStandIn
{
    internal class ResultTable
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly string[] names;
        private readonly string[] declared;
        private string[] types;
        public readonly List<object[]> Rows = new List<object[]>();

        public ResultTable(string[] names, string[] declared)
        {
            this.names = names;
            this.declared = declared;
        }

        /// <summary>
        /// Reads every row. A column's declared type is that of the table column it comes from.
        /// </summary>
        public static ResultTable Read(SqliteDataReader rdr, SqliteConnection conn)
        {
            int count = rdr.FieldCount;
            string[] names = new string[count];
            string[] declared = new string[count];
            DataTable schema = count > 0 ? rdr.GetSchemaTable() : null;
            for (int i = 0; i < count; i++)
            {
                names[i] = rdr.GetName(i);
                if (schema.Rows[i]["BaseTableName"] is string table && schema.Rows[i]["BaseColumnName"] is string column)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT type FROM pragma_table_info($table) WHERE name = $column";
                    cmd.Parameters.AddWithValue("$table", table);
                    cmd.Parameters.AddWithValue("$column", column);
                    declared[i] = cmd.ExecuteScalar() as string;
                }
            }
            ResultTable result = new ResultTable(names, declared);
            while (rdr.Read())
            {
                object[] row = new object[count];
                rdr.GetValues(row);
                for (int i = 0; i < count; i++)
                {
                    row[i] = row[i] is DBNull ? null : row[i];
                }
                result.Rows.Add(row);
            }
            return result;
        }

        public string[] Names
        {
            get { return names; }
        }

        /// <summary>
        /// IRDB type names by SERVER.md's mapping; a column without a declared type takes its
        /// type from its values.
        /// </summary>
        public string[] Types
        {
            get
            {
                if (types == null)
                {
                    types = new string[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        types[i] = MapType(declared[i], i);
                    }
                }
                return types;
            }
        }

        private string MapType(string declaredType, int column)
        {
            switch ((declaredType ?? "").Split('(')[0].Trim().ToUpperInvariant())
            {
                case "INT": case "INTEGER": return "System.Int32";
                case "BIGINT": return "System.Int64";
                case "SMALLINT": return "System.Int16";
                case "TINYINT": return "System.Byte";
                case "BIT": case "BOOL": case "BOOLEAN": return "System.Boolean";
                case "REAL": case "FLOAT": case "DOUBLE": return "System.Double";
                case "SINGLE": return "System.Single";
                case "DECIMAL": case "NUMERIC": case "MONEY": return "System.Decimal";
                case "DATE": case "DATETIME": return "System.DateTime";
                case "GUID": case "UNIQUEIDENTIFIER": return "System.Guid";
                case "BLOB": case "BINARY": case "VARBINARY": return "System.Byte[]";
                case "": break;
                default: return "System.String";
            }
            string type = null;
            foreach (object value in Rows.Select(row => row[column]).Where(value => value != null))
            {
                string valueType = value is long ? "System.Int64" : value is double ? "System.Double" : value is byte[] ? "System.Byte[]" : "System.String";
                bool numbers = (type == "System.Int64" || type == "System.Double") && (valueType == "System.Int64" || valueType == "System.Double");
                type = type == null || type == valueType ? valueType : numbers ? "System.Double" : "System.String";
            }
            return type ?? "System.String";
        }

        /// <summary>
        /// Writes rows start to end - 1; a header-only table stops after the column headers.
        /// </summary>
        public void Write(BinaryWriterArray writer, int start, int end, bool headerOnly)
        {
            writer.Write("result");
            writer.Write(names.Length);
            writer.Write("");
            for (int i = 0; i < names.Length; i++)
            {
                InMemoryColumnBase column = Column(i, start, end);
                writer.Write(names[i]);
                writer.Write(Types[i]);
                writer.Write(column.getRowCount());
                writer.Write(column.getValueCount());
                writer.Write(column.getColumnWidth());
                writer.Write(column.getPrecision());
                if (!headerOnly)
                {
                    WriteValues(writer, column);
                    SerialWriter.write(column, writer);
                }
            }
        }

        public InMemoryColumnBase Column(int i, int start, int end)
        {
            object[] cells = Rows.Skip(start).Take(end - start).Select(row => row[i]).ToArray();
            switch (Types[i])
            {
                case "System.Boolean": return Build(cells, value => Convert.ToBoolean(value, Invariant));
                case "System.Byte": return Build(cells, value => Convert.ToByte(value, Invariant));
                case "System.Int16": return Build(cells, value => Convert.ToInt16(value, Invariant));
                case "System.Int32": return Build(cells, value => Convert.ToInt32(value, Invariant));
                case "System.Int64": return Build(cells, value => Convert.ToInt64(value, Invariant));
                case "System.Single": return Build(cells, value => Convert.ToSingle(value, Invariant));
                case "System.Double": return Build(cells, value => Convert.ToDouble(value, Invariant));
                case "System.Decimal": return Build(cells, value => Convert.ToDecimal(value, Invariant));
                case "System.DateTime": return Build(cells, value => Convert.ToDateTime(value, Invariant).ToOADate());
                case "System.Byte[]": return Build(cells, value => new ByteArray(value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, Invariant))));
                default: return Build(cells, value => Convert.ToString(value, Invariant));
            }
        }

        /// <summary>
        /// The distinct values, sorted, with a spare last slot; each row's code is its value's
        /// index, or the value count for a null, and one more such code ends the column.
        /// </summary>
        private static InMemoryColumnBase Build<T>(object[] cells, Func<object, T> convert) where T : IComparable<T>
        {
            T[] converted = cells.Select(cell => cell == null ? default(T) : convert(cell)).ToArray();
            Dictionary<T, int> codes = new Dictionary<T, int>();
            for (int row = 0; row < cells.Length; row++)
            {
                if (cells[row] != null)
                {
                    codes[converted[row]] = 0;
                }
            }
            int values = codes.Count;
            T[] xref = new T[values + 1];
            codes.Keys.CopyTo(xref, 0);
            Array.Sort(xref, 0, values);
            for (int code = 0; code < values; code++)
            {
                codes[xref[code]] = code;
            }
            int[] rowCodes = new int[cells.Length + 1];
            for (int row = 0; row <= cells.Length; row++)
            {
                rowCodes[row] = row < cells.Length && cells[row] != null ? codes[converted[row]] : values;
            }

            InMemoryColumn<T> column = new InMemoryColumn<T>();
            column.xref = xref;
            column.setCountMetrics(cells.Length, values);
            if (values < InMemoryDatabase.BYTE_CUTOFF)
            {
                column.setCompiledValuedArraybyte(rowCodes.Select(code => (byte)code).ToArray());
            }
            else if (values < InMemoryDatabase.USHORT_CUTOFF)
            {
                column.setCompiledValuedArrayushort(rowCodes.Select(code => (ushort)code).ToArray());
            }
            else
            {
                column.setCompiledValuedArrayint(rowCodes);
            }
            return column;
        }

        private static void WriteValues(BinaryWriterArray writer, InMemoryColumnBase column)
        {
            switch (column)
            {
                case InMemoryColumn<short> c: writer.Write(c.xref, 1); break;
                case InMemoryColumn<int> c: writer.Write(c.xref, 1); break;
                case InMemoryColumn<long> c: writer.Write(c.xref, 1); break;
                case InMemoryColumn<float> c: writer.Write(c.xref, 1); break;
                case InMemoryColumn<double> c: writer.Write(c.xref, 1); break;
                case InMemoryColumn<bool> c: Each(c.xref, writer.Write); break;
                case InMemoryColumn<byte> c: Each(c.xref, writer.Write); break;
                case InMemoryColumn<decimal> c: Each(c.xref, writer.Write); break;
                case InMemoryColumn<string> c: Each(c.xref, writer.Write); break;
                case InMemoryColumn<ByteArray> c:
                    Each(c.xref, value => { writer.Write(value.bytes.Length); writer.Write(value.bytes); });
                    break;
            }
        }

        private static void Each<T>(T[] xref, Action<T> write)
        {
            for (int i = 0; i < xref.Length - 1; i++)
            {
                write(xref[i]);
            }
        }
    }
}
