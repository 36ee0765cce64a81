/*
 * Carries an HTTP reply's status code, header pairs that start as an empty list, and a body of
 * generic type.
 */
using System;
using System.Collections.Generic;

namespace Intel.Ita
{
    public abstract class HttpResponse
    {
        public UInt16 StatusCode;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
    }

    public class HttpResponse<TEncoding> : HttpResponse
    {
        public TEncoding Content;
    }
}
