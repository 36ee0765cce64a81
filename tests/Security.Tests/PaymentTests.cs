/*
 * Tests the payment HTTP endpoints of the running service: biometric caps, requestmatch,
 * getassertion and cancel. These endpoints answer only once the applet blob is provisioned, so the
 * helpers poll. WaitForCaps retries caps until it gets 200, and GetAssertion retries while a match
 * is still pending with 409. Some tests stop and restart the fixture's service, delete or move
 * blob files under ModuleConstants.BlobDirectory, or read ServiceFixture.Log events to time the
 * blob file watcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using ProviderManager;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class PaymentTests
    {
        readonly ServiceFixture m_Service;

        public PaymentTests(ServiceFixture service)
        {
            m_Service = service;
        }

        static HttpResponseMessage Caps()
        {
            return ServiceFixture.Send(HttpMethod.Get, "belririxment/getbiometriccaps");
        }

        static JObject WaitForCaps()
        {
            HttpResponseMessage caps;
            // Up to 101 requests spaced 200 ms apart, about 20 seconds; the assertion below
            // reports the last status if 200 never came.
            for (int i = 0; (caps = Caps()).StatusCode != HttpStatusCode.OK && i < 100; i++)
                Thread.Sleep(200);
            Assert.Equal(HttpStatusCode.OK, caps.StatusCode);
            return JObject.Parse(caps.Content.ReadAsStringAsync().Result);
        }

        static HttpResponseMessage RequestMatch(string body)
        {
            return ServiceFixture.Send(HttpMethod.Post, "belririxment/requestmatch", body);
        }

        /// <summary>
        /// Waits for caps first, since a match needs the applet provisioned, then returns the match
        /// reply's sessionuri. That path is later passed to GetAssertion or cancel.
        /// MalformedMatchesAndSessionsAreRefused shows which Challenge, factorType and WebUrl
        /// values are refused.
        /// </summary>
        static string Match(int factorType = 1)
        {
            WaitForCaps();
            var response = RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":" + factorType + ",\"WebUrl\":\"https://shop.example.com\"}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["sessionuri"];
        }

        static HttpResponseMessage GetAssertion(string sessionUri)
        {
            HttpResponseMessage response;
            // A 409 means the match is still pending; any other status, including 499 after
            // cancel, ends the polling after at most 101 tries 50 ms apart.
            for (int i = 0; (response = ServiceFixture.Send(HttpMethod.Get, sessionUri)).StatusCode == HttpStatusCode.Conflict && i < 100; i++)
                Thread.Sleep(50);
            return response;
        }

        [Fact]
        public void CapsAnswerOnlyOnceTheAppletIsProvisioned()
        {
            // Stops the shared service and deletes the applet blob, then starts a second service
            // pointed at an unreachable loopback endpoint, so caps answer 503 while no blob
            // exists.
            m_Service.Service.Stop();
            File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
            var unprovisioned = new SecurityService.Service("http://127.0.0.1:47109/provisioning");
            unprovisioned.Start();
            Assert.Equal(HttpStatusCode.ServiceUnavailable, Caps().StatusCode);
            unprovisioned.Stop();

            // The fixture's service restarts with its normal endpoint and provisions again. Caps
            // then report one supported, OS-enrolled factor of type 1, a 40-character deviceInfo
            // and security level 3.
            m_Service.Service.Start();
            var caps = WaitForCaps();
            Assert.True(File.Exists(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName));
            Assert.Equal(1, (int)caps["bioInfos"][0]["factorType"]);
            Assert.True((bool)caps["bioInfos"][0]["isSupported"]);
            Assert.True((bool)caps["bioInfos"][0]["isOSEnrolled"]);
            Assert.Equal(40, ((string)caps["deviceInfo"]).Length);
            Assert.Equal(3, (int)caps["securityLevel"]);
        }

        /// <summary>
        /// Both texts are compared exactly against rendered log messages; the watcher's state is
        /// known only from these lines.
        /// </summary>
        const string Watching = "Applet blob file watcher will be watching from now on..!";
        const string Changed = "AppletBlob file has been changed";

        static string LastWatcherEvent()
        {
            // Returns the later of the two watcher messages, or null while neither has been
            // logged.
            return ServiceFixture.Log.GetEvents().Select(e => e.RenderedMessage).LastOrDefault(m => m == Watching || m == Changed);
        }

        [Fact]
        public void ChangedAppletBlobIsProvisionedAgainByTheWatcher()
        {
            // The watcher is on only once a timer check has found the blob good.
            for (int i = 0; i < 150 && LastWatcherEvent() != Watching; i++)
                Thread.Sleep(200);
            // The same blob file that CapsAnswerOnlyOnceTheAppletIsProvisioned checks for.
            string blobPath = ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName;
            // That line is logged just before the watcher is switched on, so the blob is written
            // again each second until the watcher reports the change.
            for (int i = 0; i < 30 && LastWatcherEvent() != Changed; i++)
            {
                // With 100 ms steps, i % 10 == 0 rewrites the blob at steps 0, 10 and 20, so there
                // are at most three writes over about three seconds.
                if (i % 10 == 0)
                    File.WriteAllText(blobPath, "changed");
                Thread.Sleep(100);
            }

            // Once the watcher has reported the change, WaitForCaps waits for provisioning again,
            // and the blob must no longer hold the written text.
            Assert.Equal(Changed, LastWatcherEvent());
            WaitForCaps();
            Assert.NotEqual("changed", File.ReadAllText(blobPath));
        }

        [Fact]
        public void MatchGivesAnAssertionNamingTheFactor()
        {
            // Match gives the session URI, and GetAssertion polls it until the match finishes.
            var response = GetAssertion(Match());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The assertion arrives base64 encoded, and its ASCII text must name the factor type
            // that was requested.
            byte[] assertion = Convert.FromBase64String((string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["assertion"]);
            Assert.Contains("factorType=1", Encoding.ASCII.GetString(assertion));
        }

        [Fact]
        public void SecondMatchConflictsAndCancelEndsTheWaitingOne()
        {
            string sessionUri = Match();
            // While one match is pending, a second requestmatch gets 409.
            Assert.Equal(HttpStatusCode.Conflict, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":1,\"WebUrl\":\"https://shop.example.com\"}").StatusCode);

            // Cancel with the session URI as its body; polling that URI then ends with status 499.
            Assert.Equal(HttpStatusCode.OK, ServiceFixture.Send(HttpMethod.Post, "belririxment/cancel", sessionUri).StatusCode);
            Assert.Equal(499, (int)GetAssertion(sessionUri).StatusCode);

            string waiting = Match();
            // Cancel with an empty body also ends the match that is waiting, again with 499.
            Assert.Equal(HttpStatusCode.OK, ServiceFixture.Send(HttpMethod.Post, "belririxment/cancel", "").StatusCode);
            Assert.Equal(499, (int)GetAssertion(waiting).StatusCode);
        }

        [Fact]
        public void MalformedMatchesAndSessionsAreRefused()
        {
            WaitForCaps();
            // A missing WebUrl, a WebUrl of just "shop", and factor types 2 and 0 are each refused
            // with 400; the successful matches in these tests use factor type 1.
            Assert.Equal(HttpStatusCode.BadRequest, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":1}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":1,\"WebUrl\":\"shop\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":2,\"WebUrl\":\"https://shop.example.com\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":0,\"WebUrl\":\"https://shop.example.com\"}").StatusCode);

            // A query of "abc" gives 400, while "12345", which no match returned, gives 500.
            Assert.Equal(HttpStatusCode.BadRequest, GetAssertion("belririxment/getassertion?abc").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, GetAssertion("belririxment/getassertion?12345").StatusCode);
        }

        [Fact]
        public void MatchWithoutProviderBlobFails()
        {
            WaitForCaps();
            // Moves the provider blob aside so the service finds none, and requestmatch is then
            // refused with 400.
            string providerBlob = ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName;
            File.Move(providerBlob, providerBlob + ".moved");
            try
            {
                Assert.Equal(HttpStatusCode.BadRequest, RequestMatch("{\"Challenge\":\"c2hvcA\",\"factorType\":1,\"WebUrl\":\"https://shop.example.com\"}").StatusCode);
            }
            finally
            {
                // Moved back in finally so later tests still find the provider blob.
                File.Move(providerBlob + ".moved", providerBlob);
            }
        }
    }
}
