/*
 * Builds LCS call event messages from call information reported by a call control provider and
 * sends them through the LCS client service; it also forwards in-call state changes. Each call
 * event carries the active device for the call's plugin, the plugin's identity and the client's
 * application session ID. Both methods log any exception and swallow it, so callers get no failure
 * signal.
 */
using CallControl.CallControlProvider;
using CallControl.Softphones;

using LensControlService.LensServiceApi.Messages;

using Microsoft.Extensions.Logging;
using CallControl.Plugins;
using CallControl.Services.LcsConnection;
using CallControl.Services.ActiveDeviceStore;

namespace CallControl.Services.CallEventReporter;

/// <summary>
/// Service responsible for reporting call events to the Lens Control Service (LCS)
/// </summary>
public class CallEventReporter(
	ILogger<CallEventReporter> logger,
	IActiveDeviceStore activeDeviceStore,
	ISoftphonePluginManager pluginManager,
	ILcsClientService lcsClientService) : ICallEventReporter
{
	/// <summary>
	/// Injected collaborators: the active device store decides whether an event may be sent, and
	/// the plugin manager supplies the plugin metadata.
	/// </summary>
	private readonly ILogger<CallEventReporter> logger = logger;
	private readonly IActiveDeviceStore activeDeviceStore = activeDeviceStore;
	private readonly ISoftphonePluginManager pluginManager = pluginManager;
	private readonly ILcsClientService lcsClientService = lcsClientService;

	/// <summary>
	/// Reports a call event to LCS based on call information from a call control provider
	/// </summary>
	public void ReportCallEvent(CallInfo callInfo)
	{
		try
		{
			logger.LogInformation("Sending call control event to LCS.");
			// No event is sent unless the call's plugin has a stored active device; this early
			// return still runs inside the try.
			if (!activeDeviceStore.HasActiveDevice(callInfo.PluginGuid))
			{
				logger.LogWarning("There is no active device selected for plugin {PluginGuid}.", callInfo.PluginGuid);
				return;
			}

			var plugin = pluginManager.GetPlugin(callInfo.PluginGuid);
			// A plugin or device that looks up as null does not stop the send: those fields fall
			// back to empty strings. EventTime uses the round-trip "o" format in UTC.
			var callEventInfo = new CallEventInfo
			{
				CallId = callInfo.Id,
				DeviceId = activeDeviceStore.GetActiveDevice(callInfo.PluginGuid)?.DevicePath ?? string.Empty,
				Direction = callInfo.Direction,
				Duration = callInfo.DurationMilliseconds,
				EventTime = DateTime.UtcNow.ToString("o"),
				LineType = callInfo.LineType,
				Name = callInfo.StateName,
				PluginId = plugin?.PluginId.ToString() ?? string.Empty,
				SessionId = lcsClientService.AppSessionId,
				SoftphoneVersion = plugin?.PluginVersion ?? string.Empty,
				Source = plugin?.PluginName ?? string.Empty,
				Type = callInfo.Type,
				UserAction = callInfo.UserAction,
			};
			var callEvent = new CallEvent
			{
				CallEventInfo = callEventInfo
			};
			logger.LogInformation("CallEventInfo: {CallEventInfo}", callEventInfo);
			// The message is logged before it is sent, so it appears in the log even if the send
			// throws.
			lcsClientService.SendCallEvent(callEvent);
		}
		catch (Exception ex)
		{
			// Only the call ID is logged with the exception, and the caller is not told that the
			// event was dropped.
			logger.LogError(ex, "ReportCallEvent() failed for call {CallId}", callInfo.Id);
		}
	}

	/// <summary>
	/// Reports an in-call state change event to LCS
	/// </summary>
	public void ReportInCallStateChanged(bool isInCall)
	{
		try
		{
			logger.LogInformation("Sending InCall state: {IsInCall} to LCS.", isInCall);
			lcsClientService.SendInCallState(isInCall);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "ReportInCallStateChanged() failed for state {IsInCall}", isInCall);
		}
	}
}
