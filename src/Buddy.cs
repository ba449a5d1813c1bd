/*
 * Holds a buddy's ID and screen name, kept in group buddy lists.
 */
using System;

namespace oscar
{
    public struct buddy
    {
        public ushort id;
        public String name;
    }
}
