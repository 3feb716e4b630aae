using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for MigrationFailedView.xaml
    /// </summary>
    public partial class MigrationFailedView : UserControl
    {
        public MigrationFailedView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
