using System;

namespace oscar.Protocol
{
    public class IMFactory
    {
        /**
         * Returns FLAP containing IM to 'to'
         * @param seq FLAP sequence
         * @param req_id Request ID
         * @param to Screen name (receiver)
         * @param message IM message
         */
        public static FLAP MakeIM(ushort seq, uint req_id, string to, string message)
        {
            // Family 4 subtype 6 sends a message on ICBM channel 1.
            FLAP flap = new FLAP();
            SNAC snac = new SNAC();
            TLV secTLV = new TLV();

            flap.Channel = 2;
            flap.Sequence = seq;

            snac.Service = 4;
            snac.Subtype = 6;
            snac.Flags = 0;
            snac.ReqID = req_id;

            /**
             * 8 bytes of message cookie
             */
            snac.App32(0); snac.App32(0);

            snac.App16(1);  // ICBM Channel
            // The recipient length is a single byte, so names longer than 255 characters wrap
            // around in the count.
            snac.AppByte((byte)to.Length);
            snac.AppString(to);

            /**
             * Message TLV
             */
            secTLV.Type = 2;
            // The 0x05 fragment lists required capabilities: length 1, then one byte of value 1.
            secTLV.AppByte(5);
            secTLV.AppByte(1);      // 0x05 01 (we're dealing w/ icbm channel 1)
            secTLV.App16(0x01);
            secTLV.AppByte(0x01);
            secTLV.AppByte(0x01);
            secTLV.AppByte(0x01);
            // The message fragment length covers the 4 bytes of charset fields plus the text; e.g.
            // "hi" gives 6.
            secTLV.App16((ushort)(message.Length + 0x04)); // +4 because of this packet
            // The 4 zero bytes set the charset and subset fields that come before the text.
            secTLV.App32(0);
            secTLV.AppString(message);

            snac.AppendTLV(secTLV);
            flap.AppendSNAC(snac);

            return flap;
        }
    }
}
