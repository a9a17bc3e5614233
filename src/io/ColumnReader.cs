/*
 * Rebuilds one in-memory column from its serialized form. The form starts with a header of name,
 * type name, row count, value count, column width and precision. Unless only metadata is wanted,
 * the header is followed by the table of distinct values and then by whatever SerialReader
 * consumes. The type name selects the element type of InMemoryColumn. Every value table is sized
 * values+1, so its last slot, left at the default, is the entry that null row codes point to.
 */
namespace irdbProvider.io
{
  using System;
  
  public class ColumnReader
  {
    public static InMemoryColumnBase loadInMemoryColumn(BinaryReaderArray reader, bool metaDataOnly, string tableName)
    {
      //We could possibly parallelize internals, but that seems to potentially yield less than desirable results
      //especially since the serial readers bulk load the files.
      InMemoryColumnBase col;

      // The header fields must be read in exactly this order. ReadString expects BinaryReader's
      // length-prefixed string format.
      string colName = reader.ReadString();
      string datatype = reader.ReadString();

      // rows counts table rows and values counts distinct entries. Both are stored later by
      // setCountMetrics.
      int rows = reader.ReadInt32();
      int values = reader.ReadInt32();

      int columnWidth = reader.ReadInt32();
      int precision = reader.ReadInt32();

      // Type names are matched exactly and case-sensitively. Any name not listed, including
      // System.Guid, falls through to the string branch at the end.
      if (datatype == "System.Boolean")
      {
        col = new InMemoryColumn<bool>();
        if (!metaDataOnly)
        {
          // The table has values+1 slots. Index values is the null code checked by
          // InMemoryColumn.isRowNull, so xref[values] must exist; here it stays false.
          bool[] xBoolean = new bool[values + 1];
          for (int x = 0; x < values; x++)
            xBoolean[x] = reader.ReadBoolean();
          ((InMemoryColumn<bool>)col).xref = xBoolean;
        }
      }
      else if (datatype == "System.Byte")
      {
        col = new InMemoryColumn<byte>();
        if (!metaDataOnly)
        {
          byte[] xByte = new byte[values + 1];
          for (int x = 0; x < values; x++)
            xByte[x] = reader.ReadByte();
          ((InMemoryColumn<byte>)col).xref = xByte;
        }
      }
      else if (datatype == "System.Byte[]")
      {
        col = new InMemoryColumn<ByteArray>();
        if (!metaDataOnly)
        {
          ByteArray[] xByteArray = new ByteArray[values + 1];
          for (int x = 0; x < values; x++)
          {
            // Each byte array is stored as an Int32 length followed by that many bytes.
            int length = reader.ReadInt32();
            xByteArray[x] = new ByteArray();
            xByteArray[x].bytes = reader.ReadBytes(length);
          }
          ((InMemoryColumn<ByteArray>)col).xref = xByteArray;
        }
      }
      else if (datatype == "System.Int16")
      {
        col = new InMemoryColumn<short>();
        if (!metaDataOnly)
        {
          // Fixed-width numeric types use the bulk chunked readers. They ask for one extra zero
          // slot to get the same values+1 length.
          short[] xShort = reader.ReadShorts(values, 1);
          ((InMemoryColumn<short>)col).xref = xShort;
        }
      }
      else if (datatype == "System.Int32")
      {
        col = new InMemoryColumn<int>();
        if (!metaDataOnly)
        {
          int[] xInt = reader.ReadInts(values, 1);
          ((InMemoryColumn<int>)col).xref = xInt;
        }
      }
      else if (datatype == "System.Int64")
      {
        col = new InMemoryColumn<long>();
        if (!metaDataOnly)
        {
          long[] xLong = reader.ReadLongs(values, 1);
          ((InMemoryColumn<long>)col).xref = xLong;
        }
      }
      else if (datatype == "System.Float" || datatype == "System.Single")
      {
        col = new InMemoryColumn<float>();
        if (!metaDataOnly)
        {
          float[] xFloat = reader.ReadFloats(values, 1);
          ((InMemoryColumn<float>)col).xref = xFloat;
        }
      }
      else if (datatype == "System.Double" || datatype == "System.DateTime")
      {
        // DateTime columns are held as doubles. This code performs no date conversion, so the
        // stored double is whatever the writer put there.
        col = new InMemoryColumn<double>();
        if (!metaDataOnly)
        {
          double[] xDouble = reader.ReadDoubles(values, 1);
          ((InMemoryColumn<double>)col).xref = xDouble;
        }
      }
      else if (datatype == "System.Decimal")
      {
        col = new InMemoryColumn<decimal>();
        if (!metaDataOnly)
        {
          // Decimals are read one at a time with ReadDecimal rather than the bulk ReadDecimals,
          // which expects the same 16-byte layout.
          decimal[] xDecimal = new decimal[values + 1];
          for (int x = 0; x < values; x++)
            xDecimal[x] = reader.ReadDecimal();
          ((InMemoryColumn<decimal>)col).xref = xDecimal;
        }
      }
      else
      {
        col = new InMemoryColumn<string>();
        if (!metaDataOnly)
        {
          string[] xString = new string[values + 1];
          for (int x = 0; x < values; x++)
            xString[x] = reader.ReadString();
          ((InMemoryColumn<string>)col).xref = xString;
        }
      }
      // setDataType rewrites System.Guid as System.String. setCountMetrics also flags the column
      // as compiled and sorted.
      col.setDataType(datatype);
      col.setName(tableName, colName);
      col.setCountMetrics(rows, values);
      col.setColumnWidth(columnWidth);
      col.setPrecision(precision);
      // With metaDataOnly the reader stops right after the header, so the stream is left
      // positioned inside this column's data.
      if (!metaDataOnly)
      {
        // SerialReader continues from the same reader directly after the value table. The value
        // count and element encodings above must therefore match the stream exactly, or it starts
        // reading at the wrong offset.
        new SerialReader().read(col, reader);
      }
      return col;
    }
  }
}
