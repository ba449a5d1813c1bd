/*
 * Turns buddy-arrived (0x000b) and buddy-departed (0x000c) SNACs into online and offline events
 * queued on the connection's owner. Both subtypes walk the same record layout: a length byte, that
 * many name bytes, two skipped bytes, a 16-bit TLV count, then the TLVs, skipped by their length
 * fields. Other subtypes are ignored.
 */
using System;
using System.Text;

namespace oscar.Handling
{
    public class Buddylist
    {
        public static void HandleBuddylist(Conn _conn, SNAC s)
        {
            switch (s.Subtype)
            {
                case 0x000b:
                    // Buddy arrived
                    int curr = 0;
                    // Records follow each other back to back until the offset reaches the end.
                    while (curr < s.Length)
                    {
                        byte len = s.GetByte(curr);
                        // len+5 covers the length byte, the name and the four bytes after it, so a
                        // record cut short stops parsing without an event. Example: len 4 at
                        // offset 0 puts the name in bytes 1–4, the count in 7–8 and the first TLV
                        // at 9.
                        if (curr + len + 5 > s.Length)
                            break;
                        String sn = s.GetString(curr + 1, len);
                        ushort tlvs = s.Get16(curr + len + 3);

                        BuddyOnlineEvent boe = new BuddyOnlineEvent();
                        boe.Screenname = sn;
                        // The event is queued before the TLVs are skipped, so a truncated TLV run
                        // still reports the buddy.
                        _conn.Owner.AddEvent(boe);

                        curr += len + 5;
                        for (int i = 0; i < tlvs; i++)
                        {
                            // A TLV header past the end, or a value length that overshoots, leaves
                            // the offset at or beyond Length, which ends the outer loop.
                            if (curr + 4 > s.Length)
                            {
                                curr = s.Length;
                                break;
                            }
                            ushort tlvlen = s.Get16(curr + 2);
                            curr += tlvlen + 4;
                        }
                    }
                    break;

                // Same walk as 0x000b, with a separate offset name because both case sections
                // share one scope.
                case 0x000c:
                    // Buddy departed
                    int curr2 = 0;

                    while (curr2 < s.Length)
                    {
                        byte len = s.GetByte(curr2);
                        if (curr2 + len + 5 > s.Length)
                            break;
                        String sn = s.GetString(curr2 + 1, len);
                        ushort tlvs = s.Get16(curr2 + len + 3);

                        BuddyOfflineEvent boe = new BuddyOfflineEvent();
                        boe.Screenname = sn;
                        _conn.Owner.AddEvent(boe);

                        curr2 += len + 5;
                        for (int i = 0; i < tlvs; i++)
                        {
                            if (curr2 + 4 > s.Length)
                            {
                                curr2 = s.Length;
                                break;
                            }
                            ushort tlvlen = s.Get16(curr2 + 2);
                            curr2 += tlvlen + 4;
                        }
                    }
                    break;
            }
        }
    }
}
