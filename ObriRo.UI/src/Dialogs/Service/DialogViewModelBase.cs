using System;

namespace ObriRo.UI.Dialogs.Service;

/// <summary>
/// Base for dialog view models: it keeps the chosen result and asks the dialog window to close.
/// </summary>
internal abstract class DialogViewModelBase<T>
{
    public T Result { get; private set; }

    public event Action CloseRequested;

    protected void CloseDialogWithResult(T result)
    {
        Result = result;
        CloseRequested?.Invoke();
    }
}
