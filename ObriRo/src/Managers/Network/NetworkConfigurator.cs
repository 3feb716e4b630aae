using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Utilities;

#nullable enable

namespace ObriRo.Managers.Network
{
    /// <summary>
    /// Migrates the appliance's network identity from the Windows host to the Linux VM. Every
    /// applied step pushes its undo onto the revert stack, so RevertNetworkMigration undoes the
    /// steps in reverse order.
    /// </summary>
    public class NetworkConfigurator
    {
        /// <summary>
        /// The Linux side is always configured on this fixed interface name.
        /// </summary>
        private const string c_linuxIfName = "ens160";

        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private ISshConnection m_connection;
        private IZenritoRemoteAccessor m_remoteAccessor;
        private IZvmLocalAccessor m_localAccessor;
        private NetworkInterface? m_windowsInterface;
        /// <summary>
        /// This is LIFO, so the Linux interfaces revert runs before the Windows revert that was
        /// pushed earlier.
        /// </summary>
        private Stack<System.Action> m_revertStack;

        /// <summary>
        /// Below variables are here for caching purpose
        /// It is hard to retrieve this information later on after network changes are made inside clean network migration function
        /// </summary>
        private string m_ipAddressAssociactedWithZvm;
        /// <summary>
        /// These hold the Windows settings from before the migration. They become the Linux VM's
        /// permanent settings and are also the Windows revert target.
        /// </summary>
        private string m_subnetAssociatedWithZvm;
        private string m_gatewayAssociatedWithZvm;
        private string[] m_winDnsServers;

        /// <summary>
        /// Ssh connection to use while configuring the network
        /// </summary>
        public ISshConnection Connection => m_connection;

        /// <summary>
        /// ctor for class NetworkConfigurator
        /// </summary>
        /// <param name="connection">ssh connection to use</param>
        public NetworkConfigurator(ISshConnection connection, IZenritoRemoteAccessor remoteAccessor, IZvmLocalAccessor localAccessor)
        {
            m_connection = connection;
            m_revertStack = new Stack<System.Action>();
            m_remoteAccessor = remoteAccessor;
            m_localAccessor = localAccessor;
        }
        /// <summary>
        /// Perform migration of the network based on the passed migration settings
        /// </summary>
        /// <param name="migrationParams">migration parameters to use</param>
        /// <returns>boolean indicating success or failure</returns>
        public bool PerformNetworkMigration(NetworkMigrationParameters migrationParams)
        {
            // Every exception is turned into false, so the caller has to decide whether to call
            // RevertNetworkMigration.
            try
            {
                PerformMigration(migrationParams);
                return true;
            }
            catch (System.Exception exception)
            {
                s_logger.Error(exception, "Error in the network migration process");
                return false;
            }
        }

        /// <summary>
        /// Method is used to perform migration of the network.
        /// In this method both Windows and Linux related changes are being done
        /// </summary>
        /// <param name="migrationParams">network migration parameters</param>
        private void PerformMigration(NetworkMigrationParameters migrationParams)
        {
            // The credentials are copied with the secret replaced before the record is logged. Any
            // credential type that is not a password is logged as a private key.
            var redactedKeyOrPasswordMigrationParams = migrationParams.SshCredentials is SshPasswordCredentials ? migrationParams with { SshCredentials = new SshPasswordCredentials(migrationParams.SshCredentials.UserName, "***") } : migrationParams with { SshCredentials = new SshPrivateKeyCredentials(migrationParams.SshCredentials.UserName, "***") };
            s_logger.Info($"Starting network migration using the following migration parameters: {redactedKeyOrPasswordMigrationParams}");

            //First handle Windows
            HandleWindowsNetworkMigration(migrationParams);

            //Then handle Linux
            HandleLinuxNetworkMigration(migrationParams);

            s_logger.Info($"Finished network migration");
        }

