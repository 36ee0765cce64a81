/* Stand-in for the platform's SIGMA library (a device): EPID provisioning of the platform, which
 * this stand-in platform has already, so it reports success. */
int ProvisionEpid(void) { return 0; }
