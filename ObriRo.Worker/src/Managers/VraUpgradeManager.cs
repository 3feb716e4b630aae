/*
 * Handles the VRA upgrade command in three steps: get a token, list the installed VRA identifiers,
 * then ask for an upgrade of all of them. The token from the first step is passed to both later
 * calls. Any failure stops the sequence at that step and returns Failure.
 */
using System;
using System.Collections.Generic;
using NLog;
using ObriRo.Worker.Keycloak;
using ObriRo.Worker.ZvmRestApi;

namespace ObriRo.Worker.Managers
{
    public class VraUpgradeManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static ExitCode UpgradeVra()
        {
            string token;
            try
            {
                token = KeycloakClient.GetToken();
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to retrieve keycloak token");
                Console.Error.WriteLine($"Failed to retrieve keycloak token, {e.Message}, {e.StackTrace}");
                return ExitCode.Failure;
            }

            List<string> vraIdentifiers;
            try
            {
                vraIdentifiers = ZvmRestApiHelper.GetInstalledVRAsIdentifiers(token);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to retrieve installed VRA identifiers");
                Console.Error.WriteLine($"Failed to retrieve installed VRA identifiers, {e.Message}, {e.StackTrace}");
                return ExitCode.Failure;
            }

            // A null list is treated as a failure. An empty list still goes on to the upgrade
            // call.
            if (vraIdentifiers == null)
            {
                Console.Error.WriteLine($"VRA identifier list is null");
                return ExitCode.Failure;
            }

            s_logger.Info($"Installed VRA identifiers: {string.Join(", ", vraIdentifiers)}");

            string taskIdentifier;
            try
            {
                taskIdentifier = ZvmRestApiHelper.UpgradeVra(token, vraIdentifiers);
            }
            catch (Exception e)
            {
                // Unlike the earlier steps, this failure is written only to standard error and not
                // to the log.
                Console.Error.WriteLine($"Failed to invoke UpgradeVra API, {e.Message}, {e.StackTrace}");
                return ExitCode.Failure;
            }

            s_logger.Info($"Task identifier: {taskIdentifier}");
            // The task identifier is written to standard output without a newline, so a caller can
            // capture it as the command's output.
            Console.Write($"Task identifier: {taskIdentifier}");

            return ExitCode.Success;
        }
    }
}
