/* Stand-in for the platform's applets (a device): the part that the FIDO and the payment applet
 * libraries share. Include it after defining APPLET(name), the exported name of a function, and
 * DEVICE_KEY, the applet's device secret. Sessions hold a random S1 and nonce; M3 is S2 followed
 * by a keyed hash of S1 and S2; sealed data is the backend's M4 followed by a keyed hash of it
 * under the device secret, so only this applet accepts it. The keyed hash (FNV-1a rounds) is no
 * real cryptography. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S1_LEN 104
#define NONCE_LEN 32
#define MAC_LEN 32
#define APPLET_ERROR_INVALID_TOKEN 403

typedef struct { uint8_t s1[S1_LEN]; uint8_t nonce[NONCE_LEN]; } session_t;

static void random_bytes(uint8_t *out, size_t len)
{
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(out, 1, len, f) != len) { for (size_t i = 0; i < len; i++) out[i] = (uint8_t)rand(); }
    if (f) fclose(f);
}

static uint64_t fnv(uint64_t h, const uint8_t *data, size_t len)
{
    for (size_t i = 0; i < len; i++) { h ^= data[i]; h *= 0x100000001b3ULL; }
    return h;
}

static void keyed_hash(const uint8_t *key, size_t key_len, const uint8_t *a, size_t a_len,
                       const uint8_t *b, size_t b_len, uint8_t out[MAC_LEN])
{
    for (int round = 0; round < MAC_LEN / 8; round++) {
        uint64_t h = fnv(0xcbf29ce484222325ULL + (uint64_t)round * 0x9e3779b97f4a7c15ULL, key, key_len);
        h = fnv(fnv(h, a, a_len), b, b_len);
        h = fnv(h, key, key_len);
        memcpy(out + round * 8, &h, 8);
    }
}

static int sealed_ok(const uint8_t *sealed, uint32_t len)
{
    uint8_t mac[MAC_LEN];
    if (!sealed || len <= MAC_LEN) return 0;
    keyed_hash((const uint8_t *)DEVICE_KEY, strlen(DEVICE_KEY), sealed, len - MAC_LEN, NULL, 0, mac);
    return memcmp(mac, sealed + len - MAC_LEN, MAC_LEN) == 0;
}

int APPLET(Init)(void) { return 1; }

void APPLET(DeInit)(void) { }

void *APPLET(OpenSession)(void)
{
    session_t *s = calloc(1, sizeof(session_t));
    if (s) { random_bytes(s->s1, S1_LEN); random_bytes(s->nonce, NONCE_LEN); }
    return s;
}

void APPLET(CloseSession)(void *session) { free(session); }

int APPLET(GetS1)(session_t *s, uint8_t *s1)
{
    if (!s || !s1) return 0;
    memcpy(s1, s->s1, S1_LEN);
    return 1;
}

int APPLET(GetM3Size)(session_t *s, const uint8_t *s2, uint32_t s2_len, size_t *m3_len)
{
    if (!s || !s2 || !s2_len || !m3_len) return 0;
    *m3_len = s2_len + MAC_LEN;
    return 1;
}

int APPLET(GetM3)(session_t *s, const uint8_t *s2, uint32_t s2_len, uint8_t *m3, size_t *m3_len)
{
    if (!s || !s2 || !s2_len || !m3 || !m3_len || *m3_len < s2_len + MAC_LEN) return 0;
    memcpy(m3, s2, s2_len);
    keyed_hash(s->s1, S1_LEN, s2, s2_len, NULL, 0, m3 + s2_len);
    *m3_len = s2_len + MAC_LEN;
    return 1;
}

int APPLET(GetSealedDataSize)(session_t *s, const uint8_t *m4, uint32_t m4_len, size_t *sealed_len)
{
    if (!s || !m4 || !m4_len || !sealed_len) return 0;
    *sealed_len = m4_len + MAC_LEN;
    return 1;
}

int APPLET(ProcessM4)(session_t *s, const uint8_t *m4, uint32_t m4_len, uint8_t *sealed, size_t *sealed_len)
{
    if (!s || !m4 || !m4_len || !sealed || !sealed_len || *sealed_len < m4_len + MAC_LEN) return 0;
    memcpy(sealed, m4, m4_len);
    keyed_hash((const uint8_t *)DEVICE_KEY, strlen(DEVICE_KEY), m4, m4_len, NULL, 0, sealed + m4_len);
    *sealed_len = m4_len + MAC_LEN;
    return 1;
}
