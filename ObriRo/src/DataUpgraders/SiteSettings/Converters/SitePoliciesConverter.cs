/*
 * Converts site policy settings into entries for the Policies section of the settings service.
 * ConvertToCommitOrRollbackPolicy resolves the commit-or-rollback choice first. Its result sets
 * the FailoverMoveCommitPolicy value and decides which single timeout entry, if any, follows the
 * eight fixed entries. Waits arrive in seconds, where -1 means not set, and leave as whole
 * minutes.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// Turns the source's separate commit and rollback waits into one FailoverMoveCommitPolicy,
    /// plus a timeout entry in minutes for the chosen action only.
    /// </summary>
    public class SitePoliciesConverter : ISettingsConverter<SitePoliciesSettings>
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(SitePoliciesSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            // Resolved before the list is built, because both the list's first entry and the
            // conditional tail below read this result.
            var commitRollbackPolicy = ConvertToCommitOrRollbackPolicy(settingsObj);
            // These eight entries are written on every call, whatever policy was chosen.
            // DefaultScriptExecutionTimeoutInSeconds is passed through as is, unlike the commit
            // and rollback waits, which are converted to minutes.
            var toRet = new List<SetSettingItemModel>
            {
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                                   SiteSettingsMapping.Policies.FailoverMoveCommitPolicy,
                                   commitRollbackPolicy.FailoverMoveCommitPolicy),
                                   
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.DefaultScriptExecutionTimeoutInSeconds,
                            settingsObj.DefaultScriptExecutionTimeoutInSeconds),
                            
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.ReplicationPauseTimeInMinutes,
                            settingsObj.ReplicationPauseTimeInMinutes),

                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.ReplicationOfToSelfEnabled,
                            settingsObj.ReplicationOfToSelfEnabled),
                            
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.KeepVmUuid,
                            settingsObj.KeepVmUuid),
                            
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.KeepInstanceUuid,
                            settingsObj.KeepInstanceUuid),
                            
                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.CopyVmTagsToRecoverVm,
                            settingsObj.CopyVmTagsToRecoverVm),

                SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                            SiteSettingsMapping.Policies.AllowSdrsForVras,
                            settingsObj.AllowSdrsForVras),
            };

            // With policy None, neither timeout entry is written.
            if (commitRollbackPolicy.FailoverMoveCommitPolicy == MoveNextAction.Commit)
            {
                // The value is the minute count already truncated, so a source commit wait of 150
                // seconds is written as 2.
                toRet.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName, 
                                 SiteSettingsMapping.Policies.DefaultCommitTimeoutInMinutes,
                                 commitRollbackPolicy.DefaultCommitTimeoutInMinutes));
                 
            }
            else if (commitRollbackPolicy.FailoverMoveCommitPolicy == MoveNextAction.Rollback)
            {
                // Reached only when the commit wait was -1 and the rollback wait was not. For
                // example, 600 seconds gives a rollback timeout entry of 10.
                toRet.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Policies.SectionName,
                                 SiteSettingsMapping.Policies.DefaultRollbackTimeoutInMinutes, commitRollbackPolicy.DefaultRollbackTimeoutInMinutes));
                  
            }
            s_logger.Info("Converted: " + toRet.ListAsString());
            return toRet;
        }

        /// <summary>
        /// Commit takes precedence. If both waits are set (not -1), the rollback wait is dropped.
        /// </summary>
        private static SiteCommitRollbackPolicySettings ConvertToCommitOrRollbackPolicy(SitePoliciesSettings settingsObj)
        {
            // Starting from None means that when both waits are -1 the object is returned without
            // any field set by this method.
            var res = SiteCommitRollbackPolicySettings.None;
            // Only -1 counts as unset. A wait of 0 still selects Commit, with a timeout of 0
            // minutes.
            if (settingsObj.DefaultCommitTimeoutInSeconds != -1)
            {
                res.FailoverMoveCommitPolicy = MoveNextAction.Commit;
                // Integer division truncates. 90 seconds becomes 1 minute, and anything under 60
                // seconds becomes 0.
                res.DefaultCommitTimeoutInMinutes = settingsObj.DefaultCommitTimeoutInSeconds / 60;
                s_logger.Debug($"Setting default commit policy to commit after {res.DefaultCommitTimeoutInMinutes} minutes");
            }
            else if (settingsObj.DefaultRollbackTimeoutInSeconds != -1)
            {
                res.FailoverMoveCommitPolicy = MoveNextAction.Rollback;
                // This is the same truncating division as the commit branch: 59 seconds gives 0
                // minutes and 3599 gives 59.
                res.DefaultRollbackTimeoutInMinutes = settingsObj.DefaultRollbackTimeoutInSeconds / 60;
                s_logger.Debug($"Setting default commit policy to rollback after {res.DefaultRollbackTimeoutInMinutes} minutes");
            }
            else
            {
                s_logger.Debug("Setting default commit policy to None");
            }
            // The caller reads FailoverMoveCommitPolicy and only the timeout that matches it, and
            // this method leaves the other timeout untouched.
            return res;
        }
    }
}
