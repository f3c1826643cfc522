/*
 * Reports the current Windows identity, or just its name, through IWindowsIdentity.
 */
using System.Security.Principal;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

public class WindowsIdentity : IWindowsIdentity
{
    public System.Security.Principal.WindowsIdentity GetCurrent()
    {
        return System.Security.Principal.WindowsIdentity.GetCurrent();
    }

    /// <summary>
    /// Each read fetches a new identity before taking its name.
    /// </summary>
    public string GetCurrentName => System.Security.Principal.WindowsIdentity.GetCurrent().Name;
}
