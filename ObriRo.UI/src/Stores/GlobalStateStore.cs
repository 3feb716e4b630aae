using System.ComponentModel;

namespace ObriRo.UI.Stores;

/// <summary>
/// State shared by the whole wizard rather than by one step.
/// </summary>
internal class GlobalStateStore
{
    private bool m_notInStartup;

    public event PropertyChangedEventHandler GlobalPropertyChanged;

    public bool NotInStartup
    {
        get => m_notInStartup;
        set
        {
            m_notInStartup = value;
            GlobalPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotInStartup)));
        }
    }
}
