/*
 * Extends BinaryReader with bulk readers that fill primitive and decimal arrays from the stream in
 * chunks, through one reusable 100000-byte scratch buffer. Each method reads arraySize elements
 * and leaves zeroElements trailing slots at their default value. Raw bytes are copied straight
 * into the result, so the stream must hold exactly what BinaryWriterArray's matching Write
 * overload produced. Once a chunk would need a byte offset into the result beyond 2,000,000,000,
 * and so near the int limit, the chunk is routed through a small temporary array that is addressed
 * by element index instead.
 */
namespace irdbProvider.io
{
  using System;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  
  public class BinaryReaderArray : BinaryReader
  {
    /// <summary>
    /// Scratch buffer shared by every read call. Because it is instance state, one reader must not
    /// run two of these methods at the same time.
    /// </summary>
    private byte[] buffer = new byte[100000];
    
    public BinaryReaderArray(Stream input) : base(input) {}
    public BinaryReaderArray(Stream input, Encoding encoding) : base(input, encoding) {}
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public int [] ReadInts(int arraySize, int zeroElements)
    {
      int intSize = 4;
      // The zeroElements extra slots at the end are never read and stay zero. ColumnReader asks
      // for one such slot, which gives the values+1 length that InMemoryColumn uses for its null
      // entry. A negative total throws OverflowException.
      int [] returnArray = new int[arraySize + zeroElements];
      int [] anotherTempArray = null;
      // At 500,000,000 ints the byte offset reaches 2,000,000,000, which is still below
      // int.MaxValue. Up to this point, offsets can be passed straight to Buffer.BlockCopy.
      int maxArraySize = 2000000000 / intSize;
      
      // The temporary array is allocated only when some chunk could land past that limit. It holds
      // one buffer's worth of elements, 25000 ints.
      if(returnArray.Length > maxArraySize)
      {
        anotherTempArray = new int[buffer.Length / intSize];
      }
      
      int bufferSize = buffer.Length;
      
      // Each pass moves at most 25000 ints (100000 bytes). Example: arraySize 60000 reads chunks
      // of 25000, 25000 and 10000 elements. With arraySize 0 the loop is skipped and only the zero
      // slots are returned.
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / intSize )
      {
        int Min = arraySize - baseValue;
        
        if( Min > bufferSize / intSize )
          Min = bufferSize / intSize;
        
        // Read may return fewer bytes than asked, so ReadExactly loops until the chunk is full. A
        // stream that ends first throws EndOfStreamException.
        ReadExactly(buffer.AsSpan(0, Min * intSize));
        
        // A chunk that ends past the limit is first copied into the temporary array. It is then
        // placed by element index with Array.Copy, so no byte offset beyond int range is ever
        // computed.
        if(baseValue + Min > maxArraySize)
        {
          Buffer.BlockCopy(buffer, 0, anotherTempArray, 0, Min * intSize);
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          // Bytes are copied as they lie in memory, so values come out in the platform's native
          // byte order. This matches the BlockCopy that BinaryWriterArray uses to write them.
          Buffer.BlockCopy(buffer, 0, returnArray , baseValue * intSize, Min * intSize);//dst
        }
      }
      return returnArray;
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public short [] ReadShorts(int arraySize, int zeroElements)
    {
      short shortSize = 2;
      short [] returnArray = new short[arraySize + zeroElements];
      short [] anotherTempArray = null;
      // For shorts the limit is 1,000,000,000 elements and each chunk holds 50000. Otherwise the
      // steps are those of ReadInts.
      int maxArraySize = 2000000000 / shortSize;
      
      
      if(returnArray.Length > maxArraySize)
      {
        anotherTempArray = new short[buffer.Length / shortSize];
      }

      int bufferSize = buffer.Length;
      
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / shortSize )
      {
        int Min = arraySize - baseValue;
        
        if( Min > bufferSize / shortSize )
          Min = bufferSize / shortSize;
        
        ReadExactly(buffer.AsSpan(0, Min * shortSize));
        
        if(baseValue + Min > maxArraySize)
        {
          Buffer.BlockCopy(buffer, 0, anotherTempArray, 0, Min * shortSize);
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          Buffer.BlockCopy(buffer, 0, returnArray , baseValue * shortSize, Min * shortSize);//dst
        }
      }
      return returnArray;
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public long [] ReadLongs(int arraySize, int zeroElements)
    {
      int longSize = 8;
      long [] returnArray = new long[arraySize + zeroElements];
      long [] anotherTempArray = null;
      // For longs the limit is 250,000,000 elements and each chunk holds 12500. Otherwise the
      // steps follow ReadInts.
      int maxArraySize = 2000000000 / longSize;
      
      if(returnArray.Length > maxArraySize)
        anotherTempArray = new long[buffer.Length / longSize];
      
      int bufferSize = buffer.Length;
      
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / longSize )
      {
        int Min = arraySize - baseValue;
        
        if( Min > bufferSize / longSize )
          Min = bufferSize / longSize;
        
        ReadExactly(buffer.AsSpan(0, Min * longSize));
        
        if(baseValue + Min > maxArraySize)
        {
          Buffer.BlockCopy(buffer, 0, anotherTempArray, 0, Min * longSize);
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          Buffer.BlockCopy(buffer, 0, returnArray , baseValue * longSize, Min * longSize);//dst
        }
      }
      return returnArray;
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public double [] ReadDoubles(int arraySize, int zeroElements)
    {
      int doubleSize = 8;
      
      double [] returnArray = new double[arraySize + zeroElements];
      double [] anotherTempArray = null;
      // Doubles use the same limits as longs: 250,000,000 elements, 12500 per chunk.
      int maxArraySize = 2000000000 / doubleSize;
      
      if(returnArray.Length > maxArraySize)
        anotherTempArray = new double[buffer.Length / doubleSize];
      
      int bufferSize = buffer.Length;
      
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / doubleSize )
      {
        int Min = arraySize - baseValue;
        
        if( Min > bufferSize / doubleSize )
          Min = bufferSize / doubleSize;
        
        ReadExactly(buffer.AsSpan(0, Min * doubleSize));

        if(baseValue + Min > maxArraySize)
        {
          Buffer.BlockCopy(buffer, 0, anotherTempArray, 0, Min * doubleSize);
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          Buffer.BlockCopy(buffer, 0, returnArray , baseValue * doubleSize, Min * doubleSize);//dst
        }
      }
      return returnArray;
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public float [] ReadFloats(int arraySize, int zeroElements)
    {
      int floatSize = 4;
      float [] returnArray = new float[arraySize + zeroElements];
      float [] anotherTempArray = null;
      // Floats share the int figures: 500,000,000 elements, 25000 per chunk.
      int maxArraySize = 2000000000 / floatSize;
      
      if(returnArray.Length > maxArraySize)
        anotherTempArray = new float[buffer.Length / floatSize];
      
      int bufferSize = buffer.Length;
      
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / floatSize )
      {
        int Min = arraySize - baseValue;
        if( Min > bufferSize / floatSize )
          Min = bufferSize / floatSize;
        
        ReadExactly(buffer.AsSpan(0, Min * floatSize));
        
        if(baseValue + Min > maxArraySize)
        {
          Buffer.BlockCopy(buffer, 0, anotherTempArray, 0, Min * floatSize);
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          Buffer.BlockCopy(buffer, 0, returnArray , baseValue * floatSize, Min * floatSize);//dst
        }
      }
      return returnArray;
    }
    
