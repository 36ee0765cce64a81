/*
 * Carries an incoming HTTP request's verb, URI and header pairs, plus a body whose type the
 * generic subclass picks.
 */
using System;
using System.Collections.Generic;

namespace Intel.Ita
{
    public abstract class HttpRequest
    {
        public String Verb;
        public String Uri;
        public List<KeyValuePair<string, string>> Headers;
    }

    public class HttpRequest<TEncoding> : HttpRequest
    {
        public TEncoding Content;
    }
}
