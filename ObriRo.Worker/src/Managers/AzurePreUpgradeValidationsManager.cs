/*
 * Runs the Azure pre-upgrade validation check and turns its outcome into a process exit code. A
 * token is fetched first and passed to the REST helper. A failure at either step is logged,
 * written to stderr with its stack trace, and ends in Failure before any later step runs.
 */
using NLog;
using System;
using Ixdavan.Infrastructure.Utils.Extensions;
using ObriRo.Worker.Keycloak;
using ObriRo.Worker.ZvmRestApi;

namespace ObriRo.Worker.Managers
{
    public static class AzurePreUpgradeValidationsManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static ExitCode RunAzurePreUpgradeValidations()
        {
            string token;
            try
            {
                token = KeycloakClient.GetToken();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to retrieve keycloak token");
                Console.Error.WriteLine("Failed to retrieve keycloak token, " + ex.Message + ", " + ex.StackTrace);
                return ExitCode.Failure;
            }

            string? response = null;
            try
            {
                response = ZvmRestApiHelper.RunAzurePreUpgradeValidations(token);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to run Azure pre upgrade validations");
                Console.Error.WriteLine("Failed to run Azure pre upgrade validations, " + ex.Message + ", " + ex.StackTrace);
                return ExitCode.Failure;
            }

            // Only a null or empty body counts as success. A body of any length is echoed
            // unchanged with Console.Write, which adds no newline, and the run fails.
            if(response.IsNullOrEmpty())
            {
                return ExitCode.Success;
            }
            else
            {
                Console.Write(response);
                return ExitCode.Failure;
            }
        }
    }
}
