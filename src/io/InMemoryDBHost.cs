/*
 * Holds process-wide settings as writable static fields: file names and extension, program and
 * service names, the default port and two magic numbers. It also defines plain record types for
 * load and compile statistics, and a bit-width helper.
 */
namespace irdbProvider.io
{
  using System;
  
  public class InMemoryDBHost
  {
    /// <summary>
    /// The value is copied from DBConfig.NET_MAGIC_NUM when InMemoryDBHost is first initialized. A
    /// later change to DBConfig does not reach it.
    /// </summary>
    public static UInt16 MAGIC_NUM = DBConfig.NET_MAGIC_NUM;
  }
  
  public class DBConfig
  {
    public static string IniFile = "irdb.ini";
    public static string LogFile = "irdb.log";
    public static string FileExt = ".irdb";
    public static string DatabaseType = "irdb";
    public static string DatabaseFileDesc = "IRDB";
    public static int    DefaultPort = 5060;
    public static string ServiceName = "IRDB Service";
    public static string ServiceNameOS = "irdb_server_v1";
    public static string ImportProg = "irdbImport";
    public static string QueryProg = "IRDB Query";
    public static string LoadProg = "irdbLoad";
    public static string TestProg = "IRDBTest";
    public static string DLLName = "irdb.dll";
    public static string QueryIcon = "";
    public static int  DB_MAGIC_NUM = 1769129472; //IRDB
    public static UInt16 NET_MAGIC_NUM = 26881; //IR  26881
  }

  public class TempDBStats
  {
    public string tableName;
    public CompileStatus compileStatus;
    public long rowsRead;
  }

  public class DBStats
  {
    public string					dbName;
    public LoadStatus				loadStatus;
    public long						estimatedSize;
    public DateTime					loadedTime = new DateTime();
    public long						loadedFileSize;
    public DateTime					loadedFileCreated = new DateTime();
    public long						currentFileSize;
    public DateTime					currentFileCreated = new DateTime();
  }
  
  public static class Util
  {
    /// <summary>
    /// Returns the bit length of n−1, which is the number of bits needed to hold indexes 0 to n−1.
    /// Examples: n=256 gives 8 and n=5 gives 3. For n=1 or any smaller n the result is 0, since n−1
    /// then passes none of the tests.
    /// </summary>
    public static int noBits(int n)
    {
      int total = 0;
      n--;
      // Each step asks whether the remaining value is at least 16, 8, 4 or 2 bits long. If so, it
      // counts those bits and shifts them away. The final step adds one for a single remaining
      // bit.
      if (n >= (1 << 15)) { n >>= (1<<4); total += 1<<4; }
      if (n >= (1 << 7)) { n >>= (1<<3); total += 1<<3; }
      if (n >= (1 << 3)) { n >>= (1<<2); total += 1<<2; }
      if (n >= (1 << 1)) { n >>= (1<<1);  total += 1<<1; }
      if (n >= (1 << 0)) { total += 1; }
      return total;
    }
  }
}
