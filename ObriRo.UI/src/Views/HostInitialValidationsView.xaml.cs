/*
 * Code-behind for the host validations screen that only loads its XAML layout and holds no logic
 * of its own.
 */
using System.Windows.Controls;

namespace ObriRo.UI.Views
{
    /// <summary>
    /// Interaction logic for HostInitialValidationsView.xaml
    /// </summary>
    public partial class HostInitialValidationsView : UserControl
    {
        public HostInitialValidationsView()
        {
            InitializeComponent();
        }
    }
}
