/*
 * Checks whether the Windows ZVM and Linux ZVM service versions allow migration, and returns a
 * ValidationResult with a user-facing message when they do not. Validate reads the Windows service
 * version locally and the Linux service and appliance versions remotely. It turns each known read
 * failure into a failed result through HandleException. When the upgrade-mode tweak is on,
 * ValidateMigrationWithUpgrade applies platform-specific allow lists, a block list of pairs and a
 * downgrade rule. When the tweak is off, or when that check fails on a non-VCenter platform,
 * ValidateMigrationWithoutUpgrade requires equal versions. The fetched versions and the upgrade
 * flag stay in public properties for callers to read after Validate.
 */
using NLog;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Helpers;

namespace ObriRo.Validators
{
    /// <summary>
    /// Validate writes the version properties and IsUpgradeMode as it runs, so callers should read
    /// them only after Validate has run on the same instance.
    /// </summary>
    public class ZenritoVersionValidator : IValidator
    {
        /// <summary>
        /// Supplies the Linux service version and the appliance version; Validate reads the service
        /// version from it before the appliance version.
        /// </summary>
        private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
        /// <summary>
        /// Supplies the Windows ZVM version, which Validate reads first.
        /// </summary>
        private readonly IZvmLocalAccessor m_zvmLocalAccessor;

        /// <summary>
        /// Expression-bodied, so every read rebuilds the text from the current
        /// MigrationSettings.HypervisorPlatformType instead of fixing it once; the messages below
        /// use this one as their prefix.
        /// </summary>
        public static string ExceptionMessage => $"{UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} version validation failed.";
        public static string FileNotFoundExceptionMessage => $"{ExceptionMessage} The Ixdavan ZENRITO service executable file was not found.";
        public static string FileHasNoVersionExceptionMessage => $"{ExceptionMessage} The Ixdavan ZENRITO service executable file has no version.";
        /// <summary>
        /// The doubled braces survive interpolation as literal {0} and {1} placeholders;
        /// GenerateVersionsMismatchMessage fills {0} with the target-side version and {1} with the
        /// Windows source version.
        /// </summary>
        public static string VersionMismatchMessage =>  $"Version mismatch: both the {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} and the {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} must run the same Ixdavan version. The current Ixdavan version of the {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} ({{0}}) is different from the version of the {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} ({{1}}).";
        /// <summary>
        /// Uses the same placeholders as the message above, with {1} written before {0}, so the
        /// source version still comes from the second format argument.
        /// </summary>
        public static string UpgradeModeVersionMismatchMessage =>  $"Version mismatch: the version of the {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} ({{1}}) and the {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} ({{0}}) are not compatible for migration. Please refer to the documentation.";
        public static string ZenritoUnsupportedDeploymentMessage => $"{ExceptionMessage} The {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} deployment platform is not supported.";
        /// <summary>
        /// Assigned before the remote reads, so if a later read throws, the versions already
        /// fetched remain on the object.
        /// </summary>
        public Version WindowsZvmServiceVersion { get; private set; }
        public Version LinuxZvmServiceVersion { get; private set; }
        /// <summary>
        /// Set, to true, only on the path where ValidateMigrationWithUpgrade accepts the versions.
        /// </summary>
        public bool IsUpgradeMode { get; private set; }

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public ZenritoVersionValidator(IZenritoRemoteAccessor zenritoRemoteAccessor, IZvmLocalAccessor zvmLocalAccessor)
        {
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
            m_zvmLocalAccessor = zvmLocalAccessor;
        }

