namespace FidoManager.Uaf {

   /// <summary>
   /// TLS channel binding data; the client sends none, so it is always null.
   /// </summary>
   public class ChannelBinding {
   }
}
