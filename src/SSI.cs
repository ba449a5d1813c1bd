/*
 * Builds server-side buddy-list edits and sends them on the owner's main BOS connection, taking
 * the sequence and request id from it. SSIEditStart and SSIEditStop send the bracketing SNACs.
 * Adding a buddy sends the new item, then an update of its group listing every buddy id. Removing
 * sends the delete and drops the buddy from the local group.
 */
using System;

namespace oscar {
  public class SSI {
    public static void SSIEditStart(Oscar o) {
      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = o.MainBos.Sequence;

      s.Service = 0x13;
      s.Subtype = 0x11;
      s.Flags = 0x00;
      s.ReqID = o.MainBos.ReqID;
    
      f.AppendSNAC(s);
      o.MainBos.SendFLAP(f);
    }

    public static void SSIEditStop(Oscar o) {
      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = o.MainBos.Sequence;

      s.Service = 0x13;
      s.Subtype = 0x12;
      s.Flags = 0x00;
      s.ReqID = o.MainBos.ReqID;
    
      f.AppendSNAC(s);
      o.MainBos.SendFLAP(f);
    }

    public static void SSIAddBuddy(Oscar o, string buddyName, ushort groupID, ushort buddyID) {
      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = o.MainBos.Sequence;

      s.Service = 0x13;
      s.Subtype = 0x08;
      s.Flags = 0x00;
      s.ReqID = o.MainBos.ReqID;
      // Item record: name length, name, group id, buddy id, then two zero words.
      s.App16((ushort)(buddyName.Length));
      s.AppString(buddyName);

      s.App16(groupID);
      s.App16(buddyID);
      s.App16(0x0000);
      s.App16(0x0000);
      
      f.AppendSNAC(s);

      

      //List stuff. Yay

      FLAP f2 = new FLAP();
      SNAC s2 = new SNAC();
      f2.Channel = 0x02;
      // The second packet follows the first, with sequence and request id one higher.
      f2.Sequence = (ushort)(o.MainBos.Sequence + 1);

      s2.Service = 0x13;
      s2.Subtype = 0x09;
      s2.Flags = 0x00;
      s2.ReqID = o.MainBos.ReqID + 1;

      

      for(int i = 0; i < o.Groups.Count; i++) {
        if(o.Groups[i].id == groupID) {

          TLV t = new TLV();
          group g = o.Groups[i];
          buddy b;
          b.name = buddyName;
          b.id = buddyID;
          // The buddy joins the local group before the id list is built, so the TLV includes it.
          g.buddies.Add(b);
          
          t.Type = 0x00C8;

          // TLV 0x00C8 lists all buddy ids of the group, two bytes each; three buddies give a
          // 6-byte value.
          for(int j = 0; j < g.buddies.Count; j++) {
            t.App16(g.buddies[j].id);
          }

          
          s2.App16((ushort)(g.name.Length));
          s2.AppString(g.name);
          s2.App16(groupID);
          s2.App16(0x0000);
          s2.App16(0x0001);
          // The extra-data length counts the TLV's 4-byte header plus its value: 10 for three
          // buddies.
          s2.App16((ushort)(t.Length+4));
          s2.AppendTLV(t);
          
          //server just acknowledges. no sense erroring out if the server deciedes to reject

          break;
        }
      }


      // With no matching group, the update SNAC is still sent, with an empty body.
      f2.AppendSNAC(s2);

      
      o.MainBos.SendFLAP(f);
      o.MainBos.SendFLAP(f2);
    }

    public static void SSIRemBuddy(Oscar o, string buddyName, ushort groupID, ushort buddyID) {
      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = o.MainBos.Sequence;

      s.Service = 0x13;
      s.Subtype = 0x0a;
      s.Flags = 0x00;
      s.ReqID = o.MainBos.ReqID;
      s.App16((ushort)(buddyName.Length));
      s.AppString(buddyName);

      s.App16(groupID);
      s.App16(buddyID);
      s.App16(0x0000);
      s.App16(0x0000);
      
      f.AppendSNAC(s);
      o.MainBos.SendFLAP(f);

      for(int i = 0; i < o.Groups.Count; i++) {
        if(o.Groups[i].id == groupID) {
          // Runs after the delete is sent and changes only the local list, removing every buddy
          // with that id from the group.
          o.Groups[i].buddies.RemoveAll(b => b.id == buddyID);
        }
      }

    }
  }
}
