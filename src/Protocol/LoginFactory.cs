using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace oscar.Protocol
{
    #region Login Factory
    /**
     * Handles the factory creation of login messages
     */
    public class LoginFactory
    {

        /**
         * Used to hold BOS service information
         */
        public struct service
        {
            /// <summary>
            /// One entry of a service list: family number, its version, and a tool version sent
            /// only by MakeReady.
            /// </summary>
            public ushort _service;
            public ushort _version;
            public uint _dllver;
        }

        /**
         * Returns a list of chat compatible services
         */
        public static List<service> ChatService()
        {
            // A single entry for the chat family (14), as sent on a chat server connection.
            List<service> services = new List<service>();
            service s;
            s._service = 14;
            s._version = 1;
            s._dllver = 1;
            services.Add(s);
            return services;
        }

        /**
         * Returns a default BOS service list
         */
        public static List<service> DefaultServices()
        {
            // Families are listed from highest to lowest number; MakeReady and MakeCapabilities
            // write them in this list order.
            List<service> services = new List<service>();

            // s is a value type, so each Add stores a copy and reusing s for the next entry leaves
            // earlier entries unchanged.
            service s;
            s._service = 21;
            s._version = 1;
            s._dllver = 0x11004;
            services.Add(s);

            s._service = 19;
            s._version = 4;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 11;
            s._version = 1;
            s._dllver = 0x10400;
            services.Add(s);

            s._service = 10;
            s._version = 1;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 9;
            s._version = 1;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 8;
            s._version = 1;
            s._dllver = 0x10400;
            services.Add(s);

            s._service = 4;
            s._version = 1;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 3;
            s._version = 1;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 2;
            s._version = 1;
            s._dllver = 0x11006;
            services.Add(s);

            s._service = 0x0001;
            s._version = 3;
            s._dllver = 0x11006;
            services.Add(s);

            return services;
        }

        /**
         * Returns a keep alive packet
         */
        public static FLAP MakeKeepAlive(ushort seq)
        {
            // Channel 5 carries keep-alives; the FLAP has no body, so SendFLAP moves only the
            // sequence on and not the request ID.
            FLAP flap = new FLAP();
            flap.Sequence = seq;
            flap.Channel = 0x05;

            return flap;
        }

        /**
         * Returns a new connection ready packet
         * @param seq 2-byte sequence of packet
         * @param req_id The 2nd byte of the Request ID (1st byte static)
         * @param services A list of BOS services that the client wants
         */
        public static FLAP MakeReady(ushort seq, uint req_id, List<service> services)
        {
            // Family 1 subtype 2 announces the client is ready; each service adds 8 bytes: family,
            // version and a 32-bit tool version.
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();

            flap.Channel = 2;
            flap.Sequence = seq;
            snac.Service = 0x0001;
            snac.Subtype = 0x0002;
            snac.Flags = 0x0000;
            snac.ReqID = req_id;

            // An empty list still yields a valid SNAC with no body.
            foreach (service s in services)
            {
                snac.App16(s._service);
                snac.App16(s._version);
                snac.App32(s._dllver);
            }

            flap.AppendSNAC(snac);

            return flap;
        }

        /**
         * Returns a service request packet
         * @param seq 2-byte sequence of the packet
         * @param req_id The 2nd byte of the Request ID (1st byte static)
         * @param service The service to request
         * @returns FLAP containing request
         */
        public static FLAP MakeServiceReq(ushort seq, uint req_id, ushort service)
        {
            // Family 1 subtype 4 asks the server for a connection to another family, given as a
            // single 16-bit value.
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();

            flap.Channel = 2;
            flap.Sequence = seq;
            snac.Service = 0x0001;
            snac.Subtype = 0x0004;
            snac.Flags = 0x0000;
            snac.ReqID = req_id;
            snac.App16(service);

            flap.AppendSNAC(snac);

            return flap;
        }

        /**
         * Returns a new connection packet w/ auth cookie
         * @param authCookie The cookie to send to the server on connect
         */
        public static FLAP MakeNewConn(string authCookie)
        {
            // Channel 1 opens a connection: a 32-bit value of 1, then the cookie in TLV 6.
            FLAP flap = new FLAP();
            TLV tlv = new TLV();

            flap.Channel = 1;
            // Sequence is fixed at 1 because this is the first FLAP on a new connection, whatever
            // the Conn counter holds.
            flap.Sequence = 1;
            flap.App32(1);

            tlv.Type = 6;
            tlv.AppString(authCookie);
            flap.AppendTLV(tlv);

            return flap;
        }

        /**
         * Returns a new connection packet w/o auth cookie   (AIM4)
         */
        public static FLAP MakeNewConn()
        {
            // Same as the cookie form but with only the 32-bit version, used before any cookie has
            // been issued.
            FLAP flap = new FLAP();

            flap.Channel = 1;
            flap.Sequence = 1;
            flap.App32(1);

            return flap;
        }

        /**
         * Returns FLAP for requesting XOR auth key
         * @param sn Screen name of user
         * @param sequence FLAP sequence
         * @param reqID ReqID
         */
        public static FLAP MakeAuthKeyReq(string sn, ushort sequence, uint reqID)
        {
            // Family 0x17 subtype 6 asks for the login challenge; the reply is handled as subtype
            // 7 in Handler.
            FLAP flap = new FLAP();
            SNAC authreq = new SNAC();

            TLV type1 = new TLV();
            TLV unk1 = new TLV();
            TLV unk2 = new TLV();

            // TLV 1 carries the screen name; TLVs 75 and 90 are sent with an empty body.
            type1.Type = 1;
            type1.AppString(sn);
            unk1.Type = 75;
            unk2.Type = 90;

            authreq.Service = 23;
            authreq.Subtype = 6;
            authreq.Flags = 0;
            authreq.ReqID = reqID;
            authreq.AppendTLV(type1);
            authreq.AppendTLV(unk1);
            authreq.AppendTLV(unk2);

            flap.Channel = 2;
            flap.Sequence = sequence;
            flap.AppendSNAC(authreq);

            return flap;
        }

        /**
         * Returns FLAP for MD5 login request
         * @param sn Screenname of user
         * @param pw Plaintext password of user
         * @param challenge XOR Authentication Key from server
         * @param sequence FLAP sequence
         * @param reqID ReqID
         */
        public static FLAP MakeMD5Auth(string sn, string pw, string challenge, ushort sequence, uint reqID)
        {
            // Family 0x17 subtype 2 is the hashed login request; its reply comes back as subtype
            // 3.
            FLAP flap = new FLAP();
            SNAC LoginReq = new SNAC();

            /**
             * Create the TLVs needed for an oscar login
             */
            TLV screenname = new TLV(); // Screenname
            TLV password = new TLV(); // Password (MD5)
            TLV unk = new TLV(); // Unknown value
            TLV clientname = new TLV(); // Client name
            TLV clientminor = new TLV(); // Client Versioning
            TLV clientmajor = new TLV(); // Client Versioning
            TLV clientbuild = new TLV(); // Client Versioning
            TLV clientsubbuild = new TLV(); // Client Versioning
            TLV clientid = new TLV(); // Client ID
            TLV distid = new TLV(); // Distribution ID
            TLV lang = new TLV(); // Language
            TLV country = new TLV(); // Country
            TLV usesSSI = new TLV(); // Uses SSI

            string clientString;

            // The password itself is never sent, only the 16-byte hash of challenge, password hash
            // and agent string.
            byte[] md5hash = HashPW(challenge, pw);

            /**
             * Build the TLVs
             */
            screenname.Type = 0x0001;
            screenname.AppString(sn);

            password.Type = 0x0025;
            // TLV 0x25 holds the raw 16 hash bytes, appended one at a time so no text conversion
            // touches them.
            for (int i = 0; i < md5hash.Length; i++)
                password.AppByte(md5hash[i]);

            unk.Type = 0x004C;

            // Client name is sent as "name/version", e.g. "OscarC#/1.0.0".
            clientString = oscar.Oscar.clientName + "/" + oscar.Oscar.clientVersion;
            clientname.Type = 0x0003;
            clientname.AppString(clientString);

            clientid.Type = 0x0016;
            clientid.App16(265);

            clientmajor.Type = 0x0017;
            clientmajor.App16(0x0005);

            clientminor.Type = 0x0018;
            clientminor.App16(0x0001);

            clientsubbuild.Type = 0x0019;
            clientsubbuild.App16(0x0000);

            clientbuild.Type = 0x001a;
            clientbuild.App16(3036);

            distid.Type = 0x0014;
            distid.App32(1550);

            lang.Type = 0x000f;
            lang.AppString("en");

            country.Type = 0x000e;
            country.AppString("us");

            // TLV 0x4A with value 1 asks for the server-stored list, which Handler reads from
            // family 0x13 subtype 6.
            usesSSI.Type = 0x004a;
            usesSSI.AppByte(0x01);

            /**
             * Build the SNAC
             */
            LoginReq.Service = 0x0017;
            LoginReq.Subtype = 0x0002;
            LoginReq.Flags = 0x0000;
            LoginReq.ReqID = reqID;
            // TLVs are written in the order appended here.
            LoginReq.AppendTLV(screenname);
            LoginReq.AppendTLV(password);
            LoginReq.AppendTLV(unk);
            LoginReq.AppendTLV(clientname);
            LoginReq.AppendTLV(clientid);
            LoginReq.AppendTLV(clientmajor);
            LoginReq.AppendTLV(clientminor);
            LoginReq.AppendTLV(clientsubbuild);
            LoginReq.AppendTLV(clientbuild);
            LoginReq.AppendTLV(distid);
            LoginReq.AppendTLV(lang);
            LoginReq.AppendTLV(country);
            LoginReq.AppendTLV(usesSSI);

            /**
             * Build the FLAP
             */
            flap.Channel = 0x02;
            flap.Sequence = sequence;
            flap.AppendSNAC(LoginReq);

            return flap;
        }

        /**
         * Returns a FLAP for Capabilities
         * @param sequence FLAP packet sequence #
         * @param req_id Request ID
         * @param services the list of services to add
         */
        public static FLAP MakeCapabilities(ushort sequence, uint req_id, List<service> services)
        {
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();

            // Family 1 subtype 0x17 sends family/version pairs, 4 bytes each, without the tool
            // version that MakeReady includes.
            flap.Sequence = sequence;
            flap.Channel = 0x02;
            snac.Service = 0x0001;
            snac.Subtype = 0x0017;
            snac.Flags = 0x0000;
            snac.ReqID = req_id;

            for (int i = 0; i < services.Count(); i++)
            {
                snac.App16(services[i]._service);
                snac.App16(services[i]._version);
            }

            flap.AppendSNAC(snac);

            return flap;
        }

        /**
         * Creates an MD5 hash to the standards of AOL login algorithm
         */
        public static byte[] HashPW(string challenge, string pw)
        {
            // Result is MD5(challenge bytes + MD5(password) + agent bytes), 16 bytes.
            MD5CryptoServiceProvider crypt = new MD5CryptoServiceProvider();
            String agent = "AOL Instant Messenger (SM)";

            /**
             * Encrypted portion of password in the middle of the password
             */
            byte[] encr_pw = crypt.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(pw));

            /**
             * Build up the final byte arrays so we can make our hash.
             */
            byte[] passwd = new byte[(challenge.Length + encr_pw.Length + agent.Length)];
            // Convert.ToByte throws OverflowException for any challenge or agent character above
            // 255.
            for (int i = 0; i < challenge.Length; i++)
            {
                passwd[i] = Convert.ToByte(challenge[i]);
            }

            for (int i = 0; i < encr_pw.Length; i++)
            {
                passwd[i + challenge.Length] = encr_pw[i];
            }

            // Final buffer length is challenge length + 16 + 26; e.g. a 10-character challenge
            // gives 52 bytes.
            for (int i = 0; i < agent.Length; i++)
            {
                passwd[i + challenge.Length + encr_pw.Length] = Convert.ToByte(agent[i]);
            }

            byte[] md5hash = crypt.ComputeHash(passwd);
            return md5hash;
        }
    }
    #endregion
}
