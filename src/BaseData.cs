/*
 * Holds a growable byte buffer that the packet classes (FLAP, SNAC, TLV) inherit for reading and
 * building protocol data. Readers return zero, or a shorter string, instead of throwing when an
 * offset runs past the data. Writers insert rather than overwrite: each Set call allocates a new
 * array one field larger, copies the bytes before the offset, writes the field, then shifts the
 * rest right. The App methods call Set at the current Length, so repeated appends build a packet
 * in call order.
 */
using System;

namespace oscar {
  public class BaseData {
    
    /// <summary>
    /// Null until the first write; _len, not _data.Length, is the count of valid bytes.
    /// </summary>
    protected byte[] _data;
    protected ushort _len;


    /* The length of the data stored.*/
    public ushort Length { get { return _len; } }

    /* The data stored in this BaseData element.*/
    public byte[] Data { get { return _data; } }

    /* Retreive a byte from a specified location.*/
    public byte GetByte(int offset) {
      // An offset past the end yields 0 rather than an exception; a negative offset still throws.
      if(offset >= _len) return 0x00;
      
      return _data[offset];
    }

    /* Retrieve a 16 bit integer from the stored data.*/
    public ushort Get16(int offset) {
      try {
        // The high byte comes first, so bytes 0x12,0x34 give 0x1234. Any out-of-range read is
        // caught and returns 0.
        ushort retval = (ushort)((_data[offset]<<8) | _data[offset + 1]);
        return retval;
      } catch(Exception e) {
        return 0x0000;
      }
    }

    /* Retrieve a 32 bit integer from the stored data.*/
    public uint Get32(int offset) {
      try {
        //note: this might be little endian, whereas the rest are big endian
        uint retval = BitConverter.ToUInt32(_data, offset);

        return retval;
      } catch(Exception e) {
        return 0x00000000;
      }

    } 

    /// <summary>
    /// Reads the same high-byte-first way as Get16.
    /// </summary>
    public ushort Get16N(int offset) {
      try {
        ushort retval = (ushort)((_data[offset]<<8) | _data[offset + 1]);
        return retval;
      } catch(Exception e) {
        return 0x0000;
      }
    }

    public uint Get32N(int offset) {
      try {
        // Example: bytes 00 00 01 02 give 0x00000102 (258).
        uint retval = ((uint)_data[offset+0] << 24) + 
                   ((uint)_data[offset+1] << 16) +
                   ((uint)_data[offset+2] << 8) +
                   ((uint)_data[offset+3]);
        return retval;
      } catch(Exception e) {
        return 0x00000000;
      }
    }

    public string GetString(int offset, int maxlen) {
      string retval = "";
      
      try {
        // Clamps the count so reading stops at the end; an offset at or past Length reads no chars
        // and returns "".
        if(offset + maxlen > _len) maxlen = _len - offset;

        for(int i = offset; i < maxlen+offset; i++) {
          // Each byte maps to the char with the same code, 0 to 255.
          retval += Convert.ToChar(_data[i]);
        }

        return retval;
      } catch(Exception e) {
        return retval;
      }
    }

    /* Setting Values*/
    public void AppByte(byte s) {
      SetByte(s, Length);
    }

    public void App16(ushort s) {
      Set16(s, Length);
    }

    public void App32(uint s) {
      Set32(s, Length);
    }

    public void AppString(string s) {
      SetString(s, Length);
    }

    public void SetByte(byte s, int offset) {
      // On an empty buffer with offset 0, neither copy loop touches the null _data, so the first
      // append succeeds.
      byte[] n = new byte[_len + 1];

      try
      { 
        for(int i = 0; i < offset; i++) {
          n[i] = _data[i];
        }

        // Example: data A,B with SetByte(X,1) becomes A,X,B. An offset above Length throws inside
        // the try, is printed, and leaves the buffer unchanged.
        n[offset] = s;

        for(int i = offset + 1; i < _len + 1; i++) {
          n[i] = _data[i-1];
        }

        _data = n;
        _len += 1;
      }
      catch(Exception e)
      {
        System.Console.WriteLine("{0}", e);
      }
    }

    public void Set16(ushort s, int offset) {
      byte[] n = new byte[_len + 2];
      byte[] m;

      try
      { 
        for(int i = 0; i < offset; i++) {
          n[i] = _data[i];
        }

        m = BitConverter.GetBytes(s);

        // BitConverter gives host byte order; taking m[1] first writes the high byte first on a
        // little-endian host.
        n[offset] = m[1];
        n[offset + 1] = m[0];

        for(int i = offset + 2; i < _len + 2; i++) {
          n[i] = _data[i-2];
        }

        _data = n;
        _len += 2;
      }
      catch(Exception e)
      {
        System.Console.WriteLine("{0}", e);
      }
    }

    public void Set32(uint s, int offset) {
      byte[] n = new byte[_len + 4];
      byte[] m;

      try
      { 
        for(int i = 0; i < offset; i++) {
          n[i] = _data[i];
        }

        m = BitConverter.GetBytes(s);

        n[offset] = m[3];
        n[offset + 1] = m[2];
        n[offset + 2] = m[1];
        n[offset + 3] = m[0];


        for(int i = offset + 4; i < _len + 4; i++) {
          n[i] = _data[i-4];
        }

        _data = n;
        _len += 4;
      }
      catch(Exception e)
      {
        System.Console.WriteLine("{0}", e);
      }
    }

    public void SetString(string s, int offset) {
      byte[] n = new byte[_len + s.Length];

      try
      { 
        for(int i = 0; i < offset; i++) {
          n[i] = _data[i];
        }

        for(int i = 0; i < s.Length; i++) {
          // Chars above 0xFF have no single-byte form and are written as '?'.
          byte b = s[i] > 0xFF ? (byte)'?' : Convert.ToByte(s[i]);
          n[offset + i] = b;
        }

        for(int i = offset + s.Length; i < _len + s.Length; i++) {
          n[i] = _data[i-s.Length];
        }

        _data = n;
        _len += Convert.ToUInt16(s.Length);
      }
      catch(Exception e)
      {
        System.Console.WriteLine("{0}", e);
      }
    }

    /// <summary>
    /// Inserting each byte at offset+i keeps the array's order, so the whole array lands at offset,
    /// ahead of the old bytes there.
    /// </summary>
    public void SetByteArray(byte[] s, int offset) {
      for(int i = 0; i < s.Length; i++) {
        SetByte(s[i], offset + i);
      }
    }
  }
}
