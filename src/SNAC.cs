/*
 * Represents a SNAC: a 10-byte header (service, subtype, flags, request id) plus a body of TLVs
 * kept in the BaseData buffer. GetFullSNAC writes header and body high byte first for
 * FLAP.AppendSNAC, and GetTLVs splits the body back into TLV objects.
 */
using System;
using System.Collections.Generic;

//class for manipulating the SNAC
namespace oscar {
  
  public class SNAC : BaseData {

    /// <summary>
    /// Get a list of TLVs contained within this SNAC
    /// </summary>
    public List<TLV> GetTLVs() {
      List<TLV> tlvList = new List<TLV>();
      try
      {
      for(int i = 0; i < _len; i++) {
        TLV thistlv = new TLV();

        // With nonzero flags the first two body bytes are skipped. A new SNAC's flags default to
        // 0xFFFF, so callers that reparse raw bytes set Flags to 0 first.
        if(i == 0 && _flags != 0x00)
          i += 0x02;

        thistlv.Type = (ushort)((_data[i]<<8) | _data[i+1]);
        ushort tlvlen = (ushort)((_data[i+2]<<8) | _data[i+3]);
        for(int j = 0; j < tlvlen; j++) {
          thistlv.AppByte(_data[i+j+4]);
        }

        tlvList.Add(thistlv);
        // Together with the loop's i++, this moves 4 + tlvlen: a TLV of length 3 at 0 puts the
        // next one at 7.
        i+= 3 + tlvlen;
      }
      return tlvList;
      }
      catch
      {
        System.Console.WriteLine("Exception in GetTLVs for SNAC({0:x},{1:x}). Flags set to {2:x}.",
            _service, _subtype, _flags);
        // Any truncated TLV makes the whole result null, not a partial list.
        return null;
      }
    }


    //Functions for manipulating SNAC Data
    public void AppendTLV(TLV t) {
      byte[] toAdd = t.GetFullTLV();
      for(int j = 0; j < toAdd.Length; j++) {
        AppByte(toAdd[j]);
      }
    }

    public byte[] GetFullSNAC() {
      byte[] RetVal = new byte[_len + 0x02 + 0x02 + 0x02 + 0x04];
      byte[] snac_part;
      byte[] id_part;

      snac_part = BitConverter.GetBytes(_service);
      RetVal[0x00] = snac_part[1];
      RetVal[0x01] = snac_part[0];

      snac_part = BitConverter.GetBytes(_subtype);
      RetVal[0x02] = snac_part[1];
      RetVal[0x03] = snac_part[0];

      snac_part = BitConverter.GetBytes(_flags);
      RetVal[0x04] = snac_part[1];
      RetVal[0x05] = snac_part[0];

      id_part = BitConverter.GetBytes(_req_id);
      // The request id goes out high byte first, reversing BitConverter's order on a little-endian
      // host.
      RetVal[0x06] = id_part[3];
      RetVal[0x07] = id_part[2];
      RetVal[0x08] = id_part[1];
      RetVal[0x09] = id_part[0];

      for(int i = 0; i < _len; i++) {
        RetVal[i+10] = _data[i];
      }

      return RetVal;
    }

    public ushort Service {
      get { return _service; }
      set { _service = value; }
    }

    public ushort Subtype {
      get { return _subtype; }
      set { _subtype = value; }
    }

    public ushort Flags {
      get { return _flags; }
      set { _flags = value; }
    }

    public uint ReqID {
      get { return _req_id; }
      set { _req_id = value; }
    }

    private ushort _service = 0xFFFF;
    private ushort _subtype = 0xFFFF;
    private ushort _flags = 0xFFFF;
    private uint _req_id = 0xFFFFFFFF;
  }
}
