// Stand-in for the appliance's HTTPS services (Keycloak, the ZVM REST API, vCenter's /sdk):
//   ApplianceHttpsStandIn --setup                 writes the Keycloak client files and the trusted TLS certificate
//   ApplianceHttpsStandIn [--config <file.json>]  serves https://localhost:443 until Ctrl+C
//   ApplianceHttpsStandIn --teardown              deletes what --setup wrote
using System;
using System.IO;
using System.Threading.Tasks;

namespace ApplianceHttpsStandIn
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--setup")
            {
                StandInSetup.Run();
                Console.WriteLine($"Wrote {StandInSetup.c_clientIdFile} and {StandInSetup.c_privateKeyFile}, "
                    + $"registered the client's public key and trusted the certificate of https://localhost ({StandInSetup.StateDirectory})");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--teardown")
            {
                StandInSetup.Teardown();
                Console.WriteLine("Deleted the Keycloak client files, the stand-in's files and its trusted certificate");
                return 0;
            }

            StandInConfiguration configuration;
            if (args.Length == 0)
            {
                configuration = new StandInConfiguration();
            }
            else if (args.Length == 2 && args[0] == "--config")
            {
                configuration = StandInConfiguration.Load(args[1]);
            }
            else
            {
                Console.Error.WriteLine("Usage: ApplianceHttpsStandIn --setup | --teardown | [--config <file.json>]");
                return 2;
            }

            if (!File.Exists(StandInSetup.CertificateFile))
            {
                Console.Error.WriteLine("The stand-in is not set up: run it with --setup first");
                return 1;
            }

            await using StandInServer server = await StandInServer.StartAsync(configuration);
            await server.WaitForShutdownAsync();
            return 0;
        }
    }
}
