/*
 * USB product and vendor ids read from JSON; a missing key leaves zero.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Executors;

public class UsbId
{
    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("vid")]
    public int Vid { get; set; }
}
