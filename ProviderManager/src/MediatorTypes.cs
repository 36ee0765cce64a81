/*
 * Defines the status codes and the callback contracts shared by the mediator and the code that
 * answers the four request kinds: match, assertion, device info and cancel. INotifier sets out
 * these handlers as methods. IMediator raises them as events with matching delegate types, plus
 * calls to connect to and disconnect from ITA.
 */
using ProviderManager.BelriRixCS;

namespace ProviderManager
{
    /// <summary>
    /// Success is zero; any other value is a failure reason.
    /// </summary>
    public enum RequestStatusCode
    {
        Success = 0,
        Conflict = 1,
        InvalidFactorType = 2,
        InvalidWebOrigin = 3,
        UnknownError = 4
    }

    public enum ProviderStatus
    {
        UserCancel = 1,
        SystemCancel = 2,
        TimeOut = 3,
        InvalidAssertion = 4,
        TryAgain = 5,
        InvalidRequest = 6,
        NotProvisioned = 7
    }

    public interface INotifier
    {
        /// <summary>
        /// On return, sessionId holds the session the caller uses for later requests.
        /// </summary>
        RequestStatusCode NotifyRequestMatchRequest(RequestMatchData requestData, out string sessionId);

        byte[] NotifyGetAssertionRequest(uint session);

        DeviceCapsData NotifyGetDeviceInfoRequest();

        void NotifyCancelRequest(uint sessionId);
    }

    public delegate void CancelRequestEventHandler(uint sessionId);

    public delegate byte[] GetAssertionEventHandler(uint sessionId);

    public delegate DeviceCapsData GetDeviceInfoRequestEventHandler();

    /// <summary>
    /// Internal: unlike the public delegates, it is visible only inside this assembly.
    /// </summary>
    internal delegate void BiometricDataHandler(uint sessionId, byte[] assertionData, bool isTokenException);

    public delegate RequestStatusCode RequestMatchEventHandler(RequestMatchData data, out string sessionId);

    public interface IMediator
    {
        event CancelRequestEventHandler OnCancelRequest;

        event GetAssertionEventHandler OnGetAssertionRequest;

        event GetDeviceInfoRequestEventHandler OnGetDeviceInfoRequest;

        event RequestMatchEventHandler OnRequestMatchRequest;

        void ConnectWithITA();

        void DisconnectITA();
    }
}
