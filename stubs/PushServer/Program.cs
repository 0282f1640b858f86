// Stand-in for the exchange's push server: the console start.
//   dotnet run --project stubs/PushServer -- <port> [settings file]
using System;
using System.IO;
using System.Threading;

namespace PushServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PushServer <port> [settings file]");
                return 2;
            }
            var settingsPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "pushserver.json");
            using (var server = new PushServer(Settings.Load(settingsPath)))
            {
                var port = server.Start(int.Parse(args[0]));
                Console.WriteLine("Push server stand-in listening on 127.0.0.1:{0}", port);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
