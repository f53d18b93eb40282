// Stand-in for the GarteVel cloud backend: console host.
// Usage: CloudServer <port> [data folder]   (data folder defaults to ./cloud-data)
using System;
using System.IO;
using System.Threading;

namespace GarteVel.Cloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: CloudServer <port> [data folder]");
                return 2;
            }
            string dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "cloud-data"));
            Directory.CreateDirectory(Path.Combine(dataDir, "knowledge_bases"));

            using (var server = new CloudServer(port, dataDir).Start())
            {
                Console.WriteLine("Cloud stand-in listening on http://127.0.0.1:" + port + "/ (data: " + dataDir + ")");
                Console.WriteLine("Press Enter or Ctrl-C to stop.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // With no console input (run in the background) only Ctrl-C or a kill stops it.
                new Thread(() => { if (Console.In.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
