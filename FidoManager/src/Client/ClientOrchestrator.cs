/*
 * Acts as the UAF client layer between incoming FIDO UAF protocol messages and the ASM layer
 * reached through AsmOrchestrator.GetAsmCommunicator(). Register and Authenticate share one path:
 * they validate the request fields, pick one authenticator from the communicator's list with
 * PolicyFilter, and resolve the caller's facet ID with ObtainFacetId, which may fetch a
 * trusted-facets list over HTTPS through GetTrustedFacetsFromRP. They then build the encoded final
 * challenge, call the ASM and wrap its assertion in a response. Discover turns the ASM's GetInfo
 * output into client discovery data, and Deregister forwards key removals. One shared instance is
 * created lazily by GetOrchestrator, and the protocol operations catch exceptions and report them
 * as ErrorCode.UNKNOWN.
 */
using FidoManager.Asm;
using FidoManager.Uaf;
using FidoManager.Uaf.Asm;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Version = FidoManager.Uaf.Version;

namespace FidoManager.Client
{
    /// <summary>
    /// Implements IOrchestrator and IClient on one object, so the instance handed out by
    /// GetOrchestrator is the same one GetUafClient returns.
    /// </summary>
    public class ClientOrchestrator : IOrchestrator, IClient
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ClientOrchestrator));

        /// <summary>
        /// Holds the single shared instance; it stays null until GetOrchestrator first runs.
        /// </summary>
        private static ClientOrchestrator m_Instance = null;

        /// <summary>
        /// Private, so instances come only from GetOrchestrator.
        /// </summary>
        private ClientOrchestrator()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static IOrchestrator GetOrchestrator()
        {
            if (m_Instance == null)
                m_Instance = new ClientOrchestrator();

            return m_Instance;
        }

        /// <summary>
        /// Returns the stored field without creating anything, so it yields null if GetOrchestrator
        /// has not been called yet.
        /// </summary>
        public static IClient GetUafClient()
        {
            return m_Instance;
        }

        public void InitializeAsync()
        {
        }

        public void Uninitialize()
        {
       
        }

        /// <summary>
        /// Builds discovery data from the ASM's GetInfo result. The out parameter is assigned
        /// before anything can fail, so callers always receive an object. Its
        /// availableAuthenticators stays null when GetInfo fails, access is denied or no
        /// authenticators are reported.
        /// </summary>
        public ErrorCode Discover(out DiscoveryData discoveryData)
        {
            DiscoveryData disData = new DiscoveryData()
            {
                supportedUAFVersions = new Version[] { Constants.UAF_VERSION_1_3, Constants.UAF_VERSION_1_0 },
                clientVendor = "Intel",
                clientVersion = Constants.UAF_VERSION_1_0,
                availableAuthenticators = null
            };

            // disData is a reference, so the authenticators filled in below are also visible
            // through discoveryData.
            discoveryData = disData;

            try
            {
                var status = AsmOrchestrator.GetAsmCommunicator().GetInfo(out GetInfoOut asmInfo);

                // Status mapping: OK leads to the translation below, ACCESS_DENIED to
                // NO_SUITABLE_AUTHENTICATOR, and any other status to UNKNOWN.
                if (status == StatusCode.UAF_ASM_STATUS_OK)
                {
                    // An OK status with a null or empty list is treated as no suitable
                    // authenticator, not as success.
                    if (asmInfo.Authenticators == null || asmInfo.Authenticators.Length == 0)
                    {
                        m_Log.Debug("No Authenticators found");
                        return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
                    }
                    // There is one output entry per ASM entry, in the ASM's order; idx tracks the
                    // slot, so three ASM entries fill slots 0, 1 and 2.
                    disData.availableAuthenticators = new Authenticator[asmInfo.Authenticators.Length];
                    uint idx = 0;
                    foreach (var authInfo in asmInfo.Authenticators)
                    {
                        // Fields are copied one to one from the ASM info, except
                        // supportedUAFVersions, which is set to the same two client versions for
                        // every authenticator instead of being taken from authInfo.
                        disData.availableAuthenticators[idx] = new Authenticator()
                        {
                            title = authInfo.title,
                            aaid = authInfo.aaid,
                            description = authInfo.description,
                            assertionScheme = authInfo.assertionScheme,
                            authenticationAlgorithm = authInfo.authenticationAlgorithm,
                            attestationTypes = authInfo.attestationTypes,
                            userVerification = authInfo.userVerification,
                            keyProtection = authInfo.keyProtection,
                            matcherProtection = authInfo.matcherProtection,
                            attachmentHint = authInfo.attachmentHint,
                            isSecondFactorOnly = authInfo.isSecondFactorOnly,
                            tcDisplay = authInfo.tcDisplay,
                            tcDisplayContentType = authInfo.tcDisplayContentType,
                            tcDisplayPNGCharacteristics = authInfo.tcDisplayPNGCharacteristics,
                            icon = authInfo.icon,
                            supportedExtensionIDs = authInfo.supportedExtensionIDs,
                            supportedUAFVersions = new Version[] { Constants.UAF_VERSION_1_3, Constants.UAF_VERSION_1_0 }
                        };
                        ++idx;
                    }
                    return ErrorCode.NO_ERROR;
                }
                else if (status == StatusCode.UAF_ASM_STATUS_ACCESS_DENIED)
                {
                    return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
                }
                return ErrorCode.UNKNOWN;

            }
            catch (Exception ex)
            {
                // Any exception from the communicator or the copy maps to UNKNOWN; discoveryData
                // keeps whatever was filled in before the failure.
                m_Log.Debug("Exception Procesing Discover Request", ex);
                return ErrorCode.UNKNOWN;
            }
        }

        public ErrorCode CheckPolicy(UAFMessage message)
        {
            m_Log.DebugFormat("Received UAFmessage {0}", message);
            try
            {
                return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
            catch (Exception ex)
            {
                m_Log.Debug("Exception Procesing CheckPolicy Request", ex);
                return ErrorCode.UNKNOWN;
            }
        }

        /// <summary>
        /// Runs a UAF registration. It checks that the header op is Reg, that challenge and
        /// username are not blank and that a policy exists, then selects an authenticator, resolves
        /// the facet ID and calls the ASM. Any validation failure returns PROTOCOL_ERROR with
        /// response left null.
        /// </summary>
        public ErrorCode Register(RegistrationRequest regData, string webOrigin, out RegistrationResponse response)
        {
            m_Log.Debug("Received Register Request");
            response = null;
            try
            {
                // The communicator's Authenticators list is the candidate set that PolicyFilter
                // chooses from.
                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();

                // The op string must equal Operation.Reg.ToString() exactly; a null header fails
                // here before any of its fields is read.
                if (regData.header == null || (regData.header.op != Operation.Reg.ToString()))
                {
                    m_Log.Error("Invalid Registration Request: Header is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                // IsNullOrWhiteSpace rejects null, empty and space-only values alike, so a
                // challenge made only of spaces is a protocol error.
                if (string.IsNullOrWhiteSpace(regData.challenge) ||
                    string.IsNullOrWhiteSpace(regData.username))
                {
                    m_Log.Error("Invalid Registration Request: challenge or username is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                if (regData.policy == null)
                {
                    m_Log.Error("Invalid Registration Request: Policy is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                // Apply Policy to filter Authenticator of the ASMs
                AuthenticatorMetaData authenticator = PolicyFilter(regData.policy, asmCommunicator.Authenticators, out MatchCriteria matchCriteria);
                // PolicyFilter returns null both when nothing matches and when the policy is
                // malformed, and both cases map to NO_SUITABLE_AUTHENTICATOR.
                if (authenticator == null)
                    return ErrorCode.NO_SUITABLE_AUTHENTICATOR;

                // FacetId: This is derived from the corresponding Relying Party (RP) security domain for the application.
                ErrorCode facetResult = ObtainFacetId(regData.header, webOrigin, out string facetId);
                // ObtainFacetId must run before the final challenge is built. When the header has
                // no appID, it writes the web origin into header.appID, and that value then feeds
                // CreateFinalChallenge, RegisterIn and the response header.
                if (facetResult != ErrorCode.NO_ERROR)
                    return facetResult;

                // channelBinding is passed as null, so the serialized challenge carries no channel
                // binding value.
                string finalChallenge = CreateFinalChallenge(regData.header.appID, regData.challenge, facetId, null);

                // Only requests whose upv matches UAF 1.0 by Compare reach the ASM; any other
                // version falls through to NO_SUITABLE_AUTHENTICATOR below.
                if (Constants.UAF_VERSION_1_0.Compare(regData.header.upv))
                {
                    // The first attestation type the selected authenticator advertises is
                    // requested; an empty attestationTypes array throws here and ends as UNKNOWN.
                    var registerIn = new RegisterIn
                    {
                        appID = regData.header.appID,
                        username = regData.username,
                        finalChallenge = finalChallenge,
                        attestationType = authenticator.AuthInfo.attestationTypes[0]
                    };

                    // Extensions and the raw server challenge travel alongside RegisterIn; any
                    // status other than OK also falls through to NO_SUITABLE_AUTHENTICATOR.
                    if (asmCommunicator.Register(authenticator.AuthInfo.authenticatorIndex, registerIn, out RegisterOut result, regData.header.exts, regData.challenge) == StatusCode.UAF_ASM_STATUS_OK)
                    {
                        // The response reuses the request's header object, so an appID filled in
                        // by ObtainFacetId appears here. fcParams is the same encoded string the
                        // ASM received as finalChallenge.
                        response = new RegistrationResponse()
                        {
                            header = regData.header,
                            fcParams = finalChallenge,
                            assertions = new AuthenticatorRegistrationAssertion[]
                            {
                                new AuthenticatorRegistrationAssertion
                                {
                                    assertionScheme = result.assertionScheme,
                                    assertion = result.assertion
                                }
                            }
                        };

                        return ErrorCode.NO_ERROR;
                    }
                }


                // Reached for non-1.0 versions and for ASM failures; response is set back to null
                // so no partial result is returned.
                response = null;
                return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
            catch (Exception ex)
            {
                // Exceptions, including those from a null regData or a null communicator, map to
                // UNKNOWN.
                m_Log.Debug("Exception Procesing Register Request", ex);
                return ErrorCode.UNKNOWN;
            }
        }

        /// <summary>
        /// Runs a UAF authentication. It validates the header op Auth, the challenge, the policy
        /// and any transactions, resolves the facet ID, picks an authenticator by policy and asks
        /// the ASM for an assertion. Unlike Register, there is no protocol-version check here, and
        /// an ASM failure returns UNKNOWN rather than NO_SUITABLE_AUTHENTICATOR.
        /// </summary>
        public ErrorCode Authenticate(AuthenticationRequest request, string webOrigin, out AuthenticationResponse response)
        {
            m_Log.Debug("Received Authenticate Request");
            response = null;
            try
            {
                if (request.header == null || (request.header.op != Operation.Auth.ToString()))
                {
                    m_Log.Error("Invalid Authenticate Request: Header is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                if (string.IsNullOrWhiteSpace(request.challenge))
                {
                    m_Log.Error("Invalid Authenticate Request: Challenge is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                if (request.policy == null)
                {
                    m_Log.Error("Invalid Authenticate Request: Policy is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                // A null transaction list is allowed. When the list is present, one entry with a
                // blank contentType or content rejects the whole request, while an empty list
                // passes because Any finds nothing.
                if (request.transaction != null)
                {
                    if (request.transaction.Any(
                        x => string.IsNullOrWhiteSpace(x.contentType) || string.IsNullOrWhiteSpace(x.content)))
                    {
                        m_Log.Error("Invalid Authenticate Request: 1 or more Transaction(s) are not valid");
                        return ErrorCode.PROTOCOL_ERROR;
                    }
                }

                // FacetId: This is derived from the corresponding Relying Party (RP) security domain for the application.
                ErrorCode facetResult = ObtainFacetId(request.header, webOrigin, out string facetID);
                // The facet check runs before the communicator is fetched, so an untrusted origin
                // fails without touching the ASM.
                if (facetResult != ErrorCode.NO_ERROR)
                    return facetResult;

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();

                // A null communicator is checked explicitly here and ends in
                // NO_SUITABLE_AUTHENTICATOR at the bottom.
                if (asmCommunicator != null)
                {
                    // Apply Policy to filter Authenticator of the ASMs
                    var filteredAuthenticator = PolicyFilter(request.policy, asmCommunicator.Authenticators, out MatchCriteria matchCriteria);
                    if (filteredAuthenticator == null)
                        return ErrorCode.NO_SUITABLE_AUTHENTICATOR;

                    // Create final challenge
                    var finalChallenge = CreateFinalChallenge(request.header.appID, request.challenge, facetID, null);
                    // Transactions are passed to the ASM unchanged.
                    var authenticateIn = new AuthenticateIn
                    {
                        appID = request.header.appID,
                        finalChallenge = finalChallenge,
                        transaction = request.transaction
                    };

                    // matchCriteria is the accepted policy row that selected the authenticator;
                    // its keyIDs, which may be null, are forwarded so the ASM request names the
                    // same keys the policy asked for.
                    if (matchCriteria != null)
                    {
                        authenticateIn.keyIDs = matchCriteria.keyIDs;
                    }

                    // The ASM call is addressed by the selected authenticator's index, with the
                    // request extensions and the raw challenge passed alongside.
                    var statusCode = asmCommunicator.Authenticate(filteredAuthenticator.AuthInfo.authenticatorIndex,
                        authenticateIn,
                        out AuthenticateOut result,
                        request.header.exts, request.challenge);
                    if (statusCode == StatusCode.UAF_ASM_STATUS_OK)
                    {
                        // The single assertion from the ASM becomes the only entry of the
                        // response, next to the request header and the encoded final challenge.
                        response = new AuthenticationResponse
                        {
                            header = request.header,
                            fcParams = finalChallenge,
                            assertions = new List<AuthenticatorSignAssertion>()
                            {
                                new AuthenticatorSignAssertion()
                                {
                                    assertion = result.assertion,
                                    assertionScheme = result.assertionScheme
                                }
                            },
                        };
                    }
                    else
                    {
                        // Any status other than OK is logged and reported as UNKNOWN.
                        m_Log.ErrorFormat("Error in Asm Authenticate: status = {0}", statusCode);
                        return ErrorCode.UNKNOWN;
                    }
                    return ErrorCode.NO_ERROR;
                }
                return ErrorCode.NO_SUITABLE_AUTHENTICATOR;
            }
            catch (Exception ex)
            {
                m_Log.Debug("Exception Procesing Authenticate Request", ex);
                return ErrorCode.UNKNOWN;
            }
        }

        /// <summary>
        /// Forwards key removals to the ASM after validating every entry first, so one entry with a
        /// blank aaid or keyID rejects the whole request with PROTOCOL_ERROR and nothing is
        /// removed.
        /// </summary>
        public ErrorCode Deregister(DeregistrationRequest request)
        {
            m_Log.Debug("Received Deregister Request");
            try
            {
                if ((request.header == null) || (request.header.op != Operation.Dereg.ToString()))
                {
                    m_Log.Error("Invalid Deregister Request: Header is not valid");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                // A null or empty authenticator list is a protocol error before any entry is
                // examined.
                if (request.authenticators == null || request.authenticators.Count == 0)
                {
                    m_Log.Error("Invalid Deregister Request: No authenticators");
                    return ErrorCode.PROTOCOL_ERROR;
                }

                foreach (var auth in request.authenticators)
                {
                    if (string.IsNullOrWhiteSpace(auth.aaid) || string.IsNullOrWhiteSpace(auth.keyID))
                    {
                        m_Log.Error(
                            "Invalid Deregister Request: DeregisterAuthenticators is not valid");
                        return ErrorCode.PROTOCOL_ERROR;
                    }
                }

                IAsmCommunicator asmCommunicator = AsmOrchestrator.GetAsmCommunicator();

                if (asmCommunicator != null)
                {
                    foreach (var auth in request.authenticators)
                    {
                        // Acts only when the communicator lists exactly one authenticator and the
                        // entry's aaid equals that authenticator's aaid; with two ASM
                        // authenticators no entry qualifies, and the method returns UNKNOWN.
                        if (asmCommunicator.Authenticators != null && asmCommunicator.Authenticators.Count == 1 && auth.aaid == asmCommunicator.Authenticators[0].AuthInfo.aaid)
                        {
                            DeregisterIn deregisterIn = new DeregisterIn()
                            {
                                appID = request.header.appID,
                                keyID = auth.keyID
                            };

                            // The first successful deregistration returns NO_ERROR at once, so
                            // later entries are not sent; a failed call moves on to the next
                            // entry.
                            if (asmCommunicator.Deregister(asmCommunicator.Authenticators[0].AuthInfo.authenticatorIndex, deregisterIn) == StatusCode.UAF_ASM_STATUS_OK)
                            {
                                return ErrorCode.NO_ERROR;
                            }
                        }
                    }
                }
                // Reached when no entry matched, every call failed, or the communicator is null.
                return ErrorCode.UNKNOWN;
            }
            catch (Exception ex)
            {
                m_Log.Debug("Exception Procesing Deregister Request", ex);
                return ErrorCode.UNKNOWN;
            }
        }

        /// <summary>
        /// Decides which facet ID a request is made for. A blank web origin gives
        /// UNTRUSTED_FACET_ID, and a blank appID makes the trimmed origin both the facet ID and the
        /// appID. Otherwise the origin must share host and port with the appID or, for an HTTPS
        /// appID, appear in the trusted facets list served at the appID URL.
        /// </summary>
        private static ErrorCode ObtainFacetId(OperationHeader header, string webOrigin, out string facetId)
        {
            // facetId stays null on every UNTRUSTED_FACET_ID result.
            facetId = null;

            if (string.IsNullOrWhiteSpace(webOrigin))
            {
                m_Log.Debug("Web Origin is null!");
                return ErrorCode.UNTRUSTED_FACET_ID;
            }

            // This branch changes the caller's header, and Register and Authenticate both read
            // header.appID afterwards.
            if (string.IsNullOrWhiteSpace(header.appID))
            {
                facetId = webOrigin.Trim();
                m_Log.DebugFormat("Setting appID to WebOrigin: {0}", webOrigin);
                header.appID = facetId;

                return ErrorCode.NO_ERROR;
            }

            try
            {
                // send the id of the calling web page to the client
                // To a first approximation, origins can be treated as a host-port pair, though the rules for
                // comparing origins is nuanced. For example, comparing ports on schemes with well-known ports (HTTP, HTTPS, WS, and WSS)
                // against a default value  is equivalent to ignoring the port. Comparing the scheme is considered to be
                // "best effort" behavior.

                Uri webOriginUri = new Uri(webOrigin.Trim());
                // Either Uri constructor throws on a relative or malformed string, and the catch
                // blocks below turn that into UNTRUSTED_FACET_ID.
                Uri appIDUri = new Uri(header.appID.Trim());

                if (appIDUri.Scheme != Uri.UriSchemeHttps)
                {
                    if (Uri.Compare(appIDUri, webOriginUri, UriComponents.HostAndPort, UriFormat.Unescaped,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // The facet ID here is the trimmed origin string itself, including any
                        // path the caller passed.
                        facetId = webOrigin.Trim();
                        return ErrorCode.NO_ERROR;
                    }
                }
                else if (appIDUri.Scheme == Uri.UriSchemeHttps)
                {
                    if (Uri.Compare(appIDUri, webOriginUri, UriComponents.HostAndPort, UriFormat.Unescaped,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        facetId = webOrigin.Trim();
                        return ErrorCode.NO_ERROR;
                    }
                    else
                    {
                        // Make an HTTP request to appId location - e.g. http://fido.example.com/appid
                        string trustedFacetsResult = GetTrustedFacetsFromRP(appIDUri).Result;
                        // The Result call above blocks this thread until the fetch finishes; a
                        // null result from a fetch that did not return the expected document skips
                        // to UNTRUSTED_FACET_ID.
                        if (trustedFacetsResult != null)
                        {
                            // Json.NET binds property names case-insensitively, so a JSON key
                            // trustedFacets fills TrustedFacets. Only the first entry whose
                            // version matches UAF 1.0 by Compare is used.
                            Facets f = JsonConvert.DeserializeObject<Facets>(trustedFacetsResult);
                            // Must be the UAF Version : 1.0
                            var trustedFacets =
                                f.TrustedFacets.FirstOrDefault(x => Constants.UAF_VERSION_1_0.Compare(x.version));
                            if ((trustedFacets != null) && (trustedFacets.ids != null) && (trustedFacets.ids.Count > 0))
                            {
                                foreach (var id in trustedFacets.ids)
                                {
                                    // An id that is not an absolute URI throws here, and the whole
                                    // check ends as UNTRUSTED_FACET_ID even if a later id would
                                    // match.
                                    var facetIdUri = new Uri(id);
                                    // One of the comparisons in the array is a match (based on scheme, host-port)
                                    if (Uri.Compare(facetIdUri, webOriginUri,
                                        UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort,
                                        UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        // Unlike the direct match above, this facet ID is rebuilt
                                        // from the listed id's scheme, host and port, with the
                                        // port present even when it is the scheme default and any
                                        // path dropped.
                                        facetId = facetIdUri.GetComponents(
                                            UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort,
                                            UriFormat.Unescaped);
                                        return ErrorCode.NO_ERROR;
                                    }
                                }
                            }
                            else
                            {
                                // Reached when no entry matches UAF 1.0 or its ids list is null or
                                // empty; the method then returns UNTRUSTED_FACET_ID.
                                m_Log.Debug("NO Trusted Facets for version");
                            }
                        }
                    }
                }
            }
            catch (JsonSerializationException ex)
            {
                // Malformed JSON is logged separately, and both catches fall through to
                // UNTRUSTED_FACET_ID.
                m_Log.Error("Error retreiving Trusted Facets from the RP: Invalid Json format", ex);
            }
            catch (Exception ex)
            {
                m_Log.Error("Error retreiving Trusted Facets from the RP", ex);
            }

            return ErrorCode.UNTRUSTED_FACET_ID;
        }

        /// <summary>
        /// Fetches the trusted facets document from the appID URL, following redirects by hand
        /// because automatic redirects are turned off. It returns the body only for a 2xx response
        /// whose media type is exactly application/fido.trusted-apps+json, and null otherwise.
        /// </summary>
        private static async Task<string> GetTrustedFacetsFromRP(Uri endpoint)
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false
            };
            HttpClient httpRequest = new HttpClient(handler);
            string responseData = null;
            // All default headers are cleared, and then only Accept-Language is set, to the
            // current culture name such as en-US.
            httpRequest.DefaultRequestHeaders.Clear();
            httpRequest.DefaultRequestHeaders.Accept.Clear();
            httpRequest.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.Name));
            bool redirectAuthorized = false;
            UInt32 redirectCount = 0;
            // The loop condition post-increments redirectCount, so at most three GET requests are
            // made: the checks see 0, 1 and 2, and 2 < 2 ends the loop.
            do
            {
                var response = await httpRequest.GetAsync(endpoint);
                // A success response with any other content type is not taken as the document.
                if (response != null && response.IsSuccessStatusCode &&
                    response.Content.Headers.ContentType?.MediaType == "application/fido.trusted-apps+json")
                {
                    responseData = await response.Content.ReadAsStringAsync();
                    break;
                }

                // Status codes from 300 through 399 are handled as redirects.
                if (response != null && response.StatusCode >= System.Net.HttpStatusCode.MultipleChoices && response.StatusCode < System.Net.HttpStatusCode.BadRequest)
                {
                    // When the header is absent, values is null and the comparison is false.
                    // Otherwise only its first value is read and lower-cased, so True or TRUE also
                    // authorises the redirect.
                    response.Headers.TryGetValues("FIDO-AppID-Redirect-Authorized", out var values);
                    redirectAuthorized = values?.ElementAt(0).ToLower() == "true";

                    if (redirectAuthorized && response.Headers.Location != null)
                    {
                        if (response.Headers.Location.IsAbsoluteUri)
                        {
                            endpoint = response.Headers.Location;
                        }
                        else
                        {
                            endpoint = new Uri(endpoint, response.Headers.Location);
                        }
                        m_Log.DebugFormat("FacetID redirecting to: {0}", endpoint);
                    }
                }

                // A 3xx response without the authorisation header set to true ends the loop with
                // responseData still null.
                if (!redirectAuthorized)
                    break;
            } while (redirectCount++ < 2);

            return responseData;
        }

        /// <summary>
        /// Deserialization target for the trusted facets document read in ObtainFacetId.
        /// </summary>
        internal class Facets
        {
            public List<TrustedFacets> TrustedFacets { get; set; }
        }

        internal class TrustedFacets
        {
            /// <summary>
            /// Compared against UAF_VERSION_1_0 to pick which ids list applies.
            /// </summary>
            public Version version { get; set; }
            /// <summary>
            /// Facet URIs; each one must parse as an absolute Uri, or the facet check fails.
            /// </summary>
            public List<string> ids { get; set; }
        }

        /// <summary>
        /// Serializes appID, challenge, facet ID and channel binding to JSON, then passes the UTF-8
        /// bytes to Utility.ToBase64UrlString. The same string goes to the ASM as finalChallenge
        /// and back to the server as fcParams, so both must come from one call.
        /// </summary>
        private static string CreateFinalChallenge(string appID, string challenge, string facetID,
            ChannelBinding channelBinding)
        {
            var jsonString = JsonConvert.SerializeObject(new FinalChallengeParams
            {
                appID = appID,
                challenge = challenge,
                facetID = facetID,
                channelBinding = channelBinding
            });

            return Utility.ToBase64UrlString(Encoding.UTF8.GetBytes(jsonString));
        }

        /// <summary>
        /// Selects at most one authenticator for a policy. The rows of policies.accepted are tried
        /// in order, reading only column 0, and the first row that matches an authenticator wins
        /// and is reported through matchCriteria. The disallowed rows can then remove that choice.
        /// Returns null when nothing is accepted, when the choice is disallowed, or when the policy
        /// is malformed.
        /// </summary>
        private static AuthenticatorMetaData PolicyFilter(Policy policies, List<AuthenticatorMetaData> authenticatorList,
            out MatchCriteria matchCriteria)
        {
            matchCriteria = null;
            // Holds at most one entry, because the accepted loop breaks on its first match.
            List<AuthenticatorMetaData> acceptedAuthenticators = new List<AuthenticatorMetaData>();
            AuthenticatorMetaData filteredAuthenticator = null;

            if (policies != null && policies.accepted != null)
            {
                var localAcceptedMatchCriteria = new List<MatchCriteria>();

                // GetUpperBound gives the last index of each dimension, so a 3 by 2 array yields
                // rows 3 and columns 2, while an array with no rows gives rows 0 and is rejected
                // below.
                int rows = policies.accepted.GetUpperBound(0) + 1;
                int columns = policies.accepted.GetUpperBound(1) + 1;

                m_Log.DebugFormat("Accepted Match Criteria: rows {0} columns {1}", rows, columns);

                // Only one or two columns are accepted, and only the first column of each row is
                // read; for a 3 by 2 array the rows used are [0,0], [1,0] and [2,0].
                if ((rows >= 1) && (columns == 1 || columns == 2)) // default + alternative
                {
                    for (int i = 0; i < rows; ++i)
                    {
                        var v = policies.accepted[i, 0];
                        localAcceptedMatchCriteria.Add(v);
                    }
                }
                else
                {
                    m_Log.ErrorFormat("Accepted Match Criteria: Invalid format");
                    return null;
                }

                // Each row is classified by the fields it sets. A row that fits neither the AAID
                // form nor the scheme-plus-algorithm form makes the whole filter return null, even
                // if later rows are valid.
                foreach (var matchCriteriaRow in localAcceptedMatchCriteria)
                {
                    // AAID form: besides the forbidden fields listed in the condition below,
                    // attachmentHint, authenticatorVersion, exts and keyIDs may still be set and
                    // are checked against each candidate.
                    if ((matchCriteriaRow.aaid != null) && (matchCriteriaRow.aaid.Count > 0))
                    {
                        if ((matchCriteriaRow.vendorID != null && matchCriteriaRow.vendorID.Count > 0) ||
                            (matchCriteriaRow.userVerification > 0 ||
                             matchCriteriaRow.keyProtection > 0 ||
                             matchCriteriaRow.matcherProtection > 0 ||
                             matchCriteriaRow.tcDisplay > 0 ||
                             (matchCriteriaRow.authenticationAlgorithms != null &&
                              matchCriteriaRow.authenticationAlgorithms.Count > 0) ||
                             (matchCriteriaRow.assertionSchemes != null &&
                              matchCriteriaRow.assertionSchemes.Count > 0) ||
                             (matchCriteriaRow.attestationTypes != null &&
                              matchCriteriaRow.attestationTypes.Count > 0)))
                        {
                            // Should no be other fields if AAID is specified
                            m_Log.Debug("Match Criteria rejected because must not field specified!");
                            return null;
                        }
                        // FirstOrDefault keeps the first authenticator in list order that passes;
                        // each optional field applies only when set, and 0 or null means no
                        // constraint.
                        filteredAuthenticator = authenticatorList.FirstOrDefault(auth =>
                        {
                            if (matchCriteriaRow.aaid.Any(y => y == auth.AuthInfo.aaid))
                            {
                                if (matchCriteriaRow.attachmentHint > 0 &&
                                    matchCriteriaRow.attachmentHint != auth.AuthInfo.attachmentHint)
                                {
                                    return false;
                                }

                                if (matchCriteriaRow.authenticatorVersion > 0 &&
                                    matchCriteriaRow.authenticatorVersion != auth.AuthenticatorVersion)
                                {
                                    return false;
                                }

                                // When exts is set, the authenticator must support at least one of
                                // the listed extension ids, not all of them.
                                if (matchCriteriaRow.exts != null && !matchCriteriaRow.exts.Any(ext =>
                                    {
                                        return auth.AuthInfo.supportedExtensionIDs.Any(id =>
                                        {
                                            return id == ext.id;
                                        });
                                    }))
                                {
                                    return false;
                                }

                                // keyIDs decide the result: the authenticator passes only if its
                                // registration data holds at least one listed key ID, and an empty
                                // keyIDs list fails every authenticator because Any is false.
                                if (matchCriteriaRow.keyIDs != null)
                                {
                                    return matchCriteriaRow.keyIDs.Any(id => auth.RegistrationData.HasKeyId(id));
                                }

                                return true;
                            }
                            return false;
                        });
                        if (filteredAuthenticator != null)
                        {
                            m_Log.DebugFormat("Found Authenticator with AAID {0}", filteredAuthenticator.AuthInfo.aaid);
                        }
                    }
                    else if ((matchCriteriaRow.assertionSchemes != null && matchCriteriaRow.assertionSchemes.Count > 0) &&
                             (matchCriteriaRow.authenticationAlgorithms != null && matchCriteriaRow.authenticationAlgorithms.Count > 0))
                    {
                        // Scheme-plus-algorithm form: both lists are non-empty, and the
                        // authenticator's algorithm and assertion scheme must each appear in them.
                        filteredAuthenticator = authenticatorList.FirstOrDefault(auth =>
                        {
                            if (matchCriteriaRow.authenticationAlgorithms.Any(z => z == auth.AuthInfo.authenticationAlgorithm) && 
                                matchCriteriaRow.assertionSchemes.Any(a => a == auth.AuthInfo.assertionScheme))
                            {
                                if (matchCriteriaRow.vendorID != null)
                                {
                                    // vendorID entries act as AAID prefixes, so vendorID ABCD
                                    // matches aaid ABCD#0001; a non-null empty list rejects every
                                    // authenticator.
                                    if (!matchCriteriaRow.vendorID.Any(y => auth.AuthInfo.aaid.StartsWith(y)))
                                    {
                                        return false;
                                    }
                                }

                                if (matchCriteriaRow.keyIDs != null && !matchCriteriaRow.keyIDs.Any(id => { return auth.RegistrationData.HasKeyId(id); }))
                                {
                                    return false;
                                }

                                if (matchCriteriaRow.userVerification > 0)
                                {
                                    // Passes on an exact match. It also passes when neither value
                                    // has USER_VERIFY_ALL (1024) set and the two values share at least one bit.
                                    // For example, 6 against 2 passes, but 1026 against 1026 | 4
                                    // fails because USER_VERIFY_ALL forces an exact comparison.
                                    if (!(matchCriteriaRow.userVerification == auth.AuthInfo.userVerification ||
                                        ((matchCriteriaRow.userVerification & AsmOrchestrator.USER_VERIFY_ALL) == 0 &&
                                        (auth.AuthInfo.userVerification & AsmOrchestrator.USER_VERIFY_ALL) == 0 &&
                                        ((matchCriteriaRow.userVerification & auth.AuthInfo.userVerification) != 0))))
                                    {
                                        return false;
                                    }
                                }

                                if (matchCriteriaRow.keyProtection > 0)
                                {
                                    // keyProtection and matcherProtection pass when any bit is
                                    // shared: row 6 against authenticator 2 passes because 6 & 2
                                    // is 2, while row 4 against 2 fails.
                                    if ((matchCriteriaRow.keyProtection & auth.AuthInfo.keyProtection) == 0)
                                        return false;
                                }

                                if (matchCriteriaRow.matcherProtection > 0)
                                {
                                    if ((matchCriteriaRow.matcherProtection & auth.AuthInfo.matcherProtection) == 0)
                                        return false;
                                }

                                // attachmentHint and tcDisplay need an exact match rather than a
                                // shared bit, so row 3 against authenticator 1 fails.
                                if (matchCriteriaRow.attachmentHint > 0)
                                {
                                    if (matchCriteriaRow.attachmentHint != auth.AuthInfo.attachmentHint)
                                        return false;
                                }

                                if (matchCriteriaRow.tcDisplay > 0)
                                {
                                    if (matchCriteriaRow.tcDisplay != auth.AuthInfo.tcDisplay)
                                    {
                                        return false;
                                    }
                                }

                                // Passes when the two attestation type lists share at least one
                                // value.
                                if (matchCriteriaRow.attestationTypes != null)
                                {
                                    if (matchCriteriaRow.attestationTypes.Intersect(auth.AuthInfo.attestationTypes)
                                            .ToList().Count <= 0)
                                    {
                                        return false;
                                    }
                                }

                                if (matchCriteriaRow.authenticatorVersion > 0 &&
                                    matchCriteriaRow.authenticatorVersion != auth.AuthenticatorVersion)
                                {
                                    return false;
                                }

                                // A null exts ends the checks with a pass; otherwise at least one
                                // listed extension must be supported.
                                if (matchCriteriaRow.exts == null)
                                {
                                    return true;
                                }

                                return matchCriteriaRow.exts.Any(ext =>
                                {
                                    return auth.AuthInfo.supportedExtensionIDs.Any(id =>
                                    {
                                        return id == ext.id;
                                    });
                                });
                            }
                            return false;
                        });
                        if (filteredAuthenticator != null)
                        {
                            m_Log.DebugFormat("Found Authenticator with AssertionScheme {0} and Authentication Algorithm {1}", filteredAuthenticator.AuthInfo.assertionScheme, filteredAuthenticator.AuthInfo.authenticationAlgorithm);
                        }
                    }
                    else
                    {
                        m_Log.Error("Accepted Match Criteria: Invalid");
                        return null;
                    }
                    // The first row with a match stops the loop and becomes matchCriteria; a row
                    // without a match lets the next row try.
                    if (filteredAuthenticator != null)
                    {
                        acceptedAuthenticators.Add(filteredAuthenticator);
                        matchCriteria = matchCriteriaRow;
                        break;
                    }
                }

                // Disallowed rows apply only when an authenticator was accepted; each populated
                // row removes it if the authenticator meets every field the row sets.
                if (policies.disallowed != null && policies.disallowed.Count > 0 && acceptedAuthenticators.Count > 0)
                {
                    foreach (var matchCriteriaRow in policies.disallowed)
                    {
                        // A disallowed row with no populated field is skipped, so an all-empty row
                        // never removes anything.
                        if (matchCriteriaRow.aaid != null || matchCriteriaRow.vendorID != null || matchCriteriaRow.keyIDs != null ||
                            matchCriteriaRow.userVerification != 0 || matchCriteriaRow.keyProtection != 0 || matchCriteriaRow.matcherProtection != 0 ||
                            matchCriteriaRow.attachmentHint != 0 || matchCriteriaRow.assertionSchemes != null || matchCriteriaRow.tcDisplay != 0 ||
                            matchCriteriaRow.authenticationAlgorithms != null || matchCriteriaRow.attestationTypes != null ||
                            matchCriteriaRow.authenticatorVersion != 0 || matchCriteriaRow.exts != null)
                        {
                            var disabled = acceptedAuthenticators.FirstOrDefault(auth =>
                            {
                                // Unlike the accepted rows, every field here is optional and the
                                // set fields are combined with AND; for example, a row with only
                                // aaid set removes the authenticator whenever its aaid is listed.
                                if (matchCriteriaRow.aaid != null && !matchCriteriaRow.aaid.Any(id => { return (id == auth.AuthInfo.aaid); }))
                                    return false;
                                if (matchCriteriaRow.vendorID != null && !matchCriteriaRow.vendorID.Any(y => { return auth.AuthInfo.aaid.StartsWith(y); }))
                                    return false;
                                if (matchCriteriaRow.keyIDs != null && !matchCriteriaRow.keyIDs.Any(id => { return auth.RegistrationData.HasKeyId(id); }))
                                    return false;
                                if (matchCriteriaRow.userVerification > 0 && !(matchCriteriaRow.userVerification == auth.AuthInfo.userVerification ||
                                        ((matchCriteriaRow.userVerification & AsmOrchestrator.USER_VERIFY_ALL) == 0 &&
                                        (auth.AuthInfo.userVerification & AsmOrchestrator.USER_VERIFY_ALL) == 0 &&
                                        ((matchCriteriaRow.userVerification & auth.AuthInfo.userVerification) != 0))))
                                    return false;
                                if (matchCriteriaRow.keyProtection > 0 && ((matchCriteriaRow.keyProtection & auth.AuthInfo.keyProtection) == 0))
                                    return false;
                                if (matchCriteriaRow.matcherProtection > 0 && ((matchCriteriaRow.matcherProtection & auth.AuthInfo.matcherProtection) == 0))
                                    return false;
                                if (matchCriteriaRow.attachmentHint > 0 && (matchCriteriaRow.attachmentHint != auth.AuthInfo.attachmentHint))
                                    return false;
                                if (matchCriteriaRow.tcDisplay > 0 && (matchCriteriaRow.tcDisplay != auth.AuthInfo.tcDisplay))
                                    return false;
                                if (matchCriteriaRow.authenticationAlgorithms != null &&
                                    !matchCriteriaRow.authenticationAlgorithms.Any(z => { return z == auth.AuthInfo.authenticationAlgorithm; }))
                                    return false;
                                if (matchCriteriaRow.assertionSchemes != null && !matchCriteriaRow.assertionSchemes.Any(a => { return a == auth.AuthInfo.assertionScheme; }))
                                    return false;
                                if (matchCriteriaRow.attestationTypes != null && matchCriteriaRow.attestationTypes.Intersect(auth.AuthInfo.attestationTypes).ToList().Count <= 0)
                                    return false;
                                if (matchCriteriaRow.authenticatorVersion > 0 && matchCriteriaRow.authenticatorVersion != auth.AuthenticatorVersion)
                                    return false;
                                // exts works as in the accepted checks: null is no constraint, and
                                // otherwise one supported extension is enough.
                                if (matchCriteriaRow.exts == null)
                                    return true;
                                return matchCriteriaRow.exts.Any(ext => { return auth.AuthInfo.supportedExtensionIDs.Any(id => { return id == ext.id; }); });
                            });
                            if (disabled != null)
                            {
                                m_Log.DebugFormat("Disallowed : Removing Authenticator with AAID {0}", filteredAuthenticator.AuthInfo.aaid);
                                // After removal the list is empty, so later disallowed rows find
                                // nothing and the method returns null.
                                acceptedAuthenticators.Remove(disabled);
                            }
                        }
                    }
                }
            }
            else
            {
                m_Log.Debug("Policies or accepted policies are null");
            }

            // Returns the single accepted authenticator, or null when none remains.
            return acceptedAuthenticators.Count == 0 ? null : acceptedAuthenticators[0];
        }
    }
}
