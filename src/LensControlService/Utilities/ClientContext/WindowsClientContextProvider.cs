/*
 * Works out which client context the Windows service runs in by probing flavor marker files next
 * to the executable. From that context it derives the proxy agent, app name, PID, family, room
 * flag, desktop flag and product version. Every value is fixed in the constructor and logged once
 * at the end. A room flavor takes the exact context from the system database, while the desktop
 * and Valnenex Studio flavors both map to the Windows desktop context.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.ClientContext
{
  public class WindowsClientContextProvider : IClientContextProvider
  {
    public Context Context { get; init; }
    public bool IsRoom { get; init; }
    public bool IsLensDesktop { get; init; }
    public bool IncludeAllDevices { get; init; }
    public string ProxyAgent { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string Family { get; init; } = string.Empty;
    public string ProductVersion { get; init; } = string.Empty;

    public WindowsClientContextProvider(ISystemDatabase systemDatabase, IFileSystem fileSystem, ILogger<WindowsClientContextProvider> logger, IOptions<ServiceOptions> serviceOptions)
    {
      var roomConfigPath = Path.Combine(AppContext.BaseDirectory, "appsettings-LensRoom-flavor.json");
      var lensDesktopConfigPath = Path.Combine(AppContext.BaseDirectory, "appsettings-LensDesktop-flavor.json");
      var standaloneDfuConfigPath = Path.Combine(AppContext.BaseDirectory, "appsettings-StandaloneDFU-flavor.json");
      var valnenexStudioConfigPath = Path.Combine(AppContext.BaseDirectory, "appsettings-ValnenexStudio-flavor.json");

      // All four files are probed, but only the first match in the priority order below decides
      // the context.
      bool lensDesktopFlavorExists = fileSystem.FileExists(lensDesktopConfigPath);
      bool lensRoomFlavorExists = fileSystem.FileExists(roomConfigPath);
      bool standaloneDfuFlavorExists = fileSystem.FileExists(standaloneDfuConfigPath);
      bool valnenexStudioFlavorExists = fileSystem.FileExists(valnenexStudioConfigPath);

      IncludeAllDevices = serviceOptions.Value.IncludeAllDevices;

      // Detect client context
      if (lensRoomFlavorExists)
      {
        // The room flavor wins even when other flavor files also exist. Any context the database
        // returns that is not listed in the switches below gets empty strings.
        Context = systemDatabase.GetRoomContext();
      }
      else if (lensDesktopFlavorExists || valnenexStudioFlavorExists)
      {
        Context = Context.LensDesktopWindows;
      }
      else if (standaloneDfuFlavorExists)
      {
        Context = Context.StandaloneDfu;
      }
      else
      {
        // With no flavor file, every derived string below ends up empty.
        Context = Context.Unknown;
      }

      // Each switch maps the same context value independently. Unknown, StandaloneDfu and any
      // other unlisted context fall through to an empty string.
      ProxyAgent = Context switch
      {
        Context.Mtr => "com.valnenex.lens.proxy.agent.lens.mtr",
        Context.Zoom => "com.valnenex.lens.proxy.agent.lens.zoom",
        Context.LensDesktopWindows => "com.valnenex.lens.proxy.agent.lens.base",
        Context.LensDesktopMac => "com.valnenex.lens.proxy.agent.lens.base",
        _ => string.Empty
      };

      AppName = Context switch
      {
        Context.Mtr => "MTR_APP",
        Context.Zoom => "ZOOM_APP",
        Context.LensDesktopWindows => "OZ_APP",
        Context.LensDesktopMac => "OZ_APP",
        _ => string.Empty
      };

      // The Windows desktop PID follows the process architecture. An Arm64 process gets
      // lens-desktop-windows-arm, while an x64 or x86 process gets lens-desktop-windows.
      Pid = Context switch
      {
        Context.Mtr => "MTR",
        Context.Zoom => "Zoom",
        Context.LensDesktopWindows => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "lens-desktop-windows-arm" : "lens-desktop-windows",
        Context.LensDesktopMac => "lens-desktop-mac",
        _ => string.Empty
      };

      Family = Context switch
      {
        Context.Mtr => "Room PC Family",
        Context.Zoom => "Room PC Family",
        Context.LensDesktopWindows => "Lens App Family",
        Context.LensDesktopMac => "Lens App Family",
        _ => string.Empty
      };

      // Determine whether the detected context is a room context (MTR, Zoom) or a desktop one.
      switch (Context)
      {
        case Context.Mtr:
        case Context.Zoom:
          IsRoom = true;
          break;
        case Context.LensDesktopWindows:
        case Context.LensDesktopMac:
          IsRoom = false;
          break;
        // StandaloneDfu and Unknown count as non-room.
        default:
          IsRoom = false;
          break;
      }

      // The Valnenex Studio flavor also counts as desktop here, because it maps to
      // LensDesktopWindows.
      IsLensDesktop = Context is Context.LensDesktopWindows or Context.LensDesktopMac;
      // This must run after IsRoom is set. Room contexts read the room product version and all
      // others the general one, and a null from either becomes an empty string.
      ProductVersion = !this.IsRoom ? systemDatabase.GetProductVersion() ?? string.Empty : systemDatabase.GetRoomProductVersion() ?? string.Empty;

      logger.LogInformation(
        "Context: {Context}, ProxyAgent: {ProxyAgent}, AppName: {AppName}, Product Version: {ProductVersion}, Pid: {Pid}, Family: {Family}, IsRoom: {IsRoom}, IncludeAllDevices: {IncludeAllDevices}",
        Context, ProxyAgent, AppName, ProductVersion, Pid, Family, IsRoom, IncludeAllDevices);
    }
  }
}
