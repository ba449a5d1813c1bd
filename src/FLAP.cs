/*
 * Wraps a payload in a six-byte frame header: a fixed first byte, the channel, a 16-bit sequence
 * and a 16-bit payload length, all high byte first. Outgoing packets are built by appending a
 * serialized SNAC or TLV to the payload. Incoming payloads are split back into a SNAC by GetSNAC.
 */
using System;

namespace oscar {
  public class FLAP : BaseData {
    private byte _id = 0x2A;
    private byte _channel = 0xFF;
    private ushort _sequence;
    private bool _containsSnac;

    public bool ContainsSnac { get { return _containsSnac; } }

    public SNAC GetSNAC() {
      SNAC s = new SNAC();

      try
      {
      // The first ten payload bytes are the SNAC header (service, subtype, flags, then a 32-bit
      // request id); the rest is copied as the SNAC body.
      s.Service = (ushort)((_data[0]<<8) | _data[1]);
      s.Subtype = (ushort)((_data[2]<<8) | _data[3]);
      s.Flags = (ushort)((_data[4]<<8) | _data[5]);
      s.ReqID = ((uint)_data[6] << 24) +
                ((uint)_data[7] << 16) +
                ((uint)_data[8] << 8) +
                ((uint)_data[9]);

      for(int i = 10; i < _len; i++) {
        s.AppByte(_data[i]);
      }

      return s;
      }
      catch(Exception e)
      {
        System.Console.WriteLine("{0}", e);
        // A payload shorter than ten bytes ends up here and gives null.
        return null;
      }
    }

    public byte[] GetFullFLAP() {
      byte[] ret = new byte[_len + 0x01 + 0x01 + 0x02 + 0x02];
      byte[] seq;

      ret[0] = _id;
      ret[1] = _channel;

      seq = BitConverter.GetBytes(_sequence);
      ret[2] = seq[1];
      ret[3] = seq[0];

      // The length field counts the payload only, not these six header bytes.
      seq = BitConverter.GetBytes(_len);
      ret[4] = seq[1];
      ret[5] = seq[0];


      for(int i = 0; i < _len; i++) {
        ret[i+6] = _data[i];
      }

      return ret;
    }

    public void AppendSNAC(SNAC s) {
      byte[] snacPart = s.GetFullSNAC();
      for(int i = 0; i < snacPart.Length; i++) {
        AppByte(snacPart[i]);
      }
      _containsSnac = true;
    }

    public void AppendTLV(TLV t) {
      byte[] tlvPart = t.GetFullTLV();
      for(int i = 0; i < tlvPart.Length; i++) {
        AppByte(tlvPart[i]);
      }
    }


    

    public byte Channel {
      get { return _channel; }
      set { _channel = value; }
    }

    public ushort Sequence {
      get { return _sequence; }
      set { _sequence = value; }
    }
  }
}
