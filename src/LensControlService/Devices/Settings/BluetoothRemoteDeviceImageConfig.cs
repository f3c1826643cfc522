/*
 * Reads cloud product catalog data for the "Bluetooth Remote" product through a GraphQL query and
 * turns the first product image URL into this setting, whatever device is passed in.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting for sourcing a device image URL that is unavailable on the device from
/// cloud
/// </summary>
internal class BluetoothRemoteDeviceImageConfig(string settingName, IGraphQlQuery graphQlQuery) : SettingConfigBase(settingName)
{
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var productCatalogData = await graphQlQuery.GetDeviceCatalogDataAsync("Bluetooth Remote", CancellationToken.None);
        // Returns null when the catalog data, its hardware product or its image collection is
        // missing.
        if (productCatalogData?.HardwareProduct?.ProductImages == null)
        {
            return null;
        }

        var imageEdge = productCatalogData.HardwareProduct.ProductImages.Edges.FirstOrDefault();
        if (imageEdge == null)
        {
            return null;
        }

        // Value and ValueString both carry the URL, which is null when the first edge has no node.
        var setting = new Setting
        {
            Name = SettingName,
            Value = imageEdge.Node?.Url,
            ValueString = imageEdge.Node?.Url
        };

        return setting;
    }
}
