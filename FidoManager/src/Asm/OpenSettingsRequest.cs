/*
 * Handles OpenSettings by fetching the orchestrator's communicator without calling it, so the
 * serialized response carries RequestBase's preset error status and null data.
 */
using log4net;

namespace FidoManager.Asm
{
    internal class OpenSettingsRequest : RequestBase, IRequest
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(OpenSettingsRequest));

        public Uaf.Asm.RequestTypes RequestType
        {
            get
            {
                return Uaf.Asm.RequestTypes.OpenSettings;
            }
        }

        public string Execute(ushort authenticatorIndex, string json)
        {
            IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();

            return Newtonsoft.Json.JsonConvert.SerializeObject(asmResp);
        }
    }
}
