/*
 * Immutable outcome of a validator: a pass/fail flag, plus a message that falls back to an empty
 * string when none is given.
 */
namespace ObriRo.Validators
{
    public class ValidationResult
    {
        public bool IsValid { get; }
        public string ErrorMessage { get; } = string.Empty;

        public ValidationResult(bool isValid)
        {
            IsValid = isValid;
        }

        public ValidationResult(bool isValid, string errorMessage) : this(isValid)
        {
            ErrorMessage = errorMessage;
        }
    }
}
