/*
 * Holds site-wide default timeouts, a replication pause and VM copy switches; commit and rollback
 * timeouts here are seconds, unlike SiteCommitRollbackPolicySettings.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record SitePoliciesSettings
{
    public int  DefaultCommitTimeoutInSeconds;
    public int  DefaultRollbackTimeoutInSeconds;
    public int  DefaultScriptExecutionTimeoutInSeconds;
    public uint ReplicationPauseTimeInMinutes;
    public bool ReplicationOfToSelfEnabled;
    public bool KeepVmUuid;
    public bool KeepInstanceUuid;
    public bool CopyVmTagsToRecoverVm;
    public bool AllowSdrsForVras;
}
