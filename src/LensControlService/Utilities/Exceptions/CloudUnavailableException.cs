namespace LensControlService.Utilities.Exceptions;

/// <summary>
/// Custom exception thrown when cloud services are unavailable
/// </summary>
public class CloudUnavailableException : Exception
{
    /// <summary>
    /// Supplies a default message so callers can throw without composing one.
    /// </summary>
    public CloudUnavailableException()
        : base("Cloud services are currently unavailable")
    {
    }

    public CloudUnavailableException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public CloudUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
