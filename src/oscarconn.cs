using System;
using System.Collections.Generic;
using oscar.Protocol;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace oscar
{
    /**
     * Handles actual raw structure of an OSCAR connection.
     * 
     * An OSCAR connection is connected to an AIM server via socket connections.
     * A Connection object can be opened to a certain port to, for example, send an encrypted
     * MD5-hashed password to an AIM server and await login information.
     * 
     * To better visualize a connection object, consider it a container that, once made, is
     * capable of handling binary packets of OSCAR data.
     */
    public class Conn
    {
        #region Conn Stuff
        protected IPEndPoint _remotePoint;
        protected IPAddress _remoteIP;
        protected String _server;
        protected ushort _port;
        protected ushort _sequence = 0x0001;
        protected uint _req_id = 0x00000001;
        protected Socket _sock;
        protected oscar.Handling.Handler handler;
        protected Thread handleThread;
        /// <summary>
        /// Random ID for telling connections apart; it is not sent to the server.
        /// </summary>
        protected uint _id = (uint)(new Random().Next(0, 4000000));
        protected Oscar _owner;
        protected List<oscar.Protocol.LoginFactory.service> _services;
        protected List<RateInfo> _rate_class = new List<RateInfo>();

        /// <summary>
        /// Rate limit fields for one class as reported by the server; stored but not enforced here.
        /// </summary>
        public struct RateInfo
        {
            public ushort id;
            public uint windowSize;
            public uint clearLevel;
            public uint alertLevel;
            public uint limitLevel;
            public uint disconnectLevel;
            public uint currentLevel;
            public uint maxLevel;
            public uint lastTime;
            public byte state;
        }

        /// <summary>
        /// Adds rate info to this conn.
        /// </summary>
        /// <param name="rate"></param>
        public void AddRateInfo(RateInfo rate)
        {
            _rate_class.Add(rate);
        }

        /// <summary>
        /// Gets the list of Rate classes.
        /// </summary>
        /// <returns></returns>
        public List<RateInfo> GetRateClasses()
        {
            return _rate_class;
        }

        /// <summary>
        /// Returns the ID of the connection object.
        /// </summary>
        public uint id { get { return _id; } }


        /// <summary>
        /// Set connection object constructor
        /// </summary>
        /// <param name="owner">Handling information</param>
        /// <param name="services">The services that the server gives upon connection</param>
        public Conn(Oscar owner, List<oscar.Protocol.LoginFactory.service> services)
        {
            _owner = owner; // Set the owner of the Conn
            _services = services;
        }

        /// <summary>
        /// Returns the Oscar owner object
        /// </summary>
        public Oscar Owner
        {
            get { return _owner; }
        }

        /// <summary>
        /// Returns the services available for this BOS.
        /// </summary>
        public List<oscar.Protocol.LoginFactory.service> Services
        {
            get { return _services; }
        }

        /// <summary>
        /// Sets the class services
        /// </summary>
        /// <param name="services"></param>
        public void SetServices(List<oscar.Protocol.LoginFactory.service> services)
        {
            _services = services;
        }

        /// <summary>
        /// Adds a service to the class
        /// </summary>
        /// <param name="service"></param>
        /// <param name="version"></param>
        public void AddService(ushort service, ushort version)
        {
            // The tool version is left 0 in services added this way.
            LoginFactory.service s = new LoginFactory.service();
            s._service = service;
            s._version = version;
            _services.Add(s);
        }

        /// <summary>
        /// Returns the FLAP sequence for this conn.
        /// </summary>
        public ushort Sequence
        {
            get { return _sequence; }
            set { _sequence = value; }
        }

        /// <summary>
        /// Returns the Request ID for this conn.
        /// </summary>
        public uint ReqID
        {
            get { return _req_id; }
            set { _req_id = value; }
        }

        /// <summary>
        /// Increments the class seq
        /// </summary>
        public void IncSequence()
        {
            _sequence++;
        }

        /// <summary>
        /// Increments the class req
        /// </summary>
        public void IncReqID()
        {
            _req_id++;
        }

        /// <summary>
        /// Returns whether we're connected to a server or not.
        /// </summary>
        /// <returns></returns>
        public bool GetConnected()
        {
            if (_sock == null)
                return false;

            return _sock.Connected;
        }

        public string getIP(string hostname)
        {
            try
            {
                // Takes the first resolved address; resolution failure returns null.
                IPAddress addr = Dns.GetHostAddresses(hostname)[0];
                return addr.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the server this conn object is connected to.
        /// </summary>
        /// <returns></returns>
        public String GetServer()
        {
            return _server;
        }

        /// <summary>
        /// Returns the port this conn object is connected on.
        /// </summary>
        /// <returns></returns>
        public ushort GetPort()
        {
            return _port;
        }
        /// <summary>
        /// Connect() connects to a server bound to a port
        /// </summary>
        /// <param name="serverIP">IP of the server to connect to</param>
        /// <param name="port">Port number of the service</param>
        /// <returns>Whether or not we're connected to the port</returns>
        public bool Connect(String serverIP, ushort port)
        {
            // Create a new socket and stream
            try
            {
                _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _remoteIP = IPAddress.Parse(serverIP);
                _remotePoint = new IPEndPoint(_remoteIP, port);
                _sock.Connect(_remotePoint);
            }
            catch
            {
                _sock?.Close();
                return false;
            }

            _server = serverIP; _port = port;

            handler = new oscar.Handling.Handler(this);
            // Incoming FLAPs are handled on this thread, so events are queued from it while the
            // host reads them from another.
            handleThread = new Thread(handler.HandleThread);
            handleThread.Start();

            return true;
        }

        /// <summary>
        /// Close() closes and resets the socket and stream for this instance.
        /// </summary>
        public void Close()
        {
            // Throws if Connect was never called, as no socket was created then. Closing the
            // socket also ends the handler thread, whose blocked Receive then fails.
            _sock.Close();
        }

        /// <summary>
        /// SendData() takes a byte array of data and sends it to the server
        /// </summary>
        /// <param name="data">Data to send over the socket connection</param>
        /// <returns>If the attempt was successful</returns>
        public bool SendData(byte[] data)
        {
            try
            {
                _sock.Send(data);
            }
            catch
            {
                this.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a FLAP to the server
        /// </summary>
        /// <param name="f">FLAP to send</param>
        /// <returns>Whether or not the attempt was successful</returns>
        public bool SendFLAP(FLAP f)
        {
            if (f == null) return false;

            byte[] data = f.GetFullFLAP();

            // Request ID advances only for SNAC FLAPs, the sequence for every FLAP, both after the
            // bytes are built.
            if (f.ContainsSnac)
                _req_id++;

            _sequence++;

            return SendData(data);
        }

        /// <summary>
        /// recvFLAP() waits and returns a FLAP on receipt
        /// </summary>
        /// <returns></returns>
        public FLAP recvFLAP()
        {
            byte[] buffer = new byte[6];
            byte[] buff;

            /**
             * Create the FLAP return variable
             */
            FLAP flap = new FLAP();

            /**
             * Create our data string
             */
            String data = "";
            
            try
            {
                // A header split across reads is read on until all 6 bytes are in.
                int retRcv = 0, got;
                while (retRcv < 6 && (got = _sock.Receive(buffer, retRcv, 6 - retRcv, SocketFlags.None)) > 0)
                    retRcv += got;

                /**
                 * Make sure we actually received a full header
                 * 
                 * 0 bytes received = disconnect.
                 */
                if (retRcv != 6)
                {
                    return null;
                }

                /**
                 * Check to ensure its a FLAP header.
                 */
                if (buffer[0] != '*')
                {
                    return null;
                }

                flap.Channel = buffer[1];
                // The sequence is decoded big-endian, like the length.
                flap.Sequence = (ushort)((buffer[2] << 8) | (buffer[3]));

                /**
                 * Get the length of the body AFTER the header
                 */
                ushort bodyLen = (ushort)((buffer[4] << 8) | (buffer[5]));

                /**
                 * Start receiving all the data
                 */
                buff = new byte[bodyLen];

                for (int i = 0; i < bodyLen; )
                {
                    // Each read fills from index 0; the bytes are copied out as chars before the
                    // next read.
                    retRcv = _sock.Receive(buff, 0, bodyLen - i, SocketFlags.None);
                    if (retRcv <= 0)
                    {
                        Console.WriteLine("An error occured while receiving.");
                        this.Close();
                        return null;
                    }
                    for (int j = 0; j < retRcv; j++)
                        data += Convert.ToChar(buff[j]);
                    flap.AppString(data);
                    i += retRcv;
                    data = "";
                }
            }
            catch
            {
                this.Close();
                return null;
            }

            return flap;
        }

        #endregion
    }

    public class ChatConn : Conn
    {
        private bool _isChat;
        private String _roomname;

        public ChatConn(Oscar o, List<oscar.Protocol.LoginFactory.service> services)
            : base(o, services)
        {
            _isChat = true;
        }

        public string Roomname
        {
            get { return _roomname; }
            set { _roomname = value; }
        }
        public bool IsChat
        {
            get { return _isChat; }
            set { _isChat = value; }
        }

        /// <summary>
        /// Removes itself from the owner's list before closing the socket.
        /// </summary>
        public void Leave()
        {
            Owner.RemChat(this);
            this.Close();
        }

    }
}
