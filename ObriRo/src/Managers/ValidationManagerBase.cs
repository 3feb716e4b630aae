/*
 * Runs validators in list order and stops at the first failure, returning its message and sending
 * an analytics event with the validator's type name; subclasses build the lists and call
 * RunValidators from Validate.
 */
using ObriRo.Analytics;
using ObriRo.Validators;

namespace ObriRo.Managers
{
    public abstract class ValidationManagerBase : IValidationManager
    {
        public abstract bool Validate(out string errorMessage);

        /// <summary>
        /// An empty list succeeds with an empty message.
        /// </summary>
        public bool RunValidators(List<IValidator> validators, out string errorMessage)
        {
            errorMessage = string.Empty;

            foreach (IValidator validator in validators)
            {
                ValidationResult validationResult = validator.Validate();

                if (!validationResult.IsValid)
                {
                    errorMessage = validationResult.ErrorMessage;

                    AnalyticsSender.SendMigrationValidationFailedEvent(validator.GetType().Name, errorMessage);

                    return false;
                }
            }

            return true;
        }
    }
}
