namespace ObriRo.UI.Dialogs.Service;

/// <summary>
/// The answer a dialog returns. No comes first, so a dialog closed without an answer means No.
/// </summary>
internal enum DialogResult
{
    No,
    Yes
}
