/*
 * Runs the cloud stand-in on its own: dotnet run --project stubs -- [port] [data folder]
 */
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;
    using System.Threading;

    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            var port = args.Length > 0 ? Int32.Parse(args[0]) : 8790;
            var directory = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "zalbevan-cloud");
            using var server = new CloudServer(directory, port);
            server.Start();
            Console.WriteLine($"Cloud stand-in on {server.BaseUrl}, data in {server.DataDirectory}; Ctrl+C stops it.");
            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
