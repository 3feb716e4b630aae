using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for OfflineWarningView.xaml
    /// </summary>
    public partial class OfflineWarningView : UserControl
    {
        public OfflineWarningView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
