namespace FidoManager.Uaf.Asm {

   /// <summary>
   /// UAFProtocol status code.
   /// </summary>
   public enum StatusCode : short {
      /// <summary>
      /// GetInfo compares the uint16 TLV status against these values, so OK must stay 0.
      /// </summary>
      UAF_ASM_STATUS_OK = 0,
      UAF_ASM_STATUS_ERROR,
      UAF_ASM_STATUS_ACCESS_DENIED,
      UAF_ASM_STATUS_USER_CANCELLED
   }

}
