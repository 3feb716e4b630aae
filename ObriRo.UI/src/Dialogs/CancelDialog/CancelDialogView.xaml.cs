using System.Windows.Controls;

namespace ObriRo.UI.Dialogs.CancelDialog;

/// <summary>
/// Interaction logic for CancelDialogView.xaml
/// </summary>
public partial class CancelDialogView : UserControl
{
    public CancelDialogView()
    {
        InitializeComponent();
    }
}