        /// <summary>
        /// Public wrapper
        /// </summary>
        /// <returns> boolean indicating success or failure</returns>
        public bool RevertNetworkMigration()
        {
            try
            {
                // The loop stops at the first revert that throws. Actions already popped are gone
                // and the rest stay on the stack, so a later call resumes from the failed step's
                // predecessor.
                while (m_revertStack.Count > 0)
                {
                    s_logger.Info("Performing a revert operation");
                    m_revertStack.Pop()();
                    s_logger.Info("Done performing a revert operation");
                }
                return true;
            }
            catch (System.Exception exception)
            {
                s_logger.Error(exception, "Failed to execute a revert operation");
                return false;
            }
        }

        /// <summary>
        /// Handle Windows networking settings
        /// </summary>
        /// <param name="migrationParams">migration parameters to use</param>
        private void HandleWindowsNetworkMigration(NetworkMigrationParameters migrationParams)
        {
            // First determine the interface to migrate
            DetermineWindowsInterface();

            // Cache the stuff for later, since we're going to change windows settings soon
            m_ipAddressAssociactedWithZvm = migrationParams.IpAssociatedWithZvm.ToString();
            m_subnetAssociatedWithZvm = migrationParams.SubnetAssociatedWithZvm.ToString();
            m_gatewayAssociatedWithZvm = migrationParams.GatewayAssociatedWithZvm.ToString();
            m_winDnsServers = migrationParams.DnsServersAssociatedWithZvm.Select(dnsServer => dnsServer.ToString()).ToArray();


            s_logger.Info($"Current windows configuration. IP: {m_ipAddressAssociactedWithZvm}, " +
                $"Subnet mask: {m_subnetAssociatedWithZvm}, " +
                $"Gateway: {m_gatewayAssociatedWithZvm}, " +
                $"DNS Servers: {string.Join(", ", m_winDnsServers)}");

            // A null new DNS server passes null to the helper instead of an array holding a null
            // string.
            var dnsServers = migrationParams.NewWindowsDNSServer is null ? null : new[] { migrationParams.NewWindowsDNSServer.ToString() };

            // Change the ip address in windows
            WindowsNetworkHelper.ChangeWindowsNetworkConfiguration(m_windowsInterface?.Name, migrationParams.NewWindowsIpAddress.ToString(),
                                                                                             migrationParams.NewWindowsSubnetMask.ToString(),
                                                                                             migrationParams.NewWindowsGateway.ToString(),
                                                                                             dnsServers);

            // The undo is pushed only after the Windows change succeeds. If the change throws,
            // there is nothing to revert for it.
            m_revertStack.Push(() =>
            {
                s_logger.Info($"Reverting Windows network configuration to IP: {m_ipAddressAssociactedWithZvm}, " +
                    $"Subnet mask: {m_subnetAssociatedWithZvm}, " +
                    $"Gateway: {m_gatewayAssociatedWithZvm}, " +
                    $"DNS Servers: {string.Join(", ", m_winDnsServers)}");

                WindowsNetworkHelper.ChangeWindowsNetworkConfiguration(m_windowsInterface?.Name, m_ipAddressAssociactedWithZvm,
                                                                                                 m_subnetAssociatedWithZvm,
                                                                                                 m_gatewayAssociatedWithZvm,
                                                                                                 m_winDnsServers);
            });

            //Refresh connection
            RefreshConnection();

            s_logger.Info("Successfully changed windows IP");
        }

