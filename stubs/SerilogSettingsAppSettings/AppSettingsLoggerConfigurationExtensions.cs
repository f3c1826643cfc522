// Stand-in for Serilog.Settings.AppSettings (not served by the registry): reads the "serilog:" keys of the
// <appSettings> of App.config, in that package's key syntax, and hands them on to the served
// Serilog.Settings.Configuration as the equivalent "Serilog" configuration section.
using Microsoft.Extensions.Configuration;
using Serilog.Configuration;
using System;
using System.Collections.Generic;
using AppConfig = System.Configuration.ConfigurationManager;

namespace Serilog
{
    /// <summary>
    /// Turns the prefixed appSettings keys, with environment variables expanded in values, into an
    /// in-memory "Serilog" section applied through Serilog.Settings.Configuration; e.g.
    /// write-to:File.path and write-to:File.shared become WriteTo:0:Name File with both Args under
    /// index 0, and keys of other forms are dropped.
    /// </summary>
    public static class AppSettingsLoggerConfigurationExtensions
    {
        public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration, string settingPrefix = null)
        {
            var prefix = string.IsNullOrEmpty(settingPrefix) ? "serilog:" : settingPrefix + ":serilog:";
            var settings = new Dictionary<string, string>();
            var sinks = new List<string>();
            int usings = 0, enrichers = 0;

            foreach (string key in AppConfig.AppSettings.AllKeys)
            {
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var name = key.Substring(prefix.Length);
                var value = Environment.ExpandEnvironmentVariables(AppConfig.AppSettings[key]);
                if (name == "minimum-level")
                {
                    settings["Serilog:MinimumLevel:Default"] = value;
                }
                else if (name.StartsWith("minimum-level:override:"))
                {
                    settings["Serilog:MinimumLevel:Override:" + name.Substring("minimum-level:override:".Length)] = value;
                }
                else if (name.StartsWith("using:"))
                {
                    settings["Serilog:Using:" + usings++] = value;
                }
                else if (name.StartsWith("enrich:with-property:"))
                {
                    settings["Serilog:Properties:" + name.Substring("enrich:with-property:".Length)] = value;
                }
                else if (name.StartsWith("enrich:"))
                {
                    settings["Serilog:Enrich:" + enrichers++] = name.Substring("enrich:".Length);
                }
                else if (name.StartsWith("write-to:"))
                {
                    // write-to:Sink.argument = value
                    var call = name.Substring("write-to:".Length).Split(new[] { '.' }, 2);
                    var index = sinks.IndexOf(call[0]);
                    if (index < 0)
                    {
                        index = sinks.Count;
                        sinks.Add(call[0]);
                        settings[$"Serilog:WriteTo:{index}:Name"] = call[0];
                    }
                    if (call.Length == 2)
                    {
                        settings[$"Serilog:WriteTo:{index}:Args:{call[1]}"] = value;
                    }
                }
            }

            var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            return settingConfiguration.Configuration(configuration);
        }
    }
}
