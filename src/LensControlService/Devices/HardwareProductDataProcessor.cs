/*
 * Turns a product catalog response into the hardware product data the service exposes, including a
 * support state for the running desktop client. ProcessProductCatalogResponse copies the name,
 * images, model and help links. It then passes the same hardware model and desktop version to
 * ProcessSupportData, which picks the state and the client version to report.
 */
using System;
using System.Linq;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.Devices;

public static class HardwareProductDataProcessor
{
    public static SupportData ProcessSupportData(HardwareModel hardwareModel, string desktopProductVersion)
    {
        // Only supported-client entries for the current platform's desktop product id count, and
        // entries with a blank version are skipped as well.
        string[] osPids = OperatingSystem.IsWindows() ? new[] { "lens-desktop-windows" } : new[] { "lens-desktop-mac" };
        SupportedClient supportedClient = hardwareModel.SupportedByClients?.FirstOrDefault(
            x => !String.IsNullOrWhiteSpace(x.Version) && osPids.Contains(x.ProductId));
        DeviceSupportState supportState;
        
        // A model with no dates and no matching client is treated as released; this check has to
        // come first because the prerelease branch below would otherwise catch it.
        if (!hardwareModel.LaunchDate.HasValue && !hardwareModel.EndOfLifeDate.HasValue && supportedClient == null)
        {
            supportState = DeviceSupportState.Released;
        }
        else if (hardwareModel.EndOfLifeDate.HasValue && hardwareModel.EndOfLifeDate <= DateTime.UtcNow)
        {
            supportState = DeviceSupportState.EndOfLife;
        }
        else if (!hardwareModel.LaunchDate.HasValue ||
                 hardwareModel.LaunchDate.Value.Date > DateTime.UtcNow.Date ||
                 supportedClient == null)
        {
            supportState = DeviceSupportState.Prerelease;
        }
        else
        {
            // Reached only with a past or current launch date, no passed end-of-life date and a
            // matching client. Only a Compare result of exactly -1 marks an update as required;
            // any other result counts as released.
            int result = VersionsHelper.Compare(desktopProductVersion, supportedClient.Version);
            
            if (result == -1)
            {
                supportState = DeviceSupportState.ReleasedUpdateRequired;
            }
            else
            {
                supportState = DeviceSupportState.Released;
            }
        }

        // Version falls back to an empty string when no matching client was found.
        return new SupportData
        {
            Version = supportedClient?.Version ?? String.Empty,
            State = supportState
        };
    }

    /// <summary>
    /// A null response yields null, and missing metadata gives empty link strings instead of null.
    /// </summary>
    public static HardwareProductData ProcessProductCatalogResponse(ProductCatalogResponse hardwareModel,
        string desktopProductVersion)
        => hardwareModel == null
            ? null
            : new HardwareProductData
            {
                QuickStartUrl = hardwareModel.HardwareProduct.Metadata?.QuickStartUrl ?? String.Empty,
                UserGuideUrl = hardwareModel.HardwareProduct.Metadata?.UserGuideUrl ?? String.Empty,
                ProductName = hardwareModel.HardwareProduct.Name,
                ProductImages = hardwareModel.HardwareProduct.ProductImages,
                HardwareModel = hardwareModel.HardwareProduct.HardwareModel,
                SupportData = ProcessSupportData(hardwareModel.HardwareProduct.HardwareModel, desktopProductVersion)
            };
}
