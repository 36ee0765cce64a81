namespace FidoManager.Uaf {

   /// <summary>
   /// accepted holds rows of match criteria, each with its alternatives as columns.
   /// </summary>
   public class Policy {
      public MatchCriteria[,] accepted { get; set; }
      public System.Collections.Generic.List<MatchCriteria> disallowed { get; set; }
   }
}
