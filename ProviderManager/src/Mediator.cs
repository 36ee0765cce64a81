/*
 * Process-wide hub between the BelriRixServicer and the code that answers its requests.
 * GetInstance returns one shared Mediator. ConnectWithITA starts a servicer, and the Notify
 * methods forward each request to its event. Handlers return answers directly, so each request
 * type needs a subscriber. Without one, the Notify methods return null, or UnknownError with an
 * empty session id.
 */
using log4net;
using ProviderManager.BelriRixCS;

namespace ProviderManager
{
    public class Mediator : IMediator, INotifier
    {
        /// <summary>
        /// Created on the first GetInstance call; the private constructor makes this the only way
        /// to get an instance.
        /// </summary>
        private static Mediator m_SingleInstance = null;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(Mediator));
        private BelriRixServicer m_Servicer;

        //Events
        public event CancelRequestEventHandler OnCancelRequest;
        public event GetAssertionEventHandler OnGetAssertionRequest;
        public event GetDeviceInfoRequestEventHandler OnGetDeviceInfoRequest;
        public event RequestMatchEventHandler OnRequestMatchRequest;

        public static Mediator GetInstance()
        {
            if (m_SingleInstance == null)
            {
                m_SingleInstance = new Mediator();
            }
            return m_SingleInstance;
        }
        /// <summary>
        /// Each call stops any earlier servicer, then starts a new one.
        /// </summary>
        public void ConnectWithITA()
        {
            DisconnectITA();
            m_Servicer = new BelriRixServicer();
            m_Servicer.Start();
        }

        public void DisconnectITA()
        {
            if (m_Servicer != null)
            {
                m_Servicer.Stop();
                m_Servicer = null;
            }
        }
        private Mediator()
        {

        }
        public void NotifyCancelRequest(uint sessionId)
        {
            // With no subscriber, the cancel is dropped without any notice.
            if (OnCancelRequest != null)
            {
                OnCancelRequest(sessionId);
            }
        }
        public byte[] NotifyGetAssertionRequest(uint session)
        {
            // With several subscribers, the multicast delegate returns only the last handler's
            // result.
            if (OnGetAssertionRequest != null)
            {
                return OnGetAssertionRequest(session);
            }
            return null;
        }

        public DeviceCapsData NotifyGetDeviceInfoRequest()
        {
            if (OnGetDeviceInfoRequest != null)
            {
                return OnGetDeviceInfoRequest();
            }
            return null;
        }
        public RequestStatusCode NotifyRequestMatchRequest(BelriRixCS.RequestMatchData requestData, out string sessionId)
        {
            if (OnRequestMatchRequest != null)
            {
                return OnRequestMatchRequest(requestData, out sessionId);
            }
            // sessionId is an out parameter, so it must be assigned on this path too.
            sessionId = string.Empty;
            return RequestStatusCode.UnknownError;
        }
    }
}
