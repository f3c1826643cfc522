/*
 * Bridges bus events to the MTR settings store and the app manager. Read requests publish current
 * settings, and update requests write through the settings manager, report the outcome, then
 * republish the value. Initialization gives the app manager a settings snapshot before starting
 * the audio service watcher and subscribing to its status callbacks; shutdown unsubscribes before
 * stopping both. Device attach and detach events keep a map of attached PIDs, from which E70
 * presence is derived. When no admin audio setting exists, that presence decides whether the audio
 * service should be enabled.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

public sealed class MtrSettingsBackgroundService : EventHandlingBackgroundService
{
    private readonly ISettingsManager mtrSettingsManager;
    private readonly IMtrAppManager mtrAppManager;
    private readonly IMtrAudioServiceWatcher audioServiceWatcher;
    /// <summary>
    /// Maps each attached device id to its PID; a repeat attach of the same id replaces the stored
    /// PID, and the map is only queried for whether any E70 is present.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> attachedPidsById = [];

    public MtrSettingsBackgroundService(
        ILogger<MtrSettingsBackgroundService> logger,
        IBus eventBus,
        ISettingsManager mtrSettingsManager,
        IMtrAppManager mtrAppManager,
        IMtrAudioServiceWatcher audioServiceWatcher
    ) : base(logger, nameof(MtrSettingsBackgroundService), eventBus)
    {
        this.mtrSettingsManager = mtrSettingsManager;
        this.mtrAppManager = mtrAppManager;
        this.audioServiceWatcher = audioServiceWatcher;

        subscription
            .RegisterBlocking<MtrSettingValueRequested>(HandleMtrSettingValueRequested)
            .RegisterBlocking<MtrSettingUpdateRequested>(HandleMtrSettingUpdateRequested)
            .RegisterBlocking<MtrSettingsRequested>(HandleMtrSettingsRequested)
            .RegisterBlocking<MtrServiceRestartRequested>(HandleMtrServiceRestartRequested)
            .RegisterBlocking<SessionEvent>(HandleSessionEvent)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
    }

    private void HandleSessionEvent(SessionEvent sessionEvent)
    {
        logger.LogInformation("Session event received: {Event}",
            sessionEvent.SessionEventType.ToString());
        SessionEventType seType = sessionEvent.SessionEventType;
        // Only logins reach the app manager; every other session event type is logged and dropped.
        if (seType == SessionEventType.Login)
        {
            mtrAppManager.SessionStarted();
        }
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The app manager gets its settings snapshot before the watcher starts, so the status
        // callbacks it later receives through OnAudioServiceStatus follow initialization.
        mtrAppManager.Initialize(mtrSettingsManager.GetMtrSettings());

        audioServiceWatcher.Start(gracefulShutdownToken);
        audioServiceWatcher.OnAudioServiceStatus += OnAudioServiceStatus;

        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribing first keeps status callbacks raised from here on away from the app manager
        // while it is being stopped.
        audioServiceWatcher.OnAudioServiceStatus -= OnAudioServiceStatus;

        mtrAppManager.Stop();
        audioServiceWatcher.Stop();
    }

    private void HandleMtrSettingsRequested(MtrSettingsRequested mtrSettingsRequested)
    {
        subscription.Publish(new MtrSettingsRead
        {
            Settings = mtrSettingsManager.GetMtrSettings()
        });
    }

    private void HandleMtrSettingValueRequested(MtrSettingValueRequested settingRequest)
    {
        subscription.Publish(new MtrSettingValueRead
        {
            Setting = mtrSettingsManager.GetMtrSetting(settingRequest.Name)
        });
    }

    private void HandleMtrSettingUpdateRequested(MtrSettingUpdateRequested settingUpdateRequested)
    {
        try
        {
            // changed is the setter's own return value, e.g. false from the repository when the
            // registry key is absent; unknown or read-only names and unparsable values throw into
            // the catch below.
            var changed = mtrSettingsManager.ProcessMtrSettingsRequest(settingUpdateRequested.Name,
                settingUpdateRequested.Value);
            if (changed)
            {
                mtrAppManager.AppSettingsChanged(settingUpdateRequested.Name, settingUpdateRequested.Value);
            }

            // ErrorDesc stays empty on the normal path even when Status is false, so an empty
            // description tells a plain no-change apart from an exception.
            subscription.Publish(new MtrSettingUpdated
            {
                Name = settingUpdateRequested.Name,
                Status = changed,
                ErrorDesc = ""
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating MTR setting {SettingupdaterequestedName}",
                settingUpdateRequested.Name);
            subscription.Publish(new MtrSettingUpdated
            {
                Name = settingUpdateRequested.Name,
                Status = false,
                ErrorDesc = ex.Message
            });
        }

        // Runs after both the success and failure paths, so the requester always receives the
        // setting's current value, e.g. the old value after a failed write.
        HandleMtrSettingValueRequested(new MtrSettingValueRequested { Name = settingUpdateRequested.Name });
    }

    private void HandleMtrServiceRestartRequested(MtrServiceRestartRequested requested)
    {
        mtrAppManager.RestartMIRIVO();
    }

    private void HandleDeviceAttached(DeviceAttached attached)
    {
        // The update delegate ignores the old value and stores the newly reported PID.
        attachedPidsById.AddOrUpdate(attached.Properties.DeviceId, attached.Properties.Pid,
            (_, _) => attached.Properties.Pid);
        // The map is updated before the E70 check so IsE70Attached already reflects this attach.
        OnE70AttachedChange(attached.Properties);
    }

    private void HandleDeviceDetached(DeviceDetached detatched)
    {
        // Removing an id that was never recorded is a no-op.
        attachedPidsById.TryRemove(detatched.Properties.DeviceId, out _);
        OnE70AttachedChange(detatched.Properties);
    }

    private bool IsE70Attached()
    {
        // String == is an ordinal, case-sensitive match; true as soon as one attached device
        // carries the E70 PID.
        return attachedPidsById.Any(keyValuePair => keyValuePair.Value == MtrSettingsConstants.E70DevicePid);
    }
    private void OnAudioServiceStatus(bool osServiceEnabled, bool serviceRunning)
    {
        // The running flag only updates the repository's in-memory value and is then republished
        // as a MtrSettingValueRead.
        mtrSettingsManager.ProcessMtrSettingsRequest(MtrSettingsConstants.SettingAudioServiceRunning, serviceRunning);
        HandleMtrSettingValueRequested(new MtrSettingValueRequested
        {
            Name = MtrSettingsConstants.SettingAudioServiceRunning
        });

        var audioServiceEnabled = mtrSettingsManager.GetMtrSetting(MtrSettingsConstants.SettingAudioServiceEnabled)
            .ValueBool ?? false;
        var audioServiceConfigured = mtrSettingsManager.GetMtrSetting(MtrSettingsConstants.SettingAudioServiceConfigured)
            .ValueBool ?? false;

        //If the audio service is enabled by the IT Admin
        //    OR (
        //       there is no audio setting specified by the IT Admin AND E70 is attached
        //       )
        var serviceEnabled = audioServiceEnabled ||
                             (!audioServiceConfigured && IsE70Attached());

        // Worked cases: enabled false, configured false, an E70 attached gives true; enabled
        // false, configured true gives false whatever is attached; enabled true gives true.
        mtrAppManager.HandleAudioServiceStatus(serviceEnabled, osServiceEnabled, serviceRunning);
    }

    private void OnE70AttachedChange(DeviceData deviceData)
    {
        // Devices with any other PID never change the audio service state.
        if (deviceData.Pid != MtrSettingsConstants.E70DevicePid)
        {
            return;
        }

        //If an audio setting was specified by the IT Admin
        //    Then nothing needs to be done.
        //If audio setting was not specified by the IT Admin
        //    Then we should change the state of the service based on the absence or presence of a device.
        if (mtrSettingsManager.GetMtrSetting(MtrSettingsConstants.SettingAudioServiceConfigured).ValueBool ?? false)
        {
            // A stored value of either 0 or 1 counts as configured, so an explicit disable is
            // never overridden by attach events.
            return;
        }

        // With two E70s attached, detaching one leaves this true, so the service stays enabled.
        bool e70Attached = IsE70Attached();

        logger.LogInformation(
            "E70 attach/detach detected and E70 audio service state is not configured, {action} E70 audio service based on the {state} of an E70 device",
            e70Attached ? "enable" : "disable", e70Attached ? "presence" : "absence");
        // Only the enabled state is pushed here; the running state reaches the app manager
        // separately through OnAudioServiceStatus.
        mtrAppManager.HandleAudioServiceEnabled(e70Attached);
    }
}
