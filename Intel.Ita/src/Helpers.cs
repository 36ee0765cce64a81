/*
 * Formats header pairs as text lines and draws random 53-bit ids from one Random shared by all
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Ita
{
    public class Helpers
    {
        static readonly Random _idRandom = new Random();

        public static string HeadersToString(List<KeyValuePair<string, string>> headerPairs)
        {
            string result = string.Empty;
            if (headerPairs != null && headerPairs.Count > 0)
            {
                // Each pair adds "Key: Value" and a line feed, so two pairs give "A: 1\nB: 2\n";
                // null or empty input gives an empty string.
                result = headerPairs.Aggregate(result, (current, headerPair) => current + (headerPair.Key + ": " + headerPair.Value + "\n"));
            }
            return result;
        }

        // generates a UInt64 that fits in a JSON double with no rounding errors ie <2^53
        public static UInt64 GenerateRandomWampId()
        {
            Byte[] idBytes = new Byte[8];
            _idRandom.NextBytes(idBytes);

            return BitConverter.ToUInt64(idBytes, 0) >> 11;
        }

    }

    
}
