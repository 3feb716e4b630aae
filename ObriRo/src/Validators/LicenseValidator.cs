/*
 * Reads the license from the ZVM database, rejects VM-limit licenses that have no enabled
 * features, and decides whether the VRA upgrade runs. Analytics base parameters are set before the
 * license is read, and the license hash and version event are sent only when a key exists. A
 * missing key is accepted whether or not the license is of cloud type. Database connection errors
 * get their own message without logging, and any other exception is logged as a failure to get the
 * license.
 */
using NLog;
using ObriRo.Accessors;
using ObriRo.Analytics;
using ObriRo.Exceptions;

namespace ObriRo.Validators;

public class LicenseValidator : IValidator
{
    #region Fields

    public const string UnsupportedLicenseMessage = "ZVR (Ixdavan Virtual Replication) license is no longer supported. To continue with the migration contact support to obtain ECE license";
    public const string ValidationFailedMessage = "Failed to get the license";
    public const string UnableDbCommunicationMessage = "Unable to establish communication with the database";
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    private readonly ILicenseDecoder m_licenseDecoder;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region Ctor

    public LicenseValidator(ObriRo.Accessors.IZvmLocalAccessor zvmLocalAccessor,
        ILicenseDecoder licenseDecoder)
    {
        m_zvmLocalAccessor = zvmLocalAccessor;
        m_licenseDecoder = licenseDecoder;
    }

    #endregion

    #region Public methods

    public ValidationResult Validate()
    {
        try
        {
            var databaseAccessor = m_zvmLocalAccessor.GetDatabaseAccessor();
            // Site ID and database kind are set before the license hash and the version event
            // below.
            AnalyticsSender.SetBaseParameters(databaseAccessor.GetSiteId(), m_zvmLocalAccessor.IsLocalDb());

            var licenseKey = databaseAccessor.GetLicenseKey();
            var isCloudLicense = databaseAccessor.IsCloudLicenseType();
            if (licenseKey != null)
            {
                AnalyticsSender.SetLicenseHash(licenseKey);
                SendVersionValidationAnalyticsEvent();

                var licenseData = m_licenseDecoder.DecodeLicense(licenseKey);
                s_logger.Info($"ZVM license: LicenseType - {licenseData.Type}, LicenseFeatures - {licenseData.EnabledFeatures}");
                // Only this combination is rejected: a VM-limit license with any feature bit set
                // passes, and so does any other type with zero features.
                if (licenseData.Type == LicenseType.VmLimit && licenseData.EnabledFeatures == 0)
                {
                    return new ValidationResult(false, UnsupportedLicenseMessage);
                }
            }
            else if (isCloudLicense)
            {
                s_logger.Info("ZVM license: LicenseType - Cloud");
            }
            
            // Reached only on the passing path, so a rejected license leaves UpgradeVra unchanged;
            // it becomes true only when the tweak is on, a key or cloud license exists, and the
            // platform is vCenter.
            MigrationSettings.UpgradeVra = Tweaks.UpgradeVra && ((licenseKey != null) || isCloudLicense) && (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter);
            s_logger.Info("License validation succeeded");
            return new ValidationResult(true);
        }
        catch(DatabaseConnectionException)
        {
            return new ValidationResult(false,UnableDbCommunicationMessage);
        }
        catch (Exception e)
        {
            s_logger.Error(e, ValidationFailedMessage);
            return new ValidationResult(false, ValidationFailedMessage);
        }
    }

    /// <summary>
    /// Errors here are logged and swallowed, so an analytics failure never fails license
    /// validation; a null version sends nothing.
    /// </summary>
    private void SendVersionValidationAnalyticsEvent()
    {
        try
        {
            var zvmVersion = m_zvmLocalAccessor.GetZvmVersionInformation().version;
            if(zvmVersion != null)
            {
                AnalyticsSender.SendZvmVersionValidationSucceededEvent(zvmVersion.ToString());
            }
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to send ZvmVersionValidationSucceededEvent to analytics");
        }
    }

    #endregion
}
