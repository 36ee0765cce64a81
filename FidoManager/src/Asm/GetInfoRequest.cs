/*
 * Handles GetInfo by asking the orchestrator's communicator for its info and returning the status
 * with GetInfoOut as responseData; both the authenticator index and the args JSON are ignored.
 */
using log4net;

namespace FidoManager.Asm
{
    internal class GetInfoRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(GetInfoRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.GetInfo;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            // There is no try block here, so an exception from the communicator propagates to
            // AsmRequestHandler, which logs it and returns an empty string.
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
            if (asmCommunicator != null)
            {
                Uaf.Asm.GetInfoOut getInfoOut;
                asmResp.statusCode = asmCommunicator.GetInfo(out getInfoOut);
                asmResp.responseData = getInfoOut;
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
