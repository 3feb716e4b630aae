using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for MigrationView.xaml
    /// </summary>
    public partial class MigrationView : UserControl
    {
        public MigrationView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
