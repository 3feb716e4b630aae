/*
 * Requires every disk that holds the external database to have at least twice the database size
 * free. The local-database case and the skip tweak pass at once. A failure reading the size or the
 * disk metrics returns the connectivity message, while errors from reading storage properties or
 * the database name propagate to the caller.
 */
using NLog;
using ObriRo.Accessors;
using ObriRo.Utilities;

namespace ObriRo.Validators;

public class ExternalDatabaseFreeSpaceValidator : IValidator
{
    #region Fields

    private const string c_notEnoughSpaceOnDisk =
        "Validation Failed - to support migration, All disks mounted to the External DB must have at least {0} GB available, but disk {1} only has {2} GB available";

    private const string c_metricsConnectivityError =
        "Validation Failed - Unable to retrieve relevant metrics from the External DB";

    private readonly IDbAccessor m_dbAccessor;
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    private static readonly ILogger s_logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region Ctor

    public ExternalDatabaseFreeSpaceValidator(IDbAccessor dbAccessor, IZvmLocalAccessor zvmLocalAccessor)
    {
        m_dbAccessor = dbAccessor;
        m_zvmLocalAccessor = zvmLocalAccessor;
    }

    #endregion

    #region Public methods

    public ValidationResult Validate()
    {
        s_logger.Info("Validating external database space requirement");

        if(Tweaks.SkipExternalDatabaseSpaceValidation)
        {
            s_logger.Info("Skipping external database free space validation");
            return new ValidationResult(true);
        }

        var storageProperties = m_zvmLocalAccessor.ReadStoragePropertiesXml();
        if (StoragePropertiesHelper.IsLocalDB(storageProperties))
        {
            //Validation only applicable to external DB
            return new ValidationResult(true);
        }

        var databaseName = StoragePropertiesHelper.GetDatabaseName(storageProperties);
            
        int databaseSizeInMB;
        // Each entry pairs a disk name with that disk's free space in MB.
        List<(string, long)> nameAndFreeSpacesInMB;
        try
        {
            databaseSizeInMB = m_dbAccessor.GetDatabaseSizeInMB(databaseName);
            nameAndFreeSpacesInMB = m_dbAccessor.GetAvailableSpaceOnDisksInMB(databaseName);
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Unable to retrieve database storage metrics");
            return new ValidationResult(false, c_metricsConnectivityError);
        }
            
        // Sizes are shown in GB by dividing MB by 1000, not 1024.
        s_logger.Info($"External database size: {databaseSizeInMB / 1000f} GB. Number of mounted disks is {nameAndFreeSpacesInMB.Count}");
        // An empty disk list passes, and the first disk that lacks space ends the loop.
        foreach (var (diskName, freeSpaceInMegaBytes) in nameAndFreeSpacesInMB)
        {
            s_logger.Info($"Free space on disk {diskName} is {freeSpaceInMegaBytes / 1000f} GB");
            // Example: a 5000 MB database needs 10000 MB on each disk, so a disk with 9000 MB
            // fails and the message reports 10 GB needed and 9 GB available.
            if (freeSpaceInMegaBytes < databaseSizeInMB*2)
            {
                string errorStr = String.Format(c_notEnoughSpaceOnDisk,
                    databaseSizeInMB * 2 / 1000f,
                    diskName,
                    ((float)freeSpaceInMegaBytes/1000));

                s_logger.Info(errorStr);
                return new ValidationResult(false, errorStr);
            }
        }

        s_logger.Info("External database space requirement validation passed successfully");
        return new ValidationResult(true);   
    }

    #endregion
}
