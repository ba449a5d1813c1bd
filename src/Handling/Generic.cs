/*
 * Handles the generic service SNACs a connection goes through while it is set up. Server-ready
 * triggers sending capabilities and a rate-limit request. The rate-limit reply is stored on the
 * connection and acknowledged; then either the BOS rights queries (when the owner's login_seq is
 * 0) or the ready packet are sent. A redirect reply opens a new connection to the named server, as
 * a ChatConn for a chat room or a plain Conn otherwise, and sends it the received cookie.
 */
using System;
using System.Collections.Generic;

namespace oscar.Handling {
  public class Generic {
    public static void HandleGeneric(Conn _conn, SNAC s) {
      switch(s.Subtype) {
        case 0x03: ServerReady(_conn, s);
                   break;

        case 0x05: ServiceRedirect(_conn, s);
                   break;

        case 0x07: RecvRateLimits(_conn, s);
                   // Runs after RecvRateLimits has stored the classes and sent its ack, so the ack
                   // always goes out before these packets.
                   if(_conn.Owner.login_seq == 0) {
                     Login.BosRightsQuery(_conn);
                   } else {
                     Login.SendReady(_conn);
                   }
                   
                   break;
      }
    }

    //answers server ready with our capabilities and a rate limit request
    public static void ServerReady(Conn _conn, SNAC s) {
      Login.SendCapabilities(_conn);
      Login.RateInfoReq(_conn);
    }

    public static void ServiceRedirect(Conn _conn, SNAC s) {
      //get data
      List<TLV> tlvs = s.GetTLVs();

      //tlv parsing vars
      string loc = "";
      int index = 0;
      ushort port = 0;
      List<Protocol.LoginFactory.service> services = new List<Protocol.LoginFactory.service>();
      Protocol.LoginFactory.service v;

      //chat-related
      string cookie = "";
      bool chatNav = false;
      bool chatRoom = false;

      //for the second service
      v._service = 0x0000;
      v._dllver = 0x00000000;
      v._version = 0x00;

      foreach(TLV t in tlvs) {
        switch(t.Type) {
          // The TLV value is the requested service family: 0x0D marks chat navigation and 0x0E a
          // chat room. It becomes the first entry in the new connection's service list.
          case 0x0D:  if(t.Get16(0) == 0x0D)
                        chatNav = true;

                      if(t.Get16(0) == 0x0E)
                        chatRoom = true;

                      v._service = t.Get16(0);
                      v._dllver = 0x00000001;
                      v._version = 0x00000001;
                      break;

          case 0x05: /* BOS SERVER ADDRESS */
                      loc = t.GetString(0,t.Length);
                    
                      index = (loc.LastIndexOf(':'));

                      // The address may carry a ":port" suffix; without one, 5190 is used. The
                      // split is on the last colon, so "host:5191" gives host and 5191.
                      if(index == -1) {
                        port = 5190;
                      } else {
                        port = Convert.ToUInt16(loc.Substring(index+1));
                        loc = loc.Substring(0,index);
                      }

                      break;

          case 0x06: /* BOS'ES SERVER COOKIE */
                    cookie = t.GetString(0, t.Length);
                      break;
        }
      }

      // If the address, port or cookie is missing, the redirect is dropped without connecting.
      if(cookie == "" || loc == "" || port == 0)
        return;

      // v is a struct, so Add stores a copy and the changes below make a separate second entry
      // (service 0x0001). With no 0x0D TLV, the first entry stays all zeros.
      services.Add(v);
      v._service = 0x0001;
      v._version = 0x00000004;
      v._dllver = 0x00000001;
      services.Add(v);

      //connect to the new server, send them our cookie
      if(!chatRoom) {
        Conn bos = _conn.Owner.NewConnect(loc, port, services);

        if(chatNav) {
          _conn.Owner.Chat = bos;
        }
        
        FLAP f = oscar.Protocol.LoginFactory.MakeNewConn(cookie);
        bos.SendFLAP(f);
      } else {
        // A chat room gets a ChatConn built from the address and cookie only; the port and
        // services are not passed.
        ChatConn c = _conn.Owner.NewChatConn(loc, cookie);

        FLAP f = oscar.Protocol.LoginFactory.MakeNewConn(cookie);
        c.SendFLAP(f);
      }
    }

    public static void RecvRateLimits(Conn _conn, SNAC s) {
      ushort classes = s.Get16(0);
      int currentpacketpointer = 0x2;

      for(int i = 0; i < classes; i++) {
        Conn.RateInfo ri;
        ri.id = s.Get16(currentpacketpointer);
        ri.windowSize = s.Get32N(currentpacketpointer+0x02);
        ri.clearLevel = s.Get32N(currentpacketpointer+0x06);
        ri.alertLevel = s.Get32N(currentpacketpointer+0x0A);
        ri.limitLevel = s.Get32N(currentpacketpointer+0x0E);
        ri.disconnectLevel = s.Get32N(currentpacketpointer+0x12);
        ri.currentLevel = s.Get32N(currentpacketpointer+0x16);
        ri.maxLevel = s.Get32N(currentpacketpointer+0x1A);
        ri.lastTime = s.Get32N(currentpacketpointer+0x1E);
        ri.state = s.GetByte(currentpacketpointer+0x22);
        // Each class record is 35 bytes: a 2-byte id, eight 32-bit values, and a 1-byte state at
        // +0x22.
        currentpacketpointer += 35;

        _conn.AddRateInfo(ri);
      }
      Login.RateInfoAck(_conn);
    }
  }
}
