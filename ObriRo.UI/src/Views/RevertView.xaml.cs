using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for RevertView.xaml
    /// </summary>
    public partial class RevertView : UserControl
    {
        public RevertView()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
