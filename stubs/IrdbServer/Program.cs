// Stand-in for the IRDB server (see ../../README.md): the console program that starts it.
using System;
using System.IO;
using System.Threading;
using irdbProvider.io;

namespace IrdbStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = DBConfig.DefaultPort;
            string data = Path.Combine("stubs", "data");
            string username = "default";
            string password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--username": username = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                }
            }
            if (password == null)
            {
                Console.Error.WriteLine("usage: IrdbServer --password <pwd> [--port <port>] [--data <folder>] [--username <name>]");
                return 2;
            }
            new IrdbServer(data, username, password).Start(port);
            Console.WriteLine("IRDB stand-in listening on 127.0.0.1:" + port + ", databases in " + Path.GetFullPath(data) + "; Ctrl+C ends it.");
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
