/*
 * Reads a DFU metadata JSON file through IFileSystem into WUSFirmwareFileMetadata, matching
 * property names case-insensitively; malformed JSON throws JsonException.
 */
using System.Text.Json;
using LensControlService.Interfaces;

namespace LensControlService.WUSDfuExecution;

public static class WUSMetadataFileHandler
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static WUSFirmwareFileMetadata? ReadDfuMetadataFromFile(IFileSystem fileSystem, string path)
    {
        return JsonSerializer.Deserialize<WUSFirmwareFileMetadata>(fileSystem.ReadAllText(path), Options);
    }
}
