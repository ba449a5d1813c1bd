/*
 * Builds FLAPs that set the user's status message and profile. Each FLAP holds one SNAC whose TLVs
 * are appended in order.
 */
using System;

namespace oscar.Protocol {
  public class OtherFactory {
    public static FLAP MakeStatus(ushort seq, uint req_id, string status) {
      FLAP RetVal = new FLAP();
      SNAC snac = new SNAC();
      TLV tlv = new TLV();

      RetVal.Channel = 0x02;
      RetVal.Sequence = seq;
      snac.Service = 0x0001;
      snac.Subtype = 0x1E;
      snac.Flags = 0x00;
      snac.ReqID = req_id;

      tlv.Type = 0x001D;
      tlv.App16(0x0002);
      tlv.AppByte(0x04);
      // The status length is written twice, once plus four and once as is; each cast keeps only
      // the low 8 bits. For "away" this gives 0x08, then 0x04.
      tlv.AppByte((byte)(status.Length + 0x04)); /*Status Bytes*/
      tlv.AppByte(0x00);
      tlv.AppByte((byte)status.Length);
      tlv.AppString(status);
      tlv.App32(0x00000009);
      tlv.App16(0x0000);

      snac.AppendTLV(tlv);

      RetVal.AppendSNAC(snac);

      return RetVal;
    }

    public static FLAP MakeUserInfo(ushort seq, uint req_id, string profile) {
      FLAP RetVal = new FLAP();
      SNAC snac = new SNAC();
      TLV a = new TLV();
      TLV b = new TLV();

      RetVal.Channel = 0x02;
      RetVal.Sequence = seq;
      snac.Service = 0x0002;
      snac.Subtype = 0x04;
      snac.Flags = 0x00;
      snac.ReqID = req_id;


      a.Type = 0x0001;
      // TLV 0x0001 names the encoding of the profile text carried in TLV 0x0002.
      a.AppString("text/aolrtf; charset=\"us-ascii\"");

      b.Type = 0x0002;
      b.AppString(profile);
      
      snac.AppendTLV(a);
      snac.AppendTLV(b);
      RetVal.AppendSNAC(snac);

      return RetVal;
    }
  }
}