        /// <summary>
        /// Returns success when the versions qualify for upgrade or compare equal, and otherwise
        /// returns a failed result carrying one of the static messages; exception types not listed
        /// in the catch blocks propagate to the caller.
        /// </summary>
        public ValidationResult Validate()
        {
            // Kept local because it only feeds the mismatch message, and below it may be replaced
            // by the Linux service version.
            Version zenritoApplianceVersion;
            try
            {
                // The three reads run in this order, and the first one that throws ends the
                // validation with the message its exception type maps to.
                WindowsZvmServiceVersion = m_zvmLocalAccessor.GetZvmVersion();
                LinuxZvmServiceVersion = m_zenritoRemoteAccessor.GetZvmServiceVersion();
                zenritoApplianceVersion = m_zenritoRemoteAccessor.GetZvmApplianceVersion();
            }
            catch (FileNotFoundException ex)
            {
                // A missing service executable gets its own message instead of the generic prefix.
                return HandleException(FileNotFoundExceptionMessage, ex);
            }
            catch (FileHasNoVersionException ex)
            {
                // A service executable without a version gets its own message.
                return HandleException(FileHasNoVersionExceptionMessage, ex);
            }
            catch (InvalidOperationException ex)
            {
                return HandleException(ExceptionMessage, ex);
            }
            catch (DownloadRemoteFileException ex)
            {
                return HandleException(ExceptionMessage, ex);
            }
            catch (ScpException ex)
            {
                return HandleException(ExceptionMessage, ex);
            }
            catch (SshException ex) 
            {
                // ScpException derives from SshException in SSH.NET, so its catch must stay above
                // this one or it could not be reached.
                return HandleException(ExceptionMessage, ex);
            }
            catch (IOException ex)
            {
                // FileNotFoundException derives from IOException, so the file-specific catch must
                // stay above this one; otherwise missing files would be reported with the generic
                // message.
                return HandleException(ExceptionMessage, ex);
            }
            catch (SocketException ex)
            {
                return HandleException(ExceptionMessage, ex);
            }
            catch (RemoteCommandException ex)
            {
                return HandleException(ExceptionMessage, ex);
            }
            catch (UnsupportedDeploymentException ex)
            {
                // An unsupported deployment is reported with the deployment-specific message.
                return HandleException(ZenritoUnsupportedDeploymentMessage, ex);
            }


            // Check the feature toggle and the platform type
            if (Tweaks.EnableUpgradeMode &&
                ValidateMigrationWithUpgrade(WindowsZvmServiceVersion, LinuxZvmServiceVersion, MigrationSettings.HypervisorPlatformType))
            {
                // Success here returns before the appliance fallback and the equality check run.
                IsUpgradeMode = true;
                s_logger.Info($"Version match, the current version of ZVM service on Linux ({LinuxZvmServiceVersion}) qualifies for upgrade from the ZVM on Windows ({WindowsZvmServiceVersion})");
                return new ValidationResult(true);
            }


            // Version is a reference type, so default here is null, meaning the accessor reported
            // no appliance version.
            if (zenritoApplianceVersion != default)
            {
                s_logger.Info($"Appliance version: {zenritoApplianceVersion}");
            }
            else
            {
                // Without an appliance version, the Linux service version is used as the target
                // version shown in the mismatch message.
                zenritoApplianceVersion = LinuxZvmServiceVersion;
            }

            // VCenter is the only platform that, in upgrade mode, gets no second chance through
            // the equality check below.
            bool isVCenter = MigrationSettings.HypervisorPlatformType == PlatformType.VCenter;

            // With upgrade mode on and a VCenter platform, the equality check is skipped, so a
            // pair rejected by the upgrade rules fails even if its versions are equal; every other
            // combination gets the equality check.
            if (!Tweaks.EnableUpgradeMode || !isVCenter)
            {
                if (ValidateMigrationWithoutUpgrade(WindowsZvmServiceVersion, LinuxZvmServiceVersion, MigrationSettings.HypervisorPlatformType))
                {
                    return new ValidationResult(true);
                }
            }

            // The failure wording depends only on the tweak and not on the platform, so a
            // non-VCenter platform in upgrade mode gets the upgrade-mode text even though its
            // equality check also ran.
            if (Tweaks.EnableUpgradeMode)
            {
                s_logger.Info($"Version mismatch, the current version of ZVM service on Linux ({LinuxZvmServiceVersion}) and the version of ZVM on Windows ({WindowsZvmServiceVersion}) do not qualify for migration");
                // Passes the appliance version, or its fallback, as the first format argument, in
                // the parameter named for the Linux version.
                return new ValidationResult(false, GenerateVersionsMismatchMessage(UpgradeModeVersionMismatchMessage, zenritoApplianceVersion, WindowsZvmServiceVersion));
            }
            else
            {
                s_logger.Info($"Version mismatch, the current version of ZVM service on Linux ({LinuxZvmServiceVersion}) is different from the version of ZVM on Windows ({WindowsZvmServiceVersion})");
                // Uses the same argument order as the upgrade-mode branch, so only the wording
                // differs.
                return new ValidationResult(false, GenerateVersionsMismatchMessage(VersionMismatchMessage, zenritoApplianceVersion, WindowsZvmServiceVersion));
            }
        }

