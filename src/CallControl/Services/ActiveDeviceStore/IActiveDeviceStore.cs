/*
 * Maps each plugin Guid to an ActiveAudioDeviceInfo with an activated flag. Entries can be read
 * for a single plugin, as all entries, or as lists of plugins with activated or inactive devices.
 * As an IAudioMixerMuteListener, the store also receives mixer mute changes and republishes them
 * through AudioMixerMuteChanged.
 */
using CallControl.Plugins;
using System;
using System.Collections.Generic;

namespace CallControl.Services.ActiveDeviceStore
{
    public interface IActiveDeviceStore : IAudioMixerMuteListener
    {
        event Action<string, bool> AudioMixerMuteChanged;

        ActiveAudioDeviceInfo GetActiveDevice(Guid pluginGuid);

        bool HasActiveDevice(Guid pluginGuid);

        void SetActiveDevice(Guid pluginGuid, ActiveAudioDeviceInfo deviceInfo);

        bool SetActivated(Guid pluginGuid, bool activated);

        bool Remove(Guid pluginGuid);

        /// <summary>
        /// Returns tuples named PluginId and Device, pairing each plugin Guid with its stored info.
        /// </summary>
        IReadOnlyList<(Guid PluginId, ActiveAudioDeviceInfo Device)> GetAllActiveDevices();

        IReadOnlyList<Guid> GetPluginsWithInactiveDevices();

        IReadOnlyList<Guid> GetPluginsWithActivatedDevices();

        void Clear();
    }
}
