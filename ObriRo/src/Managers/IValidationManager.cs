/*
 * One validation call that returns pass or fail, with the error message as an out parameter.
 */
namespace ObriRo.Managers
{
    public interface IValidationManager
    {
        bool Validate(out string errorMessage);
    }
}
