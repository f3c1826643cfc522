namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Common error message patterns used across GraphQL queries and mutations to identify specific error conditions.
/// </summary>
public static class GraphQlErrorMessages
{
    #region NotFound Error Patterns

    /// <summary>
    /// Error message when a hardware product is not found in the catalog
    /// </summary>
    public const string ProductNotFoundInCatalog = "No hardware product with id";

    /// <summary>
    /// Error message when a device image is not found in the catalog
    /// </summary>
    public const string ImageNotFoundInCatalog = "Image for device not found in catalog";

    /// <summary>
    /// Error message when a device model cannot be resolved from the identifiers
    /// </summary>
    public const string UnableToResolveDeviceModel = "Unable to resolve device model";

    /// <summary>
    /// Error message when content is not available for a device
    /// </summary>
    public const string NoContentAvailable = "No content available";

    #endregion

    #region Authentication Error Patterns

    /// <summary>
    /// Error message when an authentication token cannot be retrieved
    /// </summary>
    public const string CouldNotRetrieveAuthToken = "Could not retrieve authorization token for user";

    /// <summary>
    /// Error message when an invalid token is provided
    /// </summary>
    public const string InvalidToken = "Invalid token";

    /// <summary>
    /// Error message for permission denied scenarios
    /// </summary>
    public const string PermissionDenied = "permission denied";

    /// <summary>
    /// Error message for unauthorized access
    /// </summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>
    /// Error message for forbidden access
    /// </summary>
    public const string Forbidden = "forbidden";

    #endregion

    #region Validation Error Patterns

    /// <summary>
    /// Error message for invalid firmware version format
    /// </summary>
    public const string InvalidFirmwareVersion = "Invalid firmware version";

    /// <summary>
    /// Error message for bad request
    /// </summary>
    public const string BadRequest = "bad request";

    /// <summary>
    /// Error message for malformed request
    /// </summary>
    public const string MalformedRequest = "malformed";

    /// <summary>
    /// Error message for validation failures
    /// </summary>
    public const string ValidationFailed = "validation failed";

    /// <summary>
    /// Error message when device attestation fails during registration
    /// </summary>
    public const string AttestationFailed = "Attestation failed";

    #endregion

    #region Helper Methods

    /// <summary>
    /// Checks if an error message indicates a transient device registration issue that should be retryable.
    /// </summary>
    /// <param name="errorMessage">The error message to check</param>
    /// <returns>True if the error indicates a transient registration issue, false otherwise</returns>
    public static bool IsTransientRegistrationError(string? errorMessage)
    {
        // Null, empty and whitespace-only messages are not treated as transient either.
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return false;
        }

        var message = errorMessage.ToUpperInvariant();
        // "Attestation failed" is in none of the permanent lists. A message containing it together
        // with, for example, "forbidden" makes both this method and IsPermanentError return true,
        // so the caller's order of checks decides.
        return message.Contains(AttestationFailed.ToUpperInvariant());
    }

    /// <summary>
    /// Checks if an error message indicates a permanent error that should not be retried.
    /// </summary>
    /// <param name="errorMessage">The error message to check</param>
    /// <param name="errorType">The type of permanent error detected</param>
    /// <returns>True if the error indicates a permanent condition, false otherwise</returns>
    public static bool IsPermanentError(string? errorMessage, out PermanentErrorType? errorType)
    {
        // The out parameter must be assigned before any return. It stays null on every false
        // result.
        errorType = null;

        // Null, empty and whitespace-only messages are never classed as permanent.
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return false;
        }

        // Both sides are upper-cased so the substring match ignores case; the constants mix
        // casings, such as "Invalid token" and "permission denied". Matches are substrings, so
        // "Request forbidden by policy" counts as Authentication.
        var message = errorMessage.ToUpperInvariant();

        // Check authentication errors
        if (message.Contains(CouldNotRetrieveAuthToken.ToUpperInvariant()) ||
            message.Contains(InvalidToken.ToUpperInvariant()) ||
            message.Contains(PermissionDenied.ToUpperInvariant()) ||
            message.Contains(Unauthorized.ToUpperInvariant()) ||
            message.Contains(Forbidden.ToUpperInvariant()))
        {
            // Authentication is tested before NotFound and Validation, so a message holding both
            // "invalid token" and "malformed" is reported as Authentication. Reordering these
            // blocks changes which type is returned.
            errorType = PermanentErrorType.Authentication;
            return true;
        }

        // Check not found errors
        if (message.Contains(ProductNotFoundInCatalog.ToUpperInvariant()) ||
            message.Contains(ImageNotFoundInCatalog.ToUpperInvariant()) ||
            message.Contains(UnableToResolveDeviceModel.ToUpperInvariant()) ||
            message.Contains(NoContentAvailable.ToUpperInvariant()))
        {
            errorType = PermanentErrorType.NotFound;
            return true;
        }

        // Check validation errors
        if (message.Contains(InvalidFirmwareVersion.ToUpperInvariant()) ||
           message.Contains(BadRequest.ToUpperInvariant()) ||
           message.Contains(MalformedRequest.ToUpperInvariant()) ||
           message.Contains(ValidationFailed.ToUpperInvariant()))
        {
            errorType = PermanentErrorType.Validation;
            return true;
        }

        // Unrecognised messages fall through to false with a null type.
        return false;
    }

    /// <summary>
    /// Checks if an error message indicates a permanent error.
    /// </summary>
    /// <param name="errorMessage">The error message to check</param>
    /// <returns>True if the error indicates a permanent condition, false otherwise</returns>
    public static bool IsPermanentError(string? errorMessage)
    {
        // The error type is discarded, so the result matches the two-argument overload for every
        // input.
        return IsPermanentError(errorMessage, out _);
    }

    #endregion
}
