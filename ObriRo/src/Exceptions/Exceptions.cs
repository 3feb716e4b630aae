/*
 * Exception types the migration throws so that callers can catch each failure by its type. None
 * adds fields. Where a type takes a message it only passes it to the base, and types without a
 * message constructor carry the default Exception text.
 */
using System;

namespace ObriRo.Exceptions
{
    public class RemoteCommandException : Exception
    {
        public RemoteCommandException(string message) : base(message)
        { }
    }

    public class UnsupportedDeploymentException : Exception
    {
        public UnsupportedDeploymentException(string message) : base(message)
        { }
    }

    public class UploadFileException : Exception
    {
        public UploadFileException()
        { }

        public UploadFileException(string message) : base(message)
        { }
    }

    public class DownloadRemoteFileException : Exception
    {
        /// <summary>
        /// The message is built from the file name, so callers pass only the name.
        /// </summary>
        public DownloadRemoteFileException(string fileName) : base($"Failed to download the file {fileName}")
        { }
    }

    /// <summary>
    /// ZvmLocalAccessor.GetZvmVersion throws this, with no message, when the service executable's
    /// file version is empty or whitespace.
    /// </summary>
    public class FileHasNoVersionException : Exception
    {
    }

    /// <summary>
    /// ZvmLocalAccessor throws this when the IxdavanZvm service key is missing or its ImagePath
    /// value is missing or blank, before any installation file path can be built.
    /// </summary>
    public class RegistryKeyNotFoundException : Exception
    {
        public RegistryKeyNotFoundException()
        { }

        public RegistryKeyNotFoundException(string message) : base(message)
        { }
    }

    public class DatabaseConnectionException : Exception
    {
    }

    public class DatabaseQueryException : Exception
    {
        public DatabaseQueryException(string message) : base(message)
        { }
    }

    public class DatabaseRestoreException : Exception
    {
    }

    public class DatabaseUpgradeException : Exception
    {
        public DatabaseUpgradeException()
        { }

        public DatabaseUpgradeException(string message) : base(message)
        { }
    }

    public class InternalDatabaseBackupException : Exception
    {
    }

    public class ExternalDatabaseBackupException : Exception
    {
    }

    public class InvalidLicenseKeyException : Exception
    {
        public InvalidLicenseKeyException(string message) : base(message)
        { }
    }

    public class NetworkConfigurationException : Exception
    {
        public NetworkConfigurationException(string message) : base(message)
        { }
    }

    public class UnsupportedHypervisorPlatformException : Exception
    {
    }

    public class UnknownHypervisorPlatformException : Exception
    {
    }
}
