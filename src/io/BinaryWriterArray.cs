/*
 * Extends BinaryWriter with the write side of BinaryReaderArray. Each Write overload streams an
 * array, minus endEntriesToSkip trailing elements, through one reusable 100000-byte buffer in
 * chunks. It uses the same 2,000,000,000-byte offset limit and temporary-array detour as the
 * reader. It can also record the stream position at which each table column starts. Recording is
 * off until trackColumnStarts is called, and markColumn then captures the position at the moment
 * it is called, so it belongs just before that column's data is written.
 */
namespace irdbProvider.io
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  
  public class BinaryWriterArray : BinaryWriter
  {
    /// <summary>
    /// Scratch buffer that is filled and written out once per chunk. Each chunk is written before
    /// the next one overwrites it. Because this is instance state, one writer must not run two of
    /// these calls at the same time.
    /// </summary>
    private byte[] buffer = new byte[100000];
    /// <summary>
    /// Stays null until trackColumnStarts is called. Keys are the table and column names joined by
    /// "$$$$", compared case-insensitively, and each maps to the stream offset where that column
    /// began.
    /// </summary>
    public Dictionary<string, long> columnStarts;
    
    public BinaryWriterArray(Stream output) : base(output) {}
    public BinaryWriterArray(Stream output, Encoding encoding) : base(output, encoding) {}
    
    public void trackColumnStarts()
    {
      // Calling this again keeps the existing entries rather than starting over.
      if(columnStarts == null)
      {
        columnStarts = new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
      }
    }
    
    public void markColumn(string tableName, string columnName)
    {
      if(columnStarts != null)
      {
        string key = tableName + "$$$$" + columnName;
        // Only the first mark for a key is kept. Marking the same column twice, or again with
        // different casing, leaves the original offset in place.
        if(!columnStarts.ContainsKey(key))
        {
          columnStarts.Add(key,BaseStream.Position);
        }
      }
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public void Write(int [] numbers, int endEntriesToSkip)
    {
      int intSize = 4;
      // Only the first Length elements are written. The skipped tail corresponds to the
      // zeroElements slots that BinaryReaderArray re-creates on load. If endEntriesToSkip exceeds
      // the array length, Length is negative and nothing is written.
      int Length = numbers.Length - endEntriesToSkip;
      int [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      int maxArraySize = 2000000000 / intSize;
      
      // The test uses the full array length, so the temporary array exists whenever any chunk
      // might cross 500,000,000 ints.
      if(numbers.Length > maxArraySize)
        anotherTempArray = new int[buffer.Length / intSize];
      
      // Example: 25001 ints with endEntriesToSkip 1 produce a single chunk of 25000 elements, or
      // 100000 bytes.
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / intSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / intSize )
          Min = bufferSize / intSize;
        
        // Past the limit, elements are first copied by index into the temporary array. This way no
        // byte offset beyond int range is passed to Buffer.BlockCopy.
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          Buffer.BlockCopy(anotherTempArray, 0, buffer, 0, Min * intSize);
        }
        else
        {
          Buffer.BlockCopy(numbers, baseValue * intSize, buffer, 0, Min * intSize);
        }
        
        // This resolves to BinaryWriter.Write(byte[], int, int), which sends only the filled part
        // of the buffer.
        Write(buffer, 0, Min * intSize);
      }
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public void Write(long [] numbers, int endEntriesToSkip)
    {
      int longSize = 8;
      int Length = numbers.Length - endEntriesToSkip;
      long [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      // For longs the limit is 250,000,000 elements and each chunk holds 12500. The steps follow
      // the int overload.
      int maxArraySize = 2000000000 / longSize;
      
      if(numbers.Length > maxArraySize)
        anotherTempArray = new long[buffer.Length / longSize];
      
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / longSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / longSize )
          Min = bufferSize / longSize;
        
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          Buffer.BlockCopy(anotherTempArray, 0, buffer, 0, Min * longSize);
        }
        else
        {
          Buffer.BlockCopy(numbers, baseValue * longSize, buffer, 0, Min * longSize);
        }
        
        Write(buffer, 0, Min * longSize);
      }
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public void Write(short [] numbers, int endEntriesToSkip)
    {
      int shortSize = 2;
      int Length = numbers.Length - endEntriesToSkip;
      short [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      // For shorts the limit is 1,000,000,000 elements and each chunk holds 50000.
      int maxArraySize = 2000000000 / shortSize;
      
      if(numbers.Length > maxArraySize)
        anotherTempArray = new short[buffer.Length / shortSize];
      
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / shortSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / shortSize )
          Min = bufferSize / shortSize;
        
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          Buffer.BlockCopy(anotherTempArray, 0, buffer, 0, Min * shortSize);
        }
        else
        {
          Buffer.BlockCopy(numbers, baseValue * shortSize, buffer, 0, Min * shortSize);
        }
        
        Write(buffer, 0, Min * shortSize);
      }
    }
    
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public void Write(float [] numbers, int endEntriesToSkip)
    {
      int floatSize = 4;
      int Length = numbers.Length - endEntriesToSkip;
      float [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      // Floats share the int figures: 500,000,000 elements, 25000 per chunk.
      int maxArraySize = 2000000000 / floatSize;
      
      if(numbers.Length > maxArraySize)
        anotherTempArray = new float[buffer.Length / floatSize];
      
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / floatSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / floatSize )
          Min = bufferSize / floatSize;
        
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          Buffer.BlockCopy(anotherTempArray, 0, buffer, 0, Min * floatSize);
        }
        else
        {
          Buffer.BlockCopy(numbers, baseValue * floatSize, buffer, 0, Min * floatSize);
        }
        
        Write(buffer, 0, Min * floatSize);
      }
    }
    
    public void Write(double [] numbers, int endEntriesToSkip)
    {
      int doubleSize = 8;
      int Length = numbers.Length - endEntriesToSkip;
      double [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      // Doubles use the long figures: 250,000,000 elements, 12500 per chunk.
      int maxArraySize = 2000000000 / doubleSize;
      if(numbers.Length > maxArraySize)
        anotherTempArray = new double[buffer.Length / doubleSize];
      
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / doubleSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / doubleSize )
          Min = bufferSize / doubleSize;
        
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          Buffer.BlockCopy(anotherTempArray, 0, buffer, 0, Min * doubleSize);
        }
        else
        {
          Buffer.BlockCopy(numbers, baseValue * doubleSize, buffer, 0, Min * doubleSize);
        }
        
        Write(buffer, 0, Min * doubleSize);
      }
    }
    
    // Each decimal is the 16 bytes that BinaryWriter.Write(decimal) gives: lo, mid, hi, flags.
    //SUPPORTS UP TO 2 BILLION ELEMENTS IN ARRAYS
    public void Write(decimal [] numbers, int endEntriesToSkip)
    {
      int decimalSize = 16;
      int Length = numbers.Length - endEntriesToSkip;
      decimal [] anotherTempArray = null;
      int bufferSize = buffer.Length;
      // Buffer.BlockCopy cannot take decimal, which is not a primitive type. Instead,
      // decimal.GetBits splits each value into four ints and writes them straight into that
      // value's 16-byte slot in the buffer, 6250 values per chunk.
      int maxArraySize = 2000000000 / decimalSize;
      
      if(numbers.Length > maxArraySize)
        anotherTempArray = new decimal[buffer.Length / decimalSize];
      
      for( int baseValue = 0; baseValue < Length; baseValue += bufferSize / decimalSize )
      {
        int Min = Length - baseValue;
        
        if( Min > bufferSize / decimalSize )
          Min = bufferSize / decimalSize;
        
        if(baseValue + Min > maxArraySize)
        {
          Array.Copy(numbers, baseValue, anotherTempArray, 0, Min);
          // Each value is encoded on its own here, just as in the other branch; this branch only
          // reads from the temporary copy instead of the source array.
          for(int k = 0; k < Min; k++)
            decimal.GetBits(anotherTempArray[k], MemoryMarshal.Cast<byte, int>(buffer.AsSpan(k * decimalSize, decimalSize)));
        }
        else
        {
          for(int k = 0; k < Min; k++)
            decimal.GetBits(numbers[baseValue + k], MemoryMarshal.Cast<byte, int>(buffer.AsSpan(k * decimalSize, decimalSize)));
        }
        
        Write(buffer, 0, Min * decimalSize);
      }
    }
  }
}
