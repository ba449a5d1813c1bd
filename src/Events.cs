/*
 * Defines the event objects that connection handlers queue on the owning Oscar object for the
 * client to dequeue. Each subclass constructor sets the inherited type tag to its own event_type
 * value. A consumer can therefore switch on type and cast to the matching subclass to read its
 * fields. A plain Event keeps event_none.
 */
using System;

namespace oscar
{
    /// <summary>
    /// Apart from event_none, each value pairs with exactly one subclass below, whose constructor
    /// assigns it.
    /// </summary>
    public enum event_type
    {
        event_none, event_im_recv, event_chat_msg,
        event_chat_entered, event_chat_left,
        event_new_group, event_new_buddy,
        event_buddy_online, event_buddy_offline
    }

    public class Event
    {
        /// <summary>
        /// Protected so subclass constructors can set the tag directly, without going through the
        /// property.
        /// </summary>
        protected event_type _type;

        public Event()
        {
            type = event_type.event_none;
        }

        public event_type type { get { return _type; } set { _type = value; } }
    }

    /// <summary>
    /// Queued once per screen name found in a buddy-arrived SNAC, subtype 0x000b.
    /// </summary>
    public class BuddyOnlineEvent : Event
    {
        private String _sn;

        public BuddyOnlineEvent()
        {
            _type = event_type.event_buddy_online;
        }

        public String Screenname
        {
            get { return _sn; }
            set { _sn = value; }
        }
    }

    /// <summary>
    /// Queued once per screen name found in a buddy-departed SNAC, subtype 0x000c.
    /// </summary>
    public class BuddyOfflineEvent : Event
    {
        private String _sn;

        public BuddyOfflineEvent()
        {
            _type = event_type.event_buddy_offline;
        }

        public String Screenname
        {
            get { return _sn; }
            set { _sn = value; }
        }
    }

    /// <summary>
    /// Queued for server-stored entries of object type 1 with a non-empty name, after the group is
    /// added to the owner's group list.
    /// </summary>
    public class NewGroupEvent : Event
    {
        private String _name;
        private ushort _id;

        public NewGroupEvent()
        {
            _type = event_type.event_new_group;
        }

        public ushort GroupID
        {
            get { return _id; }
            set { _id = value; }
        }

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    /// <summary>
    /// Queued for entries of object type 0. The buddy is filed only if a group with this GroupID
    /// was added earlier.
    /// </summary>
    public class NewBuddyEvent : Event
    {
        private String _name;
        private ushort _group_id;

        public NewBuddyEvent()
        {
            _type = event_type.event_new_buddy;
        }

        public ushort GroupID
        {
            get { return _group_id; }
            set { _group_id = value; }
        }

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    /// <summary>
    /// sn and room stay null until the producer sets them after construction.
    /// </summary>
    public class ChatEnteredEvent : Event
    {
        private String _sn;
        private String _room;

        public ChatEnteredEvent() { _type = event_type.event_chat_entered; }

        public String sn { get { return _sn; } set { _sn = value; } }
        public String room { get { return _room; } set { _room = value; } }
    }

    public class ChatLeftEvent : Event
    {
        private String _sn;
        private String _room;

        public ChatLeftEvent() { _type = event_type.event_chat_left; }

        public String sn { get { return _sn; } set { _sn = value; } }
        public String room { get { return _room; } set { _room = value; } }
    }

    public class IMMsgEvent : Event
    {
        private String _sn;
        private String _msg;

        public IMMsgEvent() { _type = event_type.event_im_recv; }

        public String sn { get { return _sn; } set { _sn = value; } }
        public String msg { get { return _msg; } set { _msg = value; } }
    }

    /// <summary>
    /// Carries sender, text and room together, unlike IMMsgEvent, which has no room.
    /// </summary>
    public class ChatMsgEvent : Event
    {
        private String _sn;
        private String _msg;
        private String _room;

        public ChatMsgEvent() { _type = event_type.event_chat_msg; }

        public String sn { get { return _sn; } set { _sn = value; } }
        public String msg { get { return _msg; } set { _msg = value; } }
        public String room { get { return _room; } set { _room = value; } }
    }
}
