/*
 * ASM response envelope: status code, request-specific payload, optional extensions.
 */
namespace FidoManager.Uaf.Asm {

   public class AsmResponseData {
      public StatusCode statusCode { get; set; }
      public object responseData { get; set; }
      public Extension[] exts { get; set; }
   }
}
