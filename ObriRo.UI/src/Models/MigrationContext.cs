using ObriRo.Accessors;

namespace ObriRo.UI.Models;

/// <summary>
/// What the wizard's steps collect and pass forward to the migration.
/// </summary>
internal class MigrationContext
{
    /// <summary>
    /// The Windows ZVM's current network settings, read by the host validations.
    /// </summary>
    public NetworkDetails ZvmNetworkDetails { get; set; }

    /// <summary>
    /// The new network settings for the Windows server, whose address the appliance takes over.
    /// </summary>
    public NetworkDetails NewZvmNetworkDetails { get; set; }

    public SshConnection ZenritoSshConnection { get; set; }

    public SshCredentials ZenritoSshCredentials { get; set; }
}
