// Stand-in for the host library Intel.ItaLib.CsLibWrapper, which carries browser traffic to the
// endpoints that ItaService registers. It serves on loopback only: plain HTTP/1.1 on the port of
// the setting ItaHttpPort (a request that nobody answers in ItaRequestTimeoutSeconds gets 504),
// and WAMP over WebSocket (subprotocol wamp.2.json) at ws://127.0.0.1:<ItaWampPort>/<endpoint>. Like a WAMP router, it answers HELLO with WELCOME
// itself and hands every later message of the session to ItaService.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace Intel.ItaLib
{
    public enum ConnectionState
    {
        NotConnected,
        Connected
    }

    public static class CsLibWrapper
    {
        public delegate void ConnStateChangeHandler(ConnectionState state);
        public delegate void ProcessHttpRequestHandler(UInt64 requestId, String verb, String resource, String headers, String content);
        public delegate int ProcessAuthTokenRequestHandler(UInt64 requestId, String verb, String resource, String headers, String content);
        public delegate int WampConnectionInitHandler(UInt64 sessionId, UInt32 encoding, UInt64 baseId, String endpoint);
        public delegate int WampMsgReceiveHandler(UInt64 sessionId, UInt32 length, String message);
        public delegate int WampConnectionFinalizeHandler(UInt64 sessionId, String details, String reason);

        public static event ConnStateChangeHandler OnConnStateChange;
        public static event ProcessHttpRequestHandler OnProcessHttpRequest;
        public static event ProcessAuthTokenRequestHandler OnProcessAuthTokenRequest;
        public static event WampConnectionInitHandler OnWampConnectionInit;
        public static event WampMsgReceiveHandler OnWampMsgReceive;
        public static event WampConnectionFinalizeHandler OnWampConnectionFinalize;

        class Response
        {
            public ushort Status;
            public string Headers;
            public string Content;
        }

        static readonly ConcurrentDictionary<ulong, TaskCompletionSource<Response>> s_Pending = new ConcurrentDictionary<ulong, TaskCompletionSource<Response>>();
        static readonly ConcurrentDictionary<ulong, WebSocket> s_Sockets = new ConcurrentDictionary<ulong, WebSocket>();
        static readonly ConcurrentDictionary<string, string> s_Capabilities = new ConcurrentDictionary<string, string>();
        static TcpListener s_Http;
        static WebSocketListener s_Wamp;
        static CancellationTokenSource s_Stop;
        static long s_NextId;
        static ConnectionState s_State = ConnectionState.NotConnected;

        static int Setting(string name, int fallback)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[name], out value) ? value : fallback;
        }

        static int HttpPort { get { return Setting("ItaHttpPort", 47101); } }
        static int WampPort { get { return Setting("ItaWampPort", 47102); } }
        static TimeSpan RequestTimeout { get { return TimeSpan.FromSeconds(Setting("ItaRequestTimeoutSeconds", 30)); } }

        public static void InitializeIta()
        {
            s_Stop = new CancellationTokenSource();
            s_Http = new TcpListener(IPAddress.Loopback, HttpPort);
            s_Http.Start();

            var options = new WebSocketListenerOptions { SubProtocols = new[] { "wamp.2.json" } };
            options.Standards.RegisterRfc6455();
            s_Wamp = new WebSocketListener(new IPEndPoint(IPAddress.Loopback, WampPort), options);
            s_Wamp.StartAsync().Wait();

            Task.Run(() => AcceptHttp(s_Stop.Token));
            Task.Run(() => AcceptWamp(s_Stop.Token));
            SetState(ConnectionState.Connected);
        }

        public static void FinalizeIta()
        {
            s_Stop.Cancel();
            s_Http.Stop();
            s_Wamp.StopAsync().Wait();
            SetState(ConnectionState.NotConnected);
        }

        static void SetState(ConnectionState state)
        {
            s_State = state;
            OnConnStateChange?.Invoke(state);
        }

        public static ConnectionState GetConnectionState()
        {
            return s_State;
        }

        public static void RegisterCapability(string endpoint)
        {
            s_Capabilities.TryAdd(endpoint, null);
        }

        public static void RegisterAuthenticationPath(string endpoint, string authPath)
        {
            s_Capabilities[endpoint] = authPath;
        }

        public static void UnregisterCapability(string endpoint)
        {
            string authPath;
            s_Capabilities.TryRemove(endpoint, out authPath);
        }

        public static void SendHttpResponse(UInt64 requestId, UInt16 status, String headers, String content)
        {
            TaskCompletionSource<Response> pending;
            if (s_Pending.TryRemove(requestId, out pending))
                pending.TrySetResult(new Response { Status = status, Headers = headers, Content = content });
        }

        public static void SendAuthenticationResponse(UInt64 requestId, UInt16 status, String headers, String content)
        {
            SendHttpResponse(requestId, status, headers, content);
        }

        public static void SendWampMessage(UInt64 sessionId, String message)
        {
            WebSocket socket;
            if (s_Sockets.TryGetValue(sessionId, out socket))
                lock (socket)
                    socket.WriteStringAsync(message, CancellationToken.None).Wait();
        }

        static async Task AcceptHttp(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await s_Http.AcceptTcpClientAsync(); }
                catch (Exception) { continue; }
                var _ = Task.Run(() => ServeHttp(client));
            }
        }

        // One HTTP/1.1 request a connection: the request line, header lines and a body of
        // Content-Length bytes; the answer closes the connection.
        static async Task ServeHttp(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n")
                {
                    int next = stream.ReadByte();
                    if (next < 0) return;
                    head.Add((byte)next);
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] requestLine = lines[0].Split(' ');
                string verb = requestLine[0], resource = requestLine[1].TrimStart('/'), path = resource.Split('?')[0];
                var headerLines = lines.Skip(1).ToList();
                string headers = string.Concat(headerLines.Select(l => l + "\n"));

                string lengthLine = headerLines.FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                byte[] body = new byte[lengthLine == null ? 0 : int.Parse(lengthLine.Substring(15).Trim())];
                if (body.Length > 0 && headerLines.Any(l => l.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)))
                    await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                for (int read = 0, n; read < body.Length; read += n)
                    if ((n = await stream.ReadAsync(body, read, body.Length - read)) == 0) return;

                ulong id = (ulong)Interlocked.Increment(ref s_NextId);
                var pending = new TaskCompletionSource<Response>();
                s_Pending[id] = pending;
                Response response = null;
                if (s_Capabilities.Values.Contains(path))
                    OnProcessAuthTokenRequest?.Invoke(id, verb, resource, headers, Encoding.UTF8.GetString(body));
                else if (s_Capabilities.Keys.Any(c => path == c || path.StartsWith(c + "/")))
                    OnProcessHttpRequest?.Invoke(id, verb, resource, headers, Encoding.UTF8.GetString(body));
                else
                    response = new Response { Status = 404, Content = "No such endpoint" };

                if (response == null && await Task.WhenAny(pending.Task, Task.Delay(RequestTimeout)) == pending.Task)
                    response = pending.Task.Result;
                s_Pending.TryRemove(id, out pending);
                if (response == null)
                    response = new Response { Status = 504, Content = "Request timed out" };

                byte[] content = Encoding.UTF8.GetBytes(response.Content ?? "");
                var reply = new StringBuilder("HTTP/1.1 " + response.Status + " " + (HttpStatusCode)response.Status + "\r\n");
                foreach (var line in (response.Headers ?? "").Split('\n').Where(l => l.Contains(':')))
                    if (!line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        reply.Append(line.Trim() + "\r\n");
                reply.Append("Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                await Write(stream, reply.ToString());
                await stream.WriteAsync(content, 0, content.Length);
            }
        }

        static Task Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        static async Task AcceptWamp(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                WebSocket socket;
                try { socket = await s_Wamp.AcceptWebSocketAsync(stop); }
                catch (Exception) { continue; }
                if (socket != null)
                {
                    var _ = Task.Run(() => ServeWamp(socket, stop));
                }
            }
        }

        static async Task ServeWamp(WebSocket socket, CancellationToken stop)
        {
            ulong sessionId = (ulong)Interlocked.Increment(ref s_NextId);
            string endpoint = socket.HttpRequest.RequestUri.OriginalString.Split('?')[0].Trim('/');
            bool welcomed = false;
            try
            {
                string message;
                while ((message = await socket.ReadStringAsync(stop)) != null)
                {
                    if (welcomed)
                    {
                        OnWampMsgReceive?.Invoke(sessionId, (UInt32)message.Length, message);
                    }
                    else if (Regex.IsMatch(message, @"^\s*\[\s*1\s*,"))
                    {
                        s_Sockets[sessionId] = socket;
                        welcomed = true;
                        OnWampConnectionInit?.Invoke(sessionId, 0, sessionId << 20, endpoint);
                        SendWampMessage(sessionId, "[2," + sessionId + ",{\"roles\":{\"broker\":{},\"dealer\":{}}}]");
                    }
                    else
                    {
                        await socket.WriteStringAsync("[3,{},\"wamp.error.protocol_violation\"]", stop);
                        break;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                WebSocket removed;
                s_Sockets.TryRemove(sessionId, out removed);
                socket.Dispose();
                if (welcomed)
                    OnWampConnectionFinalize?.Invoke(sessionId, "", "wamp.close.normal");
            }
        }
    }
}
