/*
 * Checks that the installed ZVM version meets the minimum for the selected hypervisor platform.
 * Validate picks the minimum from MigrationSettings.HypervisorPlatformType, reads the version
 * through the local accessor and compares the two. A lower version returns a formatted mismatch
 * message. Four known exception types from reading the version are logged and mapped to their own
 * user messages through HandleException. Other exception types are not caught and reach the
 * caller.
 */
using System;
using System.IO;
using System.Security;
using NLog;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Utilities;

namespace ObriRo.Validators
{
    public class ZvmVersionValidator : IValidator
    {
        private readonly IZvmLocalAccessor m_zvmAccessor;

        public static readonly Version VcMinSupportedVersion = new Version(9, 7, 20);
        public static readonly Version AzureMinSupportedVersion = new Version(9, 7, 30);
        public static readonly Version AwsMinSupportedVersion = ZvmVersion.FY23Q4;

        /// <summary>
        /// These messages are properties, not constants, so the product name is looked up from the
        /// current platform setting each time a message is read.
        /// </summary>
        public static string SecurityExceptionMessage =>
            $"{UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} version validation failed due to a security exception while accessing the registry.";

        public static string RegistryKeyNotFoundExceptionMessage =>
            $"{UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} version validation failed. The Ixdavan ZVM service is not installed on this machine.";

        public static string FileNotFoundExceptionMessage =>
            $"{UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} version validation failed. The Ixdavan ZVM service executable file was not found.";

        public static string FileHasNoVersionExceptionMessage =>
            $"{UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} version validation failed. The Ixdavan ZVM service executable file has no version.";

        /// <summary>
        /// The doubled braces survive interpolation as literal {0} and {1}, which string.Format in
        /// Validate later fills with the minimum and current external version strings.
        /// </summary>
        public static string WindowsVersionMismatchMessage =>
            $"Version mismatch - {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} and {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} need to run Ixdavan version {{0}} or higher. The current version of {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} ({{1}}) is not supported.";

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public ZvmVersionValidator(IZvmLocalAccessor zvmAccessor)
        {
            m_zvmAccessor = zvmAccessor;
        }

        /// <summary>
        /// Shared by the catch blocks: logs the exception with the message and returns a failed
        /// result carrying the same text.
        /// </summary>
        private ValidationResult HandleException<T>(string errorMessage, T exception) where T : Exception
        {
            s_logger.Error(exception, errorMessage);
            return new ValidationResult(false, errorMessage);
        }

        public ValidationResult Validate()
        {
            Version minSupportedVersion;

            switch (MigrationSettings.HypervisorPlatformType)
            {          
                case PlatformType.Azure:
                    minSupportedVersion = AzureMinSupportedVersion;
                    break;
                case PlatformType.AWS:
                    minSupportedVersion = AwsMinSupportedVersion;            
                    break;
                // VCenter and any other platform value fall back to VcMinSupportedVersion.
                default:
                    minSupportedVersion = VcMinSupportedVersion;
                    break;
            }

            try
            {
                Version zvmVersion = m_zvmAccessor.GetZvmVersion();
                // Example: on Azure, an installed 9.7.20 compares below 9.7.30 and fails, while on
                // VCenter the same version equals the minimum and passes.
                if (zvmVersion.CompareTo(minSupportedVersion) < 0)
                {
                    s_logger.Info(
                        $"Version mismatch, the current version of ZVM ({zvmVersion}) is not supported. Minimum supported version: {minSupportedVersion}");

                    // The log keeps the raw versions, while the user message shows both through
                    // VersionFormatter.GetExternalVersionString.
                    string minSupportedVersionString = VersionFormatter.GetExternalVersionString(minSupportedVersion);
                    string currentZvmVersionString = VersionFormatter.GetExternalVersionString(zvmVersion);
                    return new ValidationResult(false,
                        string.Format(WindowsVersionMismatchMessage, minSupportedVersionString, currentZvmVersionString));
                }

                s_logger.Info($"Version match, the current version of ZVM ({zvmVersion}) is supported.");
                return new ValidationResult(true);
            }
            catch (SecurityException securityException)
            {
                return HandleException(SecurityExceptionMessage, securityException);
            }
            catch (RegistryKeyNotFoundException registryKeyNotFoundException)
            {
                return HandleException(RegistryKeyNotFoundExceptionMessage, registryKeyNotFoundException);
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                return HandleException(FileNotFoundExceptionMessage, fileNotFoundException);
            }
            catch (FileHasNoVersionException fileHasNoVersionException)
            {
                return HandleException(FileHasNoVersionExceptionMessage, fileHasNoVersionException);
            }
        }
    }
}
