/*
 * Builds one multi-line Information log entry describing the service configuration. The entry
 * covers config file load errors gathered earlier, the providers in registration order, and every
 * leaf key with its value and source. Keys are walked depth-first from the root. For each key,
 * every provider is asked whether it holds the key, last-registered first, so the first hit is the
 * effective source and the rest are listed as also setting it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Logging;
using System.Text;

namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Logs configuration settings with details about their sources.
/// </summary>
public class ConfigurationLogger
{
  // Column width for aligning config lines.
  private const int padRight = 60;
  private const string indentation = "  ";
  private const string unknownProviderName = "Unknown";

  public static void LogConfigurationSettings(ILogger logger, IConfiguration configuration, List<string> configFilesErrorMessages)
  {
    // When Information logging is off, the method returns before any string is built.
    if (!logger.IsEnabled(LogLevel.Information))
    {
      return;
    }

    logger.LogInformation("********************************************************************************************************************");

    // Provider lookups need the root, so any other IConfiguration is reported as an error and
    // nothing else is logged.
    if (configuration is not IConfigurationRoot configurationRoot)
    {
      logger.LogError("Configuration is not an IConfigurationRoot");
      return;
    }

    var logBuilder = new StringBuilder();

    logBuilder.AppendLine("********** Service Configuration At Start *****************");

    AppendConfigFileErrors(logger, logBuilder, configFilesErrorMessages);
    logBuilder.AppendLine();
    AppendConfigProviders(logBuilder, configurationRoot);
    logBuilder.AppendLine();
    AppendConfigValues(logBuilder, configurationRoot, padRight);

    logBuilder.AppendLine();
    logBuilder.AppendLine("********** End Of Service Configuration At Start **********");

    logger.LogInformation(logBuilder.ToString());
  }

  private static void AppendConfigFileErrors(ILogger logger, StringBuilder logBuilder, List<string> configFilesErrorMessages)
  {
    // Errors are listed only if Error level is also enabled and at least one message was
    // collected.
    if (logger.IsEnabled(LogLevel.Error) && configFilesErrorMessages.Count > 0)
    {
      logBuilder.AppendLine("Config Files Errors:");
      configFilesErrorMessages.ForEach(error => logBuilder.AppendLine($"{indentation}{error}"));
    }
  }

  private static void AppendConfigProviders(StringBuilder logBuilder, IConfigurationRoot configurationRoot)
  {
    logBuilder.AppendLine("Config Providers:");
    int index = 1;
    foreach (var provider in configurationRoot.Providers)
    {
      // JSON providers show their file path and reload flag; all other providers show their
      // ToString text.
      logBuilder.AppendLine(provider is JsonConfigurationProvider jsonProvider
          ? $$"""{{indentation}}{{index}}. {{jsonProvider.Source.Path}} (reloadOnChange: {{jsonProvider.Source.ReloadOnChange}})"""
          : $"{indentation}{index}. {provider}");
      index++;
    }
  }

  private static void AppendConfigValues(StringBuilder logBuilder, IConfigurationRoot configuration, int padRight)
  {
    logBuilder.AppendLine("Config Values:");

    // Because a stack is used, siblings are emitted in reverse of the order in which GetChildren
    // returned them.
    var sectionsStack = new Stack<(IConfigurationSection section, string keyPrefix)>(
      configuration.GetChildren().Select(section => (section, string.Empty)));

    // In IConfiguration, a later-registered provider overrides earlier ones, so after this
    // reversal the first provider holding a key is the one whose value wins.
    var providersOrdered = configuration.Providers.Reverse().ToList();

    while (sectionsStack.Count > 0)
    {
      var (section, parentKey) = sectionsStack.Pop();
      // Nested keys are joined with a double underscore; for example, child Level under Logging
      // becomes Logging__Level.
      var key = string.IsNullOrEmpty(parentKey) ? section.Key : parentKey + "__" + section.Key;

      foreach (var child in section.GetChildren())
      {
        sectionsStack.Push((child, key));
      }

      // Only leaves print a line; a section with children contributes only through those children.
      if (!section.GetChildren().Any())
      {
        AppendConfigSectionValue(logBuilder, section, key, providersOrdered, padRight);
      }
    }
  }

  /// <summary>
  /// Appends configuration section value to the log builder.
  /// </summary>
  /// <param name="section">Section with the configuration's value.</param>
  /// <param name="key">Configuration value's key.</param>
  /// <param name="providersOrdered">List of the configutration providers. <br/>
  /// Ordered reversly to the order they were added in the host configuration.</param>
  /// <param name="padRight">Pads the line when logging configuration section value</param>
  private static void AppendConfigSectionValue(StringBuilder logBuilder, IConfigurationSection section, string key, List<IConfigurationProvider> providersOrdered, int padRight)
  {
    var value = section.Value;
    // TryGet expects colon-separated keys, so Logging__Level is looked up as Logging:Level.
    var keyToSearch = key.Replace("__", ":");
    var sources = providersOrdered.Where(p => p.TryGet(keyToSearch, out var _)).ToList();

    string configSource = GetSourceDescription(sources);
    // The key and value are padded to 60 characters so the source column lines up; longer text is
    // left unpadded.
    logBuilder.AppendLine((indentation + key + ": " + value).PadRight(padRight) + "  | Source: " + configSource);
  }

  private static string GetSourceDescription(List<IConfigurationProvider> providersWithKey)
  {
    // No matching provider yields Unknown. For example, if appsettings.json sets a key and
    // environment variables override it, the source is the environment provider, and
    // appsettings.json is listed as also set in.
    var winningProvider = providersWithKey.FirstOrDefault();
    if (winningProvider == null)
    {
      return unknownProviderName;
    }
    var providerName = GetProviderName(winningProvider);
    var otherProviderNames = providersWithKey.Skip(1).Select(GetProviderName).ToList();
    var otherProvidersText = otherProviderNames.Any()
        ? " (also set in: '" + string.Join("', '", otherProviderNames) + "')"
        : string.Empty;
    return "'" + providerName + "'" + otherProvidersText;
  }

  private static string GetProviderName(IConfigurationProvider provider)
  {
    if (provider is JsonConfigurationProvider jsonProvider)
    {
      // A JSON provider without a source path is reported as Unknown.
      return jsonProvider.Source?.Path ?? unknownProviderName;
    }
    return provider?.ToString() ?? unknownProviderName;
  }
}
