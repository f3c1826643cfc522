/*
 * Lists the kinds of session change; None is the default zero value.
 */
namespace LensControlService.Events;

public enum SessionEventType
{
    None,
    Unlock,
    Lock,
    Login,
    Logout,
}
