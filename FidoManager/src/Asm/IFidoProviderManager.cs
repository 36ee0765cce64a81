/*
 * Transport abstraction: it sends encoded command bytes and returns reply bytes or null.
 */
namespace FidoManager.Asm
{
    interface IFidoProviderManager
    {
        byte[] SendUAFCommand(byte[] uafCommand);
    }
}
