/*
 * Handles chat-navigation replies: for room info it reads the exchange and room cookie from TLV
 * 0x0004 and sends a chat service request on the main BOS connection.
 */
using System;

namespace oscar.Handling {
  public class ChatNav {
    public static void HandleChatNav(Conn _conn, SNAC s) {
      ushort subtype = s.Subtype;

      switch(subtype) {
        case 0x09: RoomInfo(_conn, s);
                   break;
      }
    }

    public static void RoomInfo(Conn _conn, SNAC s) {
      System.Collections.Generic.List<TLV> tlvs = s.GetTLVs();

      ushort exchange;
      byte cookieLen;
      string cookie;
      ushort instance;
      byte detailLevel;
      
      foreach(TLV t in tlvs) {
        switch(t.Type) {
          case 0x0004: 
             cookie = "";
             exchange = t.Get16(0);
             // Layout: exchange (2 bytes), cookie length (1), cookie, instance (2), detail level
             // (1). With a 5-byte cookie, instance is at 8 and detail level at 10.
             cookieLen = t.GetByte(2);
             for(int i = 3; i < cookieLen+3; i++) {
               cookie += Convert.ToChar(t.GetByte(i));
             }

             instance = t.Get16(3 + cookieLen);
             detailLevel = t.GetByte(5 + cookieLen);

             System.Console.WriteLine("{0} {1:x2} {2:x2}", cookie, instance, detailLevel);

             // The request goes out on the main BOS connection, not on the chat-navigation
             // connection that received this reply.
             Conn c = _conn.Owner.MainBos;
             FLAP chatServiceReq = Protocol.ChatFactory.ChatServiceReq(c.Sequence, c.ReqID, exchange, cookie);

             c.SendFLAP(chatServiceReq);

             break;
        }
      }
    }
  }
}
