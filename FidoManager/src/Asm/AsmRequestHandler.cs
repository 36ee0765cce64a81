/*
 * Dispatches a JSON ASM request string to one of six request handlers and returns that handler's
 * JSON reply. The request is deserialized and its version must be 1.0. Its requestType string is
 * then matched against each registered handler's RequestType name. A fresh instance of the
 * matching handler runs Execute with the authenticator index and the raw args JSON.
 */
using FidoManager.Uaf.Asm;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FidoManager.Asm
{
    public class AsmRequestHandler
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AsmRequestHandler));

        /// <summary>
        /// Prototype handlers used only to look up a type by its RequestType; these instances are
        /// never executed themselves.
        /// </summary>
        private List<IRequest> m_RequestList = new List<IRequest>();

        /// <summary>
        /// The list names the handlers; each call runs a new handler of the matching type, so no
        /// response of an earlier request carries over.
        /// </summary>
        public AsmRequestHandler()
        {
            // Populate list of request objects
            m_RequestList.Add(new GetInfoRequest());
            m_RequestList.Add(new RegisterRequest());
            m_RequestList.Add(new AuthenticateRequest());
            m_RequestList.Add(new DeregisterRequest());
            m_RequestList.Add(new GetRegistrationsRequest());
            m_RequestList.Add(new OpenSettingsRequest());
        }

        /// <summary>
        /// asmResponse stays an empty string on every failure handled here: unparsable JSON, a
        /// version other than 1.0, an unknown type, or any exception (a missing asmVersion, for
        /// example, throws inside the try). Only a matched handler produces a JSON body.
        /// </summary>
        public void ProcessRequest(string asmRequest, out string asmResponse)
        {
            AsmResponseData asmResp = new AsmResponseData();
            asmResp.statusCode = StatusCode.UAF_ASM_STATUS_ERROR;
            asmResp.responseData = null;
            asmResp.exts = null;
            asmResponse = string.Empty;

            try
            {
                AsmRequestData asmReq = JsonConvert.DeserializeObject<AsmRequestData>(asmRequest);

                if (asmReq != null && asmReq.asmVersion.major == 1 && asmReq.asmVersion.minor == 0)
                {
                    // Matching compares enum name text with ==, which is case-sensitive, so a
                    // requestType of "Register" finds RegisterRequest but "register" finds
                    // nothing.
                    IRequest request = m_RequestList.Find(x => x.RequestType.ToString() == asmReq.requestType);
                    if (request != null)
                    {
                        request = (IRequest)Activator.CreateInstance(request.GetType());
                        asmResponse = request.Execute(asmReq.authenticatorIndex, asmReq.args);
                    }
                    else
                    {
                        m_Log.ErrorFormat("Request not found: Type: {0}", asmReq.requestType);
                    }
                }
                else
                {
                    m_Log.ErrorFormat("Invalid Request: {0}", asmRequest);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Failure processing Request", ex);
            }
        }
    }
}
