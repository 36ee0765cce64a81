/*
 * The parameters that a UAF response carries, serialized, in fcParams.
 */
namespace FidoManager.Uaf {

   public class FinalChallengeParams {
      public string appID { get; set; }
      public string challenge { get; set; }
      public string facetID { get; set; }
      public ChannelBinding channelBinding { get; set; }
   }
}
