using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for WindowsCredentialsView.xaml
    /// </summary>
    public partial class WindowsCredentialsView : UserControl
    {
        public WindowsCredentialsView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
