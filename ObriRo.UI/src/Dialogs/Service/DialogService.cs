using System.Windows;

namespace ObriRo.UI.Dialogs.Service;

/// <summary>
/// Shows a dialog view model in a modal window over the main window and returns its result.
/// </summary>
internal static class DialogService
{
    public static T OpenDialog<T>(DialogViewModelBase<T> viewModel)
    {
        var dialogWindow = new DialogWindow
        {
            DataContext = viewModel,
            Owner = Application.Current.MainWindow
        };
        viewModel.CloseRequested += dialogWindow.Close;
        dialogWindow.ShowDialog();
        viewModel.CloseRequested -= dialogWindow.Close;
        return viewModel.Result;
    }
}
