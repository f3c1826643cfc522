/*
 * Checks that a config file exists and parses as JSON, with trailing commas allowed. A missing
 * file returns false without any message. A read or parse failure returns false and adds a
 * description to the shared error list.
 */
using System.Text.Json;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class JsonConfigValidator
{
  public static bool IsValid(string fileName, string path, List<string> configFilesErrorMessages)
  {
    try
    {
      var filePath = Path.Combine(path, fileName);
      if (!File.Exists(filePath)) { return false; }
      var jsonContent = File.ReadAllText(filePath);
      using var jsonDocument = JsonDocument.Parse(jsonContent, new JsonDocumentOptions { AllowTrailingCommas = true });
      return true;
    }
    catch (Exception error)
    {
      configFilesErrorMessages.Add($"Configuration file: {fileName} at path {path} failed to load with exception: {error.Message}");
      return false;
    }
  }
}
