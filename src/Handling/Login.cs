/*
 * Builds and sends the packets of the sign-on sequence and parses the login server's replies.
 * AuthKeyResponse answers the key challenge with an MD5 login packet. MD5LoginResponse reads the
 * BOS address and cookie, opens the BOS connection and sends the cookie. Generic then drives each
 * connection's setup through RateInfoReq, RateInfoAck, BosRightsQuery and SendReady. Senders that
 * batch packets number their FLAPs Sequence+0, +1, ... and their request ids ReqID+0, +1, ..., so
 * each packet in a batch carries its own values.
 */
using System;
using oscar;
using oscar.Protocol;
using System.Collections.Generic;
using System.Linq;

namespace oscar.Handling {
  public class Login {
    /// <summary>
    /// Sends two service 0x13 SNACs, subtype 0x07 then 0x11, as separate FLAPs in that order.
    /// </summary>
    public static void SSIActivate(Conn _conn) {
      List<FLAP> packets = new List<FLAP>();

      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = _conn.Sequence;

      s.Service = 0x13;
      s.Subtype = 0x07;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID;
    
      f.AppendSNAC(s);
      packets.Add(f);

      f = new FLAP();
      s = new SNAC();
    
      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence+1);

      s.Service = 0x13;
      s.Subtype = 0x11;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 1;
    
      f.AppendSNAC(s);
    
      packets.Add(f);

      foreach(FLAP packet in packets) {
        _conn.SendFLAP(packet);
      }
      
    }

    /// <summary>
    /// Sends seven queries in one batch, with sequences Sequence through Sequence+6, covering
    /// services 0x01, 0x13 (twice), 0x02, 0x03, 0x04 and 0x09.
    /// </summary>
    public static void BosRightsQuery(Conn _conn) {
      List<FLAP> packets = new List<FLAP>();

      //Self info request
      FLAP f = new FLAP();
      SNAC s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = _conn.Sequence;

      s.Service = 0x01;
      s.Subtype = 0x0E;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID;
    
      f.AppendSNAC(s);
      packets.Add(f);

      //List Rights Request
      f = new FLAP();
      s = new SNAC();
      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 1);

      s.Service = 0x13;
      s.Subtype = 0x02;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 1;
    
      f.AppendSNAC(s);
      packets.Add(f);

      //List Request
      f = new FLAP();
      s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 2);

      s.Service = 0x13;
      s.Subtype = 0x04;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 2;

      f.AppendSNAC(s);

      packets.Add(f);

     //location rights query
      f = new FLAP();
      s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 3);

      s.Service = 0x0002;
      s.Subtype = 0x02;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 3;

      f.AppendSNAC(s);

      packets.Add(f);

     //buddy list rights query
      f = new FLAP();
      s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 4);

      s.Service = 0x0003;
      s.Subtype = 0x02;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 4;

      f.AppendSNAC(s);

      packets.Add(f);

      //ICBM parameters query
      f = new FLAP();
      s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 5);

      s.Service = 0x0004;
      s.Subtype = 0x04;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 5;

      f.AppendSNAC(s);

      packets.Add(f);

      //privacy rights query
      f = new FLAP();
      s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = (ushort)(_conn.Sequence + 6);

      s.Service = 0x0009;
      s.Subtype = 0x02;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID + 6;

      f.AppendSNAC(s);

      packets.Add(f);

      foreach(FLAP packet in packets) {
        _conn.SendFLAP(packet);
      }
    }


    public static void RateInfoReq(Conn _conn) {
      
      FLAP f = new FLAP();
      SNAC s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = _conn.Sequence;

      s.Service = 0x01;
      s.Subtype = 0x06;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID;
    
      f.AppendSNAC(s);

      _conn.SendFLAP(f);

    }

    public static void RateInfoAck(Conn _conn) {

      FLAP f = new FLAP();
      SNAC s = new SNAC();

      f.Channel = 0x02;
      f.Sequence = _conn.Sequence;

      s.Service = 0x01;
      s.Subtype = 0x08;
      s.Flags = 0x00;
      s.ReqID = _conn.ReqID;

      // Echoes back the id of each rate class stored by RecvRateLimits, in stored order; with no
      // classes the SNAC body is empty.
      List<Conn.RateInfo> Classes = _conn.GetRateClasses();

      for(int i = 0; i < Classes.Count(); i++) {
        s.App16(Classes[i].id);
      }
  
      f.AppendSNAC(s);

      _conn.SendFLAP(f);

    }

    public static void SendReady(Conn _conn) {
      FLAP f = LoginFactory.MakeReady(_conn.Sequence, _conn.ReqID, _conn.Services);
      _conn.SendFLAP(f);
    }

    public static void SendCapabilities(Conn _conn) {
      FLAP f = LoginFactory.MakeCapabilities(_conn.Sequence, _conn.ReqID, _conn.Services);
      _conn.SendFLAP(f);
    }

    public static void AuthKeyResponse(SNAC s, Conn _conn) {
      FLAP f;

      //get the message
      int authKeyLen = s.GetByte(1);
      string authKey = s.GetString(2, authKeyLen);
      
      System.Console.WriteLine("MD5 Auth Challenge: {0}", authKey);

      //generate MD5 login response
      f = LoginFactory.MakeMD5Auth(_conn.Owner.screenname, _conn.Owner.password, authKey, _conn.Sequence, _conn.ReqID);

      //send off the MD5 login response
      _conn.SendFLAP(f);
    }

    public static void MD5LoginResponse(SNAC s, Conn _conn) {
      List<TLV> tlvs = s.GetTLVs();

      string bosAddress = "";
      string authCookie = "";
      ushort port = 0;

      foreach(TLV t in tlvs) {
        int index;

        switch(t.Type) {
          case 0x05: /*server address*/
            bosAddress = t.GetString(0, t.Length);
            index = bosAddress.LastIndexOf(':');
            // The port is whatever follows the last colon, so "host:5190" gives "host" and 5190.
            port = Convert.ToUInt16(bosAddress.Substring(index+1));
            bosAddress = bosAddress.Substring(0, index);
            System.Console.WriteLine("BOS Socket: {0} {1}", bosAddress, port); 
            break;

          case 0x06: /*auth cookie*/  
            authCookie = t.GetString(0, t.Length);
            System.Console.WriteLine("Auth Cookie received.");
            break;

          case 0x08: /*error code -- Incorrect password/SN */
            // A login error sets login_seq to -1 and closes this connection. The BOS step below
            // runs only if an address, a port and a cookie were all read.
            _conn.Owner.login_seq = -1;
            _conn.Close();
            break;
        }
      }

      //connect to bos
      if(bosAddress != "" && port != 0 && authCookie != "") {
        Conn bos = _conn.Owner.NewConnect(bosAddress, port, LoginFactory.DefaultServices());
        // A null connection is reported and ends the method, so no cookie is sent.
        if(bos == null) {
          System.Console.WriteLine("Error connecting to the BOS Server.");
          return;
        } else {
          System.Console.WriteLine("Connected to the bos server.");
        }

        //send on-go connection packet
        FLAP f = LoginFactory.MakeNewConn(authCookie);

        bos.SendFLAP(f);
      }
    }
  }
}
