/*
 * Routes three WAMP call URIs to handler methods through CallHandlerAttribute. The init and uninit
 * handlers only log the first argument and return an empty result. The process handler passes the
 * string form of the first argument to an AsmRequestHandler and returns its output string as the
 * single result argument. Each handler reads Arguments[0], so every call must carry at least one
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Ita.Wamp.Attributes;
using Ita.Wamp.Messages;
using Newtonsoft.Json.Linq;

namespace FidoManager.CS
{
    class AsmWampCallHandlers
    {
        internal const String ASM_INIT = "security/asminit";
        internal const String ASM_PROCESS = "security/asmprocess";
        internal const String ASM_UNINIT = "security/asmuninit";

        /// <summary>
        /// One handler instance per AsmWampCallHandlers object, shared by every AsmProcess call
        /// made on that object.
        /// </summary>
        private Asm.AsmRequestHandler m_Handler = new Asm.AsmRequestHandler();

        [CallHandlerAttribute(ASM_INIT)]
        public MessageResult AsmInit(MessageCall call)
        {
            m_Log.DebugFormat("Received: {0}", call.Arguments[0]);
            return new MessageResult(call) {Arguments = new List<Object>()};
        }

        [CallHandlerAttribute(ASM_PROCESS)]
        public MessageResult AsmProcess(MessageCall call)
        {
            m_Log.DebugFormat("Received: {0}", call.Arguments[0]);
            String response;
            // ToString turns the first argument, such as a JSON token, into the text the handler
            // parses, and the handler's out value becomes the one result argument.
            m_Handler.ProcessRequest(call.Arguments[0].ToString(), out response);
            return new MessageResult(call) { Arguments = new List<Object>(){response} };
        }

        [CallHandlerAttribute(ASM_UNINIT)]
        public MessageResult AsmUninit(MessageCall call) 
        {
            m_Log.DebugFormat("Received: {0}", call.Arguments[0]);
            return new MessageResult(call) {Arguments = new List<Object>()};
        }

        /// <summary>
        /// A static logger named after this class, shared by all instances.
        /// </summary>
        private static readonly ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }//AsmWampCallHandlers
}
