using System.Windows;
using System.Windows.Controls;
using ObriRo.UI.ViewModels;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for LinuxCredentialsView.xaml
    /// </summary>
    public partial class LinuxCredentialsView : UserControl
    {
        public LinuxCredentialsView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }

        /// <summary>
        /// A changed host, username or key file makes the current connection stale, so it has to
        /// be made again before validating.
        /// </summary>
        private void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as LinuxCredentialsViewModel)?.InvalidateConnection();
        }

        /// <summary>
        /// PasswordBox does not bind its password, so it is copied to the credentials here.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LinuxCredentialsViewModel viewModel)
            {
                viewModel.Credentials.Password = ((PasswordBox)sender).Password;
                viewModel.InvalidateConnection();
            }
        }
    }
}
