namespace irdbProvider.io
{
  using System;

  /// <summary>
  /// Wraps a byte[] with value equality, a hash and a byte-wise ordering, so binary values can be
  /// used as dictionary keys and sorted.
  /// </summary>
  public class ByteArray : IComparable<ByteArray>, IEquatable<ByteArray>
  {
    public byte[] bytes;
    
    public ByteArray()
    {
      this.bytes = null;
    }
    
    public ByteArray(byte[] bytes)
    {
      this.bytes = bytes;
    }
    
    public bool Equals(ByteArray that)
    {
      // A null argument is never equal
      if (object.ReferenceEquals(that, null)) { return false; }
      
      // grab a copy of the byte array from the passed in object to that, for comparison
      byte[] thatBytes = that.bytes;
      
      // if our byte array is null and the thatBytes is null then we are good to go, no bits to compare therefore its the same
      if (bytes == null && thatBytes == null) { return true; }
      if ((bytes == null && thatBytes != null) || (bytes != null && thatBytes == null )) { return false; }
      
      // arrays of different lengths are never equal
      if (bytes.Length != thatBytes.Length) { return false; }
      
      // We have bits to compare in the bytes collection, lets make sure they have the same
      for (int i = 0; i < bytes.Length; i++)
      {
        if (bytes[i] != thatBytes[i]) { return false; }
      }
      
      // if we get to this point we have matching bits in bytes against that.bytes
      return true;
    }
    
    public int CompareTo(ByteArray other)
    {
      // With a null argument, returns 0 when this instance's bytes are null and 1 otherwise.
      if (other == null)
      {
        if (this.bytes == null ) { return 0; }
        return 1;
      }
      
      // grab the byte array for easier comparison
      byte[] otherBytes = other.bytes;
      
      // A null byte array sorts after any non-null one, and two null byte arrays are equal.
      if (this.bytes == null)
      {
        if (otherBytes == null)
        {
          return 0;
        }
        else
        {
          return 1;
        }
      }
      
      if (otherBytes == null)
      {
        return -1;
      }
      
      // now we are going to do a bit by bit scan to see which is greater
      for (int i = Math.Min(this.bytes.Length, otherBytes.Length), x = 0; x < i; x++)
      {
        if (this.bytes[x] < otherBytes[x])
        {
          return -1; //If the bits are lower then we are less than the other guys
        }
        
        if (this.bytes[x] > otherBytes[x])
        {
          return 1; //Only if the current byte is larger than the other bytes
        }
      }
      
      // if we make it this far then the left edges are the same lets now check to see if they are really equal or if its just a function of length
      if (this.bytes.Length == otherBytes.Length)
      {
        return 0; //Strings are equal, we've checked all characters.
      }
      else
      {
        if (this.bytes.Length < otherBytes.Length) {
          return -1; //I am a subset of another so I should be less than regardless of the character value, Test: A, AGGIE (vs) A, #
        }
        else
        {
          return 1; // Always greater
        }
      }
    }
    
    /// <summary>
    /// Reference-null checks come first, because calling Equals on a null lhs would throw.
    /// </summary>
    public static bool operator ==(ByteArray lhs, ByteArray rhs)
    {
      if (object.ReferenceEquals(lhs, null))
      {
        if (object.ReferenceEquals(rhs, null))
        {
          return true;
        }
        return false;
      }
      return lhs.Equals(rhs);
    }
    
    public static bool operator !=(ByteArray lhs, ByteArray rhs)
    {
      return !(lhs ==  rhs);
    }
    
    /// <summary>
    /// Consistent with Equals: equal contents give equal hashes. Overflow simply wraps, since the
    /// project default is unchecked.
    /// </summary>
    public override int GetHashCode()
    {
      if (bytes == null) { return 0; }
      int hash = 17;
      foreach (byte b in bytes)
        hash = hash * 31 + b;
      return hash;
    }
  }

  public class InMemoryDatabase
  {
    /// <summary>
    /// Columns with fewer distinct values than this store their row codes as bytes, and value 255
    /// is left free for the null code.
    /// </summary>
    public  const int BYTE_CUTOFF = 255;
    /// <summary>
    /// Up to this many distinct values, row codes are ushorts. Above it they are ints.
    /// </summary>
    public  const int USHORT_CUTOFF = 65535;
    public static int IO_BUFFER_SIZE = 100064;
    public static bool TRIM_COLUMN_NAMES_WHEN_IMPORTING = true;
  }
  
  public class IRDBPendingLoadException : System.Exception{
     public IRDBPendingLoadException( ) : base() {}
  }
}
