/*
 * Handles GetRegistrations by passing the authenticator index to the orchestrator's communicator
 * and returning its status with GetRegistrationsOut as responseData; the args JSON is not read.
 */
using log4net;

namespace FidoManager.Asm
{
    internal class GetRegistrationsRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(GetRegistrationsRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.GetRegistrations;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            // With no communicator, the response keeps the preset error status. Exceptions are not
            // caught here and reach AsmRequestHandler's catch.
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
            if (asmCommunicator != null)
            {
                Uaf.Asm.GetRegistrationsOut getRegistrationsOut;
                asmResp.statusCode = asmCommunicator.GetRegistrations(authenticatorIndex, out getRegistrationsOut);
                asmResp.responseData = getRegistrationsOut;
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