        /// <summary>
        /// Handle Linux networking settings
        /// </summary>
        /// <param name="migrationParams">migration parameters to use</param>
        private void HandleLinuxNetworkMigration(NetworkMigrationParameters migrationParams)
        {
            // First upload the configuration script
            UploadNetworkConfigScript();

            // Backup interfaces file
            BackupOriginalInterfacesFile();

            // Append the new ip address, while not appending any other settings
            TemporarilyAppendStaticIPToLinuxInterface(c_linuxIfName, m_ipAddressAssociactedWithZvm, m_subnetAssociatedWithZvm);

            // The revert is pushed right after the temporary append, so a failed reachability test
            // still restores the original file.
            m_revertStack.Push(() =>
            {
                RevertLinuxInterfacesFile(c_linuxIfName);
            });

            s_logger.Info("Temporarily added static IP to linux interface");

            // We don't receive output from ParseOnly script when running restart command
            Thread.Sleep(Tweaks.TimeToWaitForIPAddressChangeInSeconds * 1000);

            // Test the ssh connection with the new address
            var isConnectible = IsConnectible(m_ipAddressAssociactedWithZvm, migrationParams.SshCredentials);

            // The original address is still configured alongside the new one here, which is why
            // the test connection is separate from m_connection.
            if (!isConnectible)
            {
                throw new NetworkConfigurationException("Cannot reach new linux IP address");
            }

            s_logger.Info("New IP addess is reachable on zenrito. Creating permamnent configuration");

            // Perform cleaning tasks of stale flannel routes before
            // moving on to perform changes in VM network settings
            if (!Tweaks.SkipKubernetesNetworkCleanup &&
               (VersionComparer.
               CompareVersionIgnoreRevision(MigrationSettings.LinuxZvmServiceVersion,
                                            Tweaks.LagavulinZvmServiceVersion) >= 0))
            {
                // Kubernetes is stopped before the permanent configuration restarts networking.
                // CleanPreviousNetworkSettingsArtifacts restarts it under the same version
                // condition, and a revert starts it again.
                m_remoteAccessor.StopKubernetes();
                m_revertStack.Push(() => m_remoteAccessor.StartKubernetes());
            }

            // Create the permament configuration with all needed network settings
            CreatePermanentNetworkConfiguration(c_linuxIfName, m_ipAddressAssociactedWithZvm, m_subnetAssociatedWithZvm, m_gatewayAssociatedWithZvm, m_winDnsServers);

            //Refresh the SSH connection
            EstablishNewConnection(m_ipAddressAssociactedWithZvm, migrationParams.SshCredentials);

            // This must run after EstablishNewConnection, because it uses the remote accessor
            // rebuilt on the new address.
            CleanPreviousNetworkSettingsArtifacts();
        }

        /// <summary>
        /// Determine the windows interface to perform the migration on (currently only active ones are handled)
        /// </summary>
        private void DetermineWindowsInterface()
        {
            // Element 0 is taken without a count check, so having no active interface throws here.
            var networkInterfaces = NetworkInterfaceHelper.GetActiveNetworkInterfaces();
            s_logger.Info("Changing windows network configuration for interface: " + networkInterfaces[0].Name);
            m_windowsInterface = networkInterfaces[0];
        }

        /// <summary>
        /// Refresh the ssh connection to the machine. We assume this function is called after network change
        /// </summary>
        private void RefreshConnection()
        {
            s_logger.Info("Refreshing connection");
            m_connection.Disconnect();
            // This waits for the address change to settle before the first reconnect attempt.
            // Together with the retries (3 attempts, 5 apart), it bounds how long the Linux side
            // gets.
            Thread.Sleep(3000);

            // Since the linux machine takes its time to change its IP addres, retry the connection at most 3 times
            RetryUtils.WithoutReturnValue(() => m_connection.Connect(), 3, 5);
        }

        /// <summary>
        /// Saves a copy of the current interfaces file prior to making any required changes.
        /// </summary>
        private void BackupOriginalInterfacesFile()
        {
            // The backup must exist before the temporary append, because RevertLinuxInterfacesFile
            // restores from interfaces_old.
            m_remoteAccessor.CopyFile("/etc/network/interfaces", "/etc/network/interfaces_old");
        }