        /// <summary>
        /// Accepts a pair only when the Windows version is in the platform's source list and the
        /// Linux version is in its target list, the pair is not blocked, and Linux is not older
        /// than Windows. For example, on Azure, Windows KnobcreekU3P1 with Linux Z10U3 passes both
        /// lists but matches a blocked pair, so the result is false.
        /// </summary>
        private bool ValidateMigrationWithUpgrade(Version windowsZvmServiceVersion, Version linuxZvmServiceVersion, PlatformType platformType)
        {
            // Different comparison between local and remote versions is used depending on the platform type.

            bool remoteVersionMatch;
            // True when the exact pair is forbidden; this overrides membership in both lists.
            bool blockList;
            switch (platformType)
            {
                case PlatformType.Azure:
                    // Azure source list. Every entry here is compared through
                    // CompareVersionIgnoreRevision, so revision differences do not stop a match.
                    remoteVersionMatch = VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU3P1ZvmServiceVersion) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.LagavulinU1ZvmServiceVersion) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.FY23Q4P2) == 0;

                    // The &= requires the Linux version to also be in the Azure target list, so a
                    // match on the source side alone is not enough.
                    remoteVersionMatch &= VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4P2) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0 ;

                    // Pairs listed here fail even though each side passes its list. LagavulinU1P1
                    // is on both Azure lists, so the first pair blocks migrating that version to
                    // itself.
                    blockList = (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0) ||
                                         //Kc-U3P1 -> Z10-U3 blocked
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU3P1ZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3) == 0) ||
                                         //KC-U4P3 -> Z10-U3 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3) == 0) ||
                                         //Kc-U3P1 -> Z10-U4 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU3P1ZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0) ||
                                         //Kc-U3P1 -> Z10-U4P1 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU3P1ZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0) ||
                                         //Kc-U3P1 -> Z10-U4P2 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU3P1ZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0) ||
                                         // Lagavulin -> Z10-U4 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0) ||
                                         // Lagavulin -> Z10-U4P1 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0) ||
                                         // Lagavulin -> Z10-U4P2 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0) ||
                                         // Lagavulin-U1P1 -> Z10-U4 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0) ||
                                         // Lagavulin-U1P1 -> Z10-U4P1 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0) ||
                                         // Lagavulin-U1P1 -> Z10-U4P2 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0) ||
                                         // Lagavulin-U1P2 -> Z10-U4 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0) ||
                                         // Lagavulin-U1P2 -> Z10-U4P1 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0) ||
                                         // Lagavulin-U1P2 -> Z10-U4P2 blocked
                                         (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0);
                    break;

                case PlatformType.AWS:
                    // AWS source list; it overlaps the target list below, so many same-version
                    // pairs pass the list stage.
                    remoteVersionMatch = VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.FY23Q4) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.FY23Q4P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.FY23Q4P2) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U3) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U3P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U4) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U4P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U4P2) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U5) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U5P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U5P2) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U6) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.Z10U6P1) == 0;

                    // The AWS target list has one entry that the source list lacks, Z10U7.
                    remoteVersionMatch &= VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U3P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4P2) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U5) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U5P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U5P2) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U6) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U6P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U7) == 0;

                    // if we have some blocked source target combination add them here, otherwise blockList is always false
                    blockList = false;
                    break;

                default:
                    // The default case covers every other platform, including VCenter. Its first
                    // three entries use ==, which on Version compares every component including
                    // revision, so only those entries need an exact build match.
                    remoteVersionMatch = windowsZvmServiceVersion == Tweaks.KnobcreekU3ZvmServiceVersion ||
                                         windowsZvmServiceVersion == Tweaks.KnobcreekU3P1ZvmServiceVersion ||
                                         windowsZvmServiceVersion == Tweaks.KnobcreekU4ZvmServiceVersion ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P1) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P2) == 0 ||
                                         VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0;

                    // The first two target entries are also exact matches, while the rest ignore
                    // revision.
                    remoteVersionMatch &= linuxZvmServiceVersion == Tweaks.LagavulinZvmServiceVersion ||
                                          linuxZvmServiceVersion == Tweaks.LagavulinU1ZvmServiceVersion ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P2) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4P1) == 0 ||
                                          VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4P2) == 0;

                    // Every blocked pair here has a Knobcreek U4-line source. These comparisons
                    // ignore revision, even for Tweaks entries that the lists above match exactly.
                    blockList = (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, Tweaks.KnobcreekU4ZvmServiceVersion) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P1) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinU1ZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinU1ZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P2) == 0 &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0  &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0  &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, Tweaks.LagavulinU1ZvmServiceVersion) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0  &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.LagavulinU1P1) == 0) ||
                                        (VersionComparer.CompareVersionIgnoreRevision(windowsZvmServiceVersion, ZvmVersion.KnobcreekU4P3) == 0  &&
                                         VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.FY23Q4) == 0);
                    break;
            }

            // Applied on every platform after the list checks. For example, Windows 5.1.0.x with
            // Linux 5.0.9.y compares below zero and is rejected even when both lists accept it.
            var isDowngrade = VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, windowsZvmServiceVersion) < 0;
            return remoteVersionMatch && !blockList && !isDowngrade;
        }

        /// <summary>
        /// Returns true only when the two versions compare equal. Revision is ignored when the
        /// IgnoreBuildNumberInVersionValidation tweak is on or the platform is Azure or AWS;
        /// otherwise revision is counted.
        /// </summary>
        private bool ValidateMigrationWithoutUpgrade(Version windowsZvmServiceVersion, Version linuxZvmServiceVersion, PlatformType platformType)
        {
            int versionCompareResult;
            // Different comparison between local and remote versions is used depending on the platform type.
            // For all platform types (except for not upgradable vmWare deployments) we need to ignore the revision part of a version.
            // Knobcreek F2 used to change the revision as well.
            if (Tweaks.IgnoreBuildNumberInVersionValidation || platformType == PlatformType.Azure || platformType == PlatformType.AWS)
            {
                // Linux is the left operand, but only equality with zero is used, so the sign does
                // not matter.
                versionCompareResult = VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, windowsZvmServiceVersion);
            }
            else
            {
                versionCompareResult = linuxZvmServiceVersion.CompareTo(windowsZvmServiceVersion);
            }

            if (versionCompareResult == 0)
            {
                // if the revision part of the version was allowed to be different
                if (Tweaks.IgnoreBuildNumberInVersionValidation && linuxZvmServiceVersion.Revision != windowsZvmServiceVersion.Revision)
                {
                    // Reached only when the tweak let differing revisions pass, so the log names
                    // both versions. On Azure or AWS without the tweak, a differing revision takes
                    // the other branch and is still logged as equal.
                    s_logger.Info($"Version match, the current version of ZVM service on Linux ({linuxZvmServiceVersion}) matches the ZVM on Windows ({windowsZvmServiceVersion})");
                }
                else
                {
                    s_logger.Info($"Version match, the current version of ZVM service on Linux ({linuxZvmServiceVersion}) equals the ZVM on Windows");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Logs the exception with the same text it returns, so the log entry and the validation
        /// message always match.
        /// </summary>
        private ValidationResult HandleException<T>(string errorMessage, T exception) where T : System.Exception
        {
            s_logger.Error(exception, errorMessage);
            return new ValidationResult(false, errorMessage);
        }

        /// <summary>
        /// messageFormat must contain {0} and {1}. The first version fills {0} and the second fills
        /// {1}, each converted by VersionFormatter.GetExternalVersionString first.
        /// </summary>
        private string GenerateVersionsMismatchMessage(string messageFormat, Version linuxZvmVersion, Version windowsZvmVersion)
        {
            string linuxVersionString = VersionFormatter.GetExternalVersionString(linuxZvmVersion);
            string windowsVersionString = VersionFormatter.GetExternalVersionString(windowsZvmVersion);

            return string.Format(messageFormat, linuxVersionString, windowsVersionString);
        }
    }
}
