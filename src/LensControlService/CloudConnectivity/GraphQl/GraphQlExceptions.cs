/*
 * Lists three GraphQL error categories: authentication, not found and validation.
 */
namespace LensControlService.CloudConnectivity.GraphQl;

public enum PermanentErrorType
{
    Authentication,
    NotFound,
    Validation
}
