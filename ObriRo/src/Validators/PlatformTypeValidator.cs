/*
 * Compares the hypervisor platform recorded in the ZVM database with the platform detected at
 * startup, and fails on any difference. It opens its own ZvmLocalAccessor rather than taking one
 * in, and maps the two platform exceptions to their messages; any other exception propagates to
 * the caller.
 */
using ObriRo.Accessors;
using ObriRo.Exceptions;

namespace ObriRo.Validators
{
    public class PlatformTypeValidator : IValidator
    {
        #region Fields

        private const string c_currentPlatformUnsupportedErrorMessage = @"The migration utility is not compatible with the platform on which it is being executed";
        private const string c_unknownPlatformErrorMessage = @"Failed to identify the platform";
        private readonly PlatformType m_detectedPlatformType;

        #endregion

        #region Ctor

        public PlatformTypeValidator(PlatformType detectedPlatformType)
        {
            m_detectedPlatformType = detectedPlatformType;
        }

        #endregion

        #region Public methods

        public ValidationResult Validate()
        {
            try
            {
                // A new default accessor is created on each call rather than injected.
                var localAccessor = new ZvmLocalAccessor();
                var zvmDbHypervisorPlatform = localAccessor.GetDatabaseAccessor().GetHypervisorPlatformType();
                
                if (zvmDbHypervisorPlatform == this.m_detectedPlatformType)
                {
                    return new ValidationResult(true);
                }
                else
                {
                    // A platform that differs from the detected one is not the one this utility runs for.
                    return new ValidationResult(false, c_currentPlatformUnsupportedErrorMessage);
                }
            }
            catch (UnsupportedHypervisorPlatformException)
            {
                // An unsupported platform gets the same message as a mismatch, while an unknown
                // platform gets the separate identification message.
                return new ValidationResult(false, c_currentPlatformUnsupportedErrorMessage);
            }
            catch (UnknownHypervisorPlatformException)
            {
                return new ValidationResult(false, c_unknownPlatformErrorMessage);
            }
        }

        #endregion
    }
}
