/*
 * Caches product catalog data per lens product ID, stored in the object database under one key. An
 * entry is refreshed from the GraphQL catalog query when it is missing, has no data, or is older
 * than the configured lifetime. GetDataAsync then turns the cached response into hardware product
 * data for the current product version.
 */
using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices.Device;

public class HardwareProductDataProvider : IHardwareProductDataProvider
{
    private readonly IObjectDatabase database;
    private readonly ISystemDatabase systemDatabase;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly string databaseKeyDirectory;
    private readonly double productCatalogDataCacheLifetimeInDays;
    private readonly string productCatalogDataKeyName = "HardwareProductData";
    /// <summary>
    /// Loaded once in the constructor and written out in full on every save.
    /// </summary>
    private ConcurrentDictionary<string, ProductCatalogData> LensProductIdProductCatalogData { get; set; }
    private string ProductVersion => systemDatabase.GetProductVersion() ?? string.Empty;

    public HardwareProductDataProvider(IObjectDatabase objectDatabase,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<LensOptions> lensOptions,
        ISystemDatabase systemDatabase,
        IGraphQlQuery graphQlQuery)
    {
        this.database = objectDatabase;
        this.systemDatabase = systemDatabase;
        this.graphQlQuery = graphQlQuery;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        productCatalogDataCacheLifetimeInDays = lensOptions.Value.ProductCatalogDataCacheLifetimeInDays;
        // When Read gives null, the cache starts empty.
        LensProductIdProductCatalogData =
            database.Read<ConcurrentDictionary<string, ProductCatalogData>>(productCatalogDataKeyName,
                databaseKeyDirectory) ?? new ConcurrentDictionary<string, ProductCatalogData>();
    }

    public async Task SaveDataAsync(string lensProductId, ProductCatalogData productCatalogData,
        CancellationToken cancellationToken)
    {
        LensProductIdProductCatalogData[lensProductId] = productCatalogData;
        // The whole dictionary is written, not just the changed entry.
        await database.SaveAsync(LensProductIdProductCatalogData, productCatalogDataKeyName, cancellationToken,
            databaseKeyDirectory);
    }

    public async Task<Utilities.HardwareProductData> GetDataAsync(string lensProductId,
        CancellationToken cancellationToken)
    {
        if (!LensProductIdProductCatalogData.TryGetValue(lensProductId, out var productCatalogData))
        {
            productCatalogData = await GetAndSaveDataAsync(lensProductId, cancellationToken);
        }

        // An entry is stale when its data or timestamp is null, or once its lifetime has passed.
        // With a 7-day lifetime, an entry updated exactly 7 days ago already counts as stale
        // because of <=. A fetch just made on a miss that returned null data is fetched a second
        // time here.
        if (productCatalogData.Data == null || productCatalogData.UpdatedAt == null ||
            productCatalogData.UpdatedAt.Value.AddDays(productCatalogDataCacheLifetimeInDays) <= DateTime.UtcNow)
        {
            productCatalogData = await GetAndSaveDataAsync(lensProductId, cancellationToken);
        }

        // ProductVersion falls back to an empty string when the system database has none.
        return HardwareProductDataProcessor.ProcessProductCatalogResponse(productCatalogData.Data, ProductVersion);
    }

    private async Task<ProductCatalogData> GetAndSaveDataAsync(string lensProductId, CancellationToken cancellationToken)
    {
        ProductCatalogResponse? productCatalogResponse =
            await graphQlQuery.GetDeviceCatalogDataAsync(lensProductId, cancellationToken);

        // The timestamp is set even when the response is null, so that result is stored and cached
        // as well.
        var productCatalogData = new ProductCatalogData
        {
            Data = productCatalogResponse,
            UpdatedAt = DateTime.UtcNow,
        };

        await SaveDataAsync(lensProductId, productCatalogData, cancellationToken);

        return productCatalogData;
    }
}
