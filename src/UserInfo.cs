/*
 * Sets the user's status message or profile by building the packet in OtherFactory and sending it
 * on the main BOS connection.
 */
using oscar.Protocol;

namespace oscar {
  public class UserInfo {
    public static void SetStatus(Oscar o, string status) {
      FLAP toSend = OtherFactory.MakeStatus(o.MainBos.Sequence, o.MainBos.ReqID, status);
      o.MainBos.SendFLAP(toSend); 
    }

    public static void SetProfile(Oscar o, string profile) {
      FLAP toSend = OtherFactory.MakeUserInfo(o.MainBos.Sequence, o.MainBos.ReqID, profile);
      o.MainBos.SendFLAP(toSend); 
    }
  }
}
