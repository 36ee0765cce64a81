/*
 * Carries an incoming authentication request's verb, URI and header pairs, plus a body whose type
 * the generic subclass picks.
 */
using System;
using System.Collections.Generic;

namespace Intel.Ita
{
    public abstract class AuthRequest
    {
        public String Verb;
        public String Uri;
        public List<KeyValuePair<string, string>> Headers;
    }

    public class AuthRequest<TEncoding> : AuthRequest
    {
        public TEncoding Content;
    }
}
