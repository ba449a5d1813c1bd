using System;
using System.Text;

namespace oscar
{
    /**
     * Handles Type-Length-Value components of FLAPs and SNACs.
     */
    public class TLV : BaseData
    {
        private ushort _type = UInt16.MaxValue;
        public ushort Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /**
         * Gets the complete TLV including type and length
         * @returns An array of bytes containing the TLV header and all data
         */
        public byte[] GetFullTLV()
        {
            // Type and length are written big-endian, the reverse of BitConverter on little-endian
            // hosts; e.g. type 0x0025 becomes 00 25.
            byte[] full = new byte[_len + 2 + 2];
            byte[] header = BitConverter.GetBytes(_type);
            full[0] = header[1];
            full[1] = header[0];

            header = BitConverter.GetBytes(_len);
            full[2] = header[1];
            full[3] = header[0];

            for (int i = 0; i < _len; i++)
            {
                full[i + 4] = _data[i];
            }

            return full;
        }
    }
}
