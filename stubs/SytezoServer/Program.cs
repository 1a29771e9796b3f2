// Stand-in for the Sytezo server: starts SytezoServer on loopback for the given key.
using System;
using System.Threading;

namespace BelbeNo.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int keyAt = Array.IndexOf(args, "--key");
            int portAt = Array.IndexOf(args, "--port");
            if (keyAt < 0 || keyAt + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: SytezoServer --key <40 hex characters> [--port 1244]");
                Environment.Exit(2);
            }
            var server = new SytezoServer(args[keyAt + 1]);
            server.Start(portAt >= 0 ? int.Parse(args[portAt + 1]) : 1244);
            Console.WriteLine("Stand-in Sytezo server listening on localhost:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
