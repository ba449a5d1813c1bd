// Stand-in for the OSCAR server, there to run and test the library here: one port serves the
// login, BOS, chat navigation and chat room services, told apart by the cookie a connection
// opens with. Accounts and their stored buddy lists live in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OscarServer
{
    public class Account
    {
        public string Name, Password, Status, Profile;
        public int KeepAlives;
        public List<Group> Groups = new List<Group>();
    }

    public class Group
    {
        public string Name;
        public int Id;
        public List<Buddy> Buddies = new List<Buddy>();
    }

    public class Buddy
    {
        public string Name;
        public int Id;
    }

    public enum Kind { None, Login, Bos, ChatNav, Chat }

    public class Room
    {
        public string Name;
        public List<Client> Occupants = new List<Client>();
    }

    /// <summary>What a cookie opens: a service for an account, and for chat its room.</summary>
    public class Ticket
    {
        public Kind Kind;
        public Account Account;
        public Room Room;
    }

    /// <summary>One connection; writes are serialized and each FLAP goes out in one Send.</summary>
    public class Client
    {
        public readonly Socket Socket;
        public Kind Kind;
        public Account Account;
        public Room Room;
        public string Key;
        public bool Ready;
        private ushort _sequence;
        private readonly object _writeLock = new object();

        public Client(Socket socket) { Socket = socket; }

        public void Send(int channel, byte[] body)
        {
            lock (_writeLock)
            {
                byte[] flap = new Writer().U8(0x2A).U8(channel).U16(_sequence++).U16(body.Length).Raw(body).ToArray();
                try { Socket.Send(flap); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        public void SendSnac(int family, int subtype, Writer body)
        {
            // This stub always sends the SNAC flags and request ID as zero, whereas the real OSCAR
            // service echoes in its reply the request ID of the SNAC it answers.
            Send(2, new Writer().U16(family).U16(subtype).U16(0).U32(0).Raw(body.ToArray()).ToArray());
        }

        /// <summary>Returns the next FLAP's body, or null when the connection has ended.</summary>
        public byte[] Receive(out int channel)
        {
            channel = 0;
            byte[] header = ReadExactly(6);
            if (header == null || header[0] != 0x2A)
                return null;
            channel = header[1];
            return ReadExactly(header[4] << 8 | header[5]);
        }

        private byte[] ReadExactly(int n)
        {
            byte[] buffer = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = Socket.Receive(buffer, got, n - got, SocketFlags.None);
                if (r <= 0)
                    return null;
                got += r;
            }
            return buffer;
        }
    }

    public class Server
    {
        public const int Port = 5190;
        private const string Agent = "AOL Instant Messenger (SM)";

        private readonly string _address;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly object _sync = new object();
        private TcpListener _listener;

        /// <summary>
        /// Each line: screen name, password, then Group:buddy,buddy ... Group and item IDs are
        /// given in order. Blank lines and lines starting with # are skipped.
        /// </summary>
        public Server(string address, IEnumerable<string> accountLines)
        {
            _address = address;
            foreach (string line in accountLines)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#"))
                    continue;
                Account a = new Account { Name = words[0], Password = words[1] };
                int itemId = 1;
                foreach (string word in words.Skip(2))
                {
                    string[] parts = word.Split(':');
                    Group g = new Group { Name = parts[0], Id = a.Groups.Count + 1 };
                    foreach (string name in parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                        g.Buddies.Add(new Buddy { Name = name, Id = itemId++ });
                    a.Groups.Add(g);
                }
                _accounts[a.Name] = a;
            }
        }

        public string StatusOf(string name) { lock (_sync) return _accounts[name].Status; }
        public string ProfileOf(string name) { lock (_sync) return _accounts[name].Profile; }
        public int KeepAlivesOf(string name) { lock (_sync) return _accounts[name].KeepAlives; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Parse(_address), Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_sync)
                foreach (Client c in _clients)
                    c.Socket.Close();
        }

        private static void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try { socket = _listener.AcceptSocket(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                Client c = new Client(socket);
                lock (_sync)
                    _clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Client c)
        {
            try
            {
                c.Send(1, new byte[] { 0, 0, 0, 1 });
                while (true)
                {
                    byte[] body = c.Receive(out int channel);
                    if (body == null || !Handle(c, channel, body))
                        break;
                }
            }
            catch (Exception e)
            {
                Log("connection dropped: {0}", e.Message);
            }
            finally
            {
                Ended(c);
                c.Socket.Close();
            }
        }

        /// <summary>Handles one FLAP; false ends the connection.</summary>
        private bool Handle(Client c, int channel, byte[] body)
        {
            if (channel == 1)
                return Open(c, body);
            if (channel == 4)
                return false;
            if (channel == 5)
            {
                if (c.Account != null)
                {
                    lock (_sync)
                        c.Account.KeepAlives++;
                    Log("keep-alive from {0}", c.Account.Name);
                }
                return true;
            }
            if (channel != 2 || body.Length < 10)
                return true;

            Reader r = new Reader(body, 10);
            int snac = body[0] << 24 | body[1] << 16 | body[2] << 8 | body[3];
            if (snac == 0x00010006 && c.Kind != Kind.Login)
            {
                SendRateLimits(c);
                return true;
            }
            switch (c.Kind)
            {
                case Kind.Login: return HandleLogin(c, snac, r);
                case Kind.Bos: HandleBos(c, snac, r); break;
                case Kind.ChatNav: if (snac == 0x000D0008) CreateRoom(c, r); break;
                case Kind.Chat: HandleChat(c, snac, r); break;
            }
            return true;
        }

        /// <summary>The client's channel-1 FLAP: with a cookie it opens a service, else login.</summary>
        private bool Open(Client c, byte[] body)
        {
            Dictionary<int, byte[]> tlvs = new Reader(body, 4).Tlvs();
            if (!tlvs.TryGetValue(6, out byte[] cookie))
            {
                c.Kind = Kind.Login;
                return true;
            }
            Ticket t;
            lock (_sync)
            {
                if (!_tickets.Remove(Encoding.Latin1.GetString(cookie), out t))
                    return false;
            }
            c.Kind = t.Kind;
            c.Account = t.Account;
            c.Room = t.Room;

            int[] families = t.Kind == Kind.Bos ? new[] { 1, 2, 3, 4, 9, 0x13 }
                : t.Kind == Kind.ChatNav ? new[] { 1, 0x0D } : new[] { 1, 0x0E };
            Writer w = new Writer();
            foreach (int f in families)
                w.U16(f);
            c.SendSnac(1, 3, w);
            return true;
        }

        private string NewTicket(Kind kind, Account account, Room room)
        {
            string cookie = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            lock (_sync)
                _tickets[cookie] = new Ticket { Kind = kind, Account = account, Room = room };
            return cookie;
        }

        private void SendRateLimits(Client c)
        {
            // Only one rate class with fixed values is sent, and no list of which SNACs belong to
            // it. The real service sends several classes and maps SNACs to them.
            Writer w = new Writer().U16(1).U16(1);
            foreach (uint level in new uint[] { 80, 2500, 2000, 1500, 800, 6000, 6000, 0 })
                w.U32(level);
            c.SendSnac(1, 7, w.U8(0));
        }

        private bool HandleLogin(Client c, int snac, Reader r)
        {
            if (snac == 0x00170006)
            {
                c.Key = RandomNumberGenerator.GetInt32(1000000000).ToString("D10");
                c.SendSnac(0x17, 7, new Writer().U16(c.Key.Length).Str(c.Key));
                return true;
            }
            if (snac != 0x00170002)
                return true;

            Dictionary<int, byte[]> tlvs = r.Tlvs();
            string name = Encoding.Latin1.GetString(tlvs[1]);
            Account a;
            lock (_sync)
                _accounts.TryGetValue(name, out a);
            Writer reply = new Writer().Tlv(1, name);
            if (a != null && c.Key != null && tlvs.TryGetValue(0x25, out byte[] hash) && hash.SequenceEqual(Hash(c.Key, a.Password)))
            {
                reply.Tlv(5, _address + ":" + Port).Tlv(6, NewTicket(Kind.Bos, a, null));
                Log("login of {0} accepted", name);
            }
            else
            {
                reply.Tlv(8, new Writer().U16(5).ToArray());
                Log("failed sign-on of {0}", name);
            }
            c.SendSnac(0x17, 3, reply);
            c.Socket.Shutdown(SocketShutdown.Both);
            return false;
        }

        /// <summary>MD5 of the key, then MD5 of the password, then the agent string.</summary>
        private static byte[] Hash(string key, string password)
        {
            byte[] input = Encoding.Latin1.GetBytes(key)
                .Concat(MD5.HashData(Encoding.ASCII.GetBytes(password)))
                .Concat(Encoding.ASCII.GetBytes(Agent)).ToArray();
            return MD5.HashData(input);
        }

        private static Writer Info(string name)
        {
            // User info here holds only the name, a zero warning level and a zero TLV count. The
            // real service adds TLVs such as the user class and sign-on time.
            return new Writer().U8(name.Length).Str(name).U16(0).U16(0);
        }

        private static bool Lists(Account watcher, string name)
        {
            return watcher.Groups.Any(g => g.Buddies.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        private IEnumerable<Client> Online()
        {
            return _clients.Where(x => x.Kind == Kind.Bos && x.Ready).ToList();
        }

        private void HandleBos(Client c, int snac, Reader r)
        {
            switch (snac)
            {
                case 0x00010002: SignOn(c); break;
                case 0x00130004: SendList(c); break;
                case 0x00040006: RelayIM(c, r); break;
                case 0x00010004: ServiceRequest(c, r); break;
                case 0x00130008:
                case 0x00130009:
                case 0x0013000A: EditList(c, snac & 0xFFFF, r); break;
                case 0x0001001E: SetStatus(c, r); break;
                case 0x00020004:
                    string profile = Encoding.Latin1.GetString(r.Tlvs()[2]);
                    lock (_sync)
                        c.Account.Profile = profile;
                    Log("profile of {0} set: {1}", c.Account.Name, profile);
                    break;
            }
        }

        private void SignOn(Client c)
        {
            string name = c.Account.Name;
            lock (_sync)
            {
                c.Ready = true;
                Log("sign-on of {0}", name);
                foreach (Client w in Online())
                    if (w != c && Lists(w.Account, name))
                        w.SendSnac(3, 0x0B, Info(name));
                foreach (Account b in Online().Select(x => x.Account).Distinct())
                    if (b != c.Account && Lists(c.Account, b.Name))
                        c.SendSnac(3, 0x0B, Info(b.Name));
            }
        }

        /// <summary>The root group, then each group followed by its buddies.</summary>
        private void SendList(Client c)
        {
            Writer items = new Writer();
            int count = 0;
            lock (_sync)
            {
                List<Group> groups = c.Account.Groups;
                AppItem(items, "", 0, 0, 1, IdList(groups.Select(g => g.Id)));
                count++;
                foreach (Group g in groups)
                {
                    AppItem(items, g.Name, g.Id, 0, 1, IdList(g.Buddies.Select(b => b.Id)));
                    count++;
                    foreach (Buddy b in g.Buddies)
                    {
                        AppItem(items, b.Name, g.Id, b.Id, 0, new byte[0]);
                        count++;
                    }
                }
            }
            c.SendSnac(0x13, 6, new Writer().U8(0).U16(count).Raw(items.ToArray()).U32((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        }

        private static byte[] IdList(IEnumerable<int> ids)
        {
            Writer w = new Writer();
            foreach (int id in ids)
                w.U16(id);
            return new Writer().Tlv(0xC8, w.ToArray()).ToArray();
        }

        private static void AppItem(Writer w, string name, int group, int item, int type, byte[] extra)
        {
            w.U16(name.Length).Str(name).U16(group).U16(item).U16(type).U16(extra.Length).Raw(extra);
        }

        /// <summary>0x13/0x08 adds, 0x09 updates and 0x0A deletes items, laid out as in 0x13/0x06.</summary>
        private void EditList(Client c, int subtype, Reader r)
        {
            Writer ack = new Writer();
            while (r.More)
            {
                string name = r.Str(r.U16());
                int groupId = r.U16(), itemId = r.U16(), type = r.U16();
                r.Bytes(r.U16());
                lock (_sync)
                {
                    List<Group> groups = c.Account.Groups;
                    Group g = groups.Find(x => x.Id == groupId);
                    if (type == 1 && groupId != 0)
                    {
                        if (subtype == 8 && g == null)
                            groups.Add(new Group { Name = name, Id = groupId });
                        else if (subtype == 9 && g != null)
                            g.Name = name;
                        else if (subtype == 0x0A)
                            groups.Remove(g);
                    }
                    else if (type == 0 && g != null)
                    {
                        Buddy b = g.Buddies.Find(x => x.Id == itemId);
                        if (subtype == 8 && b == null)
                            g.Buddies.Add(new Buddy { Name = name, Id = itemId });
                        else if (subtype == 9 && b != null)
                            b.Name = name;
                        else if (subtype == 0x0A)
                            g.Buddies.Remove(b);
                    }
                }
                Log("buddy-list edit 0x{0:x2} by {1}: {2} (group {3}, item {4}, type {5})", subtype, c.Account.Name, name, groupId, itemId, type);
                // Every item is acknowledged with code 0, whether or not it was found or changed.
                // The real service reports failures, such as a missing item, with nonzero codes.
                ack.U16(0);
            }
            c.SendSnac(0x13, 0x0E, ack);
        }

        /// <summary>TLV 0x1D holds items; item type 2 holds the status text.</summary>
        private void SetStatus(Client c, Reader r)
        {
            Reader items = new Reader(r.Tlvs()[0x1D]);
            while (items.More)
            {
                int type = items.U16();
                items.U8();
                Reader data = new Reader(items.Bytes(items.U8()));
                if (type != 2)
                    continue;
                string status = data.Str(data.U16());
                lock (_sync)
                    c.Account.Status = status;
                Log("status of {0} set: {1}", c.Account.Name, status);
            }
        }

        private void RelayIM(Client c, Reader r)
        {
            byte[] cookie = r.Bytes(8);
            int channel = r.U16();
            string to = r.Str(r.U8());
            byte[] message = r.Tlvs()[2];
            List<Client> targets;
            lock (_sync)
                targets = Online().Where(x => string.Equals(x.Account.Name, to, StringComparison.OrdinalIgnoreCase)).ToList();
            if (targets.Count == 0)
            {
                // An IM to an account that is not online is dropped without any reply, unlike the
                // real service, which answers with an error SNAC.
                Log("IM from {0} to {1} dropped: not online", c.Account.Name, to);
                return;
            }
            Writer w = new Writer().Raw(cookie).U16(channel).Raw(Info(c.Account.Name).ToArray()).Tlv(2, message);
            foreach (Client t in targets)
                t.SendSnac(4, 7, w);
            Log("IM from {0} to {1} relayed", c.Account.Name, to);
        }

        /// <summary>0x01/0x04: family 0x0D opens chat navigation, 0x0E a room named by TLV 1.</summary>
        private void ServiceRequest(Client c, Reader r)
        {
            int family = r.U16();
            Room room = null;
            if (family == 0x0E)
            {
                Reader t = new Reader(r.Tlvs()[1]);
                t.U16();
                string roomCookie = t.Str(t.U8());
                lock (_sync)
                    _rooms.TryGetValue(roomCookie, out room);
                if (room == null)
                {
                    Log("{0} asked for unknown room {1}", c.Account.Name, roomCookie);
                    return;
                }
            }
            else if (family != 0x0D)
                return;

            string cookie = NewTicket(family == 0x0D ? Kind.ChatNav : Kind.Chat, c.Account, room);
            c.SendSnac(1, 5, new Writer().Tlv(0x0D, new Writer().U16(family).ToArray())
                .Tlv(5, _address + ":" + Port).Tlv(6, cookie));
        }

        /// <summary>0x0D/0x08: creates the room named by TLV 0xD3, or finds it again.</summary>
        private void CreateRoom(Client c, Reader r)
        {
            int exchange = r.U16();
            r.Str(r.U8());
            int instance = r.U16();
            int detail = r.U8();
            r.U16();
            string name = Encoding.Latin1.GetString(r.Tlvs()[0xD3]);
            string cookie = exchange + "-" + name;
            lock (_sync)
                if (!_rooms.ContainsKey(cookie))
                    _rooms[cookie] = new Room { Name = name };
            Writer info = new Writer().U16(exchange).U8(cookie.Length).Str(cookie).U16(instance).U8(detail);
            c.SendSnac(0x0D, 9, new Writer().Tlv(4, info.ToArray()));
        }

        private void HandleChat(Client c, int snac, Reader r)
        {
            Room room = c.Room;
            if (snac == 0x00010002)
            {
                lock (_sync)
                {
                    room.Occupants.Add(c);
                    Log("{0} joined room {1}", c.Account.Name, room.Name);
                    c.SendSnac(0x0E, 0x30, new Writer().Str(room.Name));
                    Writer all = new Writer();
                    foreach (Client o in room.Occupants)
                        all.Raw(Info(o.Account.Name).ToArray());
                    c.SendSnac(0x0E, 3, all);
                    foreach (Client o in room.Occupants)
                        if (o != c)
                            o.SendSnac(0x0E, 3, Info(c.Account.Name));
                }
            }
            else if (snac == 0x000E0005)
            {
                byte[] cookie = r.Bytes(8);
                int channel = r.U16();
                byte[] message = r.Tlvs()[5];
                Writer w = new Writer().Raw(cookie).U16(channel).Tlv(3, Info(c.Account.Name).ToArray())
                    .Tlv(1, new byte[0]).Tlv(5, message);
                lock (_sync)
                    foreach (Client o in room.Occupants)
                        o.SendSnac(0x0E, 6, w);
                new Reader(message).Tlvs().TryGetValue(1, out byte[] text);
                Log("chat message in {0} from {1}: {2}", room.Name, c.Account.Name, Encoding.Latin1.GetString(text ?? new byte[0]));
            }
        }

        /// <summary>Tells the others that a BOS or chat connection has ended.</summary>
        private void Ended(Client c)
        {
            lock (_sync)
            {
                _clients.Remove(c);
                if (c.Kind == Kind.Bos && c.Ready)
                {
                    Log("sign-off of {0}", c.Account.Name);
                    foreach (Client w in Online())
                        if (Lists(w.Account, c.Account.Name))
                            w.SendSnac(3, 0x0C, Info(c.Account.Name));
                }
                if (c.Kind == Kind.Chat && c.Room.Occupants.Remove(c))
                {
                    Log("{0} left room {1}", c.Account.Name, c.Room.Name);
                    foreach (Client o in c.Room.Occupants)
                        o.SendSnac(0x0E, 4, Info(c.Account.Name));
                }
            }
        }
    }
}
