using System;
using System.Collections.Generic;
using System.Linq;
using oscar.Protocol;
using System.Net.Sockets;

namespace oscar
{
    /// <summary>
    /// Creates and handles multiple instances of Connections
    /// </summary>
    public class Oscar
    {
        /// <summary>
        /// Slots are filled in order by NewConnect; slot 0 serves login and slot 1 is the main BOS.
        /// </summary>
        private Conn[] _conn = new Conn[10]; // Capable of having 10 OSCAR connections.
        private List<ChatConn> _chatList = new List<ChatConn>();
        private int _numConns;
        public static String clientName = "OscarC#";
        public static String clientVersion = "1.0.0";

        private Queue<Event> eventQ = new Queue<Event>();
        private List<group> _groups = new List<group>();

        private String _screenname, _password;
        private int _login_seq;

        private Conn _chat;

        /// <summary>
        /// Return the list of groups
        /// </summary>
        public List<group> Groups
        {
            get { return _groups; }
        }

        /// <summary>
        /// Returns a group name from its ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetGroupName(ushort id)
        {
            foreach (group g in _groups)
            {
                if (g.id == id)
                    return g.name;
            }
            // An unknown ID yields an empty string, not null.
            return "";
        }

        /// <summary>
        /// Adds a group.
        /// </summary>
        /// <param name="g"></param>
        public void AddGroup(group g)
        {
            // Ensures BuddyToGroup can always add to the list.
            if (g.buddies == null)
                g.buddies = new List<buddy>();

            _groups.Add(g);
        }

        /// <summary>
        /// Adds a buddy to a group.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="b"></param>
        public void BuddyToGroup(ushort id, buddy b)
        {
            // Groups are structs, but buddies is a reference to a list, so adding through the
            // indexer reaches the stored group. A buddy whose group ID is unknown is dropped;
            // duplicate group IDs each get a copy.
            for (int i = 0; i < _groups.Count(); i++)
            {
                if (_groups[i].id == id)
                {
                    _groups[i].buddies.Add(b);
                }
            }
        }

        /// <summary>
        /// Sends an IM. This forces MainBos to be the BOS that sends the message
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="msg"></param>
        public void SendIM(String sn, String msg)
        {
            // Sequence and request ID are read here and advanced by SendFLAP.
            FLAP flaptemp = IMFactory.MakeIM(MainBos.Sequence, MainBos.ReqID, sn, msg);
            MainBos.SendFLAP(flaptemp);
        }

        /// <summary>
        /// Returns the main BOS
        /// </summary>
        public Conn MainBos
        {
            // Null until a second connection has been made through NewConnect.
            get { return _conn[1]; }
        }

        /// <summary>
        /// Join a chatroom.
        /// </summary>
        /// <param name="room"></param>
        public void JoinRoom(String room, ushort exchange)
        {
            // Without a chat navigation connection the request is silently skipped.
            if (Chat == null)
                return;
            FLAP flap = ChatFactory.ChatNavCreate(Chat.Sequence, Chat.ReqID, room, exchange);
            Chat.SendFLAP(flap);
        }

        /// <summary>
        /// AddEvent() adds an Event to the end of the Event queue
        /// </summary>
        /// <param name="e">Event to add</param>
        public void AddEvent(Event e)
        {
            lock (eventQ) eventQ.Enqueue(e);
        }

        /// <summary>
        /// Grabs the first event and dequeues it.
        /// </summary>
        /// <returns></returns>
        public Event NextEvent()
        {
            // Returns null on an empty queue rather than throwing.
            lock (eventQ)
            if (eventQ.Count() == 0)
            {
                return null;
            }
            else
            {
                return eventQ.Dequeue();
            }
        }

        /// <summary>
        /// Returns an enumerable collection of Events
        /// </summary>
        /// <returns></returns>
        public Queue<Event> GetEventQ()
        {
            return eventQ;
        }

        /// <summary>
        /// Returns the chat connection (if exists)
        /// </summary>
        public Conn Chat
        {
            get { return _chat; }
            set { _chat = value; }
        }

        /// <summary>
        /// Returns the ChatList
        /// </summary>
        public List<ChatConn> ChatList
        {
            get { return _chatList; }
        }

