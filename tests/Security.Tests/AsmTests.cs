/*
 * Drives the ASM request path end to end. Each Asm call opens a fresh WAMP socket through
 * ServiceFixture, sends HELLO, then a CALL to security.asmprocess carrying one JSON ASM request
 * string, and parses the RESULT's single string argument as the ASM response. The tests check
 * status codes for info, register, authenticate and deregister requests, read the registration
 * text files under Constants.ProgramDataDirectory, and pull key IDs out of TLV assertions with
 * TlvHelper. The tests run in the shared Service collection, so the service and its files persist
 * from one test to the next.
 */
using System.IO;
using BCAXInterface;
using System.Linq;
using FidoManager;
using FidoManager.Asm;
using FidoManager.Uaf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class AsmTests
    {
        const string AppId = "https://rp.example.com/app";

        /// <summary>
        /// Builds the request by string concatenation, so version is pasted in raw and must already
        /// be JSON object text. args goes through JToken.FromObject, and null becomes an empty
        /// object, giving "args":{}.
        /// </summary>
        static JObject Asm(string requestType, object args, string version = "{\"major\":1,\"minor\":0}")
        {
            string request = "{\"asmVersion\":" + version + ",\"requestType\":\"" + requestType + "\",\"authenticatorIndex\":0,\"args\":" + JToken.FromObject(args ?? new object()) + "}";
            using (var socket = ServiceFixture.Wamp())
            {
                // The HELLO reply is read and dropped; WAMP needs the session opened before a CALL
                // is sent.
                ServiceFixture.Exchange(socket, "[1,\"realm1\",{}]");
                // The CALL is code 48 with request id 1, empty options, the procedure name, and an
                // argument list holding only the request string.
                var result = JArray.Parse(ServiceFixture.Exchange(socket, new JArray(48, 1, new JObject(), "security.asmprocess", new JArray(request)).ToString()));
                Assert.Equal(50, (int)result[0]);
                // A RESULT is laid out as [50, request id, details, arguments]; index 3 is the
                // argument list, and its first element is the response text.
                string response = (string)result[3][0];
                // An empty response string becomes null, which RequestsAnswerAsTheirCodeSays
                // relies on for the unsupported version.
                return response == "" ? null : JObject.Parse(response);
            }
        }

        /// <summary>
        /// The same challenge goes into every Register and Authenticate request these tests send.
        /// </summary>
        static string Challenge = new byte[] { 1, 2, 3, 250, 251 }.ToBase64UrlString();

        /// <summary>
        /// Parses the outer TLV of a registration assertion and takes the value under tag 0x3E03.
        /// It parses that value as a second TLV level and returns its 0x2E09 value as base64url,
        /// the form later requests pass as keyID.
        /// </summary>
        internal static string KeyIdOf(string assertion)
        {
            var reg = new TlvHelper(assertion.FromBase64UrlString(), true);
            return new TlvHelper(reg.GetBytes(0x3E03), false).GetBytes(0x2E09).ToBase64UrlString();
        }

        /// <summary>
        /// An Authenticate request naming one key ID; transaction stays null unless given and is
        /// serialized as null inside args.
        /// </summary>
        static JObject Authenticate(string keyId, object transaction = null)
        {
            return Asm("Authenticate", new { appID = AppId, finalChallenge = Challenge, keyIDs = new[] { keyId }, transaction });
        }

        [Fact]
        public void GetInfoListsTheSilentAuthenticator()
        {
            // GetInfo must report exactly one authenticator, because Single throws on zero or
            // several.
            var info = Asm("GetInfo", null);

            Assert.Equal(0, (int)info["statusCode"]);
            var authenticator = info["responseData"]["Authenticators"].Single();
            Assert.Equal("Intel UAF Silent Authenticator", (string)authenticator["title"]);
            Assert.StartsWith("8086", (string)authenticator["aaid"]);
            Assert.True((bool)authenticator["isSecondFactorOnly"]);
        }

        [Fact]
        public void RegisterAuthenticateDeregister()
        {
            Asm("GetInfo", null);
            var registered = Asm("Register", new { appID = AppId, username = "alice", finalChallenge = Challenge, attestationType = 0x3E08 });
            Assert.Equal(0, (int)registered["statusCode"]);
            string keyId = KeyIdOf((string)registered["responseData"]["assertion"]);
            // All registration files are joined so the key ID is found whichever file holds it.
            string registrations = string.Concat(Directory.GetFiles(Constants.ProgramDataDirectory, "*.txt").Select(File.ReadAllText));
            Assert.Contains(keyId, registrations);

            // The transaction content is non-empty base64 text, and with it the request succeeds;
            // empty content gets status 1 in RequestsAnswerAsTheirCodeSays.
            var signed = Authenticate(keyId, new[] { new { contentType = "text/plain", content = "cGF5IDEw" } });
            Assert.Equal(0, (int)signed["statusCode"]);
            // The signed assertion must carry a value under tag 0x3E04 in its outer TLV.
            var assertion = new TlvHelper(((string)signed["responseData"]["assertion"]).FromBase64UrlString(), true);
            Assert.NotNull(assertion.GetBytes(0x3E04));
            // An appID of one space with no keyIDs gets status 1 and a JSON null responseData.
            var blank = Asm("Authenticate", new { appID = " ", finalChallenge = Challenge });
            Assert.Equal(1, (int)blank["statusCode"]);
            Assert.Equal(JTokenType.Null, blank["responseData"].Type);

            // Thirty-two zero bytes form a key ID that was never registered, so the answer is
            // status 2.
            Assert.Equal(2, (int)Authenticate(new byte[32].ToBase64UrlString())["statusCode"]);

            Assert.Equal(0, (int)Asm("Deregister", new { appID = AppId, keyID = keyId })["statusCode"]);
            // After Deregister the removed key ID gets status 2, the same answer as the unknown
            // key above.
            Assert.Equal(2, (int)Authenticate(keyId)["statusCode"]);

            // A registration file that cannot be read is left as it is, and the registration fails.
            string file = Directory.GetFiles(Constants.ProgramDataDirectory, "*.txt").Single();
            // Single expects exactly one registration file at this point in the test.
            string stored = File.ReadAllText(file);
            // Dropping the first character is enough to make the stored text unreadable to the
            // service.
            File.WriteAllText(file, stored.Substring(1));
            try
            {
                Assert.Equal(1, (int)Asm("Register", new { appID = AppId, username = "alice", finalChallenge = Challenge, attestationType = 0x3E08 })["statusCode"]);
                // The service must leave the damaged file exactly as written, neither rewriting
                // nor deleting it.
                Assert.Equal(stored.Substring(1), File.ReadAllText(file));
            }
            finally
            {
                // Restores the original text so later tests in the shared collection still find a
                // readable registration.
                File.WriteAllText(file, stored);
            }
        }

        [Fact]
        public void RequestsAnswerAsTheirCodeSays()
        {
            // Expected status by request: GetRegistrations 0, OpenSettings 1, a Register with a
            // blank appID 1, and an Authenticate with empty transaction content 1.
            Assert.Equal(0, (int)Asm("GetRegistrations", null)["statusCode"]);
            Assert.Equal(1, (int)Asm("OpenSettings", null)["statusCode"]);
            Assert.Equal(1, (int)Asm("Register", new { appID = " ", username = "alice", finalChallenge = Challenge })["statusCode"]);
            Assert.Equal(1, (int)Authenticate("a", new[] { new { contentType = "text/plain", content = "" } })["statusCode"]);
            // Version 1.1 gets an empty response string, which Asm turns into null.
            Assert.Null(Asm("GetInfo", null, "{\"major\":1,\"minor\":1}"));
        }

        [Fact]
        public void EngineRefusalOfACommandIsThrown()
        {
            // Calls FidoProvider directly, without the service, and disposes it through using.
            using (var provider = new FidoProvider())
            {
                // A three-byte command is refused with PabeWrapperException, while a four-byte
                // command with the same first two bytes returns a non-null result.
                Assert.Throws<PabeWrapperException>(() => provider.ProcessCommand(new byte[] { 0x01, 0x34, 0x09 }));
                Assert.NotNull(provider.ProcessCommand(new byte[] { 0x01, 0x34, 0x00, 0x00 }));
            }
        }
    }
}
