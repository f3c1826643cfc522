/*
 * Polls the "Participant Count" setting, every 5 seconds unless the device's "Participant Count
 * Interval" setting supplies an interval, and publishes the count as a face tracking update.
 */
using LensControlService.Events;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceSettingsMonitor;

public class ParticipantCountMonitor : SettingMonitorBase
{
    public ParticipantCountMonitor()
    {
        SettingName = "Participant Count";
        MonitorFrequencySetting = "Participant Count Interval";
        MonitorFrequencySeconds = 5;
    }

    public override IEvent GetSettingUpdatedEvent(DeviceData device, Setting newSettingValue) =>
        new DeviceFaceTrackingUpdated()
        {
            DeviceId = device.LensDeviceId,
            Mac = device.LensDeviceId,
            Count = newSettingValue.ValueInt ?? 0,
            UpdateTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
}
