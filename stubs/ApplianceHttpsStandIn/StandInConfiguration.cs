// Stand-in for the appliance's HTTPS services (Keycloak, the ZVM REST API, vCenter's /sdk): what the
// stand-in serves, read from the JSON file given with --config.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ApplianceHttpsStandIn
{
    /// <summary>
    /// The VRAs the ZVM REST API lists, the failure text of its pre-upgrade validations (none: they
    /// pass) and the vCenter user and password that Login accepts.
    /// </summary>
    public class StandInConfiguration
    {
        public List<Vra> Vras { get; set; } = new List<Vra>();
        public string AzurePreUpgradeValidationFailures { get; set; }
        public string AwsPreUpgradeValidationFailures { get; set; }
        public string VCenterUserName { get; set; }
        public string VCenterPassword { get; set; }

        public static StandInConfiguration Load(string path)
        {
            return JsonSerializer.Deserialize<StandInConfiguration>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    /// <summary>
    /// A VRA as GET /v1/vras answers it; Status is a VraStatusApi name (Installed, NotInstalled, ...).
    /// </summary>
    public class Vra
    {
        public VraLink Link { get; set; } = new VraLink();
        public string VraName { get; set; }
        public string Status { get; set; }
        public string VraVersion { get; set; }
    }

    public class VraLink
    {
        [JsonPropertyName("identifier")]
        public string Identifier { get; set; }
    }
}