        /// <summary>
        /// KeepAliveAll() sends a keep-alive packet to all BOS.
        /// </summary>
        public void KeepAliveAll()
        {
            // Only slots holding an open socket get a keep-alive; each send advances that slot's
            // sequence.
            for (int i = 0; i < _conn.Count(); i++)
            {
                if (_conn[i] != null)
                {
                    if (_conn[i].GetConnected())
                    {
                        FLAP f = LoginFactory.MakeKeepAlive(_conn[i].Sequence);
                        _conn[i].SendFLAP(f);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a chat connection to the ChatList
        /// </summary>
        /// <param name="cc">ChatConn to add</param>
        public void AddChat(ChatConn cc)
        {
            _chatList.Add(cc);
        }

        /// <summary>
        /// Removes a chat connection from the ChatList
        /// </summary>
        /// <param name="cc">ChatConn to remove</param>
        public void RemChat(ChatConn cc)
        {
            _chatList.Remove(cc);
        }

        /// <summary>
        /// Leaves a chat room if it exists
        /// </summary>
        /// <param name="room"></param>
        public void LeaveChat(String room)
        {
            // The break is needed: removing from the list during foreach would break the next
            // iteration.
            foreach (ChatConn cc in _chatList)
            {
                if (cc.Roomname == room)
                {
                    cc.Close();
                    RemChat(cc);
                    break;
                }
            }
        }

        public String screenname { get { return _screenname; } set { _screenname = value; } }
        public int login_seq { get { return _login_seq; } set { _login_seq = value; } }
        public String password { get { return _password; } set { _password = value; } }

        /// <summary>
        /// Closes all connections which the client holds
        /// </summary>
        public void CloseAllConns()
        {
            // Only slots counted by _numConns are closed, so a slot filled by a failed connect is
            // skipped.
            for (int i = 0; i < _numConns; i++)
            {
                _conn[i].Close();
            }
            for (int i = 0; i < _chatList.Count; i++)
            {
                _chatList[i].Close();
            }
            if (_chat != null) _chat.Close();
        }

        /// <summary>
        /// NewConnect() creates a new connection to a server
        /// </summary>
        /// <param name="server">Server to connect to</param>
        /// <param name="port">Port to connect on</param>
        /// <param name="services">Service list to send on connect</param>
        /// <returns>The new conn object</returns>
        public Conn NewConnect(String server, ushort port, List<oscar.Protocol.LoginFactory.service> services)
        {
            // On failure the slot is filled but _numConns is not advanced, so the next call
            // overwrites it.
            _conn[_numConns] = new Conn(this, services);
            // getIP returns null when the name does not resolve; Connect then fails on
            // IPAddress.Parse and returns false.
            if (!_conn[_numConns].Connect(_conn[_numConns].getIP(server), port)) return null;

            return _conn[_numConns++];
        }

        /// <summary>
        /// Creats and returns a new chat connection
        /// </summary>
        /// <param name="server"></param>
        /// <param name="cookie"></param>
        /// <returns></returns>
        public ChatConn NewChatConn(String server, String cookie)
        {
            List<oscar.Protocol.LoginFactory.service> services = LoginFactory.ChatService();

            for (int i = _chatList.Count() - 1; i >= 0; i--)
            {
                if (_chatList[i] != null)
                {
                    if (!_chatList[i].GetConnected())
                        _chatList.Remove(_chatList[i]);
                }
            }

            ChatConn chat = new ChatConn(this, services);
            // Chat servers are reached on port 5190.
            if (!chat.Connect(server, 5190)) return null;

            _chatList.Add(chat);

            return chat;
        }

        /// <summary>
        /// Login() creates a new BOS connection and authenticates with the server BOS
        /// </summary>
        /// <param name="screenname">Screen name of the user</param>
        /// <param name="password">Plain-text password of the user</param>
        /// <returns>Whether or not the login was a good attempt</returns>
        public bool Login(String screenname, String password)
        {
            // Needs the login connection in slot 0 to be open already.
            FLAP newconn = LoginFactory.MakeNewConn();
            _screenname = screenname;
            _password = password;
            _conn[0].SendFLAP(newconn);
            
            FLAP authkeyreq = LoginFactory.MakeAuthKeyReq(screenname, _conn[0].Sequence, _conn[0].ReqID);
            _conn[0].SendFLAP(authkeyreq);

            while (System.Threading.Volatile.Read(ref _login_seq) == 0) System.Threading.Thread.Sleep(10);
            if (_login_seq < 0) return false;
       
            return true;
        }
    }
}
