using System.Configuration;
using log4net.Config;
using Mono.Unix;
using Mono.Unix.Native;

namespace SecurityService
{
    /// <summary>
    /// The start: logs to the console and runs the service until SIGINT (Ctrl+C) or SIGTERM.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            BasicConfigurator.Configure();

            var service = new Service(ConfigurationManager.AppSettings["ProvisioningEndPoint"]);
            service.Start();

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            service.Stop();
        }
    }
}
