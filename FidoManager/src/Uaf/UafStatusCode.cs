namespace FidoManager.Uaf {

   /// <summary>
   /// UAFProtocol status code.
   /// </summary>
   public enum UafStatusCode : ushort {
      /// <summary>
      /// Protocol-defined server status numbers: 12xx means success, 14xx a rejected request and
      /// 1500 a server failure.
      /// </summary>
      OK                                = 1200,
      Accepted 					        = 1202, //Request accepted 
      BadRequest 				        = 1400, //Badly formatted request
      Unauthorized 				        = 1401, //User authentication has failed
      Forbidden 				        = 1403, //Authentication was rejected by policy
      NotFound 					        = 1404, //The selected Authenticator is not equipped
      RequestTimeout			        = 1408, //The current transaction has timed out
      UnknownAAID 				        = 1480,	//AAID was not recognized
      UnknownKeyID 				        = 1481, //Key ID was not recognized
      ChannelBindingRefused		        = 1490, //Cannot create a secure channel
      RequestInvalid			        = 1491, //Request was not valid for current context
      UnacceptableAuthenticator         = 1492, //Request was not accepted due to authenticator policy
      RevokedAuthenticator              = 1493, //Authenticator was revoked
      UnacceptableKey                   = 1494, //Key type requested was not supported
      UnacceptableAlgorithm             = 1495, //Crypto algorithm requested was not accepted by policy
      UnacceptableAttestation           = 1496, //Attestation is not accepted by policy
      UnacceptableClientCapabilities    = 1497, //Client does not meet capabilities imposed by policy
      UnacceptableContent               = 1498, //Request was not accepted due to content policy
      InternalServerError 		        = 1500 //The server encountered an unexpected condition
   }
}
