// Stand-in for SQL Server: the console start.
//   dotnet run --project stubs/SqlServer -- <port> <database file> <schema file>
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file> <schema file>");
                return 2;
            }
            using (var database = new Database(args[1], args[2]))
            using (var server = new TdsServer(database))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", server.Start(int.Parse(args[0])), args[1]);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
