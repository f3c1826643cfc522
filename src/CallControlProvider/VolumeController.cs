/*
 * Raises or lowers the volume of the first active playback endpoint whose friendly name contains
 * the stored device name. Setting the name and each volume step share one lock, so a step sees a
 * consistent name.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System;
using System.Linq;

namespace CallControlProvider
{
    /// <summary>
    /// Steps the volume of the Windows playback endpoint of the headset the call control SDK is attached to.
    /// </summary>
    public class VolumeController(ILogger logger) : IDisposable
    {
        private readonly object volumeLock = new();
        private readonly MMDeviceEnumerator deviceEnumerator = new();
        private string sdkAttachedDeviceName = string.Empty;

        public void SetSdkAttachedDeviceName(string deviceName)
        {
            lock (volumeLock)
            {
                // A null name is stored as empty, which makes every later step find no endpoint.
                sdkAttachedDeviceName = deviceName ?? string.Empty;
            }
        }

        public string GetSdkAttachedDeviceName()
        {
            lock (volumeLock)
            {
                return sdkAttachedDeviceName;
            }
        }

        public void VolumeUp() => StepVolume(volume => volume.VolumeStepUp());

        public void VolumeDown() => StepVolume(volume => volume.VolumeStepDown());

        private void StepVolume(Action<AudioEndpointVolume> step)
        {
            lock (volumeLock)
            {
                try
                {
                    // Contains is an ordinal, case-sensitive match; for example, "Speakers
                    // (Headset X)" matches "Headset X". An empty stored name matches nothing.
                    var device = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                        .FirstOrDefault(d => !string.IsNullOrEmpty(sdkAttachedDeviceName) && d.DeviceFriendlyName.Contains(sdkAttachedDeviceName));
                    if (device == null)
                    {
                        logger.LogWarning("No playback endpoint found for device {DeviceName}", sdkAttachedDeviceName);
                        return;
                    }

                    // VolumeStepUp and VolumeStepDown move the endpoint's volume by one of its own
                    // steps.
                    step(device.AudioEndpointVolume);
                }
                catch (Exception ex)
                {
                    // Failures while enumerating endpoints or stepping are logged and not
                    // rethrown.
                    logger.LogError(ex, "Volume step failed for device {DeviceName}", sdkAttachedDeviceName);
                }
            }
        }

        public void Dispose()
        {
            deviceEnumerator.Dispose();
        }
    }
}
