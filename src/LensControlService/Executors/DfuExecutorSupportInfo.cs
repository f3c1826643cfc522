using System.Text.Json.Serialization;

namespace LensControlService.Executors;

//DfuExecutorDeviceSupportInfo is a class that models the "content" of the dfuExecutors_supportedDevices.json file
public class DfuExecutorDeviceSupportInfo
{
    //the file name of the executor that supports the devices
    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    //the Bladerunner Dfu Protocol Type supported by the executor
    [JsonPropertyName("bladerunnerDfuProtocolType")]
    public string BladerunnerDfuProtocolType { get; set; } = string.Empty;

    //the connection types supported by the device that the executors support
    [JsonPropertyName("connectionTypes")]
    public string[] ConnectionTypes { get; set; } = [];

    //the list of supported devices that the executor supports
    [JsonPropertyName("supportedDevices")]
    public IEnumerable<DfuExecutorSupportedDeviceDefinition> SupportedDevices { get; set; } = new List<DfuExecutorSupportedDeviceDefinition>();
}
