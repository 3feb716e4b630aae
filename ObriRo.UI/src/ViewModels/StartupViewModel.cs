/*
 * Drives the first screen. OnEnter detects the hosting platform on a background task, stores it in
 * MigrationSettings.HypervisorPlatformType and sends a ToolOpened analytics event. It then sets
 * the readme link and window title for that platform. Next stays disabled until the readme command
 * has run; Next then marks the global state as past startup and opens the host validation view.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriRo.Analytics;
using ObriRo.Helpers;
using ObriRo.UI.Commands;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal class StartupViewModel : ExecutingViewModel
{
    private string m_readmeLink = string.Empty;
    /// <summary>
    /// Shows the common title until detection finishes.
    /// </summary>
    private string m_viewTitle = c_commonViewTitle;
    private const string c_commonViewTitle = "Migration Utility";
    private GlobalStateStore m_globalStateStore;
    private bool m_readMeClicked = false;
    public ICommand NextPageCommand { get; }
    public ICommand ReadMeCommand { get; set; }

    public string ReadmeLink
    {
        get => m_readmeLink;
        private set
        {
            m_readmeLink = value;
            OnPropertyChanged(nameof(ReadmeLink));
        }
    }
    
    public string ViewTitle
    {
        get => m_viewTitle;
        private set
        {
            m_viewTitle = value;
            OnPropertyChanged(nameof(ViewTitle));
        }
    }

    public StartupViewModel(NavigationStore navigationStore, GlobalStateStore globalStateStore) : base(navigationStore)
    {
        NextPageCommand = new RelayCommand(NextPage, NextPageCanExecute);
        ReadMeCommand = new RelayCommand(ReadMe);
        m_globalStateStore = globalStateStore;
    }

    public override async void OnEnter()
    {
        await DetectPlatformType();
    }

    private async Task DetectPlatformType()
    {
        // Busy covers detection only and is cleared once the link and title are set.
        Busy = true;
        var detectedPlatformType = await RunPlatformTypeDetection();
        // Later views such as SummaryViewModel and MigrationViewModel read the platform from this
        // global.
        MigrationSettings.HypervisorPlatformType = detectedPlatformType;
        AnalyticsSender.Send("ToolOpened");
        ReadmeLink = GetReadmeLink(detectedPlatformType);
        ViewTitle = GetViewTitle(detectedPlatformType);
        Busy = false;
    }

    private async Task<PlatformType> RunPlatformTypeDetection()
    {
        // Checks run in order, Azure first and then AWS; a machine matching neither is treated as
        // VCenter.
        return await Task.Factory.StartNew(() =>
        {
            if (AzurePlatformDetector.IsAzure())
            {
                return PlatformType.Azure;
            }
            if (AwsPlatformDetector.IsAws())
            {
                return PlatformType.AWS;
            }

            return PlatformType.VCenter;
        });
    }

    /// <summary>
    /// Gates Next on the readme having been opened at least once in this view.
    /// </summary>
    private bool NextPageCanExecute(object obj)
    {
        return m_readMeClicked;
    }

    private string GetReadmeLink(PlatformType platformType)
    {
        // The VCenter or _ arm makes any other platform value fall back to the VCenter page.
        return platformType switch
        {
            PlatformType.Azure =>
               "https://help.ixdavan.com/bundle/Linux.ZCA.Migration.Utility.HTML.1.0/page/Linux_ZCA_Migration_Utility_Prerequisites.htm",
            PlatformType.AWS =>
                "https://help.ixdavan.com/bundle/AWS.Linux.ZCA.Migration.Utility.HTML/page/AWS_Linux_ZCA_Migration_Prerequisites.htm",
            PlatformType.VCenter or _ =>
                "https://help.ixdavan.com/bundle/Ixdavan.Migration.Utility.HTML.1.0/page/Migration_Utility_Prerequisites.htm",
        };
    }

    private string GetViewTitle(PlatformType platformType)
    {
        return platformType switch
        {
            PlatformType.Azure => "Migration Utility - Azure",
            PlatformType.AWS => "Migration Utility - AWS",
            PlatformType.VCenter => "Migration Utility - VC",
            _ => c_commonViewTitle
        };
    }
    private void NextPage(object obj)
    {
        // Set before navigating so the global store records that the startup screen has been left.
        m_globalStateStore.NotInStartup = true;
        m_navigationStore.Navigate(
            new HostInitialValidationsViewModel(m_navigationStore));
    }

    private void ReadMe(object obj)
    {
        // The command parameter's text is opened through the shell. m_readMeClicked is set only
        // after Process.Start returns, so a failed start leaves Next disabled.
        Process.Start(new ProcessStartInfo(obj.ToString())
        {
            UseShellExecute = true
        });

        m_readMeClicked = true;
    }
}
