/*
 * Client-level UAF operations that return UAF error codes. Registration and authentication also
 * take the caller's web origin and return their responses through out parameters.
 */
using FidoManager.Uaf;

namespace FidoManager.Client
{
    public interface IClient
    {
        FidoManager.Uaf.ErrorCode Discover(out FidoManager.Uaf.DiscoveryData discoveryData);
        FidoManager.Uaf.ErrorCode CheckPolicy(FidoManager.Uaf.UAFMessage message);
        FidoManager.Uaf.ErrorCode Register(FidoManager.Uaf.RegistrationRequest regData, string webOrigin, out FidoManager.Uaf.RegistrationResponse response);
        FidoManager.Uaf.ErrorCode Authenticate(FidoManager.Uaf.AuthenticationRequest request, string webOrigin, out FidoManager.Uaf.AuthenticationResponse response);
        FidoManager.Uaf.ErrorCode Deregister(FidoManager.Uaf.DeregistrationRequest deregData);
    }
}
