/*
 * After migration, reads the version and branch back from the ZVM database through the remote
 * accessor and requires both to equal the values captured beforehand. Any exception, including one
 * from reading local storage properties, is logged and reported as a communication failure. A
 * mismatch logs both sets of values but returns only the generic mismatch message.
 */
using NLog;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Utilities;

namespace ObriRo.Validators;

public class PostMigrationDbValidator : IValidator
{
    #region Fields

    public const string ValidationFailedMessage =
        "Migration failed. Unable to establish communication with the database";

    public const string DataMismatchMessage =
        "Successful connection to the database, but some of the migrated data doesn't match the original";
        
    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    /// <summary>
    /// The version and branch captured earlier, which the migrated database must reproduce.
    /// </summary>
    private (Version version, string branch) m_expectedZvmVersionInfo;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region Ctor

    public PostMigrationDbValidator(IZenritoRemoteAccessor zenritoRemoteAccessor,
        IZvmLocalAccessor zvmLocalAccessor,
        (Version version, string branch) expectedZvmVersionInfo)
    {
        m_zvmLocalAccessor = zvmLocalAccessor;
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        m_expectedZvmVersionInfo = expectedZvmVersionInfo;
    }

    #endregion

    #region Public methods

    public ValidationResult Validate()
    {
        try
        {
            var isLocalDb = StoragePropertiesHelper.IsLocalDB(m_zvmLocalAccessor.ReadStoragePropertiesXml());

            // Passes true when the storage properties mark the database as external.
            var actualVersionInfo = m_zenritoRemoteAccessor.GetVersionInformationFromZvmDatabase(!isLocalDb);

            // Version.Equals compares every component, so 10.0 and 10.0.0 differ; branch names are
            // compared ordinally and case-sensitively, so "main" and "Main" differ.
            if (actualVersionInfo.version.Equals(m_expectedZvmVersionInfo.version) && 
                actualVersionInfo.branch.Equals(m_expectedZvmVersionInfo.branch))
            {
                s_logger.Info($"Post-migration database validation succeeded, version: {actualVersionInfo.version} , branch name: {actualVersionInfo.branch}");
                return new ValidationResult(true);
            }
            var valuesInfo = $"Original data: version({m_expectedZvmVersionInfo.version}), branch name({m_expectedZvmVersionInfo.branch}). " +
                             $"Migrated data:  version({actualVersionInfo.version}), branch name({actualVersionInfo.branch})";
            s_logger.Error("Successful connection to the database, but some of the migrated data doesn't match the original. " + valuesInfo);

            return new ValidationResult(false, DataMismatchMessage);
        }
        catch (Exception e)
        {
            s_logger.Error(e, ValidationFailedMessage);
            return new ValidationResult(false, ValidationFailedMessage);
        }
    }

    #endregion
}
