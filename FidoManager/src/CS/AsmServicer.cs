/*
 * Publishes the ASM's endpoints on the ITA service and keeps them in step with ITA's connection.
 * Start registers them at once and then follows connection-state events, registering on Connected
 * and unregistering on NotConnected. Stop stops following events and unregisters.
 * RegisterEndpoints and Stop both read m_ConnectionState, so endpoints aren't registered twice and
 * Stop unregisters only what this instance registered.
 */
using System;
using Intel.Ita;
using Ita.Wamp;
using log4net;

namespace FidoManager.CS
{
    /// <summary>
    /// Registers the ASM endpoints with ITA: the WAMP endpoint whose sessions serve
    /// AsmWampCallHandlers, and the HTTP uninit endpoint. m_ConnectionState records whether this
    /// instance registered its endpoints, not the state of the service connection itself.
    /// </summary>
    public class AsmServicer
    {
        public const string WAMP_EP = "security";
        public const string ASMUNINIT_EP = "security/asmuninit";

        private Intel.Ita.ItaService m_Ita;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AsmServicer));

        /// <summary>
        /// Set to Connected only after both endpoints register without an exception, and back to
        /// NotConnected by UnRegisterEndpoints; a failed registration leaves it unchanged, so the
        /// next Connected event tries again.
        /// </summary>
        private ConnectionState m_ConnectionState;

        public AsmServicer()
        {
            m_Ita = new ItaService();
        }

        /// <summary>
        /// ITA Connection State change event, Register endpoints with ITA
        /// </summary>
        private void Ita_OnConnectionStateChange(ConnectionState state)
        {
            m_Log.DebugFormat("OnConnectionStateChange: state = {0} m_ConnectionState = {1}", state, m_ConnectionState);
            // Any state other than these two leaves the endpoints as they are.
            switch (state)
            {
                case ConnectionState.NotConnected:
                    UnRegisterEndpoints();
                    break;

                case ConnectionState.Connected:
                    RegisterEndpoints();
                    break;
            }
        }

        public void Start()
        {
            m_Log.Debug("Start: Registering Endpoints");
            RegisterEndpoints();
            // Subscribed after the first registration; from here each Connected event re-registers
            // (skipped while already registered) and each NotConnected event unregisters.
            m_Ita.OnConnectionStateChange += Ita_OnConnectionStateChange;
        }

        public void Stop()
        {
            // Unsubscribing first keeps a late Connected event from registering the endpoints
            // again after this method drops them.
            m_Ita.OnConnectionStateChange -= Ita_OnConnectionStateChange;
            if (m_ConnectionState == ConnectionState.Connected)
            {
                UnRegisterEndpoints();
            }

            // Once this is null, Start can't be called again on this instance.
            m_Ita = null;
        }

        private void RegisterEndpoints()
        {
            if (m_ConnectionState == ConnectionState.Connected)
            {
                m_Log.Debug("Endpoints are already registered");
                return;
            }

            try
            {
                // The WAMP endpoint gets a session factory whose sessions dispatch calls to
                // AsmWampCallHandlers; the uninit endpoint gets an HTTP transaction factory
                // instead, each leaving the other factory argument null.
                var sessionFactory = new SessionFactory<Session>();
                sessionFactory.RegisterCallHandler(typeof(AsmWampCallHandlers));

                m_Ita.RegisterEndpoint(WAMP_EP, null, null, sessionFactory);
                m_Ita.RegisterEndpoint(ASMUNINIT_EP, null, new HttpTransactionFactory<AsmUninitTransaction>(), null);

                // Reached only if both registrations returned without throwing; if either throws,
                // the state stays NotConnected.
                m_ConnectionState = ConnectionState.Connected;
                m_Log.Info("ASM endpoint registration is complete");
            }
            catch (Exception e)
            {
                m_Log.Error("Exception Registering ASM Endpoints ", e);
            }
        }

        private void UnRegisterEndpoints()
        {
            m_Ita.UnregisterEndpoint(WAMP_EP);
            m_Ita.UnregisterEndpoint(ASMUNINIT_EP);

            m_ConnectionState = ConnectionState.NotConnected;
            m_Log.Info("UN-Register ASM Endpoints complete");
        }
    }
}
