using FidoManager.Uaf;
using FidoManager.Uaf.Asm;

namespace FidoManager.Asm
{
    public interface IRequest
    {
        ///This "defines" the concrete request of an interface. See asm.proto:request.requestType
        RequestTypes RequestType { get; }

        /// <summary>
        /// Handles a JSON request for the given authenticator and returns the response as a string.
        /// </summary>
        string Execute(ushort authenticatorIndex, string json);
    }
}
