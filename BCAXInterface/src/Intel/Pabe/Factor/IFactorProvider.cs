namespace Intel.Pabe.Factor
{
    /// <summary>
    /// A factor provider of the platform engine, such as the FIDO provider.
    /// </summary>
    public interface IFactorProvider
    {
    }
}
