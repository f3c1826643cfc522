// Stand-in for NAudio.CoreAudioApi (the Windows audio endpoints, their mute state and audio sessions): the members
// CallControlApp's SystemAudioDeviceEnumerator, WinSystemAudioDevice, VolumeController and AudioDeviceSession call.
// The endpoints are the lines of the file $CALLCONTROL_AUDIO_ENDPOINTS (default /tmp/callcontrol-audio-endpoints.txt):
//   id <TAB> name <TAB> capture|render [<TAB> Bluetooth path, e.g. BTHENUM\{...}&0&AABBCCDDEEFF]
// A line added to the file arrives as a new active endpoint (OnDeviceStateChanged); mute and volume are kept in memory
// and a mute change is reported to the endpoint's OnVolumeNotification handlers as Windows does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }

    public enum AudioSessionState
    {
        AudioSessionStateInactive = 0,
        AudioSessionStateActive = 1,
        AudioSessionStateExpired = 2,
    }
}

namespace NAudio.CoreAudioApi
{
    using NAudio.CoreAudioApi.Interfaces;

    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public struct PropertyKey(Guid formatId, int propertyId)
    {
        public Guid formatId = formatId;
        public int propertyId = propertyId;
    }

    public class PropertyStoreProperty(object value)
    {
        public object Value { get; } = value;
    }

    public class PropertyStore(Dictionary<PropertyKey, object> values)
    {
        public bool Contains(PropertyKey key) => values.ContainsKey(key);
        public PropertyStoreProperty this[PropertyKey key] => new(values[key]);
    }

    public class AudioVolumeNotificationData(Guid eventContext, bool muted, float masterVolume)
    {
        public Guid Guid { get; } = eventContext;
        public bool Muted { get; } = muted;
        public float MasterVolume { get; } = masterVolume;
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioEndpointVolume
    {
        private bool mute;

        public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification;

        public float MasterVolumeLevelScalar { get; set; } = 0.5f;

        public bool Mute
        {
            get => mute;
            set
            {
                mute = value;
                OnVolumeNotification?.Invoke(new AudioVolumeNotificationData(Guid.NewGuid(), value, MasterVolumeLevelScalar));
            }
        }

        /// <summary>
        /// Windows moves the volume by one of the endpoint's own steps, but this stub uses a fixed
        /// 0.02, clamped to 0..1.
        /// </summary>
        public void VolumeStepUp() => MasterVolumeLevelScalar = Math.Min(1f, MasterVolumeLevelScalar + 0.02f);
        public void VolumeStepDown() => MasterVolumeLevelScalar = Math.Max(0f, MasterVolumeLevelScalar - 0.02f);
    }

    public class SimpleAudioVolume
    {
        public float Volume { get; set; } = 1f;
    }

    public class AudioSessionControl
    {
        public AudioSessionState State => AudioSessionState.AudioSessionStateInactive;
        public uint GetProcessID => 0;
    }

    public class SessionCollection
    {
        /// <summary>
        /// No audio sessions exist in this stub, so Count is always 0, unlike Windows, which lists
        /// the endpoint's sessions.
        /// </summary>
        public int Count => 0;
        public AudioSessionControl this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class AudioSessionManager
    {
        public SimpleAudioVolume SimpleAudioVolume { get; } = new();
        public SessionCollection Sessions { get; } = new();
        public void RefreshSessions() { }
    }

    public class MMDevice : IDisposable
    {
        private static readonly PropertyKey BluetoothPathKey =
            new(new Guid(0xB3F8FA53, 0x0004, 0x438E, 0x90, 0x03, 0x51, 0xA4, 0x6E, 0x13, 0x9B, 0xFC), 39);

        internal MMDevice(string id, string name, DataFlow dataFlow, string bluetoothPath)
        {
            ID = id;
            FriendlyName = DeviceFriendlyName = name;
            DataFlow = dataFlow;
            var values = new Dictionary<PropertyKey, object>();
            if (bluetoothPath.Length > 0)
                values[BluetoothPathKey] = bluetoothPath;
            Properties = new PropertyStore(values);
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public string DeviceFriendlyName { get; }
        public DataFlow DataFlow { get; }
        /// <summary>
        /// Every endpoint reads as Active here, while Windows reports the device's real state.
        /// </summary>
        public DeviceState State => DeviceState.Active;
        public PropertyStore Properties { get; }
        public AudioEndpointVolume AudioEndpointVolume { get; } = new();
        public AudioSessionManager AudioSessionManager { get; } = new();

        public void Dispose() { }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private static readonly string EndpointsPath =
            Environment.GetEnvironmentVariable("CALLCONTROL_AUDIO_ENDPOINTS") ?? "/tmp/callcontrol-audio-endpoints.txt";
        private static readonly Dictionary<string, MMDevice> Endpoints = new();
        private readonly List<IMMNotificationClient> clients = new();
        private Timer? watchTimer;

        public MMDeviceEnumerator()
        {
            lock (Endpoints)
                Load();
        }

        private static List<MMDevice> Load()
        {
            var added = new List<MMDevice>();
            if (!File.Exists(EndpointsPath))
                return added;
            foreach (var fields in File.ReadAllLines(EndpointsPath).Select(line => line.Split('\t')).Where(f => f.Length >= 3))
            {
                if (Endpoints.ContainsKey(fields[0]))
                    continue;
                var device = new MMDevice(fields[0], fields[1], fields[2] == "capture" ? DataFlow.Capture : DataFlow.Render,
                    fields.Length > 3 ? fields[3] : string.Empty);
                Endpoints[device.ID] = device;
                added.Add(device);
            }
            return added;
        }

        /// <summary>
        /// stateMask is ignored and every loaded endpoint of the flow is returned, unlike Windows,
        /// which filters by state.
        /// </summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            lock (Endpoints)
                return Endpoints.Values.Where(d => dataFlow == DataFlow.All || d.DataFlow == dataFlow).ToList();
        }

        public MMDevice GetDevice(string id)
        {
            lock (Endpoints)
                return Endpoints[id];
        }

        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            clients.Add(client);
            // Windows pushes device events as they happen, but this stub polls the file every 500
            // ms. It reports only newly added lines, as OnDeviceStateChanged with Active, and
            // never removals or default-device changes.
            watchTimer ??= new Timer(_ =>
            {
                List<MMDevice> added;
                lock (Endpoints)
                    added = Load();
                foreach (var device in added)
                    foreach (var listener in clients.ToList())
                        listener.OnDeviceStateChanged(device.ID, DeviceState.Active);
            }, null, 500, 500);
            return 0;
        }

        public void Dispose() => watchTimer?.Dispose();
    }
}
