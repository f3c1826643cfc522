/*
 * Holds a product catalog response together with an optional update timestamp.
 */
using System;
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.Devices;

public class ProductCatalogData
{
    public ProductCatalogResponse Data { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
