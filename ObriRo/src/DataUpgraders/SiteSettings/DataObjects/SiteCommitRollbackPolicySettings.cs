/*
 * Holds a site's failover move commit policy and its default commit and rollback timeouts, in
 * minutes, as public fields.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record SiteCommitRollbackPolicySettings
{
    public MoveNextAction   FailoverMoveCommitPolicy;
    public int              DefaultCommitTimeoutInMinutes;
    public int              DefaultRollbackTimeoutInMinutes;

    /// <summary>
    /// Builds a new instance on every read, but record equality compares field by field, so any two
    /// None results compare equal.
    /// </summary>
    public static SiteCommitRollbackPolicySettings None
    {
        get
        {
            return new SiteCommitRollbackPolicySettings
                   {
                       FailoverMoveCommitPolicy       = MoveNextAction.None,
                       DefaultCommitTimeoutInMinutes  = -1,
                       DefaultRollbackTimeoutInMinutes= -1,
                   };
        }
    }
}
