/*
 * Forwards each UAF command TLV unchanged to the one FidoProvider created at construction and
 * returns its reply. A null command throws when its length is logged.
 */
using BCAXInterface;
using FidoManager.Uaf;

namespace FidoManager.Asm
{
    class FidoBCA : IFidoProviderManager
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(FidoBCA));

        private FidoProvider m_FidoProvider;

        public FidoBCA()
        {

            m_FidoProvider = new FidoProvider();
        }

        public byte[] SendUAFCommand(byte[] uafCommand)
        {
            m_Log.DebugFormat("Sending UAF Command with length: {0}", uafCommand.Length);

            return m_FidoProvider.ProcessCommand(uafCommand);
        }
    }

}
