/*
 * Creates the session type by reflection, passing the encoding as the one constructor argument;
 * the type needs a public constructor taking a WampEncoding, or creation throws.
 */
using System;

namespace Intel.Ita
{
    public class WampSessionFactory<TCustomWampSession> : IWampSessionFactory where TCustomWampSession : WampSession
    {
        public WampSession GetWampSession(WampEncoding encoding)
        {
            return (WampSession)Activator.CreateInstance(typeof(TCustomWampSession), new object[] { encoding });
        }
    }
}
