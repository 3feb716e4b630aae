/*
 * Gets an appliance version from JSON artifacts text by parsing it into an object, taking the
 * string under Build_Number and parsing that as a Version. A failure at any stage makes the result
 * null, usually after logging an error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using System;

namespace ObriRo.Helpers
{
    public static class ArtifactsFileReader
    {
        public static Version GetApplianceVersion(string artifactsJson, ILogger logger)
        {
            JObject artifactsObject = ParseArtifactsFile(artifactsJson, logger);

            if (artifactsObject == null)
            {
                return null;
            }

            string versionStr = ExtractApplianceVersionString(artifactsObject, logger);

            if (string.IsNullOrEmpty(versionStr))
            {
                return null;
            }

            // For example, "1.2.3" gives Version 1.2.3, while "7" fails because Version needs at
            // least two parts.
            if (Version.TryParse(versionStr, out Version version))
            {
                return version;
            }
            else
            {
                logger.LogError($"Failed to parse version: {versionStr}");
                return null;
            }
        }

        private static string ExtractApplianceVersionString(JObject artifactsObject, ILogger logger)
        {
            if (!artifactsObject.ContainsKey("Build_Number"))
            {
                logger.LogError("Artifacts JSON does not contain Build_Number key");
                return null;
            }

            // An object or array under Build_Number gives null without logging.
            if (artifactsObject["Build_Number"] is not JValue buildNumberValue)
            {
                return null;
            }

            // A numeric Build_Number such as 5 is not a string, so this gives null.
            return buildNumberValue.Value as string;
        }

        private static JObject ParseArtifactsFile(string json, ILogger logger)
        {
            JObject artifactsObject;

            try
            {
                // A root array or scalar is not a JObject, so this gives null without logging.
                artifactsObject = JsonConvert.DeserializeObject(json) as JObject;
            }
            catch
            {
                logger.LogError($"Failed to deserialize the provided JSON input: {json}");
                return null;
            }

            return artifactsObject;
        }
    }
}
