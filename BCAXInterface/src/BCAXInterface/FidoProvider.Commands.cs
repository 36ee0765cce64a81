using Intel.Pabe.Factor;

namespace BCAXInterface
{
    /// <summary>
    /// The command path of FidoProvider: UAF authenticator command TLVs go to the platform engine
    /// and its response TLVs come back.
    /// </summary>
    public partial class FidoProvider
    {
        public FidoProvider()
        {
            m_FidoProvider = new ex();
        }

        /// <summary>
        /// An engine status other than 0 is thrown: PabeNoDefaultProviderExecption when the platform
        /// has no default FIDO provider, PabeWrapperException otherwise.
        /// </summary>
        public byte[] ProcessCommand(byte[] command)
        {
            byte[] response;
            uint status = m_FidoProvider.ProcessCommand(command, out response);

            if (status == PabeNoDefaultProviderExecption.NoDefaultProvider)
                throw new PabeNoDefaultProviderExecption();
            if (status != 0)
                throw new PabeWrapperException(status);

            return response;
        }

        /// <summary>
        /// Closes the engine session once; later calls do nothing.
        /// </summary>
        public void OnCloseSession()
        {
            if (m_Disposed)
                return;

            m_FidoProvider.CloseSession();
            m_Disposed = true;
        }
    }
}
