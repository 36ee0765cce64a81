namespace FidoManager.Uaf.Asm {

   /// <summary>
   /// The registrations of an authenticator; GetRegistrations reports none.
   /// </summary>
   public class GetRegistrationsOut {
   }
}
