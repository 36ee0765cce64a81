/*
 * Connects managed handlers to a native library through CsLibWrapper's static callbacks. Endpoint
 * names live in one static registry shared by all instances, while each instance keeps its own
 * HTTP, auth and WAMP factory maps; a callback copies the registry under its lock, picks the
 * owning instance by endpoint and forwards to it. HTTP and auth requests get a new transaction
 * each, whose response event is tied to an acceptor holding the request id. WAMP sessions sit in
 * two static maps, id to session and session to id, so received messages find their session and
 * sent ones find their id.
 */
using Intel.ItaLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Ita
{
    /// <summary>
    /// Converted from the library's state by numeric cast, so this order has to agree with the
    /// library's numbering.
    /// </summary>
    public enum ConnectionState
    {
        NotConnected,
        Connected
    }

    public enum WampEncoding
    {
        Json,
        MsgPack
    }

    /// <summary>
    /// One instance can own many endpoint names, while the session maps and the registry are shared
    /// with every other instance.
    /// </summary>
    public class ItaService
    {
        /// <summary>
        /// Claims the name in the shared registry first, so a name already held by any instance, as
        /// either kind of endpoint, throws before the factory maps are touched. Either factory may
        /// be null: HTTP requests then go unanswered and WAMP connections get no session.
        /// </summary>
        public void RegisterEndpoint(string endpoint, string authEndpoint, IHttpTransactionFactory transactionFactory = null, IWampSessionFactory sessionFactory = null)
        {
            lock(mRegistrations)
            {
                if (mRegistrations.ContainsKey(endpoint))
                    throw new EndpointAlreadyRegistered();
                mRegistrations.Add(endpoint, this);
            }

            lock(mHttpTransactionFactories)
                mHttpTransactionFactories.Add(endpoint, transactionFactory);

            lock(mWampSessionFactories)
                mWampSessionFactories.Add(endpoint, sessionFactory);

            // register Capability and Paths with UC
            CsLibWrapper.RegisterCapability(endpoint);
            // Links the endpoint to authEndpoint in the library; only RegisterAuthEndpoint
            // installs the factory that answers requests on that name.
            CsLibWrapper.RegisterAuthenticationPath(endpoint, authEndpoint);
        }

        /// <summary>
        /// Dictionary.Remove ignores absent keys, so an unknown name changes no map but its
        /// capability is still unregistered in the library.
        /// </summary>
        public void UnregisterEndpoint(string endpoint)
        {
            lock (mRegistrations)
                mRegistrations.Remove(endpoint);

            lock (mHttpTransactionFactories)
                mHttpTransactionFactories.Remove(endpoint);

            lock (mWampSessionFactories)
                mWampSessionFactories.Remove(endpoint);

            CsLibWrapper.UnregisterCapability(endpoint);
        }

        /// <summary>
        /// Uses the same registry as RegisterEndpoint, so one name cannot be both a regular and an
        /// auth endpoint.
        /// </summary>
        public void RegisterAuthEndpoint(string authEndpoint, IAuthTransactionFactory authTransactionFactory)
        {
            lock (mRegistrations)
            {
                if (mRegistrations.ContainsKey(authEndpoint))
                    throw new EndpointAlreadyRegistered();
                mRegistrations.Add(authEndpoint, this);
            }

            lock (mHttpTransactionFactories)
                mAuthTransactionFactories.Add(authEndpoint, authTransactionFactory);

            CsLibWrapper.RegisterCapability(authEndpoint);
        }

        public void UnregisterAuthEndpoint(string authEndpoint)
        {
            lock (mRegistrations)
                mRegistrations.Remove(authEndpoint);

            lock (mHttpTransactionFactories)
                mAuthTransactionFactories.Remove(authEndpoint);

            CsLibWrapper.UnregisterCapability(authEndpoint);
        }


        public delegate void ConnectionStateChangeHandler(ConnectionState State);
        public event ConnectionStateChangeHandler OnConnectionStateChange;
        /// <summary>
        /// Read from the library on each access, not cached, so it can differ from the last event
        /// value.
        /// </summary>
        public ConnectionState ConnectionState { get { return (ConnectionState)CsLibWrapper.GetConnectionState(); } }
        /// <summary>
        /// Per-instance factory maps keyed by endpoint name, consulted only after the registry has
        /// picked this instance as the owner.
        /// </summary>
        Dictionary<string, IHttpTransactionFactory> mHttpTransactionFactories = new Dictionary<string, IHttpTransactionFactory>();
        Dictionary<string, IAuthTransactionFactory> mAuthTransactionFactories = new Dictionary<string, IAuthTransactionFactory>();
        Dictionary<string, IWampSessionFactory> mWampSessionFactories = new Dictionary<string, IWampSessionFactory>();

        /// <summary>
        /// Kept in step: every add and remove touches both maps, and both are guarded by the lock
        /// on mWampSessions.
        /// </summary>
        static Dictionary<ulong, WampSession> mWampSessions = new Dictionary<ulong, WampSession>();
        static Dictionary<WampSession, ulong> mWampSessionsReverse = new Dictionary<WampSession, ulong>();

        /// <summary>
        /// Endpoint name to owning instance, for regular and auth endpoints alike; dispatch copies
        /// it under the lock and looks up in the copy.
        /// </summary>
        static Dictionary<string, ItaService> mRegistrations = new Dictionary<string, ItaService>();
        /// <summary>
        /// Live instances; the count reaching or leaving zero decides when the library is
        /// initialized or finalized.
        /// </summary>
        static List<ItaService> mInstances = new List<ItaService>();

        /// <summary>
        /// Create an ItaService class that allows connection to UC.
        /// Only one instance should be created at any time
        /// </summary>
        public ItaService()
        {
            // Static callbacks are subscribed only while the list is empty, so building further
            // instances adds no second subscription.
            lock (mInstances)
            {
                if (mInstances.Count == 0)
                {
                    CsLibWrapper.InitializeIta();
                    CsLibWrapper.OnConnStateChange += InternalStaticConnectionStateChange;
                    CsLibWrapper.OnProcessHttpRequest += InternalStaticProcessHttpRequest;
                    CsLibWrapper.OnProcessAuthTokenRequest += InternalStaticProcessAuthenticationRequest;
                    CsLibWrapper.OnWampConnectionInit += InternalStaticProcessWampConnectionInit;
                    CsLibWrapper.OnWampMsgReceive += InternalStaticProcessWampMsgReceive;
                    CsLibWrapper.OnWampConnectionFinalize += InternalStaticProcessWampConnectionFinalize;
                }
                mInstances.Add(this);
            }
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object, so library shutdown waits until
        /// the last instance is collected, not merely out of use.
        /// </summary>
        ~ItaService()
        {
            lock (mInstances)
            {
                mInstances.Remove(this);
                if (mInstances.Count == 0)
                {
                    CsLibWrapper.FinalizeIta();
                    CsLibWrapper.OnConnStateChange -= InternalStaticConnectionStateChange;
                }
            }
        }

        void InternalConnectionStateChange(ConnectionState state)
        {
            OnConnectionStateChange(state);
        }

        static void InternalStaticConnectionStateChange(Intel.ItaLib.ConnectionState state)
        {
            List<ItaService> instances;

            lock (mInstances)
            {
                // Handlers run on a copy, outside the lock, so one that builds or drops an
                // instance does not change the list being looped over.
                instances = new List<ItaService>(mInstances);
            }

            foreach (var inst in instances)
            {
                if (inst.OnConnectionStateChange != null)
                    inst.OnConnectionStateChange((ConnectionState)state);
            }

            // On disconnect every open WAMP session is told to close, from a copy taken under the
            // lock.
            if (state == Intel.ItaLib.ConnectionState.NotConnected)
            {
                List<WampSession> sessions;
                lock (mWampSessions)
                    sessions = mWampSessions.Values.ToList();
                foreach (var session in sessions)
                {
                    // Sessions stay in both maps until the library reports finalize for their id;
                    // closing here does not remove them.
                    session.CloseSession("Connection closed");
                }
            }
        }

        /// <summary>
        /// Splits on CR and LF separately, so a CRLF pair leaves an empty piece, which has no colon
        /// and is skipped. Only the first colon splits and whitespace is kept: "Host: a:8080" gives
        /// key "Host" and value " a:8080". Null input throws from Split.
        /// </summary>
        static List<KeyValuePair<string, string>> HeadersFromString(string headers)
        {
            var result = new List<KeyValuePair<string, string>>();
            foreach(var header in headers.Split(new char[] { '\r', '\n' }))
            {
                var split = header.Split(new char[] { ':' }, 2);
                if (split.Length == 2)
                    result.Add(new KeyValuePair<string, string>(split[0], split[1]));
            }
            return result;
        }

        /// <summary>
        /// Keeps the first two slash-separated segments, e.g. "svc/api/items" gives "svc/api"; a
        /// URI without any slash throws.
        /// </summary>
        static String getDestinationFromUri(String Uri)
        {
            String[] splitUri = Uri.Split(new Char[] { '/' });
            if (splitUri.Count() < 2)
                throw new System.SystemException("Invalid URI Received");
            return splitUri[0] + '/' + splitUri[1];
        }

        /// <summary>
        /// Matches the resource exactly, with no cropping, and ignores unknown resources; it
        /// returns 0 in every case.
        /// </summary>
        static int InternalStaticProcessAuthenticationRequest(UInt64 RequestId, String VerbIn, String ResourceIn, String HeadersIn, String ContentIn)
        {
            Dictionary<string, ItaService> registrations;
            lock (mRegistrations)
            {
                registrations = new Dictionary<string, ItaService>(mRegistrations);
            }

            if (registrations.ContainsKey(ResourceIn))
                registrations[ResourceIn].InternalProcessAuthenticationRequest(RequestId, VerbIn, ResourceIn, HeadersIn, ContentIn);

            return 0;
        }

        static void InternalStaticProcessHttpRequest(UInt64 RequestId, String VerbIn, String ResourceIn, String HeadersIn, String ContentIn)
        {
            Dictionary<string, ItaService> registrations;
            lock (mRegistrations)
            {
                registrations = new Dictionary<string, ItaService>(mRegistrations);
            }

            // crop the path for the up to the second (delimited by 2 /s) path element or any tokens appended to the end by ?
            String croppedUri = ResourceIn;
            // Example: "svc/api/items?x=1" has its first slash at 3 and the next at 3 in the rest,
            // so it is cut to length 7, "svc/api". A leading slash (index 0) or an empty second
            // segment (next slash at 0) leaves the path uncut here.
            int firstSlash = croppedUri.IndexOf("/");
            if(firstSlash > 0)
            {
                int secondSlash = croppedUri.Substring(firstSlash+1).IndexOf("/");
                if(secondSlash > 0){
                    croppedUri = croppedUri.Substring(0, firstSlash + 1 + secondSlash);
                }
            }
            // Example: "svc/api?x=1" has no second slash, so only this step trims it, at index 7,
            // to "svc/api".
            int queryStart = croppedUri.IndexOf("?");
            if(queryStart > 0)
            {
                croppedUri = croppedUri.Substring(0, queryStart);
            }
            // Unmatched paths are dropped here with no reply sent back.
            if (registrations.ContainsKey(croppedUri))
                registrations[croppedUri].InternalProcessHttpRequest(RequestId, VerbIn, ResourceIn, HeadersIn, ContentIn, croppedUri);
        }

        /// <summary>
        /// The transaction's response event carries no request id, so each request gets its own
        /// acceptor that remembers the id for the reply.
        /// </summary>
        class InternalSendHttpResponseAcceptor
        {
            UInt64 mRequestId;

            public InternalSendHttpResponseAcceptor(UInt64 requestId)
            {
                mRequestId = requestId;
            }

            public void SendHttpResponse(Intel.Ita.HttpResponse response)
            {
                HttpResponse<string> typedResponse = response as HttpResponse<string>;
                if (typedResponse == null)
                    throw new System.SystemException("Unexpected Http Response Type");

                // HeadersToString ends each header with a line feed, which HeadersFromString
                // accepts, so header lists survive the trip between the two forms.
                CsLibWrapper.SendHttpResponse(mRequestId, typedResponse.StatusCode, Helpers.HeadersToString(typedResponse.Headers), typedResponse.Content);
            }
        }

        /// <summary>
        /// Same routing as the HTTP acceptor, for authentication replies; only string-typed
        /// responses are accepted.
        /// </summary>
        class InternalSendAuthResponseAcceptor
        {
            UInt64 mRequestId;

            public InternalSendAuthResponseAcceptor(UInt64 requestId)
            {
                mRequestId = requestId;
            }

            public void SendAuthResponse(Intel.Ita.AuthResponse response)
            {
                AuthResponse<string> typedResponse = response as AuthResponse<string>;
                if (typedResponse == null)
                    throw new System.SystemException("Unexpected Auth Response Type");

                CsLibWrapper.SendAuthenticationResponse(mRequestId, typedResponse.StatusCode, Helpers.HeadersToString(typedResponse.Headers), typedResponse.Content);
            }
        }

        /// <summary>
        /// Per-session helper that forwards JSON messages to the library under the session id and
        /// hands out event ids.
        /// </summary>
        class InternalWampCallbacks
        {
            UInt64 mBaseId;
            UInt64 mNextEventId;
            WampEncoding mEncoding;
            UInt64 mSessionId;

            public InternalWampCallbacks(UInt64 BaseId, WampEncoding Encoding, UInt64 SessionId)
            {
                mBaseId = BaseId;
                mEncoding = Encoding;
                mSessionId = SessionId;
                mNextEventId = mBaseId + 1;
            }

            public void SendMessage(IWampMessage msg)
            {
                WampMessageJson jsonMsg = msg as WampMessageJson;
                if (jsonMsg == null)
                    throw new System.SystemException("Unexpected Message Type");

                CsLibWrapper.SendWampMessage(mSessionId, jsonMsg.Json);
            }

            /// <summary>
            /// Ids start at BaseId + 1 and rise by one per call, e.g. base 100 gives 101 then 102;
            /// the lock keeps concurrent callers from getting the same id.
            /// </summary>
            public UInt64 GenerateEventId()
            {
                lock (this)
                {
                    return mNextEventId++;
                }
            }
        }

        void InternalProcessHttpRequest(UInt64 RequestId, String VerbIn, String ResourceIn, String HeadersIn, String ContentIn, String CroppedUri)
        {
            // An endpoint without an HTTP factory, such as an auth or WAMP-only one, or a
            // transaction that is not string-typed, leaves the request unanswered like an
            // unregistered path.
            mHttpTransactionFactories.TryGetValue(CroppedUri, out IHttpTransactionFactory factory);
            IHttpTransaction factoryTransaction = factory?.GetHttpTransaction();
            HttpTransaction<string> transaction = factoryTransaction as HttpTransaction<string>;
            if (transaction == null)
                return;
            // The acceptor is attached before ProcessHttpRequest runs, so a reply raised during
            // that call already reaches the library.
            InternalSendHttpResponseAcceptor acceptor = new InternalSendHttpResponseAcceptor(RequestId);
            transaction.SendHttpResponse += acceptor.SendHttpResponse;

            // Uri keeps the full resource, query included; the cropped form only picks the
            // factory.
            HttpRequest<string> request = new HttpRequest<string>()
            {
                Content = ContentIn,
                Verb = VerbIn,
                Headers = HeadersFromString(HeadersIn),
                Uri = ResourceIn,
            };
            transaction.ProcessHttpRequest(request);
        }

        void InternalProcessAuthenticationRequest(UInt64 RequestId, String VerbIn, String ResourceIn, String HeadersIn, String ContentIn)
        {
            // Reached only after an exact registry match, so ResourceIn is the auth endpoint's own
            // name.
            IAuthTransaction factoryTransaction = mAuthTransactionFactories[ResourceIn].GetAuthTransaction();
            AuthTransaction<string> transaction = factoryTransaction as AuthTransaction<string>;
            // Subscribing before ProcessAuthRequest lets a reply raised inside that call be sent
            // back at once.
            InternalSendAuthResponseAcceptor acceptor = new InternalSendAuthResponseAcceptor(RequestId);
            transaction.SendAuthResponse += acceptor.SendAuthResponse;

            AuthRequest<string> request = new AuthRequest<string>()
            {
                Content = ContentIn,
                Verb = VerbIn,
                Headers = HeadersFromString(HeadersIn),
                Uri = ResourceIn,
            };
            transaction.ProcessAuthRequest(request);
        }

        private int InternalProcessWampConnectionInit(UInt64 SessionId, UInt32 Encoding, UInt64 BaseId, String Entity)
        {
            WampEncoding encoding = WampEncoding.Json;

            bool alreadyRegistered;
            lock (mWampSessions)
            {
                // A repeated init for a known session id keeps the first session and creates no
                // second one.
                alreadyRegistered = mWampSessions.ContainsKey(SessionId);
            }
            if (alreadyRegistered)
                return 0;
            // The send hook is attached before the session is stored, so a message it sends at
            // once still finds no id and is dropped. An endpoint without a WAMP factory gets no
            // session, so its messages are dropped too.
            WampSession session = mWampSessionFactories[Entity]?.GetWampSession(encoding);
            if (session == null)
                return 0;
            session.ProcessSendMessage += InternalStaticProcessWampMsgSend;
            lock (mWampSessions)
            {
                mWampSessions.Add(SessionId, session);
                mWampSessionsReverse.Add(session, SessionId);
            }


            return 0;
        }

        /// <summary>
        /// Forgets the closed session in both maps.
        /// </summary>
        static int InternalStaticProcessWampConnectionFinalize(UInt64 SessionId, String Details, String Reason)
        {
            // An unknown id is ignored; the session's CloseSession is not called here, only its
            // map entries go.
            lock (mWampSessions)
            {
                if (mWampSessions.TryGetValue(SessionId, out WampSession session))
                {
                    mWampSessions.Remove(SessionId);
                    mWampSessionsReverse.Remove(session);
                }
            }
            return 0;
        }

        static int InternalStaticProcessWampMsgReceive(UInt64 SessionId, UInt32 Length, String Message)
        {
            WampSession session;
            lock (mWampSessions)
            {
                // Unknown ids, such as ones whose endpoint had no WAMP factory, drop the message.
                if (!mWampSessions.TryGetValue(SessionId, out session))
                    return 0;
            }
            // Text is always wrapped as JSON, and ReceiveMessage runs outside the lock so session
            // code does not hold up other map lookups.
            var wampMsg = new WampMessageJson(Message);
            session.ReceiveMessage(wampMsg);
            return 0;
        }

        static void InternalStaticProcessWampMsgSend(WampSession session, IWampMessage msg)
        {
            UInt64 sessionId = 0;
            lock (mWampSessions)
            {
                // A session missing from the reverse map, not yet stored or already finalized,
                // cannot send; its message is dropped without error, as is any non-JSON message.
                if (!mWampSessionsReverse.TryGetValue(session, out sessionId))
                    return;
            }
            var jsonMsg = msg as WampMessageJson;
            if (jsonMsg == null)
                return;

            CsLibWrapper.SendWampMessage(sessionId, jsonMsg.Json);
        }

        static int InternalStaticProcessWampConnectionInit(UInt64 SessionId, UInt32 Encoding, UInt64 BaseId, String Endpoint)
        {
            Dictionary<string, ItaService> registrations;
            lock (mRegistrations)
            {
                registrations = new Dictionary<string, ItaService>(mRegistrations);
            }

            // Matches the exact name or the name followed by "/", so "svc" takes "svc" and
            // "svc/ws" but not "svcx"; the matched key, not the full endpoint, is passed on.
            // SingleOrDefault throws InvalidOperationException if two keys match, as "svc" and
            // "svc/ws" both do for "svc/ws/x".
            string key = registrations.Keys.SingleOrDefault(k => Endpoint == k || Endpoint.StartsWith(k + "/"));
            if (key != null)
                registrations[key].InternalProcessWampConnectionInit(SessionId, Encoding, BaseId, key);

            return 0;
        }
    }
}
