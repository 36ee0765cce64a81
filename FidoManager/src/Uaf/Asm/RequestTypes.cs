/*
 * One value per ASM operation declared in IAsmCommunicator.
 */
namespace FidoManager.Uaf.Asm
{
    public enum RequestTypes
    {
        GetInfo,
        Register,
        Authenticate,
        Deregister,
        GetRegistrations,
        OpenSettings
    }
}
