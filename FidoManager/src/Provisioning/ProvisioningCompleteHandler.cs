/*
 * Callback signature that reports whether provisioning succeeded.
 */
namespace FidoManager.Provisioning
{
    public delegate void ProvisioningCompleteHandler (bool isSuccess);
}
