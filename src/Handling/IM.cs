/*
 * Turns an incoming instant-message SNAC into an IMMsgEvent, and sends outgoing messages built by
 * IMFactory.
 */
using System;

namespace oscar.Handling {
  public class IM {
    public static void IMReceived(SNAC s, Conn _conn) {
      SNAC s_temp = new SNAC();
      
      string sn = s.GetString(11, s.GetByte(10));

      // The sender name length is at byte 10 and the name starts at 11. For a 5-char name, subpos
      // is 18 and the TLVs are read from 20.
      int subpos = 10 + s.GetByte(10) + 3;

      string raw = s.GetString(subpos + 2, 65535);

      // Copying the flags means a nonzero value makes GetTLVs skip two more leading bytes.
      s_temp.Flags = s.Flags;

      //raw now holds the all of the TLVs available in the IM.

      s_temp.AppString(raw);

      System.Collections.Generic.List<TLV> tlvs = s_temp.GetTLVs();

      if(tlvs == null) return;

      string msg = "";

      foreach(TLV t in tlvs) {
        if(t.Type == 0x02) {
          ushort len = t.Get16(0x02);
          // Skips a 4-byte header, len bytes, and 8 more; with len 1 the text starts at byte 13 of
          // the TLV.
          for(int i = 4 + len + 8; i < t.Data.Length; i++) {
            msg += Convert.ToChar(t.Data[i]);
          }
        }
      }

      msg = oscar.Helper.StripHTML(msg);

      IMMsgEvent e = new IMMsgEvent();
      e.sn = sn;
      e.msg = msg;

      _conn.Owner.AddEvent(e);
    }
    public static void SendIM(string to, string message, ushort seq, uint req_id, Conn _conn) {
      FLAP new_packet = oscar.Protocol.IMFactory.MakeIM(seq, req_id, to, message);
      _conn.SendFLAP(new_packet);
    }

  }
}
