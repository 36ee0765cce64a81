using System.Threading.Tasks;
using BCAXInterface;
using FidoManager;
using FidoManager.Asm;
using FidoManager.Client;
using FidoManager.CS;
using ProviderManager;

namespace SecurityService
{
    /// <summary>
    /// Starts the parts of the service in order and stops them in reverse: the FIDO orchestrators,
    /// FIDO applet provisioning, the ASM endpoints and the payment provider.
    /// </summary>
    public class Service
    {
        private readonly string m_ProvisioningEndPoint;
        private IOrchestrator m_Asm;
        private IOrchestrator m_Client;
        private AsmServicer m_AsmServicer;
        private BelriRixOrchestrator m_Payment;

        public Service(string provisioningEndPoint)
        {
            m_ProvisioningEndPoint = provisioningEndPoint;
        }

        /// <summary>Completes with true once the FIDO applet's sealed data is set.</summary>
        public Task<bool> FidoProvisioning { get; private set; }

        public void Start()
        {
            m_Asm = AsmOrchestrator.GetOrchestrator();
            m_Asm.InitializeAsync();
            m_Client = ClientOrchestrator.GetOrchestrator();
            m_Client.InitializeAsync();

            FidoProvisioning = new FidoManager.Provisioning.AppletProvisioner(m_ProvisioningEndPoint).StartAsync();

            m_AsmServicer = new AsmServicer();
            m_AsmServicer.Start();

            m_Payment = new BelriRixOrchestrator(m_ProvisioningEndPoint);
            m_Payment.Start();
        }

        public void Stop()
        {
            m_Payment.Stop();
            m_AsmServicer.Stop();
            m_Client.Uninitialize();
            m_Asm.Uninitialize();
            BcaConfig.BcaDeinit();
        }
    }
}
