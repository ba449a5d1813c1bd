using System;
using System.Linq;
using System.Text;

namespace oscar.Handling
{
    /// <summary>
    /// Handles a single FLAP, parses and interprets the contents
    /// </summary>
    public class Handler
    {
        private Conn _conn;

        public Handler(Conn conn)
        {
            _conn = conn;
        }

        /// <summary>
        /// HandleThread is the base point of a new thread spawned from a conn obj
        /// </summary>
        public void HandleThread()
        {
            // Runs on the connection's own thread until the socket closes or a read fails.
            while (_conn.GetConnected())
            {
                FLAP flap = _conn.recvFLAP();
                if (flap != null)
                    HandleFLAP(flap);
                else
                    return;
            }
        }

        /// <summary>
        /// HandleFLAP is a function which determines handling methods and which conn to send the FLAP to
        /// </summary>
        /// <param name="f"></param>
        public void HandleFLAP(FLAP f)
        {
            /**
             * This handles the odd packet which streams around inbetween packets from the server.
             * 
             *      A packet of four bytes "0001" are sent around the server's sequence of packets. Since
             *      they are in the middle of a sequence, there is no correspondence with others, so
             *      they are thrown away.
             */
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[0][0][0][1]");
            // Each of the first four bytes is written as its decimal text, so bytes 0,0,0,1 give
            // "0001"; only 4- or 11-byte bodies are tested.
            String currpack = "";

            byte[] data = f.Data;
                if (data == null) return;

            if (data.Length == 4 || data.Length == 11) // could be it, check to make sure
            {
                for (int i = 0; i < 4; i++)
                    currpack += data[i];
                if (r.IsMatch(currpack))
                {
                    return; // Throw away packet! Scorched earth, we're doing.
                }
            }

            // Channel 4 marks the server closing the connection, so the socket is closed here too.
            if (f.Channel == 4)
            {
                _conn.Close();
                return;
            }

            /**
             * We need to make sure the SNAC is not null; this could end up being a keep-alive
             * message, or channel 3 info, etc.
             */



            SNAC s = f.GetSNAC();
            // Keep-alive and other FLAPs with no SNAC stop here.
            if (s == null) return;

 
            /**
             * Initiate more handling, depending on what the SNAC holds
             */
            switch (s.Service)
            {
                case 0x0001:
                    /**
                     * GENERIC SERVICE subtypes
                     */
                    Generic.HandleGeneric(_conn, s);
                    break;

                case 0x0003:
                    /**
                     * BUDDY LIST subtypes
                     */
                    Buddylist.HandleBuddylist(_conn, s);
                    break;

                case 0x0004:
                    /**
                     * MESSAGING subtypes
                     */
                    if (s.Subtype == 0x0007)
                    {
                        IM.IMReceived(s, _conn);
                    }
                    break;

                case 0x000d:
                    /**
                     * CHAT NAVIGATION subtypes
                     */
                    ChatNav.HandleChatNav(_conn, s);
                    break;

                case 0x000e:
                    /**
                     * CHAT subtypes
                     */
                    Chat.HandleChat(_conn, s);
                    break;

                case 0x0017:
                    /**
                     * AUTHORIZATION subtypes
                     */
                    switch (s.Subtype)
                    {
                        case 0x0003:
                            Login.MD5LoginResponse(s, _conn);
                            break;

                        case 0x0007:
                            Login.AuthKeyResponse(s, _conn);
                            break;
                    }
                    break;

                case 0x0013:
                    /**
                     * SERVER STORED INFORMATION subtypes
                     */
                    switch (s.Subtype)
                    {
                        case 0x0006:
                            // Start offset 3 skips a version byte and the 16-bit item count; flags
                            // mark an extra 8 bytes ahead of them.
                            int currLen = 3; // used to determine where we are in the SNAC, being 0+seshid+len

                            /**
                             * Determine whether there are 8 bytes of session ID or not
                             */
                            if (s.Flags != 0)
                                currLen += 8;

                            int lenFrame = currLen;

                            // Each item is a name length and name, then group ID, item ID, type
                            // and extra length, 10 bytes plus name plus extra.
                            while (currLen < s.Length - 4 - lenFrame)
                            {
                                ushort snLen = s.Get16(currLen);
                                // A name running past the SNAC ends parsing instead of reading out
                                // of range.
                                if (currLen + 10 + snLen > s.Length)
                                    break;
                                string sn = s.GetString((currLen + 2), snLen);

                                ushort groupID = s.Get16(currLen + 2 + snLen);
                                ushort buddyID = s.Get16(currLen + 4 + snLen);

                                ushort obj_type = s.Get16(currLen + 6 + snLen); // type = 0 for buddies, 1 for groups
                                ushort extralen = s.Get16(currLen + 8 + snLen);

                                // Named groups are added; an unnamed group (the root) is skipped.
                                if (obj_type == 1)
                                {
                                    if (sn != null)
                                    {
                                        if (sn.Length > 0)
                                        {
                                            NewGroupEvent ngEvent = new NewGroupEvent();

                                            group g = new group();
                                            g.id = groupID;
                                            g.name = sn;
                                            ngEvent.Name = sn;
                                            ngEvent.GroupID = groupID;

                                            _conn.Owner.AddGroup(g);
                                            _conn.Owner.AddEvent(ngEvent);
                                        }
                                        else
                                        {
                                            currLen += 10 + snLen + extralen;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        currLen += 10 + snLen + extralen;
                                        continue;
                                    }
                                }
                                else if (obj_type == 0)
                                {
                                    NewBuddyEvent nbEvent = new NewBuddyEvent();
                                    buddy b;
                                    nbEvent.Name = sn;
                                    nbEvent.GroupID = groupID;
                                    b.name = sn;
                                    b.id = buddyID;

                                    // Buddies are placed by group ID, so a group must appear
                                    // before its buddies to hold them.
                                    _conn.Owner.BuddyToGroup(groupID, b);
                                    _conn.Owner.AddEvent(nbEvent);
                                }

                                currLen += 10 + snLen + extralen;
                            }

                            /**
                             * Send the service request for chat, activate ssi
                             */
                            if (_conn.Owner.login_seq == 0)
                            {
                                Login.SSIActivate(_conn);

                                FLAP chatService = Protocol.LoginFactory.MakeServiceReq(_conn.Sequence, _conn.ReqID, 13);
                                _conn.SendFLAP(chatService);
                                Login.SendReady(_conn);
                                _conn.Owner.login_seq = 1;
                            }

                            break;
                    }
                    break;
            }
        }
    }
}
