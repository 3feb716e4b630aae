/*
 * Carries the title, message, buttons and optional disclaimer of a final result screen for
 * binding.
 */
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal class ResultViewModel : ViewModelBase
{
    public bool Success {get; set; }

    public string Title { get; set; }
    
    public string Message { get; set; }

    public ButtonControl PrimaryButton { get; set; }

    public ButtonControl? SecondaryButton { get; set; }
    public bool ShowZvmUninstallDisclaimer { get; }

    public string ZvmUninstallDisclaimer { get; }

    public ResultViewModel(
        NavigationStore navigationStore,
        bool success,
        string title,
        string message,
        ButtonControl primaryButton, 
        string uninstallDisclaimer = "",
        ButtonControl? secondaryButton = null) : base(navigationStore)
    {
        Success = success;
        Title = title;
        Message = message;
        PrimaryButton = primaryButton;
        SecondaryButton = secondaryButton;
        // The disclaimer shows only for a successful result with non-empty text. For example, a
        // failed AWS run keeps the AMI text in ZvmUninstallDisclaimer but hides it.
        ShowZvmUninstallDisclaimer = !string.IsNullOrEmpty(uninstallDisclaimer) && success;
        ZvmUninstallDisclaimer = uninstallDisclaimer;
    }
}
