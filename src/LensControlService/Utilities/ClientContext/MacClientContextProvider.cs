/*
 * Supplies fixed client identity values for the Mac desktop context. Only the product version
 * comes from the system database, and it is read once at construction.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.ClientContext;

public class MacClientContextProvider : IClientContextProvider
{
    public Context Context { get; init; } = Context.LensDesktopMac;
    public string ProxyAgent { get; init; } = "com.valnenex.lens.proxy.agent.lens.base";
    public string AppName { get; init; } = "OZ_APP";

    // Mac uses a distinct PID so that the portal can scope registration and processing to that device type only.
    public string Pid { get; init; } = "lens-desktop-mac";

    public string Family { get; init; } = "Lens App Family";
    public string ProductVersion { get; init; } = string.Empty;
    public bool IsLensDesktop { get; init; } = true;

    public MacClientContextProvider(ISystemDatabase systemDatabase)
    {
        // A null or empty version from the database keeps the empty-string default, so
        // ProductVersion is never null after construction.
        var productVersion = systemDatabase.GetProductVersion();
        if (!string.IsNullOrEmpty(productVersion))
        {
            ProductVersion = productVersion;
        }
    }

    /// <summary>
    /// Both flags stay false unless an object initializer sets them.
    /// </summary>
    public bool IsRoom { get; init; }
    public bool IncludeAllDevices { get; init; }
}
