// Stand-in for the call recorder's "quantify" HTTP service: starts RecorderServer on a loopback
// port with a data folder. Usage: RecorderServer <port> <data folder>
using System;

namespace RecorderServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RecorderServer <port> <data folder>");
                return 1;
            }
            using (var server = new RecorderServer(args[1]))
            {
                server.Start(int.Parse(args[0]));
                Console.WriteLine("Stand-in recorder listening on http://127.0.0.1:{0}/quantify, Ctrl+C stops it", args[0]);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
