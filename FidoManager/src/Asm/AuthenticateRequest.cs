/*
 * Handles an Authenticate request. It deserializes the args into AuthenticateIn and rejects a
 * missing appID or finalChallenge, or any transaction with a blank contentType or content. It then
 * passes the input to the communicator from AsmOrchestrator and serializes the returned status
 * with AuthenticateOut as responseData. Every early exit and exception returns the error status
 * preset by RequestBase.
 */
using log4net;
using System;

namespace FidoManager.Asm
{
    internal class AuthenticateRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AuthenticateRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.Authenticate;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            try
            {
                // A null args string makes deserialization throw, and JSON null yields a null
                // object whose field check throws; both reach the catch and give the error
                // response.
                Uaf.Asm.AuthenticateIn authenticateIn = Newtonsoft.Json.JsonConvert.DeserializeObject<Uaf.Asm.AuthenticateIn>(json);

                if (string.IsNullOrWhiteSpace(authenticateIn.appID) ||
                    string.IsNullOrWhiteSpace(authenticateIn.finalChallenge))
                {
                    m_Log.Error("Invalid AuthenticateIn Data");
                    return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
                }

                // A null transaction list is allowed; only listed entries are checked, and one
                // blank entry rejects the whole request.
                if (authenticateIn.transaction != null)
                {
                    foreach (Uaf.Transaction t in authenticateIn.transaction)
                    {
                        if (string.IsNullOrWhiteSpace(t.contentType) ||
                            string.IsNullOrWhiteSpace(t.content))
                        {
                            m_Log.Error("Invalid transaction data!");
                            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
                        }
                    }
                }

                // If no communicator is available, the status stays at the preset error and
                // responseData stays null.
                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();
                if (asmCommunicator != null)
                {
                    Uaf.Asm.AuthenticateOut authenticateOut;
                    asmResp.statusCode = asmCommunicator.Authenticate(authenticatorIndex, authenticateIn, out authenticateOut, null, null);
                    asmResp.responseData = authenticateOut;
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
