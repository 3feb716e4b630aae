/*
 * Checks through WindowsServiceHelper that three local Windows services are running. It fails with
 * the message for the first stopped one, in the order ZVM, VBA, Online Services Connector.
 */
using NLog;
using System.ServiceProcess;
using ObriRo.Helpers;

namespace ObriRo.Validators
{
    public class ZvmServicesRunningValidator : IValidator
    {
        const string c_zvmServiceName = "IxdavanZvm";
        const string c_vbaServiceName = "IxdavanVba";
        const string c_IxdavanOnlineServicesConnectorServiceName = "IxdavanOnlineServicesConnector";
        const string c_zvmServiceIsNotRunningErrorMessage = "The 'Ixdavan Virtual Manager' service is not running";
        const string c_vbaServiceIsNotRunningErrorMessage = "The 'Ixdavan Virtual Backup Appliance' service is not running";
        const string c_ixdavanOnlineServicesConnectorServiceIsNotRunningErrorMessage = "The 'Ixdavan Online Services Connector' service is not running";
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public ValidationResult Validate()
        {
            // The flags start false, so a service whose check never ran counts as not running.
            bool zvmServiceRunning = false;
            bool vbaServiceRunning = false;
            bool IxdavanOnlineServicesConnectorServiceRunning = false;
            // If one check throws, the later checks are skipped and their flags stay false. For
            // example, an exception on the VBA check leaves the ZVM flag true and reports VBA as
            // not running.
            try
            {
                zvmServiceRunning = WindowsServiceHelper.IsServiceRunning(c_zvmServiceName);
                vbaServiceRunning = WindowsServiceHelper.IsServiceRunning(c_vbaServiceName);
                IxdavanOnlineServicesConnectorServiceRunning = WindowsServiceHelper.IsServiceRunning(c_IxdavanOnlineServicesConnectorServiceName);
            }
            catch (System.Exception ex)
            {
                // The exception is only logged; the user sees the not-running message, not the
                // exception text.
                s_logger.Error(ex);
            }

            // Each call reports only one failure, even when several services are down.
            if (!zvmServiceRunning)
            {
                s_logger.Info(c_zvmServiceIsNotRunningErrorMessage);
                return new ValidationResult(false, c_zvmServiceIsNotRunningErrorMessage);
            }
            if (!vbaServiceRunning)
            {
                s_logger.Info(c_vbaServiceIsNotRunningErrorMessage);
                return new ValidationResult(false, c_vbaServiceIsNotRunningErrorMessage);
            }
            if (!IxdavanOnlineServicesConnectorServiceRunning)
            {
                s_logger.Info(c_ixdavanOnlineServicesConnectorServiceIsNotRunningErrorMessage);
                return new ValidationResult(false, c_ixdavanOnlineServicesConnectorServiceIsNotRunningErrorMessage);
            }

            s_logger.Info("Validation passed");
            return new ValidationResult(true);
        }
    }
}