    // Each decimal is the 16 bytes that BinaryWriter.Write(decimal) gives: lo, mid, hi, flags.
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public decimal [] ReadDecimals(int arraySize, int zeroElements)
    {
      int decimalSize = 16;
      decimal [] returnArray = new decimal[arraySize + zeroElements];
      decimal [] anotherTempArray = null;
      // Buffer.BlockCopy only accepts arrays of primitive types, and decimal is not one. Instead,
      // each 16-byte slice is reinterpreted as four ints and built into a decimal, 6250 values per
      // chunk.
      int maxArraySize = 2000000000 / decimalSize;
      
      if(returnArray.Length > maxArraySize)
        anotherTempArray = new decimal[buffer.Length / decimalSize];
      
      int bufferSize = buffer.Length;
      
      for( int baseValue = 0; baseValue < arraySize; baseValue += bufferSize / decimalSize )
      {
        int Min = arraySize - baseValue;
        
        if( Min > bufferSize / decimalSize )
          Min = bufferSize / decimalSize;
        
        ReadExactly(buffer.AsSpan(0, Min * decimalSize));
        
        if(baseValue + Min > maxArraySize)
        {
          // The decimal(ReadOnlySpan<int>) constructor checks the flags word and throws
          // ArgumentException for a scale or sign pattern it rejects, so corrupt flag bytes fail
          // at this point.
          for(int k = 0; k < Min; k++)
            anotherTempArray[k] = new decimal(MemoryMarshal.Cast<byte, int>(buffer.AsSpan(k * decimalSize, decimalSize)));
          Array.Copy(anotherTempArray, 0, returnArray, baseValue, Min);
        }
        else
        {
          for(int k = 0; k < Min; k++)
            returnArray[baseValue + k] = new decimal(MemoryMarshal.Cast<byte, int>(buffer.AsSpan(k * decimalSize, decimalSize)));
        }
      }
      return returnArray;
    }

    /// <summary>
    /// Returns the offset of the underlying stream, the same measure that
    /// BinaryWriterArray.markColumn records.
    /// </summary>
    public long getPos()
    {
      return BaseStream.Position;
    }
  }
}
