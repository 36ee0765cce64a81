namespace FidoManager.Uaf {

   /// <summary>
   /// UAFProtocol operation.
   /// </summary>
   public enum Operation {
      /// <summary>
      /// The three UAF message operations.
      /// </summary>
      Reg,
      Auth,
      Dereg
   }
}
