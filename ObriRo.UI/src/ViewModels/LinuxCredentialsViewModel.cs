/*
 * Collects SSH credentials for the Linux target, opens a connection, runs the target's initial
 * validations over it, and picks the next wizard step. The Busy flag is set while either long
 * operation runs, and every CanExecute checks it, so commands are disabled meanwhile.
 * ConnectSshExecute stores a connection only when Connect succeeds. ValidateZenritoCanExecute
 * needs that stored connection, which orders the two steps: connect first, then validate. A
 * passing validation hands the connection and credentials to the shared MigrationContext before
 * navigating; a failure is shown through OperationResult with a title.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriRo.Accessors;
using ObriRo.Helpers;
using ObriRo.Managers;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels
{
    class LinuxCredentialsViewModel : ExecutingViewModel
    {
        private readonly static Logger s_logger = LogManager.GetCurrentClassLogger();
        private SshConnection m_sshConnection;
        private MigrationContext m_context;
        /// <summary>
        /// Bound by the view to show status; null clears it, and the steps reset it to
        /// OperationSuccess at the start of each attempt so an earlier error stops showing.
        /// </summary>
        private OperationResult m_operationResult;

        public OperationResult OperationResult
        {
            get { return m_operationResult; }
            set { m_operationResult = value; OnPropertyChanged(nameof(OperationResult)); }
        }

        public string ViewTitle
        {
            // Computed on every read from the current platform type, so it never raises change
            // notification of its own.
            get { return $"Target {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} Credentials"; }
        }

        public ICommand ConnectSshCommand { get; }
        public ICommand ValidateZenritoCommand { get; }
        public ICommand UploadPrivateKey { get; }
        public SshCredentials Credentials { get; private set; }

        /// <summary>
        /// Key-file login is used only for AWS when the tweak does not force password login; every
        /// other platform uses a password, and IsPassword is always the opposite.
        /// </summary>
        public bool IsPemKey => MigrationSettings.HypervisorPlatformType == PlatformType.AWS && !Tweaks.AwsSshConnectWithPassword;
        public bool IsPassword => !IsPemKey;
        public string PemFileLocation { get; set; }

        public LinuxCredentialsViewModel(NavigationStore navigationStore, MigrationContext context) : base(navigationStore)
        {
            Credentials = new SshCredentials();
            // Only pre-filled; the user can still change it before connecting.
            Credentials.Username = "zadmin";
            ConnectSshCommand = new RelayCommand(ConnectSshExecute, ConnectSshCanExecute);
            ValidateZenritoCommand = new RelayCommand(ValidateZenritoExecute, ValidateZenritoCanExecute);
            UploadPrivateKey = new RelayCommand(UploadPrivateKeyExecute, UploadPrivateKeyCanExecute);
            m_context = context;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the secret check means a password in password
        /// mode or a key file path in key mode. Host and username must also be non-empty, and
        /// nothing may be running.
        /// </summary>
        private bool ConnectSshCanExecute(object parameter)
        {
            return Credentials != null && !string.IsNullOrEmpty(Credentials.Host) && !string.IsNullOrEmpty(Credentials.Username) &&
                (IsPassword && !string.IsNullOrEmpty(Credentials.Password) || IsPemKey && !string.IsNullOrEmpty(Credentials.PemFileLocation)) 
                && !Busy;
        }

        private async void ConnectSshExecute(object parameter)
        {
            s_logger.Info($"Trying to connect to SSH with credentials: {Credentials}");
            // Raises change notification and clears any previous message before the attempt; Busy
            // then disables the commands until the task ends.
            OperationResult = OperationResult.OperationSuccess;
            Busy = true;
            await Task.Factory.StartNew(() =>
            {
                SshConnection connection = null;
                try
                {
                    if (IsPemKey)
                    {
                        s_logger.Info("Connection to SSH with Pem file");
                        connection = new SshConnection(Credentials.Host, new SshPrivateKeyCredentials(Credentials.Username, Credentials.PemFileLocation));
                    }
                    else
                    {
                        s_logger.Info("Connection to SSH with user and password");
                        connection = new SshConnection(Credentials.Host, new SshPasswordCredentials(Credentials.Username, Credentials.Password));
                    }
                    connection.Connect();
                    // Stored only after Connect returns, so a failed attempt never enables
                    // validation through this assignment. A connection made before is closed.
                    m_sshConnection?.Dispose();
                    m_sshConnection = connection;
                    OperationResult = new OperationResult(true, $"Established connection to the {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)}");
                    s_logger.Info($"Successfully connected to host {Credentials.Host}");
                }
                catch (Exception ex)
                {
                    // The exception detail goes only to the log; the user sees a fixed hint and
                    // title naming the target product.
                    OperationResult = new OperationResult(false,
                        $"check that the credentials and IP address are correct and SSH is enabled on the {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)}");
                    OperationResult.Title = $"Unable to reach {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)}";
                    // Title is set after the setter has already raised the notification, so it is
                    // raised again for the view to pick up the title.
                    OnPropertyChanged(nameof(OperationResult));
                    s_logger.Error(ex, "Failed to connect SSH");
                    // Frees the connection that failed; an earlier stored connection is left in
                    // place.
                    connection?.Dispose();
                }
            });
            Busy = false;
        }

        /// <summary>
        /// Disposing and clearing the field makes ValidateZenritoCanExecute return false until a
        /// new connection succeeds; setting OperationResult to null clears the displayed status.
        /// </summary>
        public void InvalidateConnection()
        {
            if (m_sshConnection != null)
            {
                m_sshConnection.Dispose();
                m_sshConnection = null;
            }

            OperationResult = null;
        }

        private bool UploadPrivateKeyCanExecute(object parameter)
        {
            s_logger.Info("UploadPrivateKeyCanExecute can execute");
            return !Busy;
        }

        private void UploadPrivateKeyExecute(object parameter)
        {
            s_logger.Info("Uploading private key file");
            var fileDialog = new OpenFileDialog
            {
                Filter = "PEM files (*.pem)|*.pem|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };

            // ShowDialog returns a nullable bool, so it is compared with true; both Cancel and
            // closing the dialog leave the earlier key path unchanged.
            if (fileDialog.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(fileDialog.FileName))
                {
                    // The full path goes into Credentials for connecting, while PemFileLocation
                    // holds only the file name for display. Because PemFileLocation is an
                    // auto-property, its change is raised by hand.
                    Credentials.PemFileLocation = fileDialog.FileName;
                    PemFileLocation = Path.GetFileName(Credentials.PemFileLocation);
                    OnPropertyChanged(nameof(PemFileLocation));
                }
            }
        }

        private bool ValidateZenritoCanExecute(object parameter)
        {
            return m_sshConnection != null && !Busy;
        }

        private async void ValidateZenritoExecute(object parameter)
        {
            s_logger.Info("Running ZENRITO vaidations");
            OperationResult = OperationResult.OperationSuccess;
            Busy = true;
            // Busy stays set when validation passes, because the view model navigates away; it is
            // cleared only on the failure branch.
            OperationResult operationResult = await RunZenritoInitialValidations();
            if (operationResult.Success)
            {
                // On success the context takes over the live connection and the credentials for
                // the later steps.
                m_context.ZenritoSshConnection = m_sshConnection;
                m_context.ZenritoSshCredentials = Credentials;
                // Checks run in order. Azure with a service version equal to Z10U3 (revision
                // ignored) goes to the offline warning, even when network migration is skipped.
                // AWS, ESXi, or a skipped network migration go to the summary. Anything else, such
                // as vCenter without the skip, goes on to Windows credentials.
                if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure &&
                    VersionComparer.CompareVersionIgnoreRevision(MigrationSettings.LinuxZvmServiceVersion, ZvmVersion.Z10U3) == 0)
                {
                    m_navigationStore.Navigate(new OfflineWarningViewModel(m_navigationStore, m_context));
                }
                else if (MigrationSettings.HypervisorPlatformType == PlatformType.AWS || MigrationSettings.HypervisorPlatformType == PlatformType.ESXi || Tweaks.SkipNetworkMigration)
                {
                    m_navigationStore.Navigate(new SummaryViewModel(m_navigationStore, m_context));
                }
                else
                {
                    m_navigationStore.Navigate(new WindowsCredentialsViewModel(m_navigationStore, m_context));
                }
            }
            else
            {
                OperationResult = operationResult;
                // The result returned by the task gets a title here, and the property is raised
                // again so the view shows the title.
                OperationResult.Title = $"{UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} validation failed";
                OnPropertyChanged(nameof(OperationResult));
                Busy = false;
            }
        }

        private async Task<OperationResult> RunZenritoInitialValidations()
        {
            return await Task.Factory.StartNew(() =>
            {
                OperationResult result;
                // The manager is built before the try, so only exceptions from Validate become a
                // failed result here; it uses whatever connection is stored when the task starts.
                ZenritoInitialValidationManager zenritoValidationManager = new ZenritoInitialValidationManager(m_sshConnection);
                try
                {
                    result = new OperationResult(zenritoValidationManager.Validate(out string message), message);
                    s_logger.Info("ZENRITO validations completed successfully.");
                }
                catch (Exception ex)
                {
                    result = new OperationResult(false, ex.Message);
                    s_logger.Error(ex, "ZENRITO validations failed");
                }

                return result;
            });
        }
    }
}
