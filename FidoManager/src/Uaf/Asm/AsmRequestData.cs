namespace FidoManager.Uaf.Asm {

   /// <summary>
   /// One ASM request. args arrives as a JSON object and is handed to the request handler as
   /// its JSON text.
   /// </summary>
   public class AsmRequestData {
      public Version asmVersion { get; set; }
      public string requestType { get; set; }
      public ushort authenticatorIndex { get; set; }

      [Newtonsoft.Json.JsonProperty("args")]
      public Newtonsoft.Json.Linq.JToken argsToken { get; set; }

      [Newtonsoft.Json.JsonIgnore]
      public string args { get { return argsToken == null ? null : argsToken.ToString(); } }
   }
}
