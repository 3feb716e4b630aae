/*
 * Writes the default HTTP and HTTPS ports into the stored communication settings. Each kind of
 * database exception is mapped to its own exit code.
 */
using NLog;
using System;
using ObriRo.Helpers;
using ObriRo.Worker.Accessors;
using ObriRo.Worker.Exceptions;

namespace ObriRo.Worker.Managers
{
    public static class CommunicationSettingsManager
    {
        private const int DefaultHttpPort = 9080;
        private const int DefaultHttpsPort = 9669;

        public static ExitCode ResetCommunicationSettings()
        {
            // This is built outside the try, so a failure to build the connection string
            // propagates out of the method instead of becoming an exit code.
            DbAccessor dbAccessor = new DbAccessor(LinuxDatabaseHelper.GetConnectionString());

            bool isModified;

            try
            {
                isModified = dbAccessor.UpdateCommunicationSettings(DefaultHttpPort, DefaultHttpsPort);
            }
            catch (DatabaseConnectionException)
            {
                return ExitCode.FailedDbConnection;
            }
            catch (DatabaseUpdateException)
            {
                return ExitCode.FailedDbOperation;
            }
            catch (Exception)
            {
                return ExitCode.Failure;
            }

            if (isModified)
            {
                Console.WriteLine("ZvmCommunicationSettingsStorageObject table has been modified");
            }
            else
            {
                Console.WriteLine("ZvmCommunicationSettingsStorageObject table has not been modified");
            }

            // An unchanged table is not an error; both outcomes return Success.
            return ExitCode.Success;
        }
    }
}
