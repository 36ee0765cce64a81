/*
 * Checks an authentication token sent as JSON and answers with either an access-token JSON or a
 * 400 error. ProcessAuthRequest starts from a 400 response and deserializes the request content
 * into AuthTokenData. It upgrades the response to 200 only when the app name, the four capability
 * strings and the explp expiry window all pass. The accepted token comes back unchanged apart from
 * Base64 encoding. One response goes out through OnSendAuthResponse whether the checks pass, fail
 * or throw.
 */
using Intel.Ita;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ProviderManager.BelriRixCS
{
    public class AuthenticationTransaction :
        AuthTransaction<string>
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AuthenticationTransaction));

        /// <summary>
        /// JSON shape of the incoming token; the hyphenated keys are mapped through JsonProperty
        /// and the rest by property name.
        /// </summary>
        internal class AuthTokenData
        {
            [JsonProperty("api-key")]
            public string apiKey { get; set; }
            [JsonProperty("app-name")]
            public string appName { get; set; }
            public List<string> cap { get; set; }
            public UInt64 expcr { get; set; }
            public UInt64 explp { get; set; }
            public UInt64 iat { get; set; }

        }

        public override void
        ProcessAuthRequest(
            AuthRequest<string> request)
        {
            // Starts as the failure answer, so every path that misses the success branch,
            // including each catch block, sends 400 with this text.
            AuthResponse<string> response = new AuthResponse<string>()
            {
                StatusCode = (ushort)(HttpStatusCode.BadRequest),
                Content = "Invalid Authentication token"
            };

            m_Log.Debug("Received Authentication Request");

            try
            {
                // Content that is the literal null gives a null tokenData, which fails on the next
                // line and lands in the general catch.
                AuthTokenData tokenData = JsonConvert.DeserializeObject<AuthTokenData>(request.Content);

                if ((tokenData.appName == "Secure Payment") &&
                    (tokenData.cap.Capacity == 4) &&
                    tokenData.cap.Contains("belririxment/getbiometriccaps") &&
                    tokenData.cap.Contains("belririxment/requestmatch") &&
                    tokenData.cap.Contains("belririxment/getassertion") &&
                    tokenData.cap.Contains("belririxment/cancel"))
                {
                    DateTime epochStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // explp is read as milliseconds since the Unix epoch in UTC. A value of now
                    // plus 30 minutes passes both checks below. Now plus 2 hours fails the
                    // 90-minute cap, and any past value fails the first check.
                    DateTime expireTime = (epochStartTime).AddMilliseconds(tokenData.explp);
                    m_Log.Debug($"Authentication UTC ExpireTime = {expireTime.ToString()} UTC Now = {DateTime.UtcNow.ToString()}");

                    if (expireTime >= DateTime.UtcNow)
                    {
                        // never expire more than 90 minutes in the future
                        if (expireTime <= DateTime.UtcNow.AddMinutes(90))
                        {
                            // The access token is the request content itself, ASCII-encoded and
                            // then Base64-encoded, with empty header and signature fields.
                            string ss = "{\"accessTokenHeader\":\"\",\"accessToken\":\"";
                            var textBytes = System.Text.Encoding.ASCII.GetBytes(request.Content);
                            ss += Convert.ToBase64String(textBytes);
                            ss += "\",\"accessTokenSignature\":\"\"}";
                            response.Content = ss;
                            response.Headers = request.Headers;
                            response.StatusCode = (ushort)(HttpStatusCode.OK);
                        }
                    }
                }
            }
            catch (JsonSerializationException ex)
            {
                m_Log.Error("Authentication Request Json format exception:", ex);
            }
            catch (ArgumentException ex)
            {
                m_Log.Error("Authentication Request Bad format exception:", ex);
            }
            catch (InvalidOperationException ex)
            {
                m_Log.Error("Authentication Request Bad format exception:", ex);
            }
            catch (Exception ex)
            {
                m_Log.Error("Authentication Request exception:", ex);
            }


            OnSendAuthResponse(response);
        }
    }
}
