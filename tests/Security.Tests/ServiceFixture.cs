/*
 * Starts the provisioning backend and the security service once for every test class in the
 * "Service" collection, and gives those tests static helpers to reach the running service. The
 * constructor first copies the provisioning blob into the blob directory and routes log4net output
 * to an in-memory appender. It then starts the backend before the service and blocks until the
 * service's FIDO provisioning task reports success. Send and Header talk to the HTTP host, while
 * Wamp and Exchange open a WAMP WebSocket and trade one text message at a time. Dispose stops the
 * service before the backend.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net.Appender;
using log4net.Config;
using ProviderManager;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The service as the start runs it, beside the provisioning backend stand-in, with the host
    /// stand-in on its default loopback ports.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string ProvisioningEndPoint = "http://127.0.0.1:47103/provisioning";
        public const string Host = "http://127.0.0.1:47101/";
        /// <summary>
        /// The backend listens on the same port that ProvisioningEndPoint names, so the service's
        /// provisioning calls reach it.
        /// </summary>
        public readonly ProvisioningBackend.Backend Backend = new ProvisioningBackend.Backend(47103);
        public readonly SecurityService.Service Service = new SecurityService.Service(ProvisioningEndPoint);
        /// <summary>
        /// The appender is static so tests can read captured log events without holding the fixture
        /// instance; the constructor attaches it through BasicConfigurator.
        /// </summary>
        public static readonly MemoryAppender Log = new MemoryAppender();

        public ServiceFixture()
        {
            Directory.CreateDirectory(ModuleConstants.BlobDirectory);
            // Overwrite is true, so a blob already in place from an earlier run does not make
            // File.Copy throw.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SgxProvision.blob"), ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName, true);
            BasicConfigurator.Configure(Log);
            // The backend starts first so it is listening before the service begins provisioning
            // against ProvisioningEndPoint.
            Backend.Start();
            Service.Start();
            // Wait returns false on timeout, and && then skips reading Result, which would block.
            // A timeout or a false result fails the fixture, and with it every test in the
            // collection.
            Assert.True(Service.FidoProvisioning.Wait(TimeSpan.FromSeconds(30)) && Service.FidoProvisioning.Result);
        }

        public void Dispose()
        {
            Service.Stop();
            Backend.Stop();
        }

        public static HttpResponseMessage Send(HttpMethod method, string resource, string body = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, Host + resource);
                if (body != null)
                    request.Content = new StringContent(body);
                // SendAsync buffers the response content by default, so the returned response
                // stays readable after the client is disposed.
                return client.SendAsync(request).Result;
            }
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            // Content headers such as Content-Type live apart from response headers, hence the
            // Concat. Names are compared case-sensitively, several values are joined with ", ",
            // and a missing header gives an empty string.
            return string.Join(", ", response.Headers.Concat(response.Content.Headers).Where(h => h.Key == name).SelectMany(h => h.Value));
        }

        public static ClientWebSocket Wamp(string endpoint = "security")
        {
            var socket = new ClientWebSocket();
            socket.Options.AddSubProtocol("wamp.2.json");
            // The WAMP listener uses a different port from Host; Wait blocks until the handshake
            // completes and surfaces a failure as an AggregateException.
            socket.ConnectAsync(new Uri("ws://127.0.0.1:47102/" + endpoint), CancellationToken.None).Wait();
            return socket;
        }

        public static string Exchange(ClientWebSocket socket, string message)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // Each read appends after the bytes already received, so a message split across frames
            // is rebuilt in this one buffer.
            var buffer = new byte[65536];
            int count = 0;
            WebSocketReceiveResult result;
            do
            {
                var received = socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                // Each fragment gets 20 seconds, so a missing reply fails the test instead of
                // hanging it.
                Assert.True(received.Wait(TimeSpan.FromSeconds(20)), "no WAMP answer");
                result = received.Result;
                count += result.Count;
            } while (!result.EndOfMessage);
            // Decoding happens only after the last fragment, so a multibyte character split across
            // frames still decodes correctly.
            return Encoding.UTF8.GetString(buffer, 0, count);
        }
    }

    /// <summary>
    /// The name must match the [Collection("Service")] attribute on the test classes for them to
    /// share one fixture.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
