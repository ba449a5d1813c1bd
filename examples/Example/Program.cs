/*
 * Runs a console IM client against the server named on the command line. It connects on port 5190
 * with the default services and signs on, exiting with code 2 on missing arguments and code 1 if
 * either step fails. It then prints the stored groups and starts a background thread that prints
 * each event as it arrives. The main thread reads typed lines and sends them as IMs, and closes
 * all connections once reading stops.
 */
using System;
using System.Linq;
using System.Threading;
using oscar;
using oscar.Protocol;

namespace Example
{
    /// <summary>
    /// Signs on, prints the stored buddy list and every event as it comes, and sends each line
    /// typed as "screenname message" as an IM. An empty line or the end of input signs off.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example <server> <screen name> <password>");
                return 2;
            }

            Oscar o = new Oscar();
            // A null result from NewConnect is the only failure checked here, before any login is
            // tried.
            if (o.NewConnect(args[0], 5190, LoginFactory.DefaultServices()) == null)
            {
                Console.WriteLine("Could not connect to {0}.", args[0]);
                return 1;
            }
            if (!o.Login(args[1], args[2]))
            {
                Console.WriteLine("Sign-on failed: wrong screen name or password.");
                return 1;
            }
            Console.WriteLine("Signed on as {0}.", args[1]);

            foreach (group g in o.Groups)
                Console.WriteLine("{0}: {1}", g.name, string.Join(", ", g.buddies.Select(b => b.name)));

            // IsBackground lets the process exit when Main returns, even though PrintEvents never
            // leaves its loop.
            new Thread(() => PrintEvents(o)) { IsBackground = true }.Start();

            string line;
            // The loop ends on an empty line, or when ReadLine gives null at the end of input.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                int space = line.IndexOf(' ');
                // The line is split at its first space, so "bob hi there" sends "hi there" to
                // "bob". A line with no space, or one that starts with a space (space == 0), gets
                // the hint instead.
                if (space > 0)
                    o.SendIM(line.Substring(0, space), line.Substring(space + 1));
                else
                    Console.WriteLine("Type: <screen name> <message>");
            }

            o.CloseAllConns();
            return 0;
        }

        static void PrintEvents(Oscar o)
        {
            while (true)
            {
                Event e = o.NextEvent();
                // A null event means nothing is queued yet, so the thread waits 100 ms and polls
                // again.
                if (e == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                switch (e)
                {
                    case IMMsgEvent m: Console.WriteLine("IM from {0}: {1}", m.sn, m.msg); break;
                    case BuddyOnlineEvent b: Console.WriteLine("{0} is online", b.Screenname); break;
                    case BuddyOfflineEvent b: Console.WriteLine("{0} is offline", b.Screenname); break;
                    case NewGroupEvent g: Console.WriteLine("group {0} ({1})", g.Name, g.GroupID); break;
                    case NewBuddyEvent b: Console.WriteLine("buddy {0} in group {1}", b.Name, b.GroupID); break;
                    case ChatEnteredEvent c: Console.WriteLine("{0} entered {1}", c.sn, c.room); break;
                    case ChatLeftEvent c: Console.WriteLine("{0} left {1}", c.sn, c.room); break;
                    case ChatMsgEvent c: Console.WriteLine("[{0}] {1}: {2}", c.room, c.sn, c.msg); break;
                    // Any event type not matched above is printed by its type alone.
                    default: Console.WriteLine(e.type); break;
                }
            }
        }
    }
}
