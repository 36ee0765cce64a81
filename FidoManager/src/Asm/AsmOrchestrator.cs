/*
 * Acts as the ASM layer: it turns UAF GetInfo, Register, Authenticate and Deregister requests into
 * nested TLV commands, sends them through an IFidoProviderManager and decodes the TLV replies.
 * GetOrchestrator creates one shared instance, and InitializeAsync must run before any command so
 * that the transport exists. GetInfo fills the Authenticators cache, keyed by authenticator index.
 * Register, Authenticate and Deregister look their authenticator up in that cache, so GetInfo has
 * to succeed first. Register stores key data in each authenticator's RegistrationData,
 * Authenticate reads it to pick a key handle and Deregister prunes it. Register also needs
 * provisioning to have produced sealed data.
 */
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SysVersion = System.Version;
using FidoManager.Uaf;
using FidoManager.Uaf.Asm;
using System;
using FidoManager.Provisioning;
using Win32Bridge;
using BCAXInterface;

namespace FidoManager.Asm
{
    /// <summary>
    /// Implements both the ASM request interface and the start-up interface on one object, so
    /// GetOrchestrator and GetAsmCommunicator hand out the same instance.
    /// </summary>
    public class AsmOrchestrator : IAsmCommunicator, IOrchestrator
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(AsmOrchestrator));
        
        /// <summary>
        /// Shared instance; it stays null until GetOrchestrator is first called.
        /// </summary>
        private static AsmOrchestrator m_Instance;
        /// <summary>
        /// Transport used by every command. It is null until InitializeAsync runs, so a command
        /// sent earlier fails: inside GetInfo and Authenticate the exception becomes ERROR, while
        /// in Register it reaches the caller.
        /// </summary>
        private IFidoProviderManager m_FidoManager;
        
        //UAF Command TLV Tags
        private const ushort TAG_PROVISION_SEALED_DATA = 0x8086; //32902
        /// <summary>
        /// Tag for the decoded server challenge. Register and Authenticate add it once for each RP
        /// binding request or auth extension in the request, so it can appear more than once in one
        /// command.
        /// </summary>
        private const ushort TAG_SERVER_CHALLENGE = 0x8087; //32903

        //UAF Extension ID's
        private const string RP_BINDING_REQ_EXT = "IOC_RP_BINDING_REQ_EXTN";
        private const string RP_BINDING_RESP_EXT = "IOC_RP_BINDING_RESP_EXTN";
        /// <summary>
        /// Together with RP_BINDING_REQ_EXT, these are the extension IDs that make Register and
        /// Authenticate attach the server challenge.
        /// </summary>
        private const string RP_BINDING_AUTH_EXT = "IOC_RP_BINDING_AUTH_EXTN";

        /// <summary>
        /// Title and description that GetInfo gives to second-factor-only authenticators whose AAID
        /// starts with 8086.
        /// </summary>
        private const string SILENTAUTHENTICATORTITLE   = "Intel UAF Silent Authenticator";
        private const string SILENTAUTHENTICATORDESC    = "Bound 2nd Factor authenticator for trusted device identification";

        //UAF 1.1 Authenticator User Verify capabilities flags
        private const ushort USER_VERIFY_PRESENCE   = 0x0001;
        /// <summary>
        /// User-verification bit values. Inside this class only USER_VERIFY_NONE is tested, against
        /// the userVerification word that GetInfo decodes.
        /// </summary>
        public const ushort USER_VERIFY_FINGERPRINT = 0x0002;
        private const ushort USER_VERIFY_PASSCODE   = 0x0004;
        private const ushort USER_VERIFY_VOICEPRINT = 0x0008;
        private const ushort USER_VERIFY_FACEPRINT  = 0x0010;
        private const ushort USER_VERIFY_LOCATION   = 0x0020;
        private const ushort USER_VERIFY_EYEPRINT   = 0x0040;
        private const ushort USER_VERIFY_PATTERN    = 0x0080;
        private const ushort USER_VERIFY_HANDPRINT  = 0x0100;
        /// <summary>
        /// Register, Authenticate and Deregister proceed only when this bit is set. For example,
        /// userVerification 0x0200 or 0x0202 passes, while 0x0002 is rejected with ERROR.
        /// </summary>
        public const ushort USER_VERIFY_NONE        = 0x0200;

        //UAF 1.1 Authenticator User Verify capabilities flags
        public const ushort USER_VERIFY_ALL         = 0x0400;

        //UAf 1.1 Authenticator Matcher Protection flags
        public const ushort MATCHER_PROTECTION_SOFTWARE   = 0x0001;
        public const ushort MATCHER_PROTECTION_TEE        = 0x0002;
        public const ushort MATCHER_PROTECTION_ON_CHIP    = 0x0004;

        //UAF 1.1 Authenticator Key Protection flags
        public const ushort KEY_PROTECTION_SOFTWARE         = 0x0001;
        public const ushort KEY_PROTECTION_HARDWARE         = 0x0002;
        public const ushort KEY_PROTECTION_TEE              = 0x0004;
        public const ushort KEY_PROTECTION_SECURE_ELEMENT   = 0x0008;
        public const ushort KEY_PROTECTION_REMOTE_HANDLE    = 0x0010;

        //UAF 1.1 Authenticator Attachment hint flags
        public const ushort ATTACHMENT_HINT_INTERNAL        = 0x0001;
        public const ushort ATTACHMENT_HINT_EXTERNAL        = 0x0002;
        public const ushort ATTACHMENT_HINT_WIRED           = 0x0004;
        public const ushort ATTACHMENT_HINT_WIRELESS        = 0x0008;
        public const ushort ATTACHMENT_HINT_NFC             = 0x0010;
        public const ushort ATTACHMENT_HINT_BLUETOOTH       = 0x0020;
        public const ushort ATTACHMENT_HINT_NETWORK         = 0x0040;
        public const ushort ATTACHMENT_HINT_READY           = 0x0080;
        public const ushort ATTACHMENT_HINT_WIFI_DIRECT     = 0x0100;

        /// <summary>
        /// Written into the first asmVersions slot of every authenticator that GetInfo returns.
        /// </summary>
        FidoManager.Uaf.Version m_AsmVersion = Constants.UAF_VERSION_1_0;

        /// <summary>
        /// Instances are created through GetOrchestrator. The constructor starts the Authenticators
        /// cache empty, so lookups made before GetInfo find nothing instead of hitting a null list.
        /// </summary>
        AsmOrchestrator()
        {   
            Authenticators = new List<AuthenticatorMetaData>();
        }
        /// <summary>
        /// Returns the shared instance without creating it, so it yields null until GetOrchestrator
        /// has been called.
        /// </summary>
        public static IAsmCommunicator GetAsmCommunicator()
        {
            return m_Instance;
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static IOrchestrator GetOrchestrator()
        {   
            if (m_Instance == null)
                m_Instance = new AsmOrchestrator();

            return m_Instance;
        }

        //override IOrchestrator

        public void InitializeAsync()
        {
            // Despite its name, this runs synchronously and only constructs the default FidoBCA
            // transport. It must be called before any command, and calling it again replaces the
            // transport.
            m_FidoManager = new FidoBCA();//default manager
        }

        public void Uninitialize()
        {}


        public List<AuthenticatorInfo> AuthenticatorList
        {
            get;
            private set;
        }


        /// <summary>
        /// Cache of the authenticators GetInfo has seen, one entry per authenticator index. This
        /// class adds entries but never replaces or removes them.
        /// </summary>
        public List<AuthenticatorMetaData> Authenticators
        {
            get;
            private set;
        }
        /// <summary>
        /// Used to construct KeyHandleAccessToken which is described in section 3.4.2.4 of UAFASMProtocol_v1.0.pdf
        /// </summary>
        /// <param name="callerID">Unique name of a RP/relying party application that is requesting a UAF key operation</param>
        /// <param name="appID">Unique name of a 'FacetID' (website) requesting a UAF key operation</param>
        /// <returns>Returns a 32-byte unique access token value used to access UAF keys per section 3.4.2.4 of UAFASM reference</returns>
        private static byte[] ConstructKeyHandleAccessToken(string appID, string callerID)
        {
            // The hashed input is the ASCII bytes of appID, then the AsmToken token, then the
            // ASCII current-user SID string; callerID does not enter the hash. The same app, token
            // and Windows user therefore give the same token, and another user gives a different
            // one. A null appID makes Encoding.ASCII.GetBytes throw.
            SHA256 sha256 = SHA256.Create();
            String sidString = new Win32Bridge.Identity().GetCurrentUserSidString();
            byte[] newArray = (from byteValue in Encoding.ASCII.GetBytes(appID)
                               .Concat(AsmToken.GetToken())
                               .Concat(Encoding.ASCII.GetBytes(sidString))
                               select byteValue).ToArray();
            return (sha256.ComputeHash(newArray));
        }
        /// <summary>
        /// Sends one GETINFO command and decodes one AuthenticatorInfo for each authenticator-info
        /// record in the reply. Indexes not seen before are added to the Authenticators cache. A
        /// null reply returns ACCESS_DENIED, and a missing record or any exception returns ERROR. A
        /// missing default provider is only logged and still ends in OK.
        /// </summary>
        public StatusCode GetInfo(out GetInfoOut getInfoOut)
        {
            getInfoOut = new GetInfoOut();

            try
            {
                //send Command TLV to authenticator
                TlvHelper tlvHelper = new TlvHelper(0x3401);
                // GETINFO carries only its command tag 0x3401; no parameters are added before it
                // is serialised.
                byte[] cmdData = tlvHelper.ToBytes();

                byte[] response = m_FidoManager.SendUAFCommand(cmdData);

                // GetInfo reports a missing reply as ACCESS_DENIED, whereas Register and
                // Authenticate report the same case as ERROR.
                if (response != null)
                {
                    m_Log.DebugFormat("Received GETINFO Response: length = {0}", response.Length);

                    // The second argument is the containsContainer flag. The whole reply is parsed
                    // as an outer container, while the per-authenticator records below are parsed
                    // with false.
                    TlvHelper respTlvHelper = new TlvHelper(response, true);

                    ushort statusCode = respTlvHelper.GetUint16(TagsEnum.TAG_UAFV1_STATUS_CODE, 0);

                    m_Log.DebugFormat("GET_INFO Status code={0}", statusCode);

                    // A non-OK status is returned as ERROR, with getInfoOut.Authenticators null.
                    if (statusCode == (ushort)StatusCode.UAF_ASM_STATUS_OK)
                    {
                        // One API version byte covers the whole reply and is copied into every
                        // metadata entry below.
                        byte version = respTlvHelper.GetByte(0x280E, 0);

                        m_Log.DebugFormat("GET_INFO API Version={0}", version);

                        // The array length equals the number of authenticator-info tags. Zero tags
                        // give an empty array and an OK result.
                        int tagCount = respTlvHelper.GetTagCount(TagsEnum.TAG_UAFV1_AUTHENTICATOR_INFO);
                        getInfoOut.Authenticators = new AuthenticatorInfo[tagCount];

                        for (int i = 0; i < tagCount; i++)
                        {
                            AuthenticatorInfo authInfo = new AuthenticatorInfo();

                            AuthenticatorMetaData authMetaData = new AuthenticatorMetaData();
                            authMetaData.ApiVersion = version;

                            authInfo.asmVersions[0] = m_AsmVersion;
                            // AuthenticatorVersion is fixed at 0x0100 here, whatever the
                            // authenticator reports.
                            authMetaData.AuthenticatorVersion = 0x0100;

                            // Each slot is filled from its own record.
                            byte[] authInfoTlv = respTlvHelper.GetBytes(TagsEnum.TAG_UAFV1_AUTHENTICATOR_INFO, i);

                            if (authInfoTlv == null)
                            {
                                return StatusCode.UAF_ASM_STATUS_ERROR;
                            }
                            
                            TlvHelper tlvAuthInfo = new TlvHelper(authInfoTlv, false);

                            authInfo.authenticatorIndex = tlvAuthInfo.GetByte(TagsEnum.TAG_UAFV1_AUTHENTICATOR_INDEX, 0);
                            authInfo.aaid = tlvAuthInfo.GetString(TagsEnum.TAG_AAID, 0);

                            // Packed properties record read at fixed offsets: bytes 0-1 flags, 2
                            // max key handles, 3-6 userVerification, 7-8 keyProtection, 9-10
                            // matcherProtection, 11-12 tcDisplay and 13-14 algorithm, 15 bytes in
                            // all. BitConverter reads in host byte order and throws on a shorter
                            // buffer, which the catch turns into ERROR.
                            byte[] authProtTlv = tlvAuthInfo.GetBytes(0x2809, 0);

                            if (authProtTlv != null)
                            {
                                int index = 0;

                                ushort authProperties = BitConverter.ToUInt16(authProtTlv, index);
                                index += 2;

                                // Flag bits are 0x01 second factor only, 0x02 roaming, 0x10
                                // settings and 0x40 user enrolled. For example, flags 0x0041 set
                                // isSecondFactorOnly and isUserEnrolled. Clear bits leave the
                                // AuthenticatorInfo defaults unchanged.
                                if ((authProperties & 0x0001) == 0x0001) authInfo.isSecondFactorOnly = true;

                                if ((authProperties & 0x0002) == 0x0002) authInfo.isRoamingAuthenticator = true;

                                if ((authProperties & 0x10) == 0x0010) authInfo.hasSettings = true;

                                if ((authProperties & 0x0040) == 0x0040) authInfo.isUserEnrolled = true;

                                // Read directly from offset 2 rather than through index; index is
                                // then advanced by one so the later reads start at offset 3.
                                authMetaData.MaxKeyHandles = authProtTlv[2];
                                index += 1;

                                authInfo.userVerification = BitConverter.ToUInt32(authProtTlv, index);
                                index += 4;
                                
                                authInfo.keyProtection = BitConverter.ToUInt16(authProtTlv, index);
                                index += 2;
                                
                                authInfo.matcherProtection = BitConverter.ToUInt16(authProtTlv, index);
                                index += 2;
                                
                                authInfo.tcDisplay = BitConverter.ToUInt16(authProtTlv, index);
                                index += 2;
                                
                                authInfo.authenticationAlgorithm = BitConverter.ToUInt16(authProtTlv, index);                            
                            }

                            authInfo.tcDisplayContentType = tlvAuthInfo.GetString(TagsEnum.TAG_UAFV1_TC_DISPLAY_CONTENT_TYPE, 0);

                            byte[] tcDisplayPNG = tlvAuthInfo.GetBytes(TagsEnum.TAG_UAFV1_TC_DISPLAY_PNG_CHARACTERISTICS, 0);

                            if (tcDisplayPNG != null)
                            {
                                m_Log.Warn("Processing of TAG_TC_DISPLAY_PNG_CHARACTERISTICS is NOT IMPLEMENTED");
                            }

                            // A missing tag leaves whatever GetString returns, and Register later
                            // copies this scheme into its output unchanged.
                            authInfo.assertionScheme = tlvAuthInfo.GetString(TagsEnum.TAG_ASSERTION_SCHEME, 0);
                            
                            byte[] attTypesTlv = tlvAuthInfo.GetBytes(TagsEnum.TAG_UAFV1_ATTESTATION_TYPE, 0);

                            if (attTypesTlv != null)
                            {
                                authInfo.attestationTypes = new List<ushort>();

                                // Attestation types are 2-byte values packed back to back. The j +
                                // 1 < Length test drops a trailing odd byte, so 5 bytes give two
                                // types, read from offsets 0 and 2.
                                for (int j = 0; j + 1 < attTypesTlv.Length; j += 2)
                                {
                                    authInfo.attestationTypes.Add(BitConverter.ToUInt16(attTypesTlv, j));
                                }
                            }

                            // Only the first extension-ID tag is read, so at most one supported
                            // extension ID is reported.
                            var extID = tlvAuthInfo.GetString(0x2812, 0);

                            if (extID != null)
                            {
                                authInfo.supportedExtensionIDs = new string[1];

                                authInfo.supportedExtensionIDs[0] = extID;
                            }

                            // The silent title and description are set only for second-factor-only
                            // authenticators whose AAID begins with the four characters 8086.
                            if (authInfo.isSecondFactorOnly && (authInfo.aaid.Substring(0, 4) == "8086"))
                            {
                                authInfo.title = SILENTAUTHENTICATORTITLE;
                                authInfo.description = SILENTAUTHENTICATORDESC;
                            }
                            
                            getInfoOut.Authenticators[i] = authInfo;

                            // The first metadata stored for an index is kept. Later GetInfo calls
                            // still return fresh info in getInfoOut, but they leave the cached
                            // AuthInfo and its RegistrationData untouched, so Register and
                            // Authenticate keep using the first snapshot.
                            if (!Authenticators.Any(x => x.AuthInfo.authenticatorIndex == authInfo.authenticatorIndex))
                            { 
                                authMetaData.AuthInfo = authInfo;

                                // Each new cache entry gets its own registration store.
                                authMetaData.RegistrationData = new PresistentData();

                                Authenticators.Add(authMetaData);
                            }
                        }

                    }
                    else
                    {
                        return StatusCode.UAF_ASM_STATUS_ERROR;
                    }
                }
                else
                {
                    m_Log.Error("FIDO Authenticator Failed to return data");
                    return StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
                }

            }
            catch(PabeNoDefaultProviderExecption nodefault)
            {
                // This case falls through to the OK return below, so callers see success with a
                // null Authenticators array.
                m_Log.Error("No Default Provider Found : ",nodefault);
                getInfoOut.Authenticators = null;

            }
            catch (Exception ex)
            {
                m_Log.Error("Exception communicating with Authenticator", ex);
                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            return StatusCode.UAF_ASM_STATUS_OK;

        }

        /// <summary>
        /// Builds and sends a REGISTER command for a cached silent authenticator, then stores the
        /// returned key handle and key ID under the appID. Unlike Authenticate, it has no catch, so
        /// exceptions from hashing, decoding or the transport reach the caller. Every handled
        /// failure returns ERROR.
        /// </summary>
        public StatusCode Register(ushort authenticatorIndex, RegisterIn registerIn, out RegisterOut registerOut, Extension[] exts, string serverChallenge)
        {
            registerOut = new RegisterOut();

            //Get the authenticator for input index
            AuthenticatorMetaData authMetaData = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);

            // GetInfo must already have cached this index.
            if (authMetaData == null || authMetaData.AuthInfo == null)
            {
                m_Log.DebugFormat("Authenticator {0} not found", authenticatorIndex);
                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            AuthenticatorInfo authInfo = authMetaData.AuthInfo;

            //Check user verify to see if the user has enrolled
            if ((authInfo.userVerification & USER_VERIFY_NONE) != USER_VERIFY_NONE)
            {   
                //Default check of verify in this implementation is "Non"
                //Check if user is enrrolled
                m_Log.Debug("This is not a Silent Authenticator");

                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            //Construct KeyHandleAccesstoken per section 3.4.2.4 of UAF-ASMProtocol-v.1.0.pdf
            byte[] keyHandleAccessToken = ConstructKeyHandleAccessToken(registerIn.appID, null);
            
            // The authenticator receives the SHA-256 of the base64url-decoded finalChallenge, not
            // the challenge itself.
            byte[] challenge = SHA256.Create().ComputeHash(registerIn.finalChallenge.FromBase64UrlString());

            //Construct REGISTER Command and associated command parameters
            TlvHelper registerCmdTlv = new TlvHelper();

            //authenticatorIndex
            registerCmdTlv.AddByte(TagsEnum.TAG_UAFV1_AUTHENTICATOR_INDEX, (byte)authenticatorIndex);
            //appID - App Facet ID
            if (!string.IsNullOrWhiteSpace(registerIn.appID))
                registerCmdTlv.Add(TagsEnum.TAG_APPID, registerIn.appID);
            //hashed challenge
            registerCmdTlv.Add(TagsEnum.TAG_UAFV1_FINAL_CHALLENGE_HASH, challenge);
            //username
            registerCmdTlv.Add(TagsEnum.TAG_UAFV1_USERNAME, registerIn.username);
            //attestationType
            registerCmdTlv.Add(TagsEnum.TAG_UAFV1_ATTESTATION_TYPE, registerIn.attestationType);
            //keyHandle - 32 byte to be used as callerID
            registerCmdTlv.Add(TagsEnum.TAG_UAFV1_KEY_HANDLE_ACCESS_TOKEN, keyHandleAccessToken);

            // The provisioning sealed blob is sent under TAG_PROVISION_SEALED_DATA. Without a
            // provisioning blob nothing is sent and ERROR is returned, so provisioning has to
            // finish before any registration.
            if(AppletProvisioner.BlobData != null)
                registerCmdTlv.Add(TAG_PROVISION_SEALED_DATA, AppletProvisioner.BlobData.SealedData.FromBase64UrlString());
            
            else
            {
                m_Log.Error("Sealed Data not available: Check provisioning!");
                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            //optional
            if (exts != null)
            {
                // Each extension is wrapped as its own id-plus-data TLV, under 0x3E11 when
                // fail_if_unknown is set and under 0x3E12 otherwise.
                foreach (var ext in exts)
                {
                    TlvHelper extTlvHelper = new TlvHelper();

                    extTlvHelper.Add(TagsEnum.TAG_UAFV1_EXTENSION_ID, ext.id);
                    extTlvHelper.Add(TagsEnum.TAG_UAFV1_EXTENSION_DATA, ext.data.FromBase64UrlString());

                    if(ext.fail_if_unknown)
                        registerCmdTlv.Add(0x3E11, extTlvHelper.ToBytes());
                    
                    else
                        registerCmdTlv.Add(0x3E12, extTlvHelper.ToBytes());

                    // The server challenge follows the extension TLV once for each matching
                    // extension, so two binding extensions add it twice.
                    if (ext.id == RP_BINDING_REQ_EXT || ext.id == RP_BINDING_AUTH_EXT)
                    {
                        registerCmdTlv.Add(TAG_SERVER_CHALLENGE, serverChallenge.FromBase64UrlString());
                    }
                }
            }
            
            TlvHelper cmdTlvHelper = new TlvHelper();
            // All parameters are nested inside the REGISTER command tag 0x3402.
            cmdTlvHelper.Add(0x3402, registerCmdTlv.ToBytes());
        
            // A null reply is treated as a transport failure and returned as ERROR.
            byte[] responseData = m_FidoManager.SendUAFCommand(cmdTlvHelper.ToBytes());

            if (responseData != null)
            {
                TlvHelper responseTlv = new TlvHelper(responseData, true);

                ushort statusCode = responseTlv.GetUint16(TagsEnum.TAG_UAFV1_STATUS_CODE, 0);

                if (statusCode == (ushort)StatusCode.UAF_ASM_STATUS_OK)
                {
                    // The scheme comes from the cached GetInfo data, not from the reply.
                    registerOut.assertionScheme = authInfo.assertionScheme;

                    // Tag 0x280F holds the assertion. It is returned base64url-encoded as is, and
                    // it is also parsed to reach the registration record 0x3E03.
                    byte[] assertion = responseTlv.GetBytes(0x280F, 0);
                    registerOut.assertion = assertion.ToBase64UrlString();
                    TlvHelper tlvAssertion = new TlvHelper(assertion, true/*containsContainer*/);
  
                    byte[] regAssertionTlv = tlvAssertion.GetBytes(0x3E03, 0);

                    if (regAssertionTlv == null)
                    {
                        m_Log.Debug("No Key Registration Data");
                        return StatusCode.UAF_ASM_STATUS_ERROR;
                    }

                    // The key handle is taken from the outer reply, and the key ID from tag 0x2E09
                    // inside the registration record.
                    TlvHelper tlvRegAssertion = new TlvHelper(regAssertionTlv, /*containsContainer*/false);

                    // The key handle and key ID are stored under appID in the current user's
                    // registration file.
                    authMetaData.RegistrationData.Add(registerIn.appID, responseTlv.GetBytes(TagsEnum.TAG_UAFV1_KEY_HANDLE, 0), tlvRegAssertion.GetBytes(0x2E09, 0).ToBase64UrlString());

                }
                else
                {
                    m_Log.DebugFormat("Error Response from REGISTER_CMD: Status code={0}", statusCode);
                    return StatusCode.UAF_ASM_STATUS_ERROR;
                }

            }
            else
            {
                m_Log.Error("No response data for Register command TLV");
                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            return StatusCode.UAF_ASM_STATUS_OK;
        }

        /// <summary>
        /// Builds a SIGN command for a cached silent authenticator, picks a stored key handle from
        /// the request's key IDs and returns the authenticator's assertion.
        /// </summary>
        public StatusCode Authenticate(ushort authenticatorIndex, AuthenticateIn authIn, out AuthenticateOut authOut, Extension[] exts, string serverChallenge)
        {
            authOut = new AuthenticateOut();

            // The whole operation sits inside a try, so any exception is logged and falls through
            // to the ERROR return at the end.
            try
            {

                //Get the authenticator for input index
                AuthenticatorMetaData authMetaData = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);

                if (authMetaData == null || authMetaData.AuthInfo == null)
                {
                    m_Log.DebugFormat("Authenticator {0} not found", authenticatorIndex);
                    return StatusCode.UAF_ASM_STATUS_ERROR;
                }

                //Check user verify to see if the user has enrolled
                if ((authMetaData.AuthInfo.userVerification & USER_VERIFY_NONE) != USER_VERIFY_NONE)
                {
                    m_Log.Error("This is not a Silent Authenticator");

                    return StatusCode.UAF_ASM_STATUS_ERROR;
                }

                //Construct KeyHandleAccesstoken per section 3.4.2.4 of UAF-ASMProtocol-v.1.0.pdf
                byte[] keyHandleAccessToken = ConstructKeyHandleAccessToken(authIn.appID, null);
                // Hashed the same way as in Register, so the authenticator gets the SHA-256 digest
                // rather than the raw challenge.
                byte[] finalChallengeHash = SHA256.Create().ComputeHash(authIn.finalChallenge.FromBase64UrlString());

                if (authMetaData.AuthInfo.isSecondFactorOnly)
                {
                    // Second-factor-only authenticators need key IDs to choose a key. A null or
                    // empty list is refused with ACCESS_DENIED before anything is sent.
                    if (authIn.keyIDs == null || (authIn.keyIDs != null && authIn.keyIDs.Count == 0) )
                    {
                        m_Log.Error("Second Factor Authenticator with no KeyIDs");
                        return StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
                    }
                }

                //Construct SIGN Command and associated command parameters
                TlvHelper signCmdTlv = new TlvHelper();
                //authenticatorIndex
                signCmdTlv.AddByte(TagsEnum.TAG_UAFV1_AUTHENTICATOR_INDEX, (byte)authenticatorIndex);
                //appID - App Facet ID
                signCmdTlv.Add(TagsEnum.TAG_APPID, authIn.appID);
                //hashed challenge
                signCmdTlv.Add(TagsEnum.TAG_UAFV1_FINAL_CHALLENGE_HASH, finalChallengeHash);
                //TransactionIndex
                if (authIn.transaction != null && authIn.transaction.Count > 0)
                {
                    // Each non-blank transaction content is decoded and added as its own tag, in
                    // list order; blank entries are skipped.
                    foreach (var transaction in authIn.transaction)
                    {
                        if (!string.IsNullOrWhiteSpace(transaction.content))
                            signCmdTlv.Add(TagsEnum.TAG_UAFV1_TRANSACTION_CONTENT, transaction.content.FromBase64UrlString());
                    }
                }
                //keyHandle
                signCmdTlv.Add(TagsEnum.TAG_UAFV1_KEY_HANDLE_ACCESS_TOKEN, keyHandleAccessToken);

                // Key handles are looked up only for non-roaming authenticators with key IDs. A
                // first-factor request without key IDs is sent with no key handle at all.
                if (authIn.keyIDs != null && authIn.keyIDs.Count > 0 && !authMetaData.AuthInfo.isRoamingAuthenticator)
                {
                    var keys = authMetaData.RegistrationData.GetKeyHandles(authIn);

                    if (keys != null && keys.Count > 0)
                    {
                        m_Log.DebugFormat("Maximum Key Handles: {0} Request Contains: {1}", authMetaData.MaxKeyHandles, keys.Count);
                    
                        // Only the first key handle found is sent, whatever the count.
                        // MaxKeyHandles is only logged.
                        signCmdTlv.Add(TagsEnum.TAG_UAFV1_KEY_HANDLE, keys[0].KeyHandle);
                    }
                    else
                    {
                        m_Log.Error("No Key Handles found");
                        return StatusCode.UAF_ASM_STATUS_ACCESS_DENIED;
                    }
                }

                //optional
                if (exts != null)
                {
                    foreach (var ext in exts)
                    {
                        TlvHelper extTlvHelper = new TlvHelper();

                        extTlvHelper.Add(TagsEnum.TAG_UAFV1_EXTENSION_ID, ext.id);
                        extTlvHelper.Add(TagsEnum.TAG_UAFV1_EXTENSION_DATA, ext.data.FromBase64UrlString());

                        if (ext.fail_if_unknown)
                            signCmdTlv.Add(0x3E11, extTlvHelper.ToBytes());
                        else
                            signCmdTlv.Add(0x3E12, extTlvHelper.ToBytes());

                        if (ext.id == RP_BINDING_REQ_EXT || ext.id == RP_BINDING_AUTH_EXT)
                        {
                            signCmdTlv.Add(TAG_SERVER_CHALLENGE, serverChallenge.FromBase64UrlString());
                        }
                    }
                }

                TlvHelper cmdTlvHelper = new TlvHelper();
                // All parameters are nested inside the SIGN command tag 0x3403.
                cmdTlvHelper.Add(0x3403, signCmdTlv.ToBytes());

                byte[] responseData = m_FidoManager.SendUAFCommand(cmdTlvHelper.ToBytes());

                if (responseData != null)
                {
                    TlvHelper responseTlv = new TlvHelper(responseData, true);

                    ushort statusCode = responseTlv.GetUint16(TagsEnum.TAG_UAFV1_STATUS_CODE, 0);

                    if (statusCode == (ushort)StatusCode.UAF_ASM_STATUS_OK)
                    {
                        // Only second-factor-only authenticators get their assertion copied out.
                        // For the others, an OK status returns OK with an empty authOut, and so
                        // does a reply with no 0x280F assertion.
                        if (authMetaData.AuthInfo.isSecondFactorOnly)
                        {
                            byte[] assertion = responseTlv.GetBytes(0x280F, 0);
                            if (assertion != null)
                            {
                                authOut.assertion = assertion.ToBase64UrlString();
                                authOut.assertionScheme = authMetaData.AuthInfo.assertionScheme;
                                byte[] usedKeyId = responseTlv.GetBytes(TagsEnum.TAG_UAFV1_KEY_HANDLE, 0);
                                if (usedKeyId != null)
                                {
                                    // A key handle in the reply is passed, together with the
                                    // request, to UpdateKeyHandle on the stored registrations.
                                    authMetaData.RegistrationData.UpdateKeyHandle(authIn, usedKeyId);
                                }
                            }
                        }
                    }
                    else
                    {
                        m_Log.DebugFormat("Authenticator SIGN Comamnd failed: StatusCode = {0}", statusCode);
                        return StatusCode.UAF_ASM_STATUS_ERROR;
                    }
                }
                else
                {
                    m_Log.Debug("Authenticator SIGN Comamnd failed: not data returned");
                    return StatusCode.UAF_ASM_STATUS_ERROR;
                }

                return StatusCode.UAF_ASM_STATUS_OK;
            }
            catch(Exception ex)
            {
                m_Log.Error("Problem with ASM Authentication", ex);
            }

            return StatusCode.UAF_ASM_STATUS_ERROR;
        }

        /// <summary>
        /// Removes the registration from the current user's registration file; no command is sent
        /// to the authenticator.
        /// </summary>
        public StatusCode Deregister(ushort authenticatorIndex, DeregisterIn deregisterIn)
        {
            //Get the authenticator for input index
            AuthenticatorMetaData authMetaData = Authenticators.FirstOrDefault(x => x.AuthInfo.authenticatorIndex == authenticatorIndex);

            if (authMetaData == null || authMetaData.AuthInfo == null)
            {
                m_Log.DebugFormat("Authenticator {0} not found", authenticatorIndex);
                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            AuthenticatorInfo authInfo = authMetaData.AuthInfo;

            //Construct KeyHandleAccesstoken per section 3.4.2.4 of UAF-ASMProtocol-v.1.0.pdf
            byte[] keyHandleAccessToken = ConstructKeyHandleAccessToken(deregisterIn.appID, null);

            //Check user verify to see if the user has enrolled
            if ((authInfo.userVerification & USER_VERIFY_NONE) != USER_VERIFY_NONE)
            {   
                //Default check of verify in this implementation is "Non"
                //Check if user is enrrolled
                m_Log.Error("This is not a Silent Authenticator");

                return StatusCode.UAF_ASM_STATUS_ERROR;
            }

            // Removal happens only after the silent-authenticator check, so non-silent
            // authenticators keep their stored registrations.
            authMetaData.RegistrationData.Remove(deregisterIn);

            return StatusCode.UAF_ASM_STATUS_OK;
        }

        public StatusCode GetRegistrations(ushort authenticatorIndex, out GetRegistrationsOut getRegistrationsOut)
        {
            getRegistrationsOut = new GetRegistrationsOut();

            return StatusCode.UAF_ASM_STATUS_OK;
        }

        public StatusCode OpenSettings(ushort authenticatorIndex)
        {
            throw new NotSupportedException();
        }	

    }
}
