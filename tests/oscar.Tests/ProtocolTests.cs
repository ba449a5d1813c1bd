/*
 * Exercises the OSCAR protocol classes in memory: tests build SNACs and TLVs, wrap them in FLAPs,
 * then check the encoded bytes or parse them back. A small harness runs one SNAC through Handler
 * against a new Oscar so tests can inspect its groups and event queue. Several inputs declare
 * lengths that run past their data on purpose, to pin down how parsing behaves then.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using oscar;
using oscar.Handling;
using oscar.Protocol;
using Xunit;

namespace oscar.Tests
{
    /// <summary>
    /// The protocol layer without sockets: FLAP, SNAC and TLV encoding, the password hash and
    /// the handling of incoming buddy-list SNACs.
    /// </summary>
    public class ProtocolTests
    {
        static SNAC NewSNAC(ushort service, ushort subtype, ushort flags)
        {
            return new SNAC { Service = service, Subtype = subtype, Flags = flags, ReqID = 0x01020304 };
        }

        static TLV NewTLV(ushort type, string value)
        {
            TLV t = new TLV { Type = type };
            t.AppString(value);
            return t;
        }

        [Fact]
        public void FlapRoundTripsSnacWithTlvs()
        {
            SNAC s = NewSNAC(0x17, 0x02, 0);
            s.AppendTLV(NewTLV(0x25, "ab"));
            FLAP f = new FLAP { Channel = 2, Sequence = 0x0102 };
            f.AppendSNAC(s);

            // Header is the start byte, channel, big-endian sequence, then a payload length of 16:
            // the 10-byte SNAC header, 4 bytes of TLV type and length, and the 2 bytes of "ab".
            Assert.Equal(new byte[] { 0x2A, 2, 0x01, 0x02, 0x00, 16 }, f.GetFullFLAP().Take(6));

            SNAC back = f.GetSNAC();
            Assert.Equal(0x17, back.Service);
            Assert.Equal(0x02, back.Subtype);
            Assert.Equal(0x01020304u, back.ReqID);
            TLV t = Assert.Single(back.GetTLVs());
            Assert.Equal(0x25, t.Type);
            Assert.Equal("ab", t.GetString(0, t.Length));
        }

        [Fact]
        public void GetTLVsSkipsFlagBytesAndRejectsOverrun()
        {
            SNAC flagged = NewSNAC(0x13, 0x06, 0x8000);
            // With flag 0x8000 set, a word precedes the TLVs, and GetTLVs is expected to step over
            // it and still find the one TLV.
            flagged.App16(0x0006);
            flagged.AppendTLV(NewTLV(0x05, "x"));
            Assert.Equal(0x05, Assert.Single(flagged.GetTLVs()).Type);

            SNAC overrun = NewSNAC(0x17, 0x03, 0);
            // The TLV claims 10 value bytes but only 1 follows, so the whole parse must yield null
            // rather than a partial list.
            overrun.App16(0x0001);
            overrun.App16(10);
            overrun.AppString("x");
            Assert.Null(overrun.GetTLVs());
        }

        [Fact]
        public void HashPWIsMD5OfChallengePasswordHashAndAgent()
        {
            byte[] expected = MD5.HashData(Encoding.ASCII.GetBytes("4711")
                .Concat(MD5.HashData(Encoding.ASCII.GetBytes("secret")))
                .Concat(Encoding.ASCII.GetBytes("AOL Instant Messenger (SM)")).ToArray());

            Assert.Equal(expected, LoginFactory.HashPW("4711", "secret"));
        }

        /// <summary>
        /// Runs one SNAC through the handler with the default service table on a new Oscar whose
        /// login_seq is already set, and returns that Oscar so tests can read the resulting state.
        /// </summary>
        static Oscar Handle(SNAC s)
        {
            Oscar o = new Oscar();
            o.login_seq = 1;
            FLAP f = new FLAP { Channel = 2 };
            f.AppendSNAC(s);
            new Handler(new Conn(o, LoginFactory.DefaultServices())).HandleFLAP(f);
            return o;
        }

        /// <summary>
        /// Writes one stored-list entry: a length-prefixed name, group ID, item ID, type, and an
        /// extra-data length of zero.
        /// </summary>
        static void AppItem(SNAC s, string name, ushort group, ushort item, ushort type)
        {
            s.App16((ushort)name.Length);
            s.AppString(name);
            s.App16(group);
            s.App16(item);
            s.App16(type);
            s.App16(0);
        }

        [Fact]
        public void StoredListSkipsRootDropsStrayBuddyAndStopsAtOverrun()
        {
            SNAC s = NewSNAC(0x13, 0x06, 0);
            // Five entries are declared: a nameless root in group 0, Friends, bob inside it, ghost
            // in a group 9 that nothing defines, and a fifth whose 200-byte name length runs past
            // the data.
            s.AppByte(0);
            s.App16(5);
            AppItem(s, "", 0, 0, 1);
            AppItem(s, "Friends", 1, 0, 1);
            AppItem(s, "bob", 1, 5, 0);
            AppItem(s, "ghost", 9, 6, 0);
            s.App16(200);
            s.AppString("carol");
            s.App32(0);

            Oscar o = Handle(s);

            group g = Assert.Single(o.Groups);
            Assert.Equal("Friends", g.name);
            Assert.Equal(new[] { "bob" }, g.buddies.Select(b => b.name));
        }

        [Fact]
        public void BuddyArrivalQueuesOneEventPerEntry()
        {
            SNAC s = NewSNAC(0x03, 0x0B, 0);
            // Each entry is a length byte, the screenname, a zero word and a TLV count; amy has
            // one TLV and ben none, so the count decides where ben starts.
            s.AppByte(3);
            s.AppString("amy");
            s.App16(0);
            s.App16(1);
            s.AppendTLV(NewTLV(0x01, "xy"));
            s.AppByte(3);
            s.AppString("ben");
            s.App16(0);
            s.App16(0);

            Oscar o = Handle(s);

            Assert.Equal(new[] { "amy", "ben" },
                o.GetEventQ().Select(e => ((BuddyOnlineEvent)e).Screenname));
        }

        [Fact]
        public void ReadsPastTheEndClampOrGiveZero()
        {
            TLV t = NewTLV(1, "abc");
            // On "abc", a string read clamps to the two bytes left, while 16- and 32-bit reads
            // lacking whole bytes return zero.
            Assert.Equal("bc", t.GetString(1, 10));
            Assert.Equal(0, t.Get16(2));
            Assert.Equal(0u, t.Get32N(1));
        }
    }
}
