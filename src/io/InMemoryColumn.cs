/*
 * Stores one column as a dictionary encoding: xref holds each distinct value once, and a per-row
 * array of codes indexes into it. The width of the code array depends on the distinct-value count.
 * Fewer than 255 values use bytes, fewer than 65535 use ushorts, and anything larger uses ints.
 * The code equal to that count marks a null row and points at the extra last slot of xref.
 * ColumnReader fills xref and the header fields. The compiled array matching the count must be set
 * through its setter before getValue or isRowNull is called.
 */
namespace irdbProvider.io
{
  using System.Collections.Generic;
  using System;
  
  public class InMemoryColumn<T> : InMemoryColumnBase where T : IComparable<T>
  {
    private int noBlocks = 256;
    internal Dictionary<T, int> xrefDict = new  Dictionary<T,int>();

    private byte[][] initialArr_byte = null;
    private ushort[][] initialArr_ushort = null;
    private int[][] initialArr_int = null;

    private T[][] initialArr_2D = null;
    private uint[][] initialArr_Null = null;
    /// <summary>
    /// The distinct-value count. It decides which compiled array is used, and it is also the null
    /// code.
    /// </summary>
    internal int values = 0;
    internal bool compiled = false;
    internal bool sorted = false;
    internal bool index = false;
    internal int supportsNulls;
    public byte[] compiledValuesbyte;
    public ushort[] compiledValuesushort;
    public int[] compiledValuesint;
    internal int rows = 0;
    internal bool isHiddenCol = false;

    public T[] xref;
    public byte[] xref_day;
    public byte[] xref_month;
    public short[] xref_year;
    public bool setupDMY_setup = false;
    internal string tableName;
    internal string columnName;
    internal string datatype;
    public bool combinedColumn = false;
    public bool isClone = false;

    private object setupDMY_lock = new object();
    private int columnWidth = -1;
    private int precision = -1;
    private long cachedStringSize = -1;

    public void setCompiledValuedArraybyte(byte[] compiled_values)
    {
      compiledValuesbyte = compiled_values;
    }

    public void setCompiledValuedArrayushort(ushort[] compiled_values)
    {
      compiledValuesushort = compiled_values;
    }

    public void setCompiledValuedArrayint(int[] compiled_values)
    {
      compiledValuesint = compiled_values;
    }

    /// <summary>
    /// Besides storing the counts, this flags the column as compiled and sorted, whatever the
    /// arrays actually hold.
    /// </summary>
    public void setCountMetrics(int rowCount, int valueCount)
    {
      this.rows = rowCount;
      this.values = valueCount;
      this.compiled = true;
      this.sorted = true;
    }
  
    public object getXref()
    {
      return this.xref;
    }
    
    public string getColumnName()
    {
      return columnName;
    }
    
    public bool isRowNull(int row)
    {
      // Simple Nulls are the maximum value for the compiled column type
      if (values < InMemoryDatabase.BYTE_CUTOFF)
      {
        // Example: with 200 values, codes 0 to 199 name entries and 200 means null. A byte can
        // always hold the null code in this branch, because values is at most 254 here.
        if (compiledValuesbyte[row] == values) { return true; }
      }
      else if (values < InMemoryDatabase.USHORT_CUTOFF)
      {
        if (compiledValuesushort[row] == values) { return true; }
      }
      else
      {
        if (compiledValuesint[row] == values) { return true; }
      }
      // There are no simple nulls, so this value cannot be null, return false
      return false;
    }
    
    public string getXRefType()
    {
      return typeof(T).ToString();
    }

    public byte[] getCompiledValuedArraybyte()
    {
      return this.compiledValuesbyte;
    }

    public ushort[] getCompiledValuedArrayushort()
    {
      return this.compiledValuesushort;
    }

    public int[] getCompiledValuedArrayint()
    {
      return this.compiledValuesint;
    }
    
    public string getDataType()
    {
      return this.datatype;
    }

    public object getValueObj(int row)
    {
      return this.getValue(row);
    }
    
    public T getValue(int row)
    {
      // The same cutoffs as isRowNull choose the array, so only the array matching values needs to
      // be set. A null row returns xref[values], which is the default extra slot.
      if (values < InMemoryDatabase.BYTE_CUTOFF)
      {
        return xref[this.compiledValuesbyte[row]];
      }
      else if (values < InMemoryDatabase.USHORT_CUTOFF)
      {
        return xref[this.compiledValuesushort[row]];
      }
      else
      {
        return xref[this.compiledValuesint[row]];
      }
    }
   
    public void setTableName(string p_tableName)
    {
      this.tableName = p_tableName;
    }
    
    public int getRowCount()
    {
      return this.rows;
    }

    public int getValueCount()
    {
      return this.values;
    }

    public void setValueCount(int values)
    {
      this.values = values;
    }

    public void setName(string pTableName, string pColumnName)
    {
      this.tableName = pTableName;
      this.columnName = pColumnName;
    }

    public void setName(string pColumnName)
    {
      this.columnName = pColumnName;
    }

    public void setDataType(string p_datatype)
    {
      this.datatype = p_datatype;
      // Guids are handled as strings, which matches ColumnReader's fallback to a string column for
      // any unlisted type.
      if (datatype == "System.Guid")
        datatype = "System.String";
    }
    
    public void setColumnWidth(int columnWidth)
    {
      this.columnWidth = columnWidth;
    }
    
    public void setPrecision(int precision)
    {
      this.precision = precision;
    }

    public int getColumnWidth()
    {
      // A non-negative width, such as one read from the file header, is returned as stored. A
      // negative width triggers a single computation whose result is cached.
      if (this.columnWidth >= 0)
        return this.columnWidth;

      if (xref is String[])
      {
        String[] xref_string = (String[])(object)xref;
        int maxColWidth = 0;
        int strWidth = 0;
        // The loop stops before the last slot. That slot is the empty null entry, which for
        // strings is a null reference.
        int limit = xref_string.Length - 1;
        for (int i = 0; i < limit; i++)
        {
          strWidth = xref_string[i].Length;
          if (strWidth > maxColWidth)
            maxColWidth = strWidth;
        }
        this.columnWidth = maxColWidth;
      }
      else
      {
        // Non-string columns report a width of 0 when none was given.
        this.columnWidth = 0;
      }
      return this.columnWidth;
    }
    
    public int getPrecision()
    {
      return this.precision;
    }
  }
}
