/*
 * Checks that the volume holding the application's base directory has enough free space, with a
 * larger requirement when the ZVM uses a local database. Only the free-space query is guarded: an
 * exception there gives the fixed error, while errors from reading storage properties propagate.
 */
using NLog;
using ObriRo.Accessors;
using ObriRo.Utilities;

namespace ObriRo.Validators;

public class FreeDiskSpaceValidator : IValidator
{
    #region Fields

    public const string ValidationExceptionErrorMessage = @"Unable to determine free disk space";
    public const string ValidationFailedErrorMessage = @"Not enough free disk space, only {1} MB available of the {0} MB required.";
    /// <summary>
    /// Equals 12288 MB.
    /// </summary>
    public const int RequiredDiskSpaceForInternalDatabaseMigration = 3 * 4 * 1024;//4GB for the VMDK files, 8GB for the database backup
    /// <summary>
    /// Equals 2048 MB.
    /// </summary>
    public const int RequiredDiskSpaceForExternalDatabaseMigration = 2 * 1024;//2GB for the VMDK files
    private ObriRo.Accessors.IZvmLocalAccessor m_zvmLocalAccessor;
    private ObriRo.Accessors.IFreeDiskSpaceChecker m_freeDiskSpaceChecker;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    #endregion

    #region Ctor

    public FreeDiskSpaceValidator(
        ObriRo.Accessors.IZvmLocalAccessor  zvmLocalAccessor,
        ObriRo.Accessors.IFreeDiskSpaceChecker freeDiskSpaceChecker)
    {
        m_zvmLocalAccessor     = zvmLocalAccessor;
        m_freeDiskSpaceChecker = freeDiskSpaceChecker;
    }

    #endregion

    #region Public methods
        
    public ValidationResult Validate()
    {
        // Space is measured where the application is installed, not in the current working
        // directory.
        string executableDir = AppContext.BaseDirectory;
        long freeDiskSpacInMB;
        try
        {
            freeDiskSpacInMB = this.m_freeDiskSpaceChecker.GetFreeSpaceInMB(executableDir);
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Unable to determine free disk space, executable directory: " + executableDir);
            return new ValidationResult(false, ValidationExceptionErrorMessage);
        }

        var isLocalDb = StoragePropertiesHelper.IsLocalDB(m_zvmLocalAccessor.ReadStoragePropertiesXml());
        var requiredDiskSpaceInMb = isLocalDb
            ? RequiredDiskSpaceForInternalDatabaseMigration
            : RequiredDiskSpaceForExternalDatabaseMigration;

        // Free space exactly equal to the requirement passes; for example, 2048 MB free meets the
        // external-database requirement.
        if (freeDiskSpacInMB >= requiredDiskSpaceInMb)
        {
            s_logger.Info($"Disk space validation succeeded, free disk space: {freeDiskSpacInMB} MB,executable directory: {executableDir}");
            return new ValidationResult(true);
        }

        // The format puts the free value in {1} and the required value in {0}, so 2000 MB free
        // with a local database reads "only 2000 MB available of the 12288 MB required".
        string errorMessage = string.Format(FreeDiskSpaceValidator.ValidationFailedErrorMessage, requiredDiskSpaceInMb, freeDiskSpacInMB);
        s_logger.Error(errorMessage);
        return new ValidationResult(false, errorMessage);
    }
    #endregion
}
