namespace ObriRo.UI.Models;

/// <summary>
/// Outcome of a step's operation as the view shows it. Title is set by the caller after
/// construction.
/// </summary>
internal class OperationResult
{
    /// <summary>
    /// A fresh "no error" result each time, since callers set Title on the instance they get.
    /// </summary>
    public static OperationResult OperationSuccess => new OperationResult(true, string.Empty);

    public bool Success { get; }

    public string Message { get; }

    public string Title { get; set; }

    public OperationResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }
}
