using System;
using System.IO;
using IrdbStandIn;
using Xunit;

namespace irdbProvider.Tests
{
    /// <summary>
    /// The stand-in server, started in-process on a free port over a copy of stubs/data.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Password = "test-pwd";
        public readonly string DataFolder;
        public readonly int Port;

        public ServerFixture()
        {
            // A new GUID per fixture keeps separate runs from sharing or overwriting each other's
            // data.
            DataFolder = Path.Combine(Path.GetTempPath(), "irdb-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(DataFolder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Start(0) returns the port in use, which tests read through Port or ConnectionString.
            Port = new IrdbServer(DataFolder, "default", Password).Start(0);
        }

        public string ConnectionString(string more)
        {
            // The string ends with a semicolon before more, so callers pass extra key=value pairs
            // without a leading separator.
            return "host=127.0.0.1;port=" + Port + ";pwd=" + Password + ";" + more;
        }

        public void Dispose()
        {
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// All tests in the "server" collection share one fixture instance, so the copy and start
    /// happen once.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
