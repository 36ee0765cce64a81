/*
 * Runs the UAF client end to end against the service started by the shared collection fixture.
 * xUnit creates a new instance for each test, so the constructor runs discovery before every test
 * and records the aaid of the single authenticator. Register, Authenticate and RegisterKey build
 * requests with a fixed challenge and a policy of one accepted criteria set. The tests cover a
 * register, authenticate and deregister cycle, policy matching and exclusion, malformed requests,
 * and checks of the origin against the appID.
 */
using System.Collections.Generic;
using System.Linq;
using FidoManager.Client;
using FidoManager.Uaf;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class UafClientTests
    {
        const string AppId = "https://rp.example.com/app";
        const string Origin = "https://rp.example.com";
        readonly IClient m_Client = ClientOrchestrator.GetUafClient();
        readonly string m_Aaid;

        public UafClientTests()
        {
            Assert.Equal(ErrorCode.NO_ERROR, m_Client.Discover(out DiscoveryData discovery));
            // Single throws when zero or more than one authenticator is found, so every test
            // assumes exactly one.
            m_Aaid = discovery.availableAuthenticators.Single().aaid;
        }

        static OperationHeader Header(string op, string appId = AppId)
        {
            return new OperationHeader { upv = new Version(1, 0), op = op, appID = appId };
        }

        static Policy Accept(MatchCriteria criteria, params MatchCriteria[] disallowed)
        {
            // This is a 1×1 array: one alternative holding one criteria set.
            var accepted = new MatchCriteria[1, 1];
            accepted[0, 0] = criteria;
            // With no extra arguments, params gives an empty array, so disallowed becomes an empty
            // list rather than null.
            return new Policy { accepted = accepted, disallowed = disallowed.ToList() };
        }

        ErrorCode Register(Policy policy, out RegistrationResponse response, string appId = AppId, string origin = Origin)
        {
            // The header op must agree with the request type; MalformedRequestsAreRefused sends a
            // mismatched op and expects PROTOCOL_ERROR.
            var request = new RegistrationRequest { header = Header("Reg", appId), challenge = "Y2hhbGxlbmdl", username = "bob", policy = policy };
            return m_Client.Register(request, origin, out response);
        }

        ErrorCode Authenticate(MatchCriteria criteria, out AuthenticationResponse response)
        {
            var request = new AuthenticationRequest { header = Header("Auth"), challenge = "Y2hhbGxlbmdl", policy = Accept(criteria) };
            return m_Client.Authenticate(request, Origin, out response);
        }

        string RegisterKey()
        {
            Assert.Equal(ErrorCode.NO_ERROR, Register(Accept(new MatchCriteria { aaid = new List<string> { m_Aaid } }), out RegistrationResponse response));
            // Extracts the key ID from the single registration assertion, using the AsmTests
            // helper.
            return AsmTests.KeyIdOf(response.assertions.Single().assertion);
        }

        [Fact]
        public void DiscoverListsTheAuthenticator()
        {
            Assert.Equal(ErrorCode.NO_ERROR, m_Client.Discover(out DiscoveryData discovery));
            Assert.Equal("Intel UAF Silent Authenticator", discovery.availableAuthenticators.Single().title);
        }

        [Fact]
        public void RegisterAuthenticateDeregister()
        {
            string keyId = RegisterKey();

            // Matching on both aaid and key ID limits authentication to the key just registered.
            var byKey = new MatchCriteria { aaid = new List<string> { m_Aaid }, keyIDs = new List<string> { keyId } };
            Assert.Equal(ErrorCode.NO_ERROR, Authenticate(byKey, out AuthenticationResponse signed));
            Assert.False(string.IsNullOrEmpty(signed.assertions.Single().assertion));
            // Decoding and re-encoding fcParams gives back the same string, so it is already in
            // unpadded base64url form.
            Assert.Equal(signed.fcParams, signed.fcParams.FromBase64UrlString().ToBase64UrlString());

            var deregister = new DeregistrationRequest
            {
                header = Header("Dereg"),
                authenticators = new List<DeregisterAuthenticator> { new DeregisterAuthenticator { aaid = m_Aaid, keyID = keyId } }
            };
            Assert.Equal(ErrorCode.NO_ERROR, m_Client.Deregister(deregister));
            // Once deregistered, the same key-ID criteria match nothing, so the client reports
            // NO_SUITABLE_AUTHENTICATOR.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Authenticate(byKey, out signed));
        }

        [Fact]
        public void CheckPolicyFindsNoSuitableAuthenticator()
        {
            // An empty message carries no policy, and the client finds no suitable authenticator
            // for it.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, m_Client.CheckPolicy(new UAFMessage()));
        }

        [Fact]
        public void MalformedRequestsAreRefused()
        {
            var byAaid = Accept(new MatchCriteria { aaid = new List<string> { m_Aaid } });
            var request = new RegistrationRequest { header = Header("Auth"), challenge = "Y2hhbGxlbmdl", username = "bob", policy = byAaid };
            // A registration request whose header says "Auth" is refused as a protocol error.
            Assert.Equal(ErrorCode.PROTOCOL_ERROR, m_Client.Register(request, Origin, out RegistrationResponse response));

            // A 0×0 accepted array offers no alternative to match.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(new Policy { accepted = new MatchCriteria[0, 0] }, out response));
        }

        [Fact]
        public void PolicyFilterRules()
        {
            var aaid = new List<string> { m_Aaid };
            var byScheme = new MatchCriteria { assertionSchemes = new List<string> { "UAFV1TLV" }, authenticationAlgorithms = new List<ushort> { 1 } };
            // Criteria without an aaid match on scheme and algorithm. Adding a vendorID the
            // authenticator lacks makes the same criteria fail, so every field given must match.
            Assert.Equal(ErrorCode.NO_ERROR, Register(Accept(byScheme), out RegistrationResponse response));
            byScheme.vendorID = new List<string> { "1234" };
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(Accept(byScheme), out response));

            var aaidWithOtherField = new MatchCriteria { aaid = aaid, userVerification = 0x0200 };
            // Even with a matching aaid, adding the userVerification field makes the criteria fail
            // here.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(Accept(aaidWithOtherField), out response));

            var unknownKey = new MatchCriteria { aaid = aaid, keyIDs = new List<string> { "bm90LWEta2V5" } };
            // A key ID the authenticator does not hold fails the match despite the matching aaid.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(Accept(unknownKey), out response));

            var matchingDisallowed = new MatchCriteria { vendorID = new List<string> { "8086" } };
            // A disallowed entry that matches the authenticator excludes it even though the
            // accepted criteria match. An entry with another vendorID leaves it usable, and one
            // matching on algorithm alone excludes it.
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(Accept(new MatchCriteria { aaid = aaid }, matchingDisallowed), out response));
            var otherDisallowed = new MatchCriteria { vendorID = new List<string> { "1234" } };
            Assert.Equal(ErrorCode.NO_ERROR, Register(Accept(new MatchCriteria { aaid = aaid }, otherDisallowed), out response));
            var algorithmDisallowed = new MatchCriteria { authenticationAlgorithms = new List<ushort> { 1 } };
            Assert.Equal(ErrorCode.NO_SUITABLE_AUTHENTICATOR, Register(Accept(new MatchCriteria { aaid = aaid }, algorithmDisallowed), out response));
        }

        [Fact]
        public void FacetRules()
        {
            var byAaid = Accept(new MatchCriteria { aaid = new List<string> { m_Aaid } });

            // An http appID with a different origin is untrusted, and so is a null origin on the
            // next line.
            Assert.Equal(ErrorCode.UNTRUSTED_FACET_ID, Register(byAaid, out RegistrationResponse response, "http://rp.example.com/app", "http://other.example.com"));
            Assert.Equal(ErrorCode.UNTRUSTED_FACET_ID, Register(byAaid, out response, AppId, null));
            // An http appID is accepted when the origin has the same scheme, host and port.
            Assert.Equal(ErrorCode.NO_ERROR, Register(byAaid, out response, "http://rp.example.com:8080/app", "http://rp.example.com:8080"));

            // An empty appID is accepted, and the response header carries the origin as the appID.
            Assert.Equal(ErrorCode.NO_ERROR, Register(byAaid, out response, "", Origin));
            Assert.Equal(Origin, response.header.appID);
        }
    }
}
