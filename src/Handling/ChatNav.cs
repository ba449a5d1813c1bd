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
      byte roomNameLen;
      string roomName;
      ushort instance;
      byte maxConcurChats;
      
      foreach(TLV t in tlvs) {
        switch(t.Type) {
          case 0x0004: 
             roomName = "";
             exchange = t.Get16(0);
             roomNameLen = t.GetByte(2);
             for(int i = 3; i < roomNameLen+3; i++) {
               roomName += Convert.ToChar(t.GetByte(i));
             }

             instance = t.Get16(3 + roomNameLen);
             maxConcurChats = t.GetByte(5 + roomNameLen);

             System.Console.WriteLine("{0} {1:x2} {2:x2}", roomName, instance, maxConcurChats);

             Conn c = _conn.Owner.MainBos;
             FLAP chatServiceReq = Protocol.ChatFactory.ChatServiceReq(c.Sequence, c.ReqID, exchange, roomName);

             c.SendFLAP(chatServiceReq);

             break;
        }
      }
    }
  }
}
