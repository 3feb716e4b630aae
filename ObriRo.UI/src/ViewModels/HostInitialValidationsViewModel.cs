/*
 * Runs the host-side checks when this step is entered, then moves the wizard on according to the
 * outcome. OnEnter starts Validate, which awaits RunHostInitialValidations. That method runs the
 * validation manager as a task and turns its boolean and message, or any exception, into an
 * OperationResult; on success it also copies the ZVM network details into the shared
 * MigrationContext. A pass moves to the Linux credentials step with that context, and a failure
 * shows a result screen with Retry and Cancel.
 */
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriRo.Managers;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels
{
    class HostInitialValidationsViewModel : ViewModelBase
    {
        /// <summary>
        /// Created empty for each instance and filled only by SetZvmNetworkDetails; this is the
        /// context passed on to the Linux credentials step.
        /// </summary>
        private MigrationContext m_context;
        private readonly static Logger s_logger = LogManager.GetCurrentClassLogger();

        public HostInitialValidationsViewModel(NavigationStore navigationStore)
               : base(navigationStore)
        {
            m_context = new();
        }

        public override void OnEnter()
        {
            Validate(null);
        }

        /// <summary>
        /// async void, so nothing observes its exceptions; RunHostInitialValidations therefore
        /// catches everything and reports it as a failed OperationResult instead.
        /// </summary>
        private async void Validate(object parameter)
        {
            s_logger.Info("Running host initial validations");
            OperationResult operationResult = await RunHostInitialValidations();
            if (operationResult.Success)
            {
                s_logger.Info("Host initial validations completed successfully");
                m_navigationStore.Navigate(new LinuxCredentialsViewModel(m_navigationStore, m_context));
            }
            else
            {
                ButtonControl retryButtonControl = new ButtonControl(new RelayCommand((obj) =>
                {
                    // Retry does not rerun in place: it navigates to a new instance with a new,
                    // empty context, and entering that instance calls OnEnter, which starts
                    // validation again.
                    m_navigationStore.Navigate(new HostInitialValidationsViewModel(m_navigationStore));
                }), "Retry");
                ButtonControl cancelButtonControl = new ButtonControl(CancelCommand, "Cancel");
                ResultViewModel resultViewModel = new ResultViewModel(m_navigationStore, false, "Validation Failed",
                    operationResult.Message, primaryButton: retryButtonControl, uninstallDisclaimer: string.Empty,
                        secondaryButton: cancelButtonControl);
                m_navigationStore.Navigate(resultViewModel);
            }
        }

        private async Task<OperationResult> RunHostInitialValidations()
        {
            return await Task.Factory.StartNew(() =>
            {
                OperationResult result;
                HostInitialValidationManager validationManager = new();
                try
                {
                    result = new OperationResult(validationManager.Validate(out string message), message);

                    // Network details are read only after a passing validation, so a failed or
                    // throwing run leaves the context without them.
                    if (result.Success)
                    {
                        SetZvmNetworkDetails(validationManager);
                    }
                }
                catch (Exception ex)
                {
                    result = new OperationResult(false, ex.Message);
                    s_logger.Error(ex, "Host initial validations failed with exception");
                }

                return result;
            });
        }

        private void SetZvmNetworkDetails(HostInitialValidationManager hostValidationManager)
        {
            // The gateway may be null and is passed on as null. Null DNS entries are filtered out
            // before conversion, so three servers with one null entry give a two-element array.
            m_context.ZvmNetworkDetails = new NetworkDetails(hostValidationManager.IpAddressAssociatedWithZvm.ToString(),
                hostValidationManager.SubnetMaskAssociatedWithZvm.ToString(), hostValidationManager.GatewayAssociatedWithZvm?.ToString(),
                hostValidationManager.DnsServersAssociatedWithZvm.Where(ip => ip != null).Select(ip => ip.ToString()).ToArray());
        }
    }
}
