namespace FidoManager.Uaf {

   /// <summary>
   /// Mandatory UAF Error codes (section 4.3.1 and 5.4.1).
   /// </summary>
   public enum ErrorCode : ushort {
      /// <summary>
      /// The values are fixed by the protocol and must not be renumbered.
      /// </summary>
      NO_ERROR                   = 0x00, //Success
      WAIT_USER_ACTION           = 0x01, //Waiting for user action
      INSECURE_TRANSPORT         = 0x02, //Untrusted channel
      USER_CANCELLED             = 0x03, //UAF operation cancelled by the user
      UNSUPPORTED_VERSION        = 0x04, //Incorrect version requested for client/server
      NO_SUITABLE_AUTHENTICATOR  = 0x05, //Unable to locate an authenticator
      PROTOCOL_ERROR             = 0x06, //Protocol message is invalid/malformed
      UNTRUSTED_FACET_ID         = 0x07, //Untrusted facet ID, failed rules
      UNKNOWN                    = 0xFF  //Unexpected internal client error
   }
}
