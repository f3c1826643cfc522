/*
 * Holds one supported-device entry read from JSON: a lens product id plus its Bluetooth, USB and
 * pipe identifiers, all fixed once initialization or deserialization ends.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Executors;

//This record is used to deserialize the individual json records in the dfuExecutors_supportedDevices.json file
public record DfuExecutorSupportedDeviceDefinition
{
    /// <summary>
    /// An entry without the product id key yields an empty string, not null.
    /// </summary>
    private readonly string lensProductId = string.Empty;
    public DfuExecutorSupportedDeviceDefinition()
    {
    }

    [JsonPropertyName("LensProductId")]
    public string LensProductId 
    { 
        get => lensProductId;
        init => lensProductId = value;
    }

    [JsonPropertyName("bluetoothId")]
    public BluetoothId BluetoothId 
    { 
        get; 
        init; 
    }

    [JsonPropertyName("usbId")]
    public UsbId UsbId 
    { 
        get; 
        init; 
    }

    [JsonPropertyName("pipeId")]
    public PipeId PipeId 
    { 
        get; 
        init; 
    }
}
