// Stand-in for the central platform (see README): starts CentralServer on the loopback address given.
using System;
using System.Threading;

namespace CentralStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: CentralStub http://127.0.0.1:PORT/ APP_KEY APP_SECRET");
                return;
            }
            using (var server = new CentralServer(args[0], args[1], args[2], Console.Out))
            {
                server.Start();
                Console.WriteLine("central stand-in listening on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
