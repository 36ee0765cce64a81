/*
 * Keeps a set of client endpoints and their shared authentication path registered with the ITA
 * service while it reports a connection. BelriRixServicer registers at Start, then follows the
 * service's connection-state events: Connected registers, NotConnected unregisters.
 * m_ConnectionState is the one flag shared by these paths, and every method checks it to avoid
 * registering twice. Start must come before Stop, because Stop drops the service reference.
 */
using System;
using Intel.Ita;
using log4net;

namespace ProviderManager.BelriRixCS
{
    public class BelriRixServicer
    {
        /// <summary>
        /// Endpoint paths under the one auth path; RegisterEndpoints and UnRegisterEndpoints use
        /// them as registration keys, so each value must match in both.
        /// </summary>
        public const string CANCEL_EP = "belririxment/cancel";
        public const string GETASSERTION_EP = "belririxment/getassertion";
        public const string GETBIOMETRICCAPS_EP = "belririxment/getbiometriccaps";
        public const string REQUESTMATCH_EP = "belririxment/requestmatch";

        private const String AUTHENTICATION_PATH = "auth/belririxment";

        private Intel.Ita.ItaService m_Ita;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(BelriRixServicer));

        /// <summary>
        /// Set to Connected only once every registration succeeds and to NotConnected after
        /// unregistering, so it reflects this class's registrations rather than the raw link state.
        /// </summary>
        private ConnectionState m_ConnectionState;

        public BelriRixServicer()
        {
            m_Ita = new ItaService();
        }

        /// <summary>
        /// ITA Connection State change event, Register endpoints with ITA 
        /// </summary>
        /// <param name="state">new connection state</param>
        private void Ita_OnConnectionStateChange(ConnectionState state)
        {
            // Only Connected and NotConnected act; any other state is logged and leaves
            // registrations unchanged.
            m_Log.DebugFormat("OnConnectionStateChange: state = {0} m_ConnectionState = {1}", state, m_ConnectionState);
            switch (state)
            {
                case ConnectionState.NotConnected:
                    UnRegisterEndpoints();
                    break;

                case ConnectionState.Connected:
                    RegisterEndpoints();
                    break;

                default:
                    m_Log.DebugFormat("OnConnectionStateChange: Unknown State: ConnectionState = {0}", state);
                    break;
            }
        }

        public void Start()
        {
            m_Log.Debug("Start: Registering Endpoints");
            // Registering before subscribing means a Connected event that arrives later finds the
            // flag set and returns early instead of registering twice.
            RegisterEndpoints();
            m_Ita.OnConnectionStateChange +=
                     new ItaService.ConnectionStateChangeHandler(Ita_OnConnectionStateChange);
        }

        public void Stop()
        {
            // Unsubscribing first stops a state event that arrives during teardown from
            // registering again.
            m_Ita.OnConnectionStateChange -=
                     new ItaService.ConnectionStateChangeHandler(Ita_OnConnectionStateChange);
            // Endpoints are unregistered only if the flag shows a full registration; after a
            // failed RegisterEndpoints nothing is removed here.
            if (m_ConnectionState == ConnectionState.Connected)
            {
                UnRegisterEndpoints();
            }

            m_Ita = null;
        }

        private void RegisterEndpoints()
        {
            m_Log.DebugFormat("RegisterEndpoints: m_ConnectionState = {0}", m_ConnectionState);
            // The early return makes repeated Connected events and a Start that overlaps with one
            // harmless.
            if (m_ConnectionState == ConnectionState.Connected)
            {
                m_Log.Debug("Endpoints are already registered");
                return;
            }

            m_Log.Debug("Registering Endpoints");
            try
            {
                // Auth Endpoint
                m_Ita.RegisterAuthEndpoint(AUTHENTICATION_PATH, new AuthTransactionFactory<AuthenticationTransaction>());

                // Client Endpoints
                m_Ita.RegisterEndpoint(GETBIOMETRICCAPS_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<GetBiometricCapsTransaction>(), null);
                m_Ita.RegisterEndpoint(REQUESTMATCH_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<RequestMatchTransaction>(), null);
                m_Ita.RegisterEndpoint(GETASSERTION_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<GetAssertionTransaction>(), null);
                m_Ita.RegisterEndpoint(CANCEL_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<CancelTransaction>(), null);

                // Reached only if all five calls return; any exception skips this, so the flag
                // stays unchanged and a later Connected event tries again.
                m_ConnectionState = ConnectionState.Connected;
                m_Log.Info("Secure Payment endpoint registration is complete");
            }
            catch (EndpointAlreadyRegistered e)
            {
                m_Log.Error("Client Endpoint already Registered", e);
            }
            catch (Exception e)
            {
                m_Log.Error("Exception Registering Client Endpoints ", e);
            }
        }

        private void UnRegisterEndpoints()
        {
            m_Log.Debug("UN-Registering Endpoints");

            // Client endpoints go first and the auth path last, reversing the order of
            // registration, because each client endpoint was registered against that path.
            m_Ita.UnregisterEndpoint(GETBIOMETRICCAPS_EP);
            m_Ita.UnregisterEndpoint(GETASSERTION_EP);
            m_Ita.UnregisterEndpoint(REQUESTMATCH_EP);
            m_Ita.UnregisterEndpoint(CANCEL_EP);

            m_Ita.UnregisterAuthEndpoint(AUTHENTICATION_PATH);

            m_ConnectionState = ConnectionState.NotConnected;
            m_Log.Info("UN-Register Endpoints compete");
        }
    }
}
