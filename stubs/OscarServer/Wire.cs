// Stand-in for the OSCAR server, there to run and test the library here: its own big-endian
// encoding and decoding of FLAP bodies, SNACs and TLVs.
using System;
using System.Collections.Generic;
using System.Text;

namespace OscarServer
{
    public class Writer
    {
        private readonly List<byte> _bytes = new List<byte>();

        public Writer U8(int v) { _bytes.Add((byte)v); return this; }
        public Writer U16(int v) { _bytes.Add((byte)(v >> 8)); _bytes.Add((byte)v); return this; }
        public Writer U32(uint v) { U16((int)(v >> 16)); return U16((int)(v & 0xFFFF)); }
        public Writer Raw(byte[] b) { _bytes.AddRange(b); return this; }
        public Writer Str(string s) { return Raw(Encoding.Latin1.GetBytes(s)); }
        public Writer Tlv(int type, byte[] value) { U16(type).U16(value.Length); return Raw(value); }
        public Writer Tlv(int type, string value) { return Tlv(type, Encoding.Latin1.GetBytes(value)); }
        public byte[] ToArray() { return _bytes.ToArray(); }
    }

    public class Reader
    {
        private readonly byte[] _data;
        private int _pos;

        public Reader(byte[] data, int pos = 0) { _data = data; _pos = pos; }

        public bool More { get { return _pos < _data.Length; } }
        public int U8() { return _data[_pos++]; }
        public int U16() { int v = _data[_pos] << 8 | _data[_pos + 1]; _pos += 2; return v; }

        /// <summary>Takes n bytes, or what is left when fewer remain.</summary>
        public byte[] Bytes(int n)
        {
            n = Math.Min(n, _data.Length - _pos);
            byte[] b = _data[_pos..(_pos + n)];
            _pos += n;
            return b;
        }

        public string Str(int n) { return Encoding.Latin1.GetString(Bytes(n)); }

        /// <summary>Reads TLVs to the end; a later TLV of the same type wins.</summary>
        public Dictionary<int, byte[]> Tlvs()
        {
            Dictionary<int, byte[]> tlvs = new Dictionary<int, byte[]>();
            while (_pos + 4 <= _data.Length)
            {
                int type = U16();
                tlvs[type] = Bytes(U16());
            }
            return tlvs;
        }
    }
}
