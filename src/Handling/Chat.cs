/*
 * Decodes chat-room SNACs into events queued on the owning object. HandleChat picks a parser by
 * subtype. Each event's room name comes from matching the connection's id against the owner's
 * ChatList. Join and leave notices hold a run of user records, each a length-prefixed screen name,
 * two bytes, a 16-bit TLV count and that many TLVs, walked until the SNAC is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace oscar.Handling {
  
  public class Chat {
    
    public static void HandleChat(Conn _conn, SNAC s) {
      switch(s.Subtype) {
        case 0x03: UserEntered(_conn, s);
                   break;

        case 0x04: UserLeft(_conn, s);
                   break;
        case 0x06: ChatMessage(_conn, s);
                   break;
        // The name is taken from after the last '.' in the payload and stored on the last entry of
        // ChatList, so the room just joined must be last in that list.
        case 0x30: string info = s.GetString(0, s.Length);
                   int nameStart = info.LastIndexOf('.') +1;
         _conn.Owner.ChatList.Last().Roomname = s.GetString(nameStart, s.Length);
                   break;
        default: break;
      }
    }

    public static void UserEntered(Conn _conn, SNAC s) {
      int offset = 0;
      while(offset < s.Length) {
        try {
          int len = 0;

          int sn_len = s.GetByte(offset);
          string sn = s.GetString(offset + 1, sn_len);
          // The count sits after the length byte, the name and two more bytes: for a 4-byte name
          // at offset 0 it is read at 7.
          ushort tlvcount = s.Get16(offset + sn_len+3);

          ChatEnteredEvent e = new ChatEnteredEvent();
          // Covers the length byte, the name, the two skipped bytes and the two count bytes; each
          // TLV then adds its 4-byte header plus the length read at its +2.
          len += sn_len + 5;

          e.sn = sn;
          e.room = "";

          for(int i = 0; i < _conn.Owner.ChatList.Count(); i++) {
            if(_conn.id == _conn.Owner.ChatList[i].id) {
              e.room = _conn.Owner.ChatList[i].Roomname;
            }
          }

          _conn.Owner.AddEvent(e);

          for(int i = 0; i < tlvcount; i++) {
            len += 4 + s.Get16(offset + len + 2);            
          }
          offset += len;
        }
        catch(Exception e) {
          // A short or damaged record ends the scan instead of failing the handler.
          break;
        }
      }
    }
    
    public static void UserLeft(Conn _conn, SNAC s) {
      int offset = 0;
      while(offset < s.Length) {
        int sn_len = s.GetByte(offset);
        string sn = s.GetString(offset + 1, sn_len);
        int tlvcount = s.Get16(offset + 1 + sn_len + 2);
        // Same record layout as in UserEntered, measured from this record's start.
        int newLoc = 1 + sn_len + 2 + 2;
       
        ChatLeftEvent e = new ChatLeftEvent();

        for(int i = 0; i < _conn.Owner.ChatList.Count(); i++) {
          if(_conn.id == _conn.Owner.ChatList[i].id) {
            e.room = _conn.Owner.ChatList[i].Roomname;
          }
        }

        e.sn = sn;
        _conn.Owner.AddEvent(e);

        for(int i = 0; i < tlvcount; i++) {
          newLoc += 4 + s.Get16(offset + newLoc + 2);
        }
        
        offset += newLoc;

      }
    }

    public static void ChatMessage(Conn _conn, SNAC s) {

      SNAC s_temp = new SNAC();
      // Drops the first ten bytes and reparses the rest as TLVs. Flags is set to 0 because a new
      // SNAC's default nonzero flags would make GetTLVs skip two more bytes.
      s_temp.AppString(s.GetString(10,s.Length));
      s_temp.Flags = 0;
      List<TLV> tlv_data = s_temp.GetTLVs();
      string sn = "";

      foreach(TLV ts in tlv_data) {
        switch(ts.Type) {
          // The sender TLV starts with a one-byte name length.
          case 0x03: sn = ts.GetString(1, ts.GetByte(0));
                     break;

          case 0x05: SNAC s_data = new SNAC();
                     s_data.Flags = 0x00;
                     // TLV 0x05 nests more TLVs, and its 0x01 child holds the message text. sn is
                     // set here only if the sender TLV came earlier in the list.
                     s_data.AppString(ts.GetString(0, ts.Length));

                     List<TLV> msg_data = s_data.GetTLVs();

                     foreach(TLV msg in msg_data) {
                       switch(msg.Type) {
                         case 0x01: ChatMsgEvent e = new ChatMsgEvent();
                                    e.sn = sn;
                                    e.msg = oscar.Helper.StripHTML(msg.GetString(0, msg.Length));
                                    for(int i = 0; i < _conn.Owner.ChatList.Count(); i++) {
                                      if(_conn.id == _conn.Owner.ChatList[i].id) {
                                        e.room = _conn.Owner.ChatList[i].Roomname;
                                      }
                                    }
                                    _conn.Owner.AddEvent(e);
                                    break;
                       }
                     }

                     break;
        }
      }
    }
  }
}
