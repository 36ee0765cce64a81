// Stand-in for the host library Intel.ItaLib.CsLibWrapper, which carries browser traffic to the
// endpoints that ItaService registers. It serves on loopback only: plain HTTP on the port of the
// setting ItaHttpPort, and WAMP over WebSocket (subprotocol wamp.2.json) at
// ws://127.0.0.1:<ItaWampPort>/<endpoint>. Like a WAMP router, it answers HELLO with WELCOME
// itself and hands every later message of the session to ItaService.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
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
        static HttpListener s_Http;
        static WebSocketListener s_Wamp;
        static CancellationTokenSource s_Stop;
        static long s_NextId;
        static ConnectionState s_State = ConnectionState.NotConnected;

        static int Setting(string name, int fallback)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[name], out value) ? value : fallback;
        }

        public static int HttpPort { get { return Setting("ItaHttpPort", 47101); } }
        public static int WampPort { get { return Setting("ItaWampPort", 47102); } }
        static TimeSpan RequestTimeout { get { return TimeSpan.FromSeconds(Setting("ItaRequestTimeoutSeconds", 30)); } }

        public static void InitializeIta()
        {
            s_Stop = new CancellationTokenSource();
            s_Http = new HttpListener();
            s_Http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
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
            s_Http.Close();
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
                HttpListenerContext context;
                try { context = await s_Http.GetContextAsync(); }
                catch (Exception) { continue; }
                var _ = Task.Run(() => ServeHttp(context));
            }
        }

        static async Task ServeHttp(HttpListenerContext context)
        {
            var request = context.Request;
            string resource = request.RawUrl.Substring(1);
            string path = resource.Split('?')[0];
            string headers = string.Concat(request.Headers.AllKeys.Select(k => k + ": " + request.Headers[k] + "\n"));
            string content;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                content = reader.ReadToEnd();

            ulong id = (ulong)Interlocked.Increment(ref s_NextId);
            var pending = new TaskCompletionSource<Response>();
            s_Pending[id] = pending;
            Response response = null;
            if (s_Capabilities.Values.Contains(path))
                OnProcessAuthTokenRequest?.Invoke(id, request.HttpMethod, resource, headers, content);
            else if (s_Capabilities.Keys.Any(c => path == c || path.StartsWith(c + "/")))
                OnProcessHttpRequest?.Invoke(id, request.HttpMethod, resource, headers, content);
            else
                response = new Response { Status = 404, Content = "No such endpoint" };

            if (response == null && await Task.WhenAny(pending.Task, Task.Delay(RequestTimeout)) == pending.Task)
                response = pending.Task.Result;
            s_Pending.TryRemove(id, out pending);
            if (response == null)
                response = new Response { Status = 504, Content = "Request timed out" };

            var reply = context.Response;
            reply.StatusCode = response.Status;
            foreach (var line in (response.Headers ?? "").Split('\n'))
            {
                var pair = line.Split(new[] { ':' }, 2);
                if (pair.Length < 2) continue;
                string name = pair[0].Trim(), value = pair[1].Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) reply.ContentType = value;
                else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) reply.AppendHeader(name, value);
            }
            byte[] body = Encoding.UTF8.GetBytes(response.Content ?? "");
            reply.ContentLength64 = body.Length;
            reply.OutputStream.Write(body, 0, body.Length);
            reply.Close();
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
                        SendWampMessage(sessionId, "[2," + sessionId + ",{\"roles\":{\"broker\":{},\"dealer\":{}}}]");
                        welcomed = true;
                        OnWampConnectionInit?.Invoke(sessionId, 0, sessionId << 20, endpoint);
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
