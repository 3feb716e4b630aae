using System;
using System.Collections.Generic;
using ObriRo.Accessors.SiteSettings;

namespace ObriRo.Accessors
{
    /// <summary>
    /// Reads ZVM data and runs backup and restore on the source database server.
    /// </summary>
    public interface IDbAccessor
    {
        List<PeerSite> GetPeerSites();

        /// <summary>Get the site ZVM version from db and its associated full version.</summary>
        /// <exception cref="ArgumentException">Thrown when ZvmInformationXml is not in the correct format.</exception>
        (Version, string) GetZvmVersionInformation();

        List<(string SiteName, Version Version)> GetPeerZvmVersions();

        /// <summary>
        /// Get the VRA binary versions of VRAs that are local, i.e. were installed & upgraded
        /// via local ZVM 
        /// </summary>
        /// <returns>List of version ints</returns>
        List<long> GetLocalVraVersions();

        /// <summary>
        /// Get the VRA binary versions of VRAs that are remote, i.e. were pushed by peer ZVMs
        /// </summary>
        /// <returns>List of version ints with peer site name</returns>
        List<(long MinimalVraBinVersion, string SiteName)> GetPeersVraVersions();
        /// <summary>
        /// Returned as a string, unlike the Version values other members return.
        /// </summary>
        string GetDbVersion();

        // Returns undo log records's count
        int CountUndoLogRecords();
        VCenterConnectionSettings GetVCenterConnectionSettings();
        byte[] GetHashMapperHashBytes();
        string GetLicenseKey();
        bool IsCloudLicenseType();
        Guid? GetSiteId();
        int GetZvmServicesPort();

        /// <summary>
        /// Size is in megabytes so it can be compared with the free space per drive below.
        /// </summary>
        int GetDatabaseSizeInMB(string dbName);
        /// <summary>
        /// Each entry pairs a drive letter with its free space in MB, for checking where a backup
        /// of dbName fits.
        /// </summary>
        List<(string volumeMountPoint, long availableSpaceInMB)> GetAvailableSpaceOnDisksInMB(string dbName);

        void BackupDatabase(string dbName, string backupFilePath);
        IEnumerable<string> GetNamesOfDatabasesOnServer();

        /// <summary>
        /// The database is restored under newDbName with its data and log files at the given paths.
        /// </summary>
        void RestoreDatabase(string oldDbName, string newDbName, string backupFilePath, string newMdfFilePath, string newLdfFilePath);

        (string defaultMdfFilePath, string defaultLdfFilePath) GetDatabaseFilesPaths();

        string GetBackupDirectoryPath();

        void DeleteBackupFile(string backupFilePath);

        bool CheckForServerLevelPermission(string permissionName);

        bool CheckForDatabaseRole(string roleName);
        
        PlatformType GetHypervisorPlatformType();

        string GetConfiguredIPAddress();

        string GetBucketName();

        string GetTweakValue(string tweakName);

        SiteManagementDetails GetSiteManagementDetails();

        AdvancedSiteSettings GetAdvancedSiteSettings();

        CommunicationSettings GetCommunicationSettings();
    }
}
