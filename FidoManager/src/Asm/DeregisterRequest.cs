/*
 * Handles a Deregister request. It requires a non-blank appID and keyID in the DeregisterIn args
 * and forwards them with the authenticator index to the orchestrator's communicator. Only the
 * resulting status code is returned, because responseData is never set.
 */
using System;
using log4net;

namespace FidoManager.Asm
{
    internal class DeregisterRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(DeregisterRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.Deregister;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            try
            {
                Uaf.Asm.DeregisterIn deregisterIn = Newtonsoft.Json.JsonConvert.DeserializeObject<Uaf.Asm.DeregisterIn>(json);

                // Whitespace-only values count as missing and return the error response before any
                // communicator call.
                if (string.IsNullOrWhiteSpace(deregisterIn.appID) ||
                    string.IsNullOrWhiteSpace(deregisterIn.keyID))
                {
                    m_Log.Error("Invalid DeregisterIn Data");
                    return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
                }

                // With no communicator, or after any exception in the try, the response keeps
                // RequestBase's error status.
                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                if (asmCommunicator != null)
                {
                    asmResp.statusCode = asmCommunicator.Deregister(authenticatorIndex, deregisterIn);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception in Deregister Request Processing", ex);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
