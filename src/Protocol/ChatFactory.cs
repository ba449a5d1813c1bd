/*
 * Builds two chat FLAPs on channel 2. One is a generic-service (0x0001/0x0004) request for a chat
 * service connection, carrying a room cookie. The other is a chat-navigation (0x000d/0x0008) room
 * request. Callers pass a Conn's current sequence and request ID, which SendFLAP increments after
 * sending.
 */
using System;
using System.Linq;

namespace oscar.Protocol
{
    public class ChatFactory
    {
        /// <summary>
        /// Creates a FLAP for the service request
        /// </summary>
        /// <param name="seq">SEQ</param>
        /// <param name="req_id">Req ID</param>
        /// <param name="exchange">Requested exchange</param>
        /// <param name="cookie">Cookie received from NavChat</param>
        /// <returns></returns>
        public static FLAP ChatServiceReq(ushort seq, uint req_id, ushort exchange, string cookie)
        {
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();
            TLV cookietlv = new TLV();

            flap.Channel = 2;
            flap.Sequence = seq;
            snac.Service = 1;
            snac.Subtype = 4;
            snac.Flags = 0;
            snac.ReqID = req_id;
            // Asks for service 14, the same number LoginFactory.ChatService lists for chat
            // connections.
            snac.App16(14);
            cookietlv.Type = 1;
            cookietlv.App16(exchange);
            // The cookie length takes one byte, so the cookie must fit in 255 characters.
            cookietlv.AppByte((byte)cookie.Length);
            cookietlv.AppString(cookie);
            cookietlv.App16(0);
            snac.AppendTLV(cookietlv);
            flap.AppendSNAC(snac);

            return flap;
        }

        /// <summary>
        /// Creates a create chat packet.
        /// </summary>
        /// <param name="seq"></param>
        /// <param name="req_id"></param>
        /// <param name="room"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public static FLAP ChatNavCreate(ushort seq, uint req_id, String room, ushort exchange)
        {
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();
            TLV roomtlv = new TLV();
            TLV typetlv = new TLV();
            TLV langtlv = new TLV();

            // A fixed six-character cookie, written with a one-byte length prefix like the service
            // request's cookie.
            String cookie = "create";
            byte detailLevel = 1;
            byte tlvCount = 3;

            flap.Channel = 2;
            flap.Sequence = seq;
            snac.Service = 0xd;
            snac.Subtype = 0x8;
            snac.Flags = 0;
            snac.ReqID = req_id;
            snac.App16(exchange);
            snac.AppByte((byte)cookie.Length);
            snac.AppString(cookie);
            // After the cookie come 0xffff, the detail level, a zero byte and the TLV count. The
            // count of 3 must match the three TLVs appended below.
            snac.App16(0xffff);
            snac.AppByte(detailLevel);
            snac.AppByte(0);
            snac.AppByte(tlvCount);
            // The room name goes in TLV 0xd3. The charset and language strings are fixed.
            roomtlv.Type = 0xd3;
            roomtlv.AppString(room);
            typetlv.Type = 0xd6;
            typetlv.AppString("us-ascii");
            langtlv.Type = 0xd7;
            langtlv.AppString("en");
            snac.AppendTLV(roomtlv);
            snac.AppendTLV(typetlv);
            snac.AppendTLV(langtlv);
            flap.AppendSNAC(snac);

            return flap;
        }
    }
}
