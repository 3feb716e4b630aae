using System;
using ApplianceHttpsStandIn;
using Xunit;

namespace ObriRo.Worker.Tests
{
    /// <summary>
    /// Sets up the appliance HTTPS stand-in once for the tests that use it (the Keycloak client files
    /// under /var/data/ixdavan/zkeycloak/secrets, the trusted localhost certificate) and deletes it all
    /// afterwards. Each test starts the stand-in on localhost:443 with what it should serve.
    /// </summary>
    public sealed class ApplianceHttpsStandInFixture : IDisposable
    {
        public ApplianceHttpsStandInFixture()
        {
            StandInSetup.Run();
        }

        public void Dispose()
        {
            StandInSetup.Teardown();
        }
    }

    [CollectionDefinition(Name)]
    public class ApplianceHttpsStandInCollection : ICollectionFixture<ApplianceHttpsStandInFixture>
    {
        public const string Name = "Appliance HTTPS stand-in";
    }
}
