/*
 * Offers Yes and No commands that store their answer and ask the window to close;
 * DialogService.OpenDialog then returns that result, and a window closed any other way leaves No.
 */
using System.Windows.Input;
using ObriRo.UI.Commands;
using ObriRo.UI.Dialogs.Service;

namespace ObriRo.UI.Dialogs.CancelDialog;

/// <summary>
/// Asks the user to confirm leaving the wizard.
/// </summary>
internal class CancelDialogViewModel : DialogViewModelBase<DialogResult>
{
    public string Message => "Are you sure you want to cancel?";

    public ICommand YesCommand { get; }

    public ICommand NoCommand { get; }

    public CancelDialogViewModel()
    {
        YesCommand = new RelayCommand(_ => CloseDialogWithResult(DialogResult.Yes));
        NoCommand = new RelayCommand(_ => CloseDialogWithResult(DialogResult.No));
    }
}
