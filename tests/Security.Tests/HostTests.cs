/*
 * Exercises ItaService's HTTP and WAMP front end through ServiceFixture: CORS headers, WAMP
 * HELLO/WELCOME and CALL routing, auth token expiry, and endpoint registration. Some tests reach
 * into private state by reflection, such as the static mWampSessions table, or work through the
 * Mediator singleton. The Mediator test connects again at its end so the shared service keeps
 * answering the other tests.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Intel.Ita;
using Newtonsoft.Json.Linq;
using ProviderManager;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class HostTests
    {
        /// <summary>
        /// Builds the token JSON with explp as Unix time in milliseconds, so 1970-01-01 00:00:01
        /// UTC gives 1000. The cap list names the four payment endpoints the token covers.
        /// </summary>
        static string Token(DateTime expires)
        {
            long explp = (long)(expires - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return "{\"app-name\":\"Secure Payment\",\"cap\":[\"belririxment/getbiometriccaps\",\"belririxment/requestmatch\",\"belririxment/getassertion\",\"belririxment/cancel\"],\"explp\":" + explp + "}";
        }

        [Fact]
        public void AsmUninitOverHttpAnswersNotImplementedWithCors()
        {
            // A POST to asmuninit over HTTP is refused with 400 and a fixed text, yet the reply
            // still carries the CORS headers.
            var response = ServiceFixture.Send(HttpMethod.Post, "security/asmuninit");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Not Implemnted", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("*", ServiceFixture.Header(response, "Access-Control-Allow-Origin"));
            Assert.Equal("x-jwstoken, Content-Type", ServiceFixture.Header(response, "Access-Control-Allow-Headers"));
        }

        [Fact]
        public void WampWelcomesThenRoutesCalls()
        {
            // Reads the private static session table so the test can watch a session appear and
            // then go away.
            var sessions = (IDictionary)typeof(ItaService).GetField("mWampSessions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ulong sessionId;
            using (var socket = ServiceFixture.Wamp())
            {
                // HELLO (code 1) announces the caller role; the reply must be WELCOME (code 2),
                // whose second element is the session id.
                var welcome = JArray.Parse(ServiceFixture.Exchange(socket, "[1,\"realm1\",{\"roles\":{\"caller\":{}}}]"));
                Assert.Equal(2, (int)welcome[0]);
                sessionId = (ulong)welcome[1];
                Assert.True(sessions.Contains(sessionId));

                // A CALL with request id 1 to a known procedure must get a RESULT (50) that echoes
                // id 1.
                var result = JArray.Parse(ServiceFixture.Exchange(socket, "[48,1,{},\"security.asminit\",[\"hello\"]]"));
                Assert.Equal(50, (int)result[0]);
                Assert.Equal(1, (int)result[1]);

                // An unknown procedure gets ERROR (8); in the WAMP layout [8, request type,
                // request id, details, error URI], index 4 is the URI.
                var error = JArray.Parse(ServiceFixture.Exchange(socket, "[48,2,{},\"security.nothing\",[]]"));
                Assert.Equal(8, (int)error[0]);
                Assert.Equal("wamp.error.no_such_procedure", (string)error[4]);
            }

            // A closed connection's session is forgotten.
            for (int i = 0; i < 50 && sessions.Contains(sessionId); i++)
                Thread.Sleep(100);
            // The session is removed some time after the socket closes, so the loop above polls up
            // to 50 times at 100 ms, about five seconds.
            Assert.False(sessions.Contains(sessionId));
        }

        [Fact]
        public void PathsWithoutAnHttpTransactionAreLeftToTheHost()
        {
            // Both requests run in parallel because each is answered only when the host gives up;
            // a 504 shows no handler answered these paths over HTTP.
            var wampOnly = Task.Run(() => ServiceFixture.Send(HttpMethod.Get, "security"));
            var authOnly = Task.Run(() => ServiceFixture.Send(HttpMethod.Get, "auth/belririxment/token"));

            Assert.Equal(HttpStatusCode.GatewayTimeout, wampOnly.Result.StatusCode);
            Assert.Equal(HttpStatusCode.GatewayTimeout, authOnly.Result.StatusCode);
        }

        [Fact]
        public void PaymentOptionsAnswersWithCorsHeaders()
        {
            // An OPTIONS preflight on a payment endpoint. Allow-Headers is checked with Contains
            // because it may list more than these two.
            var response = ServiceFixture.Send(new HttpMethod("OPTIONS"), "belririxment/getbiometriccaps");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("*", ServiceFixture.Header(response, "Access-Control-Allow-Origin"));
            Assert.Contains("x-jwstoken, Content-Type", ServiceFixture.Header(response, "Access-Control-Allow-Headers"));
            Assert.Equal("POST, GET, OPTIONS", ServiceFixture.Header(response, "Access-Control-Allow-Methods"));
        }

        [Fact]
        public void AuthTokenIsGrantedOnlyBeforeItExpires()
        {
            // A token that expires in 30 minutes yields a non-empty accessToken.
            var granted = ServiceFixture.Send(HttpMethod.Post, "auth/belririxment", Token(DateTime.UtcNow.AddMinutes(30)));
            Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
            Assert.False(string.IsNullOrEmpty((string)JObject.Parse(granted.Content.ReadAsStringAsync().Result)["accessToken"]));

            // A token that expired a minute ago is refused with 400 and a fixed text.
            var expired = ServiceFixture.Send(HttpMethod.Post, "auth/belririxment", Token(DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal(HttpStatusCode.BadRequest, expired.StatusCode);
            Assert.Equal("Invalid Authentication token", expired.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void EndpointsAnswerAgainAfterDisconnectAndConnect()
        {
            // DisconnectITA drops the payment endpoints, so OPTIONS gets 404. ConnectWithITA must
            // follow so the shared service answers again for other tests.
            Mediator.GetInstance().DisconnectITA();
            Assert.Equal(HttpStatusCode.NotFound, ServiceFixture.Send(new HttpMethod("OPTIONS"), "belririxment/cancel").StatusCode);

            Mediator.GetInstance().ConnectWithITA();
            Assert.Equal(HttpStatusCode.OK, ServiceFixture.Send(new HttpMethod("OPTIONS"), "belririxment/cancel").StatusCode);
        }

        [Fact]
        public void EndpointNameIsTakenUntilUnregistered()
        {
            // On a new ItaService, registering the auth endpoint takes the name test/auth, so
            // registering a plain endpoint under it throws until the auth endpoint is
            // unregistered.
            var ita = new ItaService();
            ita.RegisterAuthEndpoint("test/auth", new AuthTransactionFactory<ProviderManager.BelriRixCS.AuthenticationTransaction>());
            Assert.Throws<EndpointAlreadyRegistered>(() => ita.RegisterEndpoint("test/auth", null));

            ita.UnregisterAuthEndpoint("test/auth");
            // Once freed, the name accepts a plain endpoint, which is removed again so the name is
            // left free.
            ita.RegisterEndpoint("test/auth", null);
            ita.UnregisterEndpoint("test/auth");
        }
    }
}
