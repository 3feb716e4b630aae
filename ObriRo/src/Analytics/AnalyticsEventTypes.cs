namespace ObriRo.Analytics
{
    /// <summary>
    /// Event types to be recorded that indicate usage.
    /// </summary>
    public static class AnalyticsEventTypes
    {
        /// <summary>
        /// Indicate tool initiated migration
        /// </summary>
        public const string MIGRATION_STARTED = "MigrationStarted";

        /// <summary>
        /// Indicate tool completed migration successfully - all parts completed.
        /// </summary>
        public const string MIGRATION_SUCCEEDED = "MigrationSucceeded";

        /// <summary>
        /// Indicate tool completed migration successfully - main migration part
        /// succeeded but there's at least one post-migration stage that haven't
        /// been completed successfully, see revert result.
        /// </summary>
        public const string MIGRATION_PARTIALLY_SUCCEEDED = "MigrationPartiallySucceeded";

        /// <summary>
        /// Indicate tool failed to complete migration
        /// </summary>
        public const string MIGRATION_FAILED = "MigrationFailed";

        /// <summary>
        /// Indicate the user aborted the migration during migration operation.
        /// </summary>
        public const string MIGRATION_ABORTED_BY_USER = "MigrationAbortedByUser";

        /// <summary>
        /// Indicate migration validation failed
        /// (following failure of Validate() and TryContinueMigrationAfterValidationFailure()).
        /// </summary>
        public const string MIGRATION_VALIDATION_FAILED = "MigrationValidationFailed";

        /// <summary>
        /// Indicate the ZVM site version was validated as compatible.
        /// </summary>
        public const string ZVM_VERSION_VALIDATION_SUCCEEDED = "ZvmVersionValidationSucceeded";

        /// <summary>
        /// Indicate the process has started.
        /// </summary>
        public const string TOOL_OPENED = "ToolOpened";

        /// <summary>
        /// Indicate tool initiated revert operation
        /// </summary>
        public const string ROLLBACK_STARTED = "RollbackStarted";

        /// <summary>
        /// Indicate tool completed revert successfully - all parts completed.
        /// </summary>
        public const string ROLLBACK_SUCCEEDED = "RollbackSucceeded";

        /// <summary>
        /// Indicate tool failed to complete revert.
        /// </summary>
        public const string ROLLBACK_FAILED = "RollbackFailed";
    }
}