        /// <summary>
        /// Upload the network config script to linux
        /// </summary>
        private void UploadNetworkConfigScript()
        {
            m_remoteAccessor.UploadNetworkConfigScript();
        }
        /// <summary>
        /// Appends static IP settings without removing any existing settings.
        /// </summary>
        /// <param name="ifname">interface name to change</param>
        /// <param name="newIp">the new IP to set</param>
        /// <param name="subnet">the new subnet mask to set</param>
        private void TemporarilyAppendStaticIPToLinuxInterface(string ifname, string newIp, string subnet)
        {
            // Passing false skips the loopback header, because these lines are appended to the
            // existing file and would otherwise duplicate it.
            var staticIpInterfacesConfiguration = new NetworkInterfacesFileBuilder(false)
                .AddStaticIPInterface(ifname)
                .WithIPAddress(newIp)
                .WithSubnetMask(subnet)
                .Build();

            //Append the new IP without deleting old settings
            var interfacesFileContents = m_remoteAccessor.ReadNetworkInterfacesFile() + '\n' + staticIpInterfacesConfiguration;
            // A newline separator keeps the appended stanza off the last line of a file that lacks
            // a trailing newline.
            m_remoteAccessor.WriteAllText("interfaces.tmp", interfacesFileContents);
            m_remoteAccessor.ChangeNetworkInterfacesFile("interfaces.tmp");
        }
        /// <summary>
        /// Creates the interfaces file to be used by linux
        /// </summary>
        /// <param name="ifname">interface name to change</param>
        /// <param name="newIp">the new IP to set</param>
        /// <param name="subnet">the new subnet mask to set</param>
        /// <param name="gateway">the gateway to set</param>
        /// <param name="dnsServers">dns servers to set</param>
        private void CreatePermanentNetworkConfiguration(string ifname, string newIp, string subnet, string gateway, string[] dnsServers)
        {
            //Set up an interfaces file according to the new address
            var interfacesFileContents = new NetworkInterfacesFileBuilder(true)
                .AddPrimaryNetworkInterface(ifname)
                .AddStaticIPInterface(ifname)
                .WithIPAddress(newIp)
                .WithSubnetMask(subnet)
                .WithDefaultGateway(gateway)
                .WithDNSNameServers(dnsServers)
                .Build();

            // The wait is capped at 10 seconds because the network restart can drop the SSH
            // session mid-command. Past that point the task is abandoned and its outcome is
            // ignored.
            _ = Task.Run(() =>
            {
                UpdateDnsConfiguration(dnsServers);
                UpdateInterfacesFile(interfacesFileContents);
            }).Wait(10000);

            // The old connection is dropped in all cases, since its address is gone after the
            // restart.
            m_connection.Disconnect();
        }
        private void UpdateDnsConfiguration(string[] dnsServers)
        {
            // Read current resolv.conf file for linux machine
            var currentFile = m_remoteAccessor.ReadResolvConf();

            // An unchanged file is not rewritten.
            if (ResolvConfHelper.IsServersDefinitionIdentical(currentFile, dnsServers))
            {
                s_logger.Info("All DNS nameservers are already defined in resolv.conf file. Skipping writing to file.");
                return;
            }

            // Call helper method to create the following file
            var resolvConfFileContent = ResolvConfHelper.GenerateFileContentWithNewNameServers(currentFile, dnsServers);

            // The file is written to a temporary name and then moved, so /etc/resolv.conf is only
            // replaced as a whole.
            m_remoteAccessor.WriteAllText("resolv.conf.tmp", resolvConfFileContent);
            m_remoteAccessor.MoveFile("resolv.conf.tmp", "/etc/resolv.conf");
        }

        private void UpdateInterfacesFile(string interfacesFileContents)
        {
            // Since DNS and gateway may only be set once (for linux service restart to work)
            // Upload the interface file to the linux machine
            m_remoteAccessor.WriteAllText("interfaces.tmp", interfacesFileContents);

            // Perform the change via a shell script. The function will also restart network.
            m_remoteAccessor.ChangeNetworkInterfacesFile("interfaces.tmp");
        }

