/*
 * Reads the flannel network configuration from the ZENRITO host and extracts its IP address range.
 * It compares that range with the ZVM host's range, built from the IP address and subnet mask that
 * HostInitialValidationManager stores in MigrationSettings. Each of the three stages (read, parse
 * and overlap test) has its own try block, so a failure returns a message naming the stage that
 * failed.
 */
using NLog;
using System;
using System.Net;
using ObriRo.Accessors;
using ObriRo.Helpers;

namespace ObriRo.Validators.UpgradeValidations
{
    /// <summary>
    /// Fails when the Kubernetes flannel pod network on the ZENRITO host overlaps the subnet of the
    /// ZVM host.
    /// </summary>
    public class KubernetesIPAddressRangeCompatibilityValidator : IValidator
    {
        private static NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
        private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;

        public KubernetesIPAddressRangeCompatibilityValidator(IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        }

        public ValidationResult Validate()
        {
            if (Tweaks.SkipKubernetesIPAddressRangeCompatibilityValidation)
            {
                s_logger.Info("Skip Kubernetes IP address range compatibility validation");
                return new ValidationResult(true);
            }

            string configuration;
            try
            {
                configuration = m_zenritoRemoteAccessor.ReadFlannelNetworkConfiguration();
            }
            catch (Exception ex)
            {
                // A read failure is logged at Info level, unlike the parse and overlap failures,
                // and returned as a failed result.
                s_logger.Info(ex, "Failed to read flannel network configuration");
                return new ValidationResult(false, "Validation Failed - Failed to read Kubernetes network configuration");
            }

            // The raw configuration stays available so it can be written to the log if parsing
            // fails.
            string ipAddressRange;
            try
            {
                ipAddressRange = FlannelNetworkConfigurationReader.GetIPAddressRangeString(configuration);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Unable to parse flannel IP address range, configuration: " + configuration);
                return new ValidationResult(false, "Validation Failed - Failed to parse Kubernetes IP address range");
            }

            s_logger.Info("Kubernetes IP address range: " + ipAddressRange);

            IPAddress ipAddress = MigrationSettings.IpAddressAssociatedWithZvm;
            IPAddress subnetMask = MigrationSettings.SubnetMaskAssociatedWithZvm;
            string ipAddressRangeOfZvmHost = $"{ipAddress}/{subnetMask}";

            s_logger.Info("ZVM host IP address range: " + ipAddressRangeOfZvmHost);

            bool isCompatible;
            try
            {
                // Compatible means no overlap; an exception from the helper is treated as a failed
                // validation, not as compatible.
                isCompatible = !IPAddressRangeHelper.DoRangesOverlap(ipAddressRangeOfZvmHost, ipAddressRange);
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, "Unable to check if IP address range overlap");
                return new ValidationResult(false, "Validation Failed - check if IP address range overlap");
            }

            if (isCompatible)
            {
                s_logger.Info("IP address range is compatible");
                return new ValidationResult(true);
            }

            return new ValidationResult(false, $"IP subnet conflict: Overlapping IP subnet between the Kubernetes (K8S) container and the ZVM network. To resolve this, see Migration utility readme under Pre-migration Validations section.");
        }
    }
}
