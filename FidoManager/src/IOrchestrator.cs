/*
 * Start-up and shutdown calls, implemented by AsmOrchestrator.
 */
namespace FidoManager
{
    public interface IOrchestrator
    {
        void InitializeAsync();

        void Uninitialize();
    }
}