        /// <summary>
        /// Undoes the changes made, by replacing the original interfaces file.
        /// </summary>
        /// <param name="ifname">interface name to change</param>
        private void RevertLinuxInterfacesFile(string ifname)
        {
            // This uses the same 10-second abandon pattern as the permanent configuration, because
            // the network restart can cut the session.
            _ = Task.Run(() =>
            {
                m_remoteAccessor.ChangeNetworkInterfacesFile("/etc/network/interfaces_old");
            }).Wait(10000);

            m_connection.Disconnect();
        }
        /// <summary>
        /// Tests wether a given ip can be connected to by means of ssh
        /// </summary>
        /// <param name="address">the address to test</param>
        /// <returns>boolean indicating wether or not a given ip can be connected to by means of ssh</returns>
        private bool IsConnectible(string ipaddress, SshCredentialsBase sshCredentialsBase)
        {
            s_logger.Info("Testing if new ip address can be reached on zenrito");
            // The test connection is disposed whether it succeeds or not.
            SshConnection? connection = null;
            try
            {
                connection = new SshConnection(ipaddress, sshCredentialsBase);
                connection.Connect();
            }
            catch (System.Exception)
            {
                connection?.Dispose();
                return false;
            }
            connection.Dispose();
            return true;
        }

        /// <summary>
        /// Establish a new connection with the new ip address
        /// </summary>
        /// <param name="address">the address on which to reconnect</param>
        /// <exception cref="System.Exception">Can be raised from RetryUtils</exception>
        private void EstablishNewConnection(string address, SshCredentialsBase sshCredentials)
        {
            m_connection.Disconnect();
            SshConnection? failedConnection = null;
            RetryUtils.WithoutReturnValue(() =>
            {
                // Each attempt creates a fresh connection, because a failed one is not reused; the
                // one that failed before it is disposed.
                failedConnection?.Dispose();
                m_connection = failedConnection = new SshConnection(address, sshCredentials);
                m_connection.Connect();
                // Re-init remote accesor since the connection class is re-created every retry
                m_remoteAccessor = new ZenritoRemoteAccessor(m_connection);
            }, 3, 5);
        }

        private void CleanPreviousNetworkSettingsArtifacts()
        {
            // This tweak also suppressed StopKubernetes earlier, so the skip keeps the stop and
            // the start paired.
            if (Tweaks.SkipKubernetesNetworkCleanup)
            {
                s_logger.Info("Skipping kuberenetes related cleanup");
                return;
            }

            // From version 4.4.1 there is always Flannel deployment (could be that plugin is dead)
            // In order to not call Flannel-related commands in case they are not applicable,
            // we need to check the version of zenrito-service.service
            if (VersionComparer.CompareVersionIgnoreRevision(MigrationSettings.LinuxZvmServiceVersion,
                                                             Tweaks.LagavulinZvmServiceVersion) >= 0)
            {
                s_logger.Info("Detected version with kubernetes deployment, initiating kubernetes related network cleanup");
                // The CNI interface is deleted before Kubernetes starts, so the network plugin
                // recreates it against the new address.
                m_remoteAccessor.DeleteCniInterface();

                m_remoteAccessor.StartKubernetes();


                // Kubernetes is restarted in order to eliminate any current running pods that have
                // stale ip routes to an incorrect flannel interface, (and other network settings that are error prone)
                // after the following network cleanup
                if (!m_remoteAccessor.WaitForKubernetesConnectivity())
                {
                    throw new System.TimeoutException("Kuberenetes is not ready following network related cleanup");
                }

                //we need to validate that running pods re-deployed after the main k8s cluster has restarted
                if (!m_remoteAccessor.WaitForPodsToBeReady())
                {
                    throw new System.TimeoutException("Pods are not ready following kuberenetes network related cleanup");
                }
            }
            else
            {
                s_logger.Info("Detected version without kubernetes, no need for kuberenetes related cleanup");
            }
        }
    }
}
