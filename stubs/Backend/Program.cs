// Start of the provisioning backend stand-in (see Backend.cs): serves until SIGINT or SIGTERM.
using System;
using System.Configuration;
using Mono.Unix;
using Mono.Unix.Native;

namespace ProvisioningBackend
{
    static class Program
    {
        static void Main()
        {
            var backend = new Backend(int.Parse(ConfigurationManager.AppSettings["BackendPort"]));
            backend.Start();
            Console.WriteLine("Provisioning backend stand-in on port " + ConfigurationManager.AppSettings["BackendPort"]);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            backend.Stop();
        }
    }
}
