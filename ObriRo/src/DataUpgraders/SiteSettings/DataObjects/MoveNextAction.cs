/*
 * The three possible next actions: roll back, commit, or take no action.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects
{
    public enum MoveNextAction
    {
        Rollback,
        Commit,
        None,
    }
}
