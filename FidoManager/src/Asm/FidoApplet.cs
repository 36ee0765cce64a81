/*
 * Sends UAF command TLVs to an applet through FidoAppletWrapper. The applet is initialised once in
 * the constructor. Each SendUAFCommand then opens a new session, creates an initial counter blob,
 * sends the command and closes the session in finally. A failed init, a missing session, a non-OK
 * status or an exception all give null, which the orchestrator treats as no reply.
 */
using FidoManager.Provisioning;
using FidoManager.Uaf;
using FidoManager.Uaf.Asm;
using System;

namespace FidoManager.Asm
{
    class FidoApplet : IFidoProviderManager
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(FidoApplet));
        private bool m_AppletInitialized;

        public FidoApplet()
        {
            m_AppletInitialized = FidoAppletWrapper.FidoAppletInit();

            if (!m_AppletInitialized)
            {
                m_Log.Error("Applet init has FAILED");
            }
        }
        public byte[] SendUAFCommand(byte[] uafCommandTlv)
        {
            byte[] response = null;

            if(!m_AppletInitialized)
            {
                m_Log.Error("Applet init has FAILED");

                return null;
            }

            IntPtr sessionHandle = IntPtr.Zero;

            try
            {
                sessionHandle = FidoAppletWrapper.FidoAppletOpenSession();

                if (sessionHandle != IntPtr.Zero)
                {
                    // A new counter blob is created for each call and passed by ref; whatever the
                    // send writes back is discarded when the method returns.
                    byte[] sealedCounterBlob = FidoAppletWrapper.GenerateInitialCounterBlob(sessionHandle);

                    m_Log.DebugFormat("Sending UAF Command with length: {0}", uafCommandTlv.Length);

                    //Send UAF command to FIDO applet
                    if (FidoAppletWrapper.SendUAFCommand(sessionHandle, ref sealedCounterBlob, uafCommandTlv, out response) != (ushort)StatusCode.UAF_ASM_STATUS_OK)
                    {
                        return null;
                    }
                }
                else
                    m_Log.Error("Unable to get a Session Handle");
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception communicating with Authenticator", ex);
            }
            finally
            {
                if(sessionHandle != IntPtr.Zero)
                    FidoAppletWrapper.FidoAppletCloseSession(sessionHandle);
            }

            return response;
        }
    }
}
