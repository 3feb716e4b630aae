/*
 * One parameterless validation that returns a ValidationResult rather than a bool.
 */
namespace ObriRo.Validators
{
    public interface IValidator
    {
        ValidationResult Validate();
    }
}
