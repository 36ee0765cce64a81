/*
 * Contract for the ASM operations a UAF client issues against one authenticator index. Each
 * returns an ASM status code, with results in out parameters. Authenticators exposes the cache
 * that GetInfo fills and that the other calls rely on.
 */
using FidoManager.Uaf;
using System.Collections.Generic;
namespace FidoManager.Asm
{
    public interface IAsmCommunicator
    {
        /// <summary>
        /// The list has no setter here, but callers can still change its contents.
        /// </summary>
        List<AuthenticatorMetaData> Authenticators { get; }

        //ASM Request
        FidoManager.Uaf.Asm.StatusCode GetInfo(out FidoManager.Uaf.Asm.GetInfoOut getInfoOut);

        FidoManager.Uaf.Asm.StatusCode Register(ushort authenticatorIndex, FidoManager.Uaf.Asm.RegisterIn registerIn, out FidoManager.Uaf.Asm.RegisterOut registerOut, Extension[] exts, string serverChallenge);

        FidoManager.Uaf.Asm.StatusCode Authenticate(ushort authenticatorIndex, FidoManager.Uaf.Asm.AuthenticateIn authIn, out FidoManager.Uaf.Asm.AuthenticateOut authOut, Extension[] exts, string serverChallenge);

        FidoManager.Uaf.Asm.StatusCode Deregister(ushort authenticatorIndex, FidoManager.Uaf.Asm.DeregisterIn deregisterIn);

        FidoManager.Uaf.Asm.StatusCode GetRegistrations(ushort authenticatorIndex, out FidoManager.Uaf.Asm.GetRegistrationsOut getRegistrationsOut);

        FidoManager.Uaf.Asm.StatusCode OpenSettings(ushort authenticatorIndex);
    }
}
