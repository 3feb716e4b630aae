using System;
using System.Collections.Generic;

namespace ObriRo.Accessors
{
    /// <summary>
    /// Reads settings, secrets and certificates from the source Windows ZVM installation.
    /// </summary>
    public interface IZvmLocalAccessor
    {
        /// <summary>
        /// Returns the ZVM version successfully (even if wrong number of fields) or
        /// null if there's a failure obtaining the version.
        /// </summary>
        /// <returns>Version or null</returns>
        Version GetZvmVersion();

        /// <summary>
        /// Secrets are returned as raw bytes so they are copied to the appliance unchanged.
        /// </summary>
        byte[] ReadSharedSecret();

        byte[] ReadDatabaseEncryptionKey();

        byte[] ReadZvmCertificateBytes();

        byte[] ReadZsspCertificateBytes();

        string ReadStoragePropertiesXml();

        string ReadDatabasePassword();

        /// <summary>
        /// Reads the content of GuiTweaks.txt file in the ZVM installation folder.
        /// </summary>
        string ReadGuiTweaks();

        string ReadGuiTweaksDefinitions();

        List<string> ListExportedVpgSettingsFiles();

        string ReadTransmitterConfigXml();

        string ReadSupportedUpdates();

        /// <summary>
        /// Hands back a database accessor for the source site.
        /// </summary>
        IDbAccessor GetDatabaseAccessor();

        (Version version, string branch) GetZvmVersionInformation();

        VCenterConnectionSettings ReadVCenterConnectionSettings();

        bool IsLocalDb();

        Guid? GetSiteId();

        string GetBucketName();
    }
}
