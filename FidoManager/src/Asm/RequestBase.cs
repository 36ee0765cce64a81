/*
 * Gives each request handler its own response object, preset to the error status with null data
 * and extensions, which the handlers overwrite after calling the communicator.
 */
using log4net;

namespace FidoManager.Asm
{
    internal class RequestBase
    {
        protected Uaf.Asm.AsmResponseData asmResp { get; set; }

        public RequestBase()
        {
            asmResp = new Uaf.Asm.AsmResponseData();
            asmResp.statusCode = Uaf.Asm.StatusCode.UAF_ASM_STATUS_ERROR;
            asmResp.responseData = null;
            asmResp.exts = null;
        }
    }
}
