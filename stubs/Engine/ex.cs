// Stand-in for the platform engine's FIDO provider (a device), behind BCAXInterface.FidoProvider.
// It acts as the platform's silent second-factor UAF authenticator and answers the command TLVs
// that the ASM builds (GETINFO 0x3401, REGISTER 0x3402, SIGN 0x3403) with response TLVs. Key
// handles are sealed with a device secret that only this stand-in holds (kept in a file under the
// common program data folder), so only it can open them; no real signature scheme is used: the
// signatures are HMACs under keys derived from that secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BCAXInterface
{
    internal class ex : IDisposable
    {
        const ushort GETINFO_CMD = 0x3401, REGISTER_CMD = 0x3402, SIGN_CMD = 0x3403;
        const ushort STATUS_CODE = 0x2808, API_VERSION = 0x280E, AUTHENTICATOR_INFO = 0x3811, AUTHENTICATOR_INDEX = 0x280D;
        const ushort AAID = 0x2E0B, AUTHENTICATOR_METADATA = 0x2809, ASSERTION_SCHEME = 0x280A, ATTESTATION_TYPE = 0x2807;
        const ushort APPID = 0x2804, FINAL_CHALLENGE_HASH = 0x2E0A, KEYHANDLE_ACCESS_TOKEN = 0x2805, KEYHANDLE = 0x2801;
        const ushort TRANSACTION_CONTENT = 0x2810, AUTHENTICATOR_ASSERTION = 0x280F, PROVISION_SEALED_DATA = 0x8086;
        const ushort REG_ASSERTION = 0x3E01, AUTH_ASSERTION = 0x3E02, KRD = 0x3E03, SIGNED_DATA = 0x3E04, SIGNATURE = 0x2E06;
        const ushort ATTESTATION_BASIC_SURROGATE = 0x3E08, KEYID = 0x2E09, PUB_KEY = 0x2E0C, COUNTERS = 0x2E0D;
        const ushort ASSERTION_INFO = 0x2E0E, AUTHENTICATOR_NONCE = 0x2E0F, TRANSACTION_CONTENT_HASH = 0x2E10;

        const ushort STATUS_OK = 0x00, STATUS_ERR_UNKNOWN = 0x01, STATUS_ACCESS_DENIED = 0x02, STATUS_CMD_NOT_SUPPORTED = 0x06;
        const uint ENGINE_INVALID_COMMAND = 0x7001, ENGINE_SESSION_CLOSED = 0x7002;

        const string Aaid = "8086#5001";
        const string AssertionScheme = "UAFV1TLV";
        const ushort UserVerifyNone = 0x0200, SecondFactorOnly = 0x0001, KeyProtectionTee = 0x0004, MatcherProtectionTee = 0x0002;
        const ushort AlgSecp256r1Raw = 0x0001;

        static readonly string SecretFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "PlatformEngine", "fido.secret");
        static readonly object SecretLock = new object();
        static byte[] s_Secret;
        /// <summary>
        /// s_Counter lives only in memory and is shared by every key, so counters start again from
        /// 1 in each process. A UAF authenticator keeps its counters across restarts.
        /// </summary>
        static int s_Counter;

        bool m_Closed;

        public uint ProcessCommand(byte[] command, out byte[] response)
        {
            response = null;
            if (m_Closed)
                return ENGINE_SESSION_CLOSED;

            List<KeyValuePair<ushort, byte[]>> outer;
            if (command == null || !TryParse(command, out outer) || outer.Count != 1)
                return ENGINE_INVALID_COMMAND;

            List<KeyValuePair<ushort, byte[]>> args;
            if (!TryParse(outer[0].Value, out args))
                return ENGINE_INVALID_COMMAND;

            switch (outer[0].Key)
            {
                case GETINFO_CMD: response = Tlv(0x3601, GetInfo()); break;
                case REGISTER_CMD: response = Tlv(0x3602, Register(args)); break;
                case SIGN_CMD: response = Tlv(0x3603, Sign(args)); break;
                default: response = Tlv((ushort)(outer[0].Key | 0x0200), Tlv(STATUS_CODE, U16(STATUS_CMD_NOT_SUPPORTED))); break;
            }
            return 0;
        }

        public void CloseSession()
        {
            m_Closed = true;
        }

        public void Dispose()
        {
            m_Closed = true;
        }

        static byte[] GetInfo()
        {
            byte[] metadata = U16(SecondFactorOnly)
                .Concat(new byte[] { 1 })
                .Concat(BitConverter.GetBytes((uint)UserVerifyNone))
                .Concat(U16(KeyProtectionTee)).Concat(U16(MatcherProtectionTee)).Concat(U16(0)).Concat(U16(AlgSecp256r1Raw))
                .ToArray();

            byte[] info = Concat(
                Tlv(AUTHENTICATOR_INDEX, new byte[] { 0 }),
                Tlv(AAID, Ascii(Aaid)),
                Tlv(AUTHENTICATOR_METADATA, metadata),
                Tlv(ASSERTION_SCHEME, Ascii(AssertionScheme)),
                Tlv(ATTESTATION_TYPE, U16(ATTESTATION_BASIC_SURROGATE)));

            return Concat(Tlv(STATUS_CODE, U16(STATUS_OK)), Tlv(API_VERSION, new byte[] { 1 }), Tlv(AUTHENTICATOR_INFO, info));
        }

        static byte[] Register(List<KeyValuePair<ushort, byte[]>> args)
        {
            byte[] appId = Get(args, APPID), challengeHash = Get(args, FINAL_CHALLENGE_HASH), token = Get(args, KEYHANDLE_ACCESS_TOKEN);
            if (appId == null || challengeHash == null || token == null || Get(args, PROVISION_SEALED_DATA) == null)
                return Tlv(STATUS_CODE, U16(STATUS_ERR_UNKNOWN));

            byte[] keyId = Random(32);
            byte[] krd = Concat(
                Tlv(AAID, Ascii(Aaid)),
                Tlv(ASSERTION_INFO, new byte[] { 0x00, 0x01, 0x01, 0x01, 0x00, 0x01 }),
                Tlv(FINAL_CHALLENGE_HASH, challengeHash),
                Tlv(KEYID, keyId),
                Tlv(COUNTERS, BitConverter.GetBytes(NextCounter()).Concat(BitConverter.GetBytes(0)).ToArray()),
                Tlv(PUB_KEY, Hmac(Secret(), Concat(Ascii("public"), keyId))));
            byte[] attestation = Tlv(ATTESTATION_BASIC_SURROGATE, Tlv(SIGNATURE, Hmac(KeyFor(keyId), krd)));
            byte[] assertion = Tlv(REG_ASSERTION, Concat(Tlv(KRD, krd), attestation));

            return Concat(Tlv(STATUS_CODE, U16(STATUS_OK)), Tlv(AUTHENTICATOR_ASSERTION, assertion), Tlv(KEYHANDLE, SealKeyHandle(keyId, Binding(token, appId))));
        }

        static byte[] Sign(List<KeyValuePair<ushort, byte[]>> args)
        {
            byte[] appId = Get(args, APPID), challengeHash = Get(args, FINAL_CHALLENGE_HASH), token = Get(args, KEYHANDLE_ACCESS_TOKEN);
            // Only the first non-empty key handle is opened. A UAF Sign command may carry several
            // key handles, and the authenticator picks among them.
            byte[] keyHandle = Get(args, KEYHANDLE);
            if (appId == null || challengeHash == null || token == null || keyHandle == null)
                return Tlv(STATUS_CODE, U16(STATUS_ERR_UNKNOWN));

            byte[] keyId = OpenKeyHandle(keyHandle, Binding(token, appId));
            if (keyId == null)
                return Tlv(STATUS_CODE, U16(STATUS_ACCESS_DENIED));

            byte[] transactions = Concat(args.Where(a => a.Key == TRANSACTION_CONTENT).Select(a => a.Value ?? new byte[0]).ToArray());
            byte[] signedData = Concat(
                Tlv(AAID, Ascii(Aaid)),
                Tlv(ASSERTION_INFO, new byte[] { 0x00, 0x01, 0x01, 0x01, 0x00 }),
                Tlv(AUTHENTICATOR_NONCE, Random(8)),
                Tlv(FINAL_CHALLENGE_HASH, challengeHash),
                Tlv(TRANSACTION_CONTENT_HASH, transactions.Length > 0 ? SHA256.Create().ComputeHash(transactions) : new byte[0]),
                Tlv(KEYID, keyId),
                Tlv(COUNTERS, BitConverter.GetBytes(NextCounter())));
            byte[] assertion = Tlv(AUTH_ASSERTION, Concat(Tlv(SIGNED_DATA, signedData), Tlv(SIGNATURE, Hmac(KeyFor(keyId), signedData))));

            return Concat(Tlv(STATUS_CODE, U16(STATUS_OK)), Tlv(AUTHENTICATOR_ASSERTION, assertion));
        }

        // A key handle is nonce(16) | keyId xor pad(32) | binding xor pad(32) | mac(16), the pad and
        // the mac keyed by the device secret, the binding a hash of access token and AppID.
        static byte[] SealKeyHandle(byte[] keyId, byte[] binding)
        {
            byte[] nonce = Random(16);
            byte[] body = Xor(Concat(keyId, binding), Pad(nonce));
            byte[] sealedPart = Concat(nonce, body);
            return Concat(sealedPart, Hmac(Secret(), sealedPart).Take(16).ToArray());
        }

        static byte[] OpenKeyHandle(byte[] keyHandle, byte[] binding)
        {
            if (keyHandle.Length != 96)
                return null;
            byte[] sealedPart = keyHandle.Take(80).ToArray();
            if (!Hmac(Secret(), sealedPart).Take(16).SequenceEqual(keyHandle.Skip(80)))
                return null;
            byte[] body = Xor(sealedPart.Skip(16).ToArray(), Pad(sealedPart.Take(16).ToArray()));
            if (!body.Skip(32).SequenceEqual(binding))
                return null;
            return body.Take(32).ToArray();
        }

        static byte[] Binding(byte[] token, byte[] appId)
        {
            return SHA256.Create().ComputeHash(Concat(token, appId));
        }

        static byte[] Pad(byte[] nonce)
        {
            return Concat(Hmac(Secret(), Concat(nonce, new byte[] { 1 })), Hmac(Secret(), Concat(nonce, new byte[] { 2 })));
        }

        static byte[] KeyFor(byte[] keyId)
        {
            return Hmac(Secret(), Concat(Ascii("key"), keyId));
        }

        static byte[] Secret()
        {
            lock (SecretLock)
            {
                if (s_Secret == null)
                {
                    if (File.Exists(SecretFile))
                        s_Secret = File.ReadAllBytes(SecretFile);
                    else
                    {
                        s_Secret = Random(32);
                        Directory.CreateDirectory(Path.GetDirectoryName(SecretFile));
                        File.WriteAllBytes(SecretFile, s_Secret);
                    }
                }
                return s_Secret;
            }
        }

        static int NextCounter()
        {
            return Interlocked.Increment(ref s_Counter);
        }

        static byte[] Get(List<KeyValuePair<ushort, byte[]>> tlvs, ushort tag)
        {
            return tlvs.Where(t => t.Key == tag).Select(t => t.Value).FirstOrDefault(v => v != null && v.Length > 0);
        }

        static bool TryParse(byte[] data, out List<KeyValuePair<ushort, byte[]>> tlvs)
        {
            tlvs = new List<KeyValuePair<ushort, byte[]>>();
            int index = 0;
            while (index < data.Length)
            {
                if (index + 4 > data.Length)
                    return false;
                ushort tag = BitConverter.ToUInt16(data, index);
                ushort length = BitConverter.ToUInt16(data, index + 2);
                index += 4;
                if (index + length > data.Length)
                    return false;
                tlvs.Add(new KeyValuePair<ushort, byte[]>(tag, data.Skip(index).Take(length).ToArray()));
                index += length;
            }
            return true;
        }


        static byte[] Tlv(ushort tag, byte[] value)
        {
            return Concat(BitConverter.GetBytes(tag), BitConverter.GetBytes((ushort)value.Length), value);
        }

        static byte[] U16(ushort value) { return BitConverter.GetBytes(value); }

        static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }

        static byte[] Hmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(data);
        }

        static byte[] Xor(byte[] a, byte[] b)
        {
            return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
        }

        static byte[] Random(int length)
        {
            byte[] bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
