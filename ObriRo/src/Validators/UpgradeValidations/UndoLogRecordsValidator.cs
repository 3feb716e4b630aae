/*
 * Fails the upgrade checks while the database still holds undo log records. VerifyUndoLogEmpty
 * signals a non-empty log by throwing. Validate's catch turns both that exception and any database
 * error into the same clean-up-tasks failure message.
 */
using System;
using NLog;
using ObriRo.Accessors;

namespace ObriRo.Validators.UpgradeValidations
{
    public class UndoLogRecordsValidator : IValidator
    {
        private static NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
        private IDbAccessor m_dbAccessor;

        public UndoLogRecordsValidator(IDbAccessor dbAccessor)
        {
            m_dbAccessor = dbAccessor;
        }

        public ValidationResult Validate()
        {
            if (Tweaks.SkipUndoLogValidation)
            {
                s_logger.Info("Skip UndoLog validation");
                return new ValidationResult(true);
            }

            try
            {
                VerifyUndoLogEmpty();
                s_logger.Info("Validation Succeeded - VerifyUndoLogEmpty");
                return new ValidationResult(true);
            }
            catch (Exception ex)
            {
                // A positive count and a database error both end here with the same user message;
                // the exception logged with it tells them apart.
                s_logger.Error(ex, "Failed to Read UndoLog Records Count - see the logs for more details (make sure the database is running and accessible)");
                return new ValidationResult(false, Resources.UpgradeValidationMessages.CleanUpTasksUpgradeFailureMessage);
            }
        }

        private void VerifyUndoLogEmpty()
        {
            var undoLogRecordCount = m_dbAccessor.CountUndoLogRecords();
            // A count of zero, or any negative value, passes.
            if (undoLogRecordCount <= 0) return;

            s_logger.Error(Resources.UpgradeValidationMessages.CleanUpTasksUpgradeFailureMessage);

            throw new Exception(Resources.UpgradeValidationMessages.CleanUpTasksUpgradeFailureMessage);
        }
    }
}
