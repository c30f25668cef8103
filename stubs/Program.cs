// Stand-in of the HERE services, started by hand: dotnet run --project stubs -- PORT APIKEY [TOKEN_SECONDS]
using System;
using System.Threading;

namespace HereStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: HereStandIn PORT APIKEY [TOKEN_LIFETIME_SECONDS]");
                return 2;
            }

            var lifetime = TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2]) : 3600);
            using var server = new StandInServer(port, args[1], lifetime);
            server.Start();
            Console.WriteLine($"HERE stand-in listening on {server.BaseUrl} (Ctrl+C stops it)");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            return 0;
        }
    }
}
