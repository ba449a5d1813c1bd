using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using oscar;
using oscar.Handling;
using oscar.Protocol;
using OscarServer;
using Xunit;

namespace oscar.Tests
{
    /// <summary>
    /// The stand-in server on 127.0.0.1, port 5190, shared by the job tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Each line gives a name, a password and groups. For example, "sig" gets Friends (id 1)
        /// holding sx1 and sx2 (items 1 and 2) and Work (id 2) holding sx3 (item 3). "prb" and the
        /// status, keep-alive and chat accounts have empty lists.
        /// </summary>
        public Server Server = new Server("127.0.0.1", new[]
        {
            "sig pw Friends:sx1,sx2 Work:sx3",
            "ima pw Friends:imb", "imb pw Friends:ima",
            "pra pw Friends:prb", "prb pw",
            "ssi pw Friends:keep1,keep2",
            "sta pw", "kpa pw", "cha pw", "chb pw",
        });

        public ServerFixture() { Server.Start(); }

        public void Dispose() { Server.Stop(); }
    }

    /// <summary>
    /// One test a job, each with accounts of its own, run through the library's public calls.
    /// </summary>
    public class JobTests : IClassFixture<ServerFixture>
    {
        private readonly Server _server;

        public JobTests(ServerFixture fixture) { _server = fixture.Server; }

        static bool Login(Oscar o, string name, string password)
        {
            Assert.NotNull(o.NewConnect("127.0.0.1", Server.Port, LoginFactory.DefaultServices()));
            // Login runs on a task so that a hang fails the test after 10 s instead of blocking
            // the run.
            Task<bool> login = Task.Run(() => o.Login(name, password));
            Assert.True(login.Wait(10000), "Login did not return");
            return login.Result;
        }

        static Oscar SignOn(string name)
        {
            Oscar o = new Oscar();
            Assert.True(Login(o, name, "pw"));
            return o;
        }

        static void Until(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            bool met;
            // The condition is checked once more than it sleeps, and only its last result is
            // asserted, so it passes if the condition turns true just before the deadline.
            while (!(met = condition()) && DateTime.Now < deadline)
                Thread.Sleep(10);
            Assert.True(met);
        }

        /// <summary>Takes events until one of type T matches.</summary>
        static T WaitFor<T>(Oscar o, Func<T, bool> match) where T : Event
        {
            T found = null;
            Until(() =>
            {
                // Each poll drains every queued event. Non-matching ones are consumed and lost, so
                // a later WaitFor cannot find an event an earlier one skipped.
                for (Event e = o.NextEvent(); e != null; e = o.NextEvent())
                    if (e is T t && match(t))
                    {
                        found = t;
                        return true;
                    }
                return false;
            });
            return found;
        }

        static void WaitForChatNav(Oscar o)
        {
            // Chat navigation counts as ready once the Chat connection exists and has received
            // rate classes. The server sends these to any non-login connection that asks with
            // 0x01/0x06.
            Until(() => o.Chat != null && o.Chat.GetRateClasses().Count > 0);
        }

        static string[] Names(group g)
        {
            return g.buddies.Select(b => b.name).ToArray();
        }

        [Fact]
        public void SignOnLoadsStoredListAndWrongPasswordFails()
        {
            Oscar o = SignOn("sig");

            Assert.Equal(new[] { "Friends", "Work" }, o.Groups.Select(g => g.name));
            Assert.Equal(new[] { "sx1", "sx2" }, Names(o.Groups[0]));
            Assert.Equal("Work", o.GetGroupName(o.Groups[1].id));
            WaitFor<NewGroupEvent>(o, e => e.Name == "Work");
            // The Work group has id 2, so this expects sx3 to be reported in group 2.
            WaitFor<NewBuddyEvent>(o, e => e.Name == "sx3" && e.GroupID == o.Groups[1].id);

            // A wrong password gives false: the server answers with error TLV 8 instead of a
            // cookie.
            Assert.False(Login(new Oscar(), "sig", "wrong"));
        }

        [Fact]
        public void IMsReachTheOtherAccountWithoutHtml()
        {
            Oscar a = SignOn("ima");
            Oscar b = SignOn("imb");
            WaitFor<BuddyOnlineEvent>(a, e => e.Screenname == "imb");

            a.SendIM("imb", "<b>hi</b> there");
            IMMsgEvent got = WaitFor<IMMsgEvent>(b, e => true);
            Assert.Equal("ima", got.sn);
            // The test expects the bold tags to be stripped from the text received.
            Assert.Equal("hi there", got.msg);

            // This sends through IM.SendIM with the BOS connection's own sequence and request ID.
            // The test expects the euro sign, which has no Latin-1 code, to arrive as '?'.
            IM.SendIM("ima", "back 5€", b.MainBos.Sequence, b.MainBos.ReqID, b.MainBos);
            got = WaitFor<IMMsgEvent>(a, e => true);
            Assert.Equal("imb", got.sn);
            Assert.Equal("back 5?", got.msg);
        }

        [Fact]
        public void BuddyComingAndGoingIsSeen()
        {
            Oscar a = SignOn("pra");
            Oscar b = SignOn("prb");
            WaitFor<BuddyOnlineEvent>(a, e => e.Screenname == "prb");

            // When b's connections close, the server's Ended sends 0x03/0x0C to every online
            // account listing prb, which includes pra.
            b.CloseAllConns();
            WaitFor<BuddyOfflineEvent>(a, e => e.Screenname == "prb");
        }

        [Fact]
        public void FlapHeaderSplitAcrossReadsIsStillHandled()
        {
            // Port 0 lets the system choose a free port, read back on the next lines.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Oscar o = new Oscar();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.NotNull(o.NewConnect("127.0.0.1", port, LoginFactory.DefaultServices()));
            using Socket server = listener.AcceptSocket();

            // The body is user info with a name length of 3, then "amy", then four zero bytes for
            // the warning level and the TLV count.
            SNAC s = new SNAC { Service = 0x03, Subtype = 0x0B };
            s.AppByte(3);
            s.AppString("amy");
            s.App32(0);
            FLAP f = new FLAP { Channel = 2 };
            f.AppendSNAC(s);
            byte[] bytes = f.GetFullFLAP();
            // Only the first 3 bytes of the 6-byte FLAP header go first. The rest follows 100 ms
            // later, so the client must join two reads to get one header.
            server.Send(bytes, 0, 3, SocketFlags.None);
            Thread.Sleep(100);
            server.Send(bytes, 3, bytes.Length - 3, SocketFlags.None);

            WaitFor<BuddyOnlineEvent>(o, e => e.Screenname == "amy");
            o.CloseAllConns();
            listener.Stop();
        }

        [Fact]
        public void BuddyListEditsStayLocallyAndAtTheServer()
        {
            Oscar o = SignOn("ssi");
            SSI.SSIEditStart(o);
            // Buddy "newbie" goes into group 1 as item 10, which no fixture item uses.
            SSI.SSIAddBuddy(o, "newbie", 1, 10);
            SSI.SSIEditStop(o);
            Assert.Equal(new[] { "keep1", "keep2", "newbie" }, Names(o.Groups.Single()));
            // A second sign-on of the same account loads its list from the server, showing that
            // the server stored the edit and not just this client.
            Assert.Equal(new[] { "keep1", "keep2", "newbie" }, Names(SignOn("ssi").Groups.Single()));

            // Item 1 in group 1 is keep1, from the fixture's order.
            SSI.SSIRemBuddy(o, "keep1", 1, 1);
            Assert.Equal(new[] { "keep2", "newbie" }, Names(o.Groups.Single()));
            Assert.Equal(new[] { "keep2", "newbie" }, Names(SignOn("ssi").Groups.Single()));
        }

        [Fact]
        public void StatusAndProfileReachTheServer()
        {
            Oscar o = SignOn("sta");
            UserInfo.SetStatus(o, "at lunch");
            UserInfo.SetProfile(o, "<b>about me</b>");

            // Status and profile are sent without waiting for a reply, so the test polls until the
            // server holds both.
            Until(() => _server.StatusOf("sta") != null && _server.ProfileOf("sta") != null);
            Assert.Equal("at lunch", _server.StatusOf("sta"));
            Assert.Equal("<b>about me</b>", _server.ProfileOf("sta"));
        }

        [Fact]
        public void KeepAliveGoesOnEachServiceConnection()
        {
            Oscar o = SignOn("kpa");
            // Waiting for chat navigation ensures two connections of kpa are open, BOS and chat
            // navigation. The login connection has already closed.
            WaitForChatNav(o);

            o.KeepAliveAll();
            Until(() => _server.KeepAlivesOf("kpa") >= 2);
            Thread.Sleep(100);
            // After a 100 ms pause the count must be exactly 2, one keep-alive for each
            // connection, with none extra.
            Assert.Equal(2, _server.KeepAlivesOf("kpa"));
        }

        [Fact]
        public void ChatRoomJoinTalkAndLeave()
        {
            Oscar a = SignOn("cha");
            Oscar b = SignOn("chb");
            WaitForChatNav(a);
            WaitForChatNav(b);

            // The server keys the room as "4-lobby", so both clients end up in one Room.
            a.JoinRoom("lobby", 4);
            WaitFor<ChatEnteredEvent>(a, e => e.sn == "cha" && e.room == "lobby");
            b.JoinRoom("lobby", 4);
            WaitFor<ChatEnteredEvent>(b, e => e.sn == "cha" && e.room == "lobby");
            WaitFor<ChatEnteredEvent>(b, e => e.sn == "chb" && e.room == "lobby");
            WaitFor<ChatEnteredEvent>(a, e => e.sn == "chb" && e.room == "lobby");
            Assert.Equal("lobby", a.ChatList.Single().Roomname);
            Assert.Equal("lobby", b.ChatList.Single().Roomname);

            ChatConn room = a.ChatList[0];
            // The message is built by hand: TLV 5 wraps a TLV 1 text, after an 8-byte cookie of
            // two zero words and channel 3.
            TLV text = new TLV { Type = 1 };
            text.AppString("<i>hello</i> room");
            TLV message = new TLV { Type = 5 };
            message.SetByteArray(text.GetFullTLV(), 0);
            SNAC s = new SNAC { Service = 0x0E, Subtype = 0x05, Flags = 0, ReqID = room.ReqID };
            s.App32(0);
            s.App32(0);
            s.App16(3);
            s.AppendTLV(message);
            FLAP f = new FLAP { Channel = 2, Sequence = room.Sequence };
            f.AppendSNAC(s);
            room.SendFLAP(f);

            foreach (Oscar o in new[] { a, b })
            {
                // The server relays to every occupant, the sender included, so both clients get
                // the message, with its italic tags stripped.
                ChatMsgEvent got = WaitFor<ChatMsgEvent>(o, e => true);
                Assert.Equal(("lobby", "cha", "hello room"), (got.room, got.sn, got.msg));
            }

            a.LeaveChat("lobby");
            Assert.Empty(a.ChatList);
            // The server sends b this notice only from Ended, so it arrives only once a's chat
            // connection has ended.
            WaitFor<ChatLeftEvent>(b, e => e.sn == "cha" && e.room == "lobby");
        }
    }
}
