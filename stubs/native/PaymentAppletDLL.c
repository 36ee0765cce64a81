/* Stand-in for the platform's payment applet library (a device). The shared part is in applet.h.
 * The sealed data (M4 and its keyed hash) starts with the backend's 80-byte header, whose Int32
 * fields at 8, 48, 52 and 56 give the lengths of the header extension, of each of two keys, of
 * the applet certificate and of the issuer certificate; after the issuer certificate come the
 * applet certificate's expiry (13 ASCII characters), 80 characters of device info and one
 * character of security level. GetAssertion builds the assertion from the matched result, the
 * challenge and a keyed hash over all inputs under the device secret. */
#define APPLET(name) paymentApplet##name
#define DEVICE_KEY "payment-applet-device-secret"
#include "applet.h"

#define HEADER_LEN 80
#define CERT_EXP_LEN 13
#define DEVICE_INFO_LEN 80

static int32_t field(const uint8_t *sealed, int offset)
{
    int32_t v;
    memcpy(&v, sealed + offset, 4);
    return v;
}

/* Copies len bytes found `skip` bytes after the issuer certificate; 0 when the data is not ours. */
static int read_trailer(const uint8_t *sealed, uint32_t sealed_len, size_t skip, uint8_t *out, size_t len)
{
    if (!out || !sealed_ok(sealed, sealed_len) || sealed_len < HEADER_LEN + MAC_LEN) return 0;
    int64_t pos = HEADER_LEN + (int64_t)field(sealed, 8) + 2 * (int64_t)field(sealed, 48) + field(sealed, 52) + field(sealed, 56) + skip;
    if (pos < HEADER_LEN || pos + (int64_t)len > (int64_t)sealed_len - MAC_LEN) return 0;
    memcpy(out, sealed + pos, len);
    return 1;
}

int paymentAppletGetNonce(session_t *s, uint8_t *nonce)
{
    if (!s || !nonce) return 0;
    memcpy(nonce, s->nonce, NONCE_LEN);
    return 1;
}

int paymentAppletGetCertExpirationDate(session_t *s, const uint8_t *sealed, uint32_t len, uint8_t *out)
{
    return s && read_trailer(sealed, len, 0, out, CERT_EXP_LEN);
}

int paymentAppletGetDeviceInfo(session_t *s, const uint8_t *sealed, uint32_t len, uint8_t *out)
{
    return s && read_trailer(sealed, len, CERT_EXP_LEN, out, DEVICE_INFO_LEN);
}

int paymentAppletGetSecurityLevel(session_t *s, const uint8_t *sealed, uint32_t len, uint8_t *out)
{
    return s && read_trailer(sealed, len, CERT_EXP_LEN + DEVICE_INFO_LEN, out, 1);
}

int paymentAppletGetAssertion(session_t *s, const uint8_t *matched, uint32_t matched_len,
                              const uint8_t *signature, uint32_t signature_len,
                              const uint8_t *cert, uint32_t cert_len,
                              const uint8_t *challenge, uint32_t challenge_len,
                              const uint8_t *sealed, uint32_t sealed_len,
                              uint8_t *assertion, size_t *assertion_len)
{
    static const char sep[] = ";challenge=";
    uint8_t proof[MAC_LEN], mac[MAC_LEN];
    size_t len = matched_len + (sizeof sep - 1) + challenge_len + 1 + MAC_LEN;
    if (!s || !matched || !matched_len || !signature || !signature_len || !cert || !cert_len ||
        !challenge || !challenge_len || !sealed_ok(sealed, sealed_len) || !assertion || !assertion_len || *assertion_len < len)
        return 0;

    keyed_hash(signature, signature_len, cert, cert_len, challenge, challenge_len, proof);
    keyed_hash((const uint8_t *)DEVICE_KEY, strlen(DEVICE_KEY), matched, matched_len, proof, MAC_LEN, mac);
    size_t pos = 0;
    memcpy(assertion + pos, matched, matched_len); pos += matched_len;
    memcpy(assertion + pos, sep, sizeof sep - 1); pos += sizeof sep - 1;
    memcpy(assertion + pos, challenge, challenge_len); pos += challenge_len;
    assertion[pos++] = ';';
    memcpy(assertion + pos, mac, MAC_LEN); pos += MAC_LEN;
    *assertion_len = pos;
    return 1;
}
