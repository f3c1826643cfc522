/*
 * Turns a plugin status change into a SoftphoneStatus message carrying the plugin id as a string
 * plus its enabled and connected flags, then sends it through lcsClientService. Any exception from
 * building or sending the message is logged with the plugin id and swallowed, so the caller sees
 * no failure.
 */
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using CallControl.Services.LcsConnection;
using CallControl.Events;

namespace CallControl.Services.PluginStatusNotifier;

/// <summary>
/// Service responsible for notifying status changes of all CTI plugins
/// </summary>
public class PluginStatusNotifier : IPluginStatusNotifier
{
    private readonly ILogger<PluginStatusNotifier> logger;
    private readonly ILcsClientService lcsClientService;

    public PluginStatusNotifier(ILogger<PluginStatusNotifier> logger, 
        ILcsClientService lcsClientService)
    {
        this.logger = logger;
        this.lcsClientService = lcsClientService;
    }

    /// <summary>
    /// Notifies status change for a specific CTI plugin
    /// </summary>
    public void NotifyStatusChanged(PluginStatusChanged pluginStatus)
    {
        try
        {                       
            Guid id = pluginStatus.PluginId;
            bool isConnected = pluginStatus.IsConnected;
            bool enabled = pluginStatus.IsEnabled;

            logger.LogInformation("NotifyStatusChanged: PluginId: {PluginId}, IsConnected: {IsConnected}, IsEnabled: {IsEnabled}",
                id, isConnected, enabled);

            // Guid.ToString() with no format gives the default hyphenated form, such as 32 hex
            // digits in groups of 8-4-4-4-12.
            var status = new SoftphoneStatus
            {
                Id = id.ToString(),
                Enabled = enabled,
                Connected = isConnected
            };
            
            lcsClientService.SendSoftphoneStatus(status);
        }
        catch (Exception ex)
        {
            // The method name is interpolated into the text, while the doubled braces leave
            // {PluginId} as a structured-logging placeholder filled from the last argument.
            logger.LogError(ex, $"{nameof(NotifyStatusChanged)}() failed for plugin {{PluginId}}", pluginStatus.PluginId);
        }
    }
}
