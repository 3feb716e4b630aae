using System.Windows.Input;
using NLog;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

/// <summary>
/// Takes the new network settings for the Windows server, since the appliance takes over the
/// Windows server's current address. The values are parsed only when the migration builds its
/// network parameters.
/// </summary>
internal class WindowsCredentialsViewModel : ExecutingViewModel
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    private readonly MigrationContext m_context;

    public ICommand NextCommand { get; }

    public string NewIpAddress { get; set; }

    public string NewSubnetMask { get; set; }

    public string NewGateway { get; set; }

    /// <summary>
    /// Optional; left empty, the Windows server gets no DNS server.
    /// </summary>
    public string NewDnsServer { get; set; }

    public WindowsCredentialsViewModel(NavigationStore navigationStore, MigrationContext context) : base(navigationStore)
    {
        m_context = context;
        NextCommand = new RelayCommand(NextExecute, NextCanExecute);
    }

    private bool NextCanExecute(object parameter)
    {
        return !string.IsNullOrWhiteSpace(NewIpAddress) && !string.IsNullOrWhiteSpace(NewSubnetMask) &&
               !string.IsNullOrWhiteSpace(NewGateway);
    }

    private void NextExecute(object parameter)
    {
        // MigrationViewModel reads DnsServers[0] unless it is null, so no DNS means null, never an
        // empty array.
        m_context.NewZvmNetworkDetails = new NetworkDetails(NewIpAddress.Trim(), NewSubnetMask.Trim(), NewGateway.Trim(),
            string.IsNullOrWhiteSpace(NewDnsServer) ? null : new[] { NewDnsServer.Trim() });
        s_logger.Info($"New Windows network details: {m_context.NewZvmNetworkDetails}");
        m_navigationStore.Navigate(new SummaryViewModel(m_navigationStore, m_context));
    }
}
