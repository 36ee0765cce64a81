/* Stand-in for the platform's FIDO applet library (a device): the functions that FIDO
 * provisioning calls. The shared part is in applet.h. */
#define APPLET(name) fidoApplet##name
#define DEVICE_KEY "fido-applet-device-secret"
#include "applet.h"

int fidoAppletVerifySealedData(session_t *s, const uint8_t *sealed, uint32_t len)
{
    if (!s) return -1;
    return sealed_ok(sealed, len) ? 0 : APPLET_ERROR_INVALID_TOKEN;
}
