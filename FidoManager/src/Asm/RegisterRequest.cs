/*
 * Handles a Register request. It deserializes RegisterIn from the args and requires a non-blank
 * appID, username and finalChallenge. It then passes the input with the authenticator index to the
 * orchestrator's communicator and returns the status with RegisterOut as responseData. Failed
 * checks, a missing communicator, or any exception leave RequestBase's error status in place.
 */
using log4net;
using System;

namespace FidoManager.Asm
{
    internal class RegisterRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(RegisterRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.Register;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            try
            {
                // A null args string makes deserialization throw, and JSON null gives a null
                // object whose field check throws; both end in the catch and the error response.
                Uaf.Asm.RegisterIn registerIn = Newtonsoft.Json.JsonConvert.DeserializeObject<Uaf.Asm.RegisterIn>(json);

                if (string.IsNullOrWhiteSpace(registerIn.appID) ||
                    string.IsNullOrWhiteSpace(registerIn.username) ||
                    string.IsNullOrWhiteSpace(registerIn.finalChallenge))
                {
                    m_Log.Error("Invalid RegisterIn Data");
                    return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
                }

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                if (asmCommunicator != null)
                {
                    Uaf.Asm.RegisterOut registerOut;
                    asmResp.statusCode = asmCommunicator.Register(authenticatorIndex, registerIn, out registerOut, null, null);
                    asmResp.responseData = registerOut;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Excetion in Register Request Processing", ex);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
