using log4net;

namespace FidoManager.Asm
{
    /// <summary>
    /// Handles GetInfo requests; the request arguments are not read.
    /// </summary>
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
            IAsmCommunicator comObj = AsmOrchestrator.GetAsmCommunicator();
            // When no communicator is available, the reply keeps the error status and null
            // responseData.
            if (comObj != null)
            {
                Uaf.Asm.GetInfoOut getInfoOut;
                asmResp.statusCode = comObj.GetInfo(out getInfoOut);
                asmResp.responseData = getInfoOut;
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
