/*
 * Changes the stored hostname of a peer site, identified by GUID, from command-line arguments. Bad
 * argument counts and non-GUID identifiers return InvalidArguments before any update is attempted.
 */
using NLog;
using System;
using ObriRo.Helpers;
using ObriRo.Worker.Accessors;

namespace ObriRo.Worker.Managers
{
    public static class PeerManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static ExitCode UpdatePeerHostname(string[] args)
        {
            // args[0] is the command itself, so 3 means two real arguments. The message subtracts
            // one; for example, 4 entries are reported as "got 3".
            if (args.Length != 3)
            {
                string message = $"Wrong number of arguments to the update peer hostname command. Expected 2 but got {args.Length - 1}";
                s_logger.Error(message);
                Console.Error.WriteLine(message);
                return ExitCode.InvalidArguments;
            }

            // The connection string is resolved before the GUID check, so a storage-properties
            // failure throws even when the identifier is invalid.
            var dbAccessor = new DbAccessor(LinuxDatabaseHelper.GetConnectionString());

            string siteIdentifier = args[1];
            string newHostname = args[2];

            if (!Guid.TryParse(siteIdentifier, out Guid siteIdentifierAsGuid))
            {
                string message = $"Invalid argument, {siteIdentifier} is not a valid GUID";
                s_logger.Error(message);
                Console.Error.WriteLine(message);
                return ExitCode.InvalidArguments;
            }

            // Starts false, so an exception caught below also leads to Failure. The error is
            // printed but not logged.
            bool isModified = false;

            try
            {
                isModified = dbAccessor.UpdatePeerHostname(siteIdentifierAsGuid, newHostname);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to update peer hostname, {ex.Message}, {ex.StackTrace}");
            }

            // Failure covers both a thrown update and an update that reports no change.
            if (!isModified)
            {
                return ExitCode.Failure;
            }

            return ExitCode.Success;
        }
    }
}
