// Stand-in for the OSCAR server, there to run and test the library here: reads the arguments
// and starts the Server.
using System;
using System.IO;
using System.Threading;

namespace OscarServer
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: OscarServer <address> [accounts file]");
                return 2;
            }
            string accounts = args.Length > 1 ? args[1] : "stubs/OscarServer/accounts.txt";

            Server server = new Server(args[0], File.ReadAllLines(accounts));
            server.Start();
            Console.WriteLine("listening on {0}:{1}", args[0], Server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
