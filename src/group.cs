using System;
using System.Collections.Generic;

namespace oscar
{
    /// <summary>
    /// A stored group; buddies must be non-null before BuddyToGroup adds to it, which AddGroup
    /// ensures.
    /// </summary>
    public struct group
    {
        public ushort id;
        public String name;
        public List<buddy> buddies;
    }
}
