// Stand-in for the HP.ExternalDisplayControl SDK (a display device SDK, not available here): the simulated
// hardware behind it. One supported HP monitor with VCP features and a built-in camera, kept in a JSON state file
// (HP_DISPLAY_SIMULATION, default <temp>/hp-display-simulation.json) that is read on every VCP read, so an edit of
// the file is a change made on the monitor's own menu. Writing "Monitor" or "Camera" (optionally followed by
// " Disconnected") to <state file>.devicechange raises a device-change event, as a plug or unplug would.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

namespace HP.ExternalDisplayControl
{
    internal static class SimulatedDevices
    {
        private static readonly object _gate = new object();

        public static string StatePath =>
            Environment.GetEnvironmentVariable("HP_DISPLAY_SIMULATION") ?? Path.Combine(Path.GetTempPath(), "hp-display-simulation.json");

        private const string DefaultState = @"{
  ""Monitor"": { ""SerialNumber"": ""CNC4151SIM"", ""Manufacturer"": ""HPN"", ""ProductCode"": ""3A4B"", ""Name"": ""HP E24m G4 Conferencing Monitor"",
                 ""HWRevision"": ""A01"", ""MACAddress"": ""00:11:22:33:44:55"", ""FirmwareVersion"": ""1.0.4"", ""AvailableFirmwareVersion"": ""1.0.6"" },
  ""Supported"": { ""Brightness"": [], ""Contrast"": [], ""InputSource"": [], ""OSD"": [],
                   ""SixAxisRed"": [], ""SixAxisGreen"": [], ""SixAxisYellow"": [], ""FactoryReset"": [],
                   ""PowerFunction"": [ ""OSD_POWER_SAVER_MODE"", ""OSD_PERFORMANCE_MODE"" ] },
  ""Values"": { ""Brightness"": 50, ""Contrast"": 50, ""InputSelect"": ""DisplayPort1"",
                ""InputSources"": [ ""DisplayPort1"", ""HDMI1"", ""USBCVideoSource1"" ],
                ""ColorPresets"": [ ""Standard"", ""WarmColorTemperatures"", ""CoolColorTemperatures"", ""Color_Preset_Custom_RGB_C06A"" ], ""ColorPreset"": ""Standard"",
                ""RedVideoGain"": 255, ""GreenVideoGain"": 255, ""BlueVideoGain"": 255, ""PowerMode"": ""OSD_PERFORMANCE_MODE"",
                ""MasterVolume"": 40, ""MasterVolumeMute"": false },
  ""Camera"": { ""Name"": ""HP 5MP Camera"", ""DevicePath"": ""\\\\?\\usb#vid_03f0&pid_0a4e&mi_00#7&1f0c0a5&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}\\global"",
                ""Brightness"": 128, ""Contrast"": 32, ""Saturation"": 64, ""Pan"": 0, ""Tilt"": 0, ""Zoom"": 100, ""WhiteBalance"": 4600, ""BackLightCompensation"": 0 }
}";

        /// <summary>Reads the current state of the simulated devices.</summary>
        public static JObject Read()
        {
            lock (_gate)
            {
                if (!File.Exists(StatePath))
                {
                    File.WriteAllText(StatePath, DefaultState);     // the factory state, for the menu to change
                }
                return JObject.Parse(File.ReadAllText(StatePath));
            }
        }

        /// <summary>Changes the state under the lock and writes it back.</summary>
        public static void Write(Action<JObject> change)
        {
            lock (_gate)
            {
                var state = Read();
                change(state);
                File.WriteAllText(StatePath, state.ToString(Formatting.Indented));
            }
        }

        public static JToken Value(string section, string key) => Read()[section]?[key];

        public static bool SetValue(string section, string key, JToken value)
        {
            if (Value(section, key) == null)
            {
                return false;
            }
            Write(s => s[section][key] = value);
            return true;
        }

        /// <summary>Watches for the device-change trigger file and reports (device, disconnected) on each one.</summary>
        public static Timer WatchDeviceChanges(Action<string, bool> report)
        {
            return new Timer(_ =>
            {
                var trigger = StatePath + ".devicechange";
                if (!File.Exists(trigger))
                {
                    return;
                }
                var text = File.ReadAllText(trigger).Trim();
                File.Delete(trigger);
                report(text.StartsWith("Camera", StringComparison.OrdinalIgnoreCase) ? "Camera" : "Monitor",
                    text.EndsWith("Disconnected", StringComparison.OrdinalIgnoreCase));
            }, null, 500, 500);
        }
    }
}
