/*
 * Console entry point of the worker. It loads the embedded logging configuration, logs the start
 * with the assembly version, and hands the arguments to RunCommand, which sends the first argument
 * to one manager and returns that manager's ExitCode. That ExitCode becomes the process exit code.
 * Started with no arguments, it runs no command and returns Success. The full argument list is
 * logged unless IsCommandWithSensitiveData matches the command name.
 */
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Reflection;
using ObriRo.Worker.Managers;

namespace ObriRo.Worker
{
    class Program
    {
        static int Main(string[] args)
        {
            // Must run before any logging. If the embedded resource is missing, it throws, and the
            // process ends on an unhandled exception instead of with an ExitCode.
            LoadLoggerConfiguration();
            Logger logger = LogManager.GetCurrentClassLogger();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            // With no arguments only the version is logged, and the exit code is the value of
            // ExitCode.Success.
            if (args.Length == 0)
            {
                logger.Info($"ObriRo.Worker started without parameters, Version: {version}");
                return (int)ExitCode.Success;
            }

            // Commands listed here are logged by name only, so their arguments never reach the
            // log.
            if (IsCommandWithSensitiveData(args[0]))
            {
                logger.Info($"ObriRo.Worker started with the command {args[0]}, which contains sensitive information, Version: {version}");
            }
            else
            {
                // Arguments are joined with single spaces, so in the log an argument that holds
                // spaces cannot be told apart from several arguments.
                logger.Info($"ObriRo.Worker started with parameters {String.Join(' ', args)}, Version: {version}");
            }

            // The exit code is the numeric value of the ExitCode enum, which callers read to tell
            // failure kinds apart.
            return (int)RunCommand(args, logger);
        }

        /// <summary>
        /// True only for an exact, case-sensitive match with an entry in the list, which holds one
        /// command name.
        /// </summary>
        private static bool IsCommandWithSensitiveData(string commandName)
        {
            string[] commandsWithSensitiveData = { "test_vcenter_connectivity" };
            foreach (string command in commandsWithSensitiveData)
            {
                // Matching is exact and case-sensitive, the same as the command switch.
                if (commandName.Equals(command))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Some handlers take the whole args array, with the command name still at index 0. The
        /// others take nothing, so any arguments after their name are ignored.
        /// </summary>
        private static ExitCode RunCommand(string[] args, Logger logger)
        {
            // The first argument selects the command. Each handler validates the remaining
            // arguments itself.
            switch (args[0])
            {
                case "get_peer_public_key":
                    return ServerCertificateManager.WritePublicKeyToConsole(args);

                case "get_zvm_version_info":
                    return StorageManager.WriteZvmVersionInformationToConsole(args);

                case "get_db_encrypt_key_hash":
                    return StorageManager.PrintDatabaseEncryptionKeyHash();

                case "test_vcenter_connectivity":
                    return VCenterConnectivityManager.TestVCenterConnectivity(args);

                case "update_tweaks":
                    return StorageManager.UpdateTweaks(args);

                case "execute_sql_script_file":
                    return UpgradeManager.ExecuteSqlScriptFile(args);

                case "update_peer_hostname":
                    return PeerManager.UpdatePeerHostname(args);

                case "upgrade_vra":
                    return VraUpgradeManager.UpgradeVra();

                case "reset_communication_settings":
                    return CommunicationSettingsManager.ResetCommunicationSettings();

                case "run_azure_pre_upgrade_validations":
                    return AzurePreUpgradeValidationsManager.RunAzurePreUpgradeValidations();

                case "run_aws_pre_upgrade_validations":
                    return AwsPreUpgradeValidationsManager.RunAwsPreUpgradeValidations();

                default:
                    {
                        // An unknown name is logged and also printed to standard output with every
                        // argument, and the method returns ExitCode.InvalidCommand.
                        string message = $"Invalid command: {String.Join(' ', args)}";
                        logger.Error(message);
                        Console.WriteLine(message);
                        return ExitCode.InvalidCommand;
                    }
            }
        }

        /// <summary>
        /// Reads the resource as text and parses it into the configuration that LogManager uses
        /// from then on, replacing any configuration set before.
        /// </summary>
        private static void LoadLoggerConfiguration()
        {
            var assembly = typeof(Program).Assembly;
            // The logging configuration is embedded in the assembly. Renaming the file or
            // namespace changes this resource name and breaks startup.
            var stream = assembly.GetManifestResourceStream("ObriRo.Worker.NLog.config");
            if (stream == null)
            {
                throw new Exception($"Missing NLog.config embedded resource");
            }
            string xml;
            // Disposing the reader also disposes the resource stream.
            using (var reader = new StreamReader(stream))
            {
                xml = reader.ReadToEnd();
            }

            LogManager.Configuration = XmlLoggingConfiguration.CreateFromXmlString(xml);
        }
    }
}
