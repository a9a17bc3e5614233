/*
 * Exposes one materialized InMemoryTable as a forward-only ADO.NET data reader. A row cursor
 * starts before the first row, and Read advances it. Every getter reads the column at the cursor
 * through the table, so Read must return true before any value is fetched. The typed getters cast
 * the stored object directly. GetValue and the indexers turn null rows into DBNull, double-encoded
 * dates into DateTime and ByteArray wrappers into byte arrays. Close drops the table reference;
 * after that, IsClosed, HasRows and Read report the closed state, but the other members have no
 * table to read.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using irdbProvider.io;
using System.Data;

namespace irdbProvider
{
    public class IRDBDataReader : DbDataReader
    {
        /// <summary>
        /// The single result set this reader walks; Close sets it to null, and IsClosed tests
        /// exactly that.
        /// </summary>
        InMemoryTable resultTable;
        /// <summary>
        /// -1 means the cursor is before the first row, so the first successful Read moves it to
        /// row 0.
        /// </summary>
        int currentRow = -1;
        public IRDBDataReader(InMemoryTable p_resultTable)
        {
            this.resultTable = p_resultTable;
        }

        public override void Close()
        {
            resultTable = null;
        }

        public override int Depth
        {
            get
            {
                return 0;
            }
        }

        public override int FieldCount
        {
            get
            {
                return resultTable.getColumnCount();
            }
        }

        /// <summary>
        /// Unboxing needs the stored object to be exactly bool, and every typed getter below
        /// follows the same rule. For example, GetInt32 on a column whose stored values are Int16
        /// throws InvalidCastException.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            return (bool)resultTable.getData(currentRow, ordinal);
        }

        public override byte GetByte(int ordinal)
        {
            return (byte)resultTable.getData(currentRow, ordinal);
        }


        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override char GetChar(int ordinal)
        {
            return (char)resultTable.getData(currentRow, ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotImplementedException();
        }

        public override string GetDataTypeName(int ordinal)
        {
            return resultTable.getColumn(ordinal).getDataType();
        }

        /// <summary>
        /// Dates are held as double OLE Automation values and are converted on each read, so the
        /// stored object must be a boxed double.
        /// </summary>
        public override DateTime GetDateTime(int ordinal)
        {
            return DateTime.FromOADate((double)resultTable.getData(currentRow, ordinal));
        }

        public override decimal GetDecimal(int ordinal)
        {
            return (decimal)resultTable.getData(currentRow, ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return (double)resultTable.getData(currentRow, ordinal);
        }

        public override Type GetFieldType(int ordinal)
        {
            // The stored type name is resolved with Type.GetType, which returns null for a name it
            // cannot resolve.
            return Type.GetType(resultTable.getColumn(ordinal).getDataType());
        }

        public override float GetFloat(int ordinal)
        {
            return (float)resultTable.getData(currentRow, ordinal);
        }

        /// <summary>
        /// The value is held as text and parsed on each call, so text that is not in a Guid format
        /// throws FormatException.
        /// </summary>
        public override Guid GetGuid(int ordinal)
        {
            return new Guid((String)resultTable.getData(currentRow, ordinal));
        }

        public override short GetInt16(int ordinal)
        {
            return (Int16)resultTable.getData(currentRow, ordinal);
        }

        public override int GetInt32(int ordinal)
        {
            return (int)resultTable.getData(currentRow, ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return (Int64)resultTable.getData(currentRow, ordinal);
        }

        public override string GetName(int ordinal)
        {
            return resultTable.getColumn(ordinal).getColumnName();
        }

        /// <summary>
        /// Any negative index from the table is returned as -1. Callers must check for it, because
        /// an unknown name does not throw here.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            var index = resultTable.getColumnIndex(name);
            if (index < 0)
            {
                return -1;
            }
            return index;
        }

        /// <summary>
        /// Builds one schema row per column under the standard schema column names, filling many
        /// fields with fixed values: every column is reported as nullable, read-only, not unique
        /// and not a key.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            DataTable schemaTable = new DataTable();
            schemaTable.Columns.Add("ColumnName", typeof(string));
            schemaTable.Columns.Add("ColumnOrdinal", typeof(int));
            schemaTable.Columns.Add("ColumnSize", typeof(int));
            schemaTable.Columns.Add("NumericPrecision", typeof(short));
            schemaTable.Columns.Add("NumericScale", typeof(short));
            schemaTable.Columns.Add("IsUnique", typeof(bool));
            schemaTable.Columns.Add("IsKey", typeof(bool));
            schemaTable.Columns.Add("DataType", typeof(Type));
            schemaTable.Columns.Add("AllowDBNull", typeof(bool));
            schemaTable.Columns.Add("ProviderType", typeof(string));
            schemaTable.Columns.Add("IsIdentity", typeof(bool));
            schemaTable.Columns.Add("IsAutoIncrement", typeof(bool));
            schemaTable.Columns.Add("IsRowVersion", typeof(bool));
            schemaTable.Columns.Add("IsLong", typeof(bool));
            schemaTable.Columns.Add("IsReadOnly", typeof(bool));
            schemaTable.Columns.Add("ProviderSpecificDataType", typeof(string));
            schemaTable.Columns.Add("DataTypeName", typeof(string));
            schemaTable.Columns.Add("IsColumnSet", typeof(bool));

            DataRow schemaRow;
            for (int current = 0; current < resultTable.getColumnCount(); current++)
            {
                InMemoryColumnBase column = resultTable.getColumn(current);
                schemaRow = schemaTable.NewRow();
                schemaRow["ColumnName"] = column.getColumnName();
                schemaRow["ColumnOrdinal"] = current;
                // Only string columns report their real width, raised to at least 128: a width of
                // 40 reports 128 and a width of 300 reports 300. This type-name match ignores
                // case, unlike the exact comparisons in GetValue.
                if (String.Compare(column.getDataType(), "System.String", true) == 0)
                {
                    int columnsize = column.getColumnWidth();
                    schemaRow["ColumnSize"] = (columnsize < 128 ? 128 : columnsize);
                }
                else
                {
                    schemaRow["ColumnSize"] = 128;
                }
                // Precision and scale are the same fixed 128 for every column, whatever its type.
                schemaRow["NumericPrecision"] = 128;
                schemaRow["NumericScale"] = 128;                 
                schemaRow["IsUnique"] = false;
                schemaRow["IsKey"] = false;
                schemaRow["DataType"] = Type.GetType(column.getDataType());
                schemaRow["AllowDBNull"] = true;
                schemaRow["ProviderType"] = column.getDataType();
                schemaRow["IsIdentity"] = false;
                schemaRow["IsAutoIncrement"] = false;
                schemaRow["IsRowVersion"] = false;
                schemaRow["IsLong"] = false;
                schemaRow["IsReadOnly"] = true;
                schemaRow["ProviderSpecificDataType"] = column.getDataType();
                schemaRow["DataTypeName"] = column.getDataType();
                schemaRow["IsColumnSet"] = false;

                schemaTable.Rows.Add(schemaRow);
            }
            return schemaTable;
        }

        public override string GetString(int ordinal)
        {
            return (string)resultTable.getData(currentRow, ordinal);
        }

        public override object GetValue(int ordinal)
        {
            InMemoryColumnBase column = resultTable.getColumn(ordinal);
            // The null check comes first so that the DateTime and byte array conversions below
            // never see a null row.
            if (column.isRowNull(currentRow))
            {
                return System.DBNull.Value;
            }
            if (column.getDataType() == "System.DateTime")
            {
                return DateTime.FromOADate((double)resultTable.getData(currentRow, ordinal));
            }
            if (column.getDataType() == "System.Byte[]")
            {
                return ((ByteArray)resultTable.getData(currentRow, ordinal)).bytes;
            }
            return resultTable.getData(currentRow, ordinal);
        }

        /// <summary>
        /// Writes every column into values, so the array must hold at least FieldCount entries; the
        /// result is FieldCount, not values.Length.
        /// </summary>
        public override int GetValues(object[] values)
        {
            for (int current = 0; current < resultTable.getColumnCount(); current++)
            {
                values[current] = GetValue(current);
            }
            return resultTable.getColumnCount();
        }

        public override bool HasRows
        {
            get
            {
                if (resultTable == null)
                {
                    return false;
                }
                // True only while at least one row lies beyond the cursor. For a 3-row table it is
                // true at positions -1, 0 and 1, and false once the cursor reaches row 2.
                if (currentRow < (resultTable.rowCount - 1))
                {
                    return true;
                }
                return false;
            }
        }

        public override bool IsClosed
        {
            get
            {
                if (resultTable != null)
                {
                    return false;
                }
                return true;
            }
        }

        public override bool IsDBNull(int ordinal)
        {
            return resultTable.getColumn(ordinal).isRowNull(currentRow);
        }

        /// <summary>
        /// Only one result set exists, so there is never a next one to move to.
        /// </summary>
        public override bool NextResult()
        {
            return false;
        }

        public override bool Read()
        {
            if (resultTable == null)
            {
                return false;
            }
            // With rowCount 3, the first three calls move the cursor to 0, 1 and 2 and return
            // true. The fourth returns false and leaves the cursor on row 2. For an empty table
            // the test is -1 < -1, so the first call already returns false.
            if (currentRow < (resultTable.rowCount - 1))
            {
                currentRow++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// -1 is the ADO.NET value for a reader whose statement reports no affected-row count.
        /// </summary>
        public override int RecordsAffected
        {
            get
            {
                return -1;
            }
        }

        public override object this[string name]
        {
            get
            {
                // Looks the column up by name directly instead of through GetOrdinal, and throws
                // for an unknown name where GetOrdinal returns -1. Otherwise the conversions match
                // GetValue.
                InMemoryColumnBase column = resultTable.getColumnBasic(name);
                if (column == null)
                {
                    throw new Exception("Column " + name + " not found in resultset.");
                }
                if (column.isRowNull(currentRow))
                {
                    return System.DBNull.Value;
                }
                if (column.getDataType() == "System.DateTime")
                {
                    return DateTime.FromOADate((double)column.getValueObj(currentRow));
                }
                if (column.getDataType() == "System.Byte[]")
                {
                    return ((ByteArray)column.getValueObj(currentRow)).bytes;
                }
                return column.getValueObj(currentRow);
            }
        }

        public override object this[int ordinal]
        {
            get
            {
                return GetValue(ordinal);
            }
        }

        /// <summary>
        /// DbEnumerator advances this reader through Read, so enumerating consumes rows from the
        /// current position onward.
        /// </summary>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }
    }
}
