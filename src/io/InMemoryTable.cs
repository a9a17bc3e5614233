/*
 * Column-oriented table kept in memory: each column's values live in an InMemoryColumnBase, and
 * this class holds parallel per-column arrays of names, type strings and type enums beside them. A
 * table is either allocated empty with a fixed column capacity or read whole from a
 * BinaryReaderArray, one column after another. A cursor (currentRow) walks the rows through
 * moveFirst, moveNext and isEOF, skipping rows flagged in isRowDeleted once containsDeletedRows is
 * set. Shared static bitmask tables are built once per process by the first table to be
 * initialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace irdbProvider.io
{
    public class InMemoryTable
    {
        /// <summary>
        /// Case-insensitive name-to-column map. It is filled only by loadInMemoryTable, so tables
        /// built through the other constructors answer null from getColumnBasic.
        /// </summary>
        private Dictionary<string, InMemoryColumnBase> columnLookup = new Dictionary<string, InMemoryColumnBase>(StringComparer.OrdinalIgnoreCase);
        private object addColumnLock = new object();
        private const Boolean DEBUG_IO = false;
        // column count in the table
        private int columnCount;
        // row count
        public int rowCount;
        // other state flags
        // if this is a result set from a query store it here to make caching results easier
        public Boolean isTempTable;
        // caching flags
        public Boolean cachable = true;
        public DateTime created = DateTime.UtcNow;
        public DateTime lastActive = DateTime.UtcNow;
        // if this table depends on any foreign tables, changes made to foreign tables will invalidate this table if cached
        public Boolean isDependentOnForeignTable;
        // lock for updating
        public object updateLock = new object();
        // table contains meta-data only (no rows)
        public Boolean isMetaData;
        public Boolean isCompiled;
        public Boolean isCompiling;
        // per column meta-data/properties
        private string[] columnNames;
        private string[] datatypes;
        private DataTypes[] datatype_enum;
        // data stored for each rows
        private InMemoryColumnBase[] columns;
        // table name or result set name - transient
        private string tableName;
        // bit masks
        public static int[] bitMasks;
        public static ulong[] bitMasksL;
        private static Boolean bitMasksSetup;
        public string clusteredOn;

        /// <summary>
        /// Reads straight from the column array, so a column index at or beyond the array length
        /// throws rather than returning null.
        /// </summary>
        public object getData(int row, int columnNo)
        {
            return columns[columnNo].getValueObj(row);
        }
        // public methods

        public int getColumnCount()
        {
            return columnCount;
        }

        /// <summary>
        /// Pushes the name down to each column that exists up to columnCount; slots that are still
        /// null are skipped.
        /// </summary>
        public void setTableName(String name)
        {
            tableName = name;
            for (int f = 0; f < columnCount; f++)
            {
                if (columns[f] != null)
                {
                    columns[f].setTableName(name);
                }
            }
        }

        public string getTableName()
        {
            return tableName;
        }

        public InMemoryColumnBase getColumn(int index)
        {
            return columns[index];
        }

        public InMemoryColumnBase getColumnBasic(string columnName)
        {
            InMemoryColumnBase col = null;
            if (columnName == null)
            {
                return null;
            }
            columnLookup.TryGetValue(columnName,out col);
            return col;
        }

        /// <summary>
        /// Linear, case-insensitive scan of the first columnCount names; unlike getColumnBasic, it
        /// works for tables whose lookup map was never filled.
        /// </summary>
        public int getColumnIndex(string columnName)
        {
            for (int f = 0; f < columnCount; f++)
            {
                if (string.Compare(columnNames[f], columnName, true) == 0)
                {
                    return f;
                }
            }
            return -1; // indicates no match
        }

        /// <summary>
        /// Copies the first columnCount slots, so any slot that was never assigned shows up as a
        /// null entry in the list.
        /// </summary>
        public List<InMemoryColumnBase> getColumns()
        {
            List<InMemoryColumnBase> colList = new List<InMemoryColumnBase>();
            for (int f = 0; f < columnCount; f++)
            {
                colList.Add(columns[f]);
            }
            return colList;
        }

        public const int MAX_COLUMNS = 1000;
        /// <summary>
        /// Reserves room for MAX_COLUMNS columns, but columnCount stays 0 until setColumnCount is
        /// called.
        /// </summary>
        public InMemoryTable()
        {
            initTables(MAX_COLUMNS);
        }

        /// <summary>
        /// The name is set before the arrays exist; this works only because columnCount is still 0,
        /// so setTableName never touches the null columns array.
        /// </summary>
        private void initTables(int noOfColumns)
        {
            // default result set name
            setTableName("result001");
            columnNames = new string[noOfColumns];
            datatypes = new string[noOfColumns];
            columns = new InMemoryColumnBase[noOfColumns];
            datatype_enum = new DataTypes[noOfColumns];
            setupBitmasks();
            isCompiled = false;
        }

        /// <summary>
        /// Only moves the logical bound; it does not grow the arrays, so the count must not exceed
        /// the capacity given to the constructor.
        /// </summary>
        public void setColumnCount(int columnCount)
        {
            this.columnCount = columnCount;
        }

        public InMemoryTable(int noOfColumns)
        {
            initTables(noOfColumns);
        }

        /// <summary>
        /// Entry f holds f low bits set, that is 2^f - 1: bitMasks[3] = 0b111 = 7, up to
        /// bitMasks[30] for int and bitMasksL[62] for ulong. The static flag makes later tables
        /// reuse the tables already built.
        /// </summary>
        public void setupBitmasks()
        {
            if (!bitMasksSetup)
            {
                bitMasks = new int[31];
                bitMasks[0] = 0;
                for (int f = 1; f < 31; f++)
                {
                    bitMasks[f] = (bitMasks[f - 1] << 1) + 1;
                }
                bitMasksL = new ulong[63];
                bitMasksL[0] = 0;
                for (int f = 1; f < 63; f++)
                {
                    bitMasksL[f] = (bitMasksL[f - 1] << 1) + 1;
                }
                bitMasksSetup = true;
            }
        }
        // if meta data only is requested the table will have the columns but none of the data
        public InMemoryTable(BinaryReaderArray reader)
        {
            loadInMemoryTable(reader, false);
        }

        public InMemoryTable(BinaryReaderArray reader, Boolean metaDataOnly)
        {
            loadInMemoryTable(reader, metaDataOnly);
        }

        /// <summary>
        /// The stream order is table name, column count, clustered-on name, then each column in
        /// turn; the arrays are sized from the stored count rather than MAX_COLUMNS.
        /// </summary>
        private void loadInMemoryTable(BinaryReaderArray reader, Boolean metaDataOnly)
        {
            // table name - transient
            tableName = reader.ReadString();
            isCompiled = true;
            // column count
            columnCount = reader.ReadInt32();
            clusteredOn = reader.ReadString();
            isMetaData = metaDataOnly;
            // An empty stored name means the table is not clustered, and it is kept as null.
            if (clusteredOn.Length == 0)
            {
                clusteredOn = null;
            }
            setupBitmasks();
            columnNames = new string[columnCount];
            datatypes = new string[columnCount];
            datatype_enum = new DataTypes[columnCount];
            columns = new InMemoryColumnBase[columnCount];
            // parse in each column's data
            for (int columnNo = 0; columnNo < columnCount; columnNo++)
            {
                InMemoryColumnBase importedColumn = ColumnReader.loadInMemoryColumn(reader,metaDataOnly,tableName);
                columns[columnNo] = importedColumn;
                columnNames[columnNo] = importedColumn.getColumnName();
                // Dictionary.Add throws on a duplicate key, so two columns whose names differ only
                // by case stop the load.
                columnLookup.Add(columnNames[columnNo], importedColumn);
                String dt = importedColumn.getDataType();
                datatypes[columnNo] = dt;
                datatype_enum[columnNo] = convertDataTypeToEnum(dt);
                // Overwritten by each column, so the table takes the last column's row count; with
                // zero columns it stays 0.
                rowCount = importedColumn.getRowCount();
            }

        }

        /// <summary>
        /// Exact, case-sensitive match on full .NET type names such as "System.Int32"; any other
        /// string, including a short name like "int", gives UNKNOWN.
        /// </summary>
        public DataTypes convertDataTypeToEnum(String datatype)
        {
            DataTypes dtEnum = DataTypes.UNKNOWN;
            switch (datatype)
            {
                case "System.Boolean":
                    dtEnum = DataTypes.BOOLEAN;
                    break;
                case "System.Byte":
                    dtEnum = DataTypes.BYTE;
                    break;
                case "System.Byte[]":
                    dtEnum = DataTypes.BYTE_ARRAY;
                    break;
                case "System.Int16":
                    dtEnum = DataTypes.INT16;
                    break;
             
                case "System.Int32":
                    dtEnum = DataTypes.INT32;
                    break;
                case "System.Int64":
                    dtEnum = DataTypes.INT64;
                    break;
                case "System.Float":
                    dtEnum = DataTypes.FLOAT;
                    break;
                case "System.Single":
                    dtEnum = DataTypes.SINGLE;
                    break;
                case "System.Double":
                    dtEnum = DataTypes.DOUBLE;
                    break;
                case "System.DateTime":
                    dtEnum = DataTypes.DATETIME;
                    break;
                case "System.Decimal":
                    dtEnum = DataTypes.DECIMAL;
                    break;
                case "System.Guid":
                    dtEnum = DataTypes.GUID;
                    break;
                case "System.String":
                    dtEnum = DataTypes.STRING;
                    break;

            }
            return dtEnum;
        }
        // true if end of file has been reached, this is the indicator for loops which transverse a set like a result set
        public Boolean isEOF()
        {
            // True once currentRow reaches rowCount; for example, with rowCount 3 the valid rows
            // are 0 to 2 and row 3 reports EOF.
            if (currentRow < rowCount)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void moveFirst()
        {
          
            currentRow = 0;
            // Deleted rows are skipped only when this flag is set, so flagging rows in
            // isRowDeleted without setting it leaves them visible.
            if (containsDeletedRows)
            {
                // skip any deleted rows
                while (!isEOF() && isRowDeleted[currentRow] == 1)
                {
                    currentRow++;
                }
            }
        }

        /// <summary>
        /// Advances only when the row under the cursor is flagged as deleted, so a scan that
        /// removes its current row can step on without skipping a live row.
        /// </summary>
        public void moveNextAfterDelete()
        {
            if (!isEOF() && isRowDeleted[currentRow] == 1)
            {
                moveNext();
            }
        }
        /// <summary>
        /// The skip loop checks isEOF before indexing isRowDeleted, so it stops at rowCount instead
        /// of reading past the last row.
        /// </summary>
        public void moveNext()
        {
            currentRow++;
            if (containsDeletedRows)
            {
                // skip any deleted rows
                while (!isEOF() && isRowDeleted[currentRow] == 1)
                {
                    currentRow++;
                }
            }
        }

        public DataTypes[] getDatatype_enum()
        {
            return datatype_enum;
        }

        public string[] getDatatypes()
        {
            return datatypes;
        }

        public Boolean deletedRowsEnabled;
        public Boolean containsDeletedRows;
        /// <summary>
        /// Per-row flag indexed by row number; a value of 1 marks the row as deleted for cursor
        /// movement.
        /// </summary>
        public long[] isRowDeleted;
        public int currentRow;
        public int rowImportLimit = -1;
        public static Boolean DISPLAY_IO_TIMINGS;
        public static Boolean TRACK_IO_TIMINGS;
        public static Boolean TRACK_IO_COLUMN_TIMINGS;

        public static int ForceGCWhenImporting = 0;
    }

}
