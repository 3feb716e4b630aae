using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;

namespace ObriRo.Helpers
{
    public static class ArtifactsFileReader
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static Version GetApplianceVersion(string artifactsJson)
        {
            JObject artifactsObject = ParseArtifactsFile(artifactsJson);

            if (artifactsObject == null)
            {
                return null;
            }

            string versionStr = ExtractApplianceVersionString(artifactsObject);

            if (string.IsNullOrEmpty(versionStr))
            {
                return null;
            }

            // Version needs two to four dot-separated integers, so "5.2.1" parses but "5" or
            // "5.2-beta" do not.
            if (Version.TryParse(versionStr, out Version version))
            {
                return version;
            }
            else
            {
                s_logger.Error($"Failed to parse version: {versionStr}");
                return null;
            }
        }

        private static string ExtractApplianceVersionString(JObject artifactsObject)
        {
            if (!artifactsObject.ContainsKey("Build_Number"))
            {
                s_logger.Error("Artifacts JSON does not contain Build_Number key");
                return null;
            }

            // A nested object or array under Build_Number is not a JValue and is rejected
            // silently.
            if (artifactsObject["Build_Number"] is not JValue buildNumberValue)
            {
                return null;
            }

            // A number such as 42 deserializes as a long, not a string, so the cast gives null and
            // the caller returns null without logging.
            return buildNumberValue.Value as string;
        }

        private static JObject ParseArtifactsFile(string json)
        {
            JObject artifactsObject;

            try
            {
                // Top-level JSON that parses but is not an object (an array, or a bare string or
                // number) yields null here without throwing, so nothing is logged for it.
                artifactsObject = JsonConvert.DeserializeObject(json) as JObject;
            }
            catch
            {
                s_logger.Error($"Failed to deserialize the provided JSON input: {json}");
                return null;
            }

            return artifactsObject;
        }
    }
}
