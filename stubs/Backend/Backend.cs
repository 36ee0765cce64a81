// Stand-in for the provisioning backend (a server) that both applet provisioners post to. It
// serves on loopback only (setting BackendPort) and answers JSON posts {sessionid, sessionstate,
// data (base64)}:
//   state 1 carries S1: a new session id, and S2 = SHA-256(S1 | session id);
//   state 3 carries M3 of a known session, which must start with that session's S2: M4.
// An unknown session or a malformed post gets 400. M4 is laid out as the payment applet's sealed
// data needs it:
//   an 80-byte header ("M4HD", then Int32 lengths at 8: header extension, 48: one key,
//   52: applet certificate, 56: issuer certificate), the header extension (16), two keys (32
//   each), the applet certificate (64), the issuer certificate (DER, issuer.cer, valid for
//   years), the applet certificate's expiry (13 ASCII, YYMMDDhhmmssZ, two years on), 80
//   characters of device info (hex) and a one-character security level.
// Everything but the issuer certificate is computed from what was posted.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ProvisioningBackend
{
    public class Backend
    {
        const int HeaderLength = 80, HeaderExtLength = 16, KeyLength = 32, AppletCertLength = 64;
        const string SecurityLevel = "3";

        readonly HttpListener m_Listener = new HttpListener();
        readonly ConcurrentDictionary<string, byte[]> m_Sessions = new ConcurrentDictionary<string, byte[]>();
        readonly byte[] m_IssuerCert = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "issuer.cer"));
        int m_Posts;

        /// <summary>How many posts reached the backend.</summary>
        public int Posts { get { return m_Posts; } }

        public Backend(int port)
        {
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await m_Listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Serve(context);
                }
            });
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        void Serve(HttpListenerContext context)
        {
            Interlocked.Increment(ref m_Posts);
            SigmaInfo reply = null;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                reply = Answer(JsonConvert.DeserializeObject<SigmaInfo>(body));
            }
            catch (Exception) { }

            byte[] content = Encoding.UTF8.GetBytes(reply == null ? "Bad request" : JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = reply == null ? 400 : 200;
            context.Response.ContentType = reply == null ? "text/plain" : "application/json";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        SigmaInfo Answer(SigmaInfo post)
        {
            byte[] data = Convert.FromBase64String(post.data);
            byte[] s2;
            if (post.sessionstate == 1 && data.Length > 0)
            {
                string sessionId = Guid.NewGuid().ToString("N");
                s2 = Sha256(data.Concat(Encoding.ASCII.GetBytes(sessionId)).ToArray());
                m_Sessions[sessionId] = s2;
                return new SigmaInfo { sessionid = sessionId, sessionstate = 2, data = Convert.ToBase64String(s2) };
            }
            if (post.sessionstate == 3 && post.sessionid != null && m_Sessions.TryRemove(post.sessionid, out s2) &&
                data.Length > s2.Length && data.Take(s2.Length).SequenceEqual(s2))
            {
                return new SigmaInfo { sessionid = post.sessionid, sessionstate = 4, data = Convert.ToBase64String(BuildM4(data)) };
            }
            return null;
        }

        byte[] BuildM4(byte[] m3)
        {
            byte[] digest = Sha256(m3);
            byte[] header = new byte[HeaderLength];
            Encoding.ASCII.GetBytes("M4HD").CopyTo(header, 0);
            BitConverter.GetBytes(HeaderExtLength).CopyTo(header, 8);
            BitConverter.GetBytes(KeyLength).CopyTo(header, 48);
            BitConverter.GetBytes(AppletCertLength).CopyTo(header, 52);
            BitConverter.GetBytes(m_IssuerCert.Length).CopyTo(header, 56);

            string hex = string.Concat(digest.Select(b => b.ToString("X2")));
            string deviceInfo = hex + hex.Substring(0, 16);
            string certExpiry = DateTime.UtcNow.AddYears(2).ToString("yyMMddHHmmss") + "Z";

            return header
                .Concat(digest.Take(HeaderExtLength))
                .Concat(Sha256(Encoding.ASCII.GetBytes("key1").Concat(m3).ToArray()))
                .Concat(Sha256(Encoding.ASCII.GetBytes("key2").Concat(m3).ToArray()))
                .Concat(digest).Concat(Sha256(digest))
                .Concat(m_IssuerCert)
                .Concat(Encoding.ASCII.GetBytes(certExpiry + deviceInfo + SecurityLevel))
                .ToArray();
        }

        static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }
    }
}
