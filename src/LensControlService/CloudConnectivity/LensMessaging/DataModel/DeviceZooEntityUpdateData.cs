/*
 * Pairs an entity id, written as entity_id, with a Data payload; the copy constructor copies the
 * Data reference, so copies share one payload.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record DeviceZooEntityUpdateData
{
    protected DeviceZooEntityUpdateData(DeviceZooEntityUpdateData original)
    {
        this.EntityId = original.EntityId;
        this.Data = original.Data;
    }

    public DeviceZooEntityUpdateData() { }

    [JsonPropertyName("entity_id")]
    public string EntityId { get; set; }

    public Data Data { get; set; }
}
