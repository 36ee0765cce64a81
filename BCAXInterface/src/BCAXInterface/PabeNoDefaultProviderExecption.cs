namespace BCAXInterface
{
    /// <summary>
    /// The platform engine has no default provider for the requested factor.
    /// </summary>
    public class PabeNoDefaultProviderExecption : PabeWrapperException
    {
        public const uint NoDefaultProvider = 0x7003;

        public PabeNoDefaultProviderExecption() : base(NoDefaultProvider)
        {
        }
    }
}
