// Stand-in for the HP.ExternalDisplayControl SDK (a display device SDK, not available here): DisplayControls and
// its handlers, with only the members the display manager calls, working on the simulated devices of
// SimulatedDevices.cs. A feature the simulated monitor does not list in "Supported"/"Values" answers as unsupported.
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Interfaces;
using HP.ExternalDisplayControl.Model;
using HP.ExternalDisplayControl.Model.Camera;
using HP.ExternalDisplayControl.Model.FirmwareUpdate;
using HP.ExternalDisplayControl.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HP.ExternalDisplayControl.Interfaces
{
    public interface IDisplayControls
    {
        CameraHandler CameraHandler { get; }
        AudioHandler AudioHandler { get; }
        ColorPresetHandler ColorPreset { get; }
        ITAdminHandler ITAdminHandler { get; }
        PowerSchedulerHandler PowerSchedulerHandler { get; }
        MonitorHelper MonitorHelperInstance { get; }
        EventWindowHandler WindowHandler { get; }

        void Initialize(string logPath);
        void DeInitialize();
        List<MonitorInfo> GetDisplaysWithDetails();
        void FillVCPBasedDetails(string serialNumber);
        bool IsDisplayReady(string serialNumber);
        bool IsFeatureSupported(string serialNumber, VCPMasterFunction feature);
        List<VCPMasterFeature> GetSupportedFeatures(string serialNumber);

        bool GetFirmwareVersion(string serialNumber, out string version);
        void InitializeFWUpdateService(string serialNumber);
        bool CheckFirmwareUpdateAvailable();
        bool ExecuteFactoryReset(string serialNumber);

        bool GetBrightness(string serialNumber, out int value);
        bool SetBrightness(string serialNumber, int value);
        bool GetContrast(string serialNumber, out int value);
        bool SetContrast(string serialNumber, int value);
        bool GetSharpness(string serialNumber, out int value);
        bool SetSharpness(string serialNumber, int value);

        bool GetBlackStretch(string serialNumber, out VCPSubFunction value);
        bool SetBlackStretch(string serialNumber, VCPSubFunction value);
        bool GetDynamicContrast(string serialNumber, out VCPSubFunction value);
        bool SetDynamicContrast(string serialNumber, VCPSubFunction value);
        bool GetInputSelect(string serialNumber, out VCPSubFunction value);
        bool SetInputSelect(string serialNumber, VCPSubFunction value);
        bool GetInputAutoSwitch(string serialNumber, out VCPSubFunction value);
        bool SetInputAutoSwitch(string serialNumber, VCPSubFunction value);
        bool GetHotPlugDetection(string serialNumber, out VCPSubFunction value);
        bool SetHotPlugDetection(string serialNumber, VCPSubFunction value);
        bool GetPowerMode(string serialNumber, out VCPSubFunction value);
        bool SetPowerMode(string serialNumber, VCPSubFunction value);
        bool GetAINoiseCancellation(string serialNumber, out VCPSubFunction value);
        bool SetAINoiseCancellation(string serialNumber, VCPSubFunction value);
        bool GetUSBCConfiguration(string serialNumber, out VCPSubFunction value);
        bool SetUSBCConfiguration(string serialNumber, VCPSubFunction value);

        bool GetSupportedInputSourceValues(string serialNumber, out List<VCPSubFunction> values);
        bool GetPowerConsumption(string serialNumber, out string value);
        bool GetMACAddress(string serialNumber, out string value);
        bool GetResolution(string serialNumber, out string value);
        bool GetFrequency(string serialNumber, out string value);
        bool GetBackLightHours(string serialNumber, out int hours);
        bool GetSupportedResolutionFrequencyCollection(string serialNumber, out Dictionary<int, List<string>> collection);
        bool IsLightSensorPresent(string serialNumber);
        bool IsSpeakerPresent(string serialNumber);
        bool SetSpeakerMute(string serialNumber, VCPSubFunction value);

        bool GetAmbientLightSensorStatus(string serialNumber, ref VCPSubFunction value);
        bool SetAmbientLightSensorStatus(string serialNumber, VCPSubFunction value);
        bool GetAudioPresetStatus(string serialNumber, ref VCPSubFunction value);
        bool SetAudioPresetStatus(string serialNumber, VCPSubFunction value);

        VCPErrorCode GetResponseTime(string serialNumber, out VCPSubFunction value);
        VCPErrorCode SetResponseTime(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetAutoSleepModeStatus(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetAutoSleepModeStatus(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetHDRSettings(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetHDRSettings(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetCurrentDisplayPortMode(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetDisplayPortMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetConferencingMode(string serialNumber, ref VCPSubFunction value);
        VCPErrorCode SetConferencingMode(string serialNumber, VCPSubFunction value);
        VCPErrorCode GetPersistentUSBCInputState(string serialNumber, ref OnOffStatus value);
        VCPErrorCode SetPersistentUSBCInputState(string serialNumber, OnOffStatus value);
        VCPErrorCode GetWebCamStatus(string serialNumber, out WebCamStatus value);
        VCPErrorCode SetWebCamStatus(string serialNumber, VCPSubFunction value);

        ErrorCode SetResolutionAndFrequency(string serialNumber, string resolution, int frequency);
    }
}

namespace HP.ExternalDisplayControl
{
    public class DisplayControls : IDisplayControls
    {
        private Timer _deviceWatcher;
        private string _fwUpdateSerial;

        public DisplayControls(object logger)
        {
        }

        public CameraHandler CameraHandler { get; } = new CameraHandler();
        public AudioHandler AudioHandler { get; } = new AudioHandler();
        public ColorPresetHandler ColorPreset { get; } = new ColorPresetHandler();
        public ITAdminHandler ITAdminHandler { get; } = new ITAdminHandler();
        public PowerSchedulerHandler PowerSchedulerHandler { get; } = new PowerSchedulerHandler();
        public MonitorHelper MonitorHelperInstance { get; } = new MonitorHelper();
        public EventWindowHandler WindowHandler { get; } = new EventWindowHandler();

        public void Initialize(string logPath)
        {
            _deviceWatcher = SimulatedDevices.WatchDeviceChanges((device, disconnected) => WindowHandler.RaiseDeviceChanged(
                device == "Camera" ? EventWindowHandler.DeviceType.Camera : EventWindowHandler.DeviceType.Monitor,
                disconnected ? EventWindowHandler.ConnectionStatus.Disconnected : EventWindowHandler.ConnectionStatus.Connected));
        }

        public void DeInitialize()
        {
            _deviceWatcher?.Dispose();
            _deviceWatcher = null;
        }

        public List<MonitorInfo> GetDisplaysWithDetails()
        {
            return Monitors();
        }

        internal static List<MonitorInfo> Monitors()
        {
            var monitor = SimulatedDevices.Read()["Monitor"];
            return new List<MonitorInfo>
            {
                new MonitorInfo
                {
                    SerialNumber = (string)monitor["SerialNumber"],
                    Manufacturer = (string)monitor["Manufacturer"],
                    ProductCodeIDString = (string)monitor["ProductCode"],
                    UserFriendlyName = (string)monitor["Name"],
                    FirmwareInfo = new FirmwareInfo { HWRevision = (string)monitor["HWRevision"] },
                }
            };
        }

        public void FillVCPBasedDetails(string serialNumber)
        {
        }

        public bool IsDisplayReady(string serialNumber) => IsMonitor(serialNumber);

        internal static bool IsMonitor(string serialNumber) => serialNumber == (string)SimulatedDevices.Value("Monitor", "SerialNumber");

        public bool IsFeatureSupported(string serialNumber, VCPMasterFunction feature) =>
            GetSupportedFeatures(serialNumber)?.Exists(f => f.MasterFeature == feature) == true;

        public List<VCPMasterFeature> GetSupportedFeatures(string serialNumber)
        {
            if (!IsMonitor(serialNumber))
            {
                return null;
            }
            var state = SimulatedDevices.Read();
            var features = ((JObject)state["Supported"]).Properties().Select(p => new VCPMasterFeature
            {
                MasterFeature = (VCPMasterFunction)Enum.Parse(typeof(VCPMasterFunction), p.Name),
                SubFeatures = p.Value.Select(v => (VCPSubFunction)Enum.Parse(typeof(VCPSubFunction), (string)v)).ToList(),
            }).ToList();
            if (state["Camera"] != null)
            {
                features.Add(new VCPMasterFeature { MasterFeature = (VCPMasterFunction)0x04D3 });   // the built-in camera's VCP code
            }
            return features;
        }

        public bool GetFirmwareVersion(string serialNumber, out string version)
        {
            version = IsMonitor(serialNumber) ? (string)SimulatedDevices.Value("Monitor", "FirmwareVersion") : null;
            return version != null;
        }

        public void InitializeFWUpdateService(string serialNumber)
        {
            _fwUpdateSerial = serialNumber;
        }

        public bool CheckFirmwareUpdateAvailable()
        {
            var monitor = SimulatedDevices.Read()["Monitor"];
            return IsMonitor(_fwUpdateSerial) && (string)monitor["AvailableFirmwareVersion"] != (string)monitor["FirmwareVersion"];
        }

        /// <summary>Downloads and flashes the available firmware into the simulated monitor (takes a few seconds).</summary>
        public FirmwareFlashStatus DownloadAndSilentFlash()
        {
            if (!CheckFirmwareUpdateAvailable())
            {
                return FirmwareFlashStatus.WriteFail;
            }
            Thread.Sleep(2000);
            SimulatedDevices.Write(s => s["Monitor"]["FirmwareVersion"] = s["Monitor"]["AvailableFirmwareVersion"]);
            return FirmwareFlashStatus.None;
        }

        public bool ExecuteFactoryReset(string serialNumber)
        {
            if (!IsFeatureSupported(serialNumber, VCPMasterFunction.FactoryReset))
            {
                return false;
            }
            SimulatedDevices.Write(s => s["Values"]["Brightness"] = s["Values"]["Contrast"] = 50);
            return true;
        }

        private static bool GetInt(string serialNumber, string key, out int value)
        {
            var token = IsMonitor(serialNumber) ? SimulatedDevices.Value("Values", key) : null;
            value = token == null ? 0 : (int)token;
            return token != null;
        }

        private static bool SetInt(string serialNumber, string key, int value, int max = 100) =>
            IsMonitor(serialNumber) && value >= 0 && value <= max && SimulatedDevices.SetValue("Values", key, value);

        internal static bool GetSub(string serialNumber, string key, out VCPSubFunction value)
        {
            var token = IsMonitor(serialNumber) ? SimulatedDevices.Value("Values", key) : null;
            value = token == null ? VCPSubFunction.NA : (VCPSubFunction)Enum.Parse(typeof(VCPSubFunction), (string)token);
            return token != null;
        }

        /// <summary>Sets a VCP value; <paramref name="allowedKey"/> names the list of values the monitor accepts.</summary>
        internal static bool SetSub(string serialNumber, string key, VCPSubFunction value, string allowedKey = null)
        {
            if (!IsMonitor(serialNumber))
            {
                return false;
            }
            var allowed = allowedKey != null ? SimulatedDevices.Value("Values", allowedKey) : null;
            if (allowed != null && !allowed.Values<string>().Contains(value.ToString()))
            {
                return false;
            }
            return SimulatedDevices.SetValue("Values", key, value.ToString());
        }

        private static VCPErrorCode Code(bool success) => success ? VCPErrorCode.Success : VCPErrorCode.Unsupported;

        public bool GetBrightness(string serialNumber, out int value) => GetInt(serialNumber, "Brightness", out value);
        public bool SetBrightness(string serialNumber, int value) => SetInt(serialNumber, "Brightness", value);
        public bool GetContrast(string serialNumber, out int value) => GetInt(serialNumber, "Contrast", out value);
        public bool SetContrast(string serialNumber, int value) => SetInt(serialNumber, "Contrast", value);
        public bool GetSharpness(string serialNumber, out int value) => GetInt(serialNumber, "Sharpness", out value);
        public bool SetSharpness(string serialNumber, int value) => SetInt(serialNumber, "Sharpness", value);

        public bool GetBlackStretch(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "BlackStretch", out value);
        public bool SetBlackStretch(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "BlackStretch", value);
        public bool GetDynamicContrast(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "DynamicContrast", out value);
        public bool SetDynamicContrast(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "DynamicContrast", value);
        public bool GetInputSelect(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "InputSelect", out value);
        public bool SetInputSelect(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "InputSelect", value, "InputSources");
        public bool GetInputAutoSwitch(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "InputAutoSwitch", out value);
        public bool SetInputAutoSwitch(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "InputAutoSwitch", value);
        public bool GetHotPlugDetection(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "HotPlugDetection", out value);
        public bool SetHotPlugDetection(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "HotPlugDetection", value);
        public bool GetPowerMode(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "PowerMode", out value);
        public bool SetPowerMode(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "PowerMode", value);
        public bool GetAINoiseCancellation(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "AINoiseCancellation", out value);
        public bool SetAINoiseCancellation(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "AINoiseCancellation", value);
        public bool GetUSBCConfiguration(string serialNumber, out VCPSubFunction value) => GetSub(serialNumber, "USBCConfiguration", out value);
        public bool SetUSBCConfiguration(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "USBCConfiguration", value);

        public bool GetSupportedInputSourceValues(string serialNumber, out List<VCPSubFunction> values)
        {
            var token = IsMonitor(serialNumber) ? SimulatedDevices.Value("Values", "InputSources") : null;
            values = token?.Values<string>().Select(v => (VCPSubFunction)Enum.Parse(typeof(VCPSubFunction), v)).ToList();
            return values != null;
        }

        public bool GetPowerConsumption(string serialNumber, out string value)
        {
            // A panel draws more the brighter it is.
            value = GetInt(serialNumber, "Brightness", out int brightness) ? $"{12 + brightness * 18 / 100} W" : null;
            return value != null;
        }

        public bool GetMACAddress(string serialNumber, out string value)
        {
            value = IsMonitor(serialNumber) ? (string)SimulatedDevices.Value("Monitor", "MACAddress") : null;
            return value != null;
        }

        public bool GetResolution(string serialNumber, out string value)
        {
            value = null;
            return false;
        }

        public bool GetFrequency(string serialNumber, out string value)
        {
            value = null;
            return false;
        }

        public bool GetBackLightHours(string serialNumber, out int hours) => GetInt(serialNumber, "BackLightHours", out hours);

        public bool GetSupportedResolutionFrequencyCollection(string serialNumber, out Dictionary<int, List<string>> collection)
        {
            collection = null;
            return false;
        }

        public bool IsLightSensorPresent(string serialNumber) => GetSub(serialNumber, "AmbientLightSensor", out _);
        public bool IsSpeakerPresent(string serialNumber) => GetSub(serialNumber, "SpeakerMute", out _);
        public bool SetSpeakerMute(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "SpeakerMute", value);

        public bool GetAmbientLightSensorStatus(string serialNumber, ref VCPSubFunction value) => GetSub(serialNumber, "AmbientLightSensor", out value);
        public bool SetAmbientLightSensorStatus(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "AmbientLightSensor", value);
        public bool GetAudioPresetStatus(string serialNumber, ref VCPSubFunction value) => GetSub(serialNumber, "AudioPreset", out value);
        public bool SetAudioPresetStatus(string serialNumber, VCPSubFunction value) => SetSub(serialNumber, "AudioPreset", value);

        public VCPErrorCode GetResponseTime(string serialNumber, out VCPSubFunction value) => Code(GetSub(serialNumber, "ResponseTime", out value));
        public VCPErrorCode SetResponseTime(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "ResponseTime", value));
        public VCPErrorCode GetAutoSleepModeStatus(string serialNumber, ref VCPSubFunction value) => Code(GetSub(serialNumber, "AutoSleep", out value));
        public VCPErrorCode SetAutoSleepModeStatus(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "AutoSleep", value));
        public VCPErrorCode GetHDRSettings(string serialNumber, ref VCPSubFunction value) => Code(GetSub(serialNumber, "HDR", out value));
        public VCPErrorCode SetHDRSettings(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "HDR", value));
        public VCPErrorCode GetCurrentDisplayPortMode(string serialNumber, ref VCPSubFunction value) => Code(GetSub(serialNumber, "DisplayPortMode", out value));
        public VCPErrorCode SetDisplayPortMode(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "DisplayPortMode", value));
        public VCPErrorCode GetConferencingMode(string serialNumber, ref VCPSubFunction value) => Code(GetSub(serialNumber, "ConferencingMode", out value));
        public VCPErrorCode SetConferencingMode(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "ConferencingMode", value));

        public VCPErrorCode GetPersistentUSBCInputState(string serialNumber, ref OnOffStatus value)
        {
            var success = GetSub(serialNumber, "PersistentUSBCInputState", out var state);
            value = state == VCPSubFunction.ON ? OnOffStatus.On : OnOffStatus.Off;
            return Code(success);
        }

        public VCPErrorCode SetPersistentUSBCInputState(string serialNumber, OnOffStatus value) =>
            Code(SetSub(serialNumber, "PersistentUSBCInputState", value == OnOffStatus.On ? VCPSubFunction.ON : VCPSubFunction.Off));

        public VCPErrorCode GetWebCamStatus(string serialNumber, out WebCamStatus value)
        {
            var success = GetSub(serialNumber, "WebCam", out var state);
            value = state == VCPSubFunction.DisableDisplayCamera ? WebCamStatus.DisableWebCam : WebCamStatus.EableWebCam;
            return Code(success);
        }

        public VCPErrorCode SetWebCamStatus(string serialNumber, VCPSubFunction value) => Code(SetSub(serialNumber, "WebCam", value));

        public ErrorCode SetResolutionAndFrequency(string serialNumber, string resolution, int frequency) => ErrorCode.ERROR_NOT_SUPPORTED;
    }

    /// <summary>The built-in camera of the simulated monitor (UVC properties).</summary>
    public class CameraHandler
    {
        public class CameraDevice
        {
            public string Name { get; set; }
            public string DevicePath { get; set; }
        }

        public List<CameraDevice> GetAllCameraDevices()
        {
            var camera = SimulatedDevices.Read()["Camera"];
            return camera == null
                ? new List<CameraDevice>()
                : new List<CameraDevice> { new CameraDevice { Name = (string)camera["Name"], DevicePath = (string)camera["DevicePath"] } };
        }

        private static bool IsCamera(string id) => id != null && id == (string)SimulatedDevices.Value("Camera", "DevicePath");

        private static bool GetProperty(string id, string key, int min, int max, int step, out CameraPropertyValues values)
        {
            var token = IsCamera(id) ? SimulatedDevices.Value("Camera", key) : null;
            values = token == null ? null : new CameraPropertyValues { CurrentValue = (int)token, Minimum = min, Maximum = max, SteppingDelta = step };
            return values != null;
        }

        private static bool SetProperty(string id, string key, int value, int min, int max) =>
            IsCamera(id) && value >= min && value <= max && SimulatedDevices.SetValue("Camera", key, value);

        private static bool GetFlag(string id, string key, out bool value)
        {
            var token = IsCamera(id) ? SimulatedDevices.Value("Camera", key) : null;
            value = token != null && (bool)token;
            return token != null;
        }

        private static bool SetFlag(string id, string key, bool value) => IsCamera(id) && SimulatedDevices.SetValue("Camera", key, value);

        public bool GetBrightnessStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Brightness", 0, 255, 1, out values);
        public bool SetBrightnessStatus(string id, int value) => SetProperty(id, "Brightness", value, 0, 255);
        public bool GetContrastStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Contrast", 0, 95, 1, out values);
        public bool SetContrastStatus(string id, int value) => SetProperty(id, "Contrast", value, 0, 95);
        public bool GetSaturationStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Saturation", 0, 100, 1, out values);
        public bool SetSaturationStatus(string id, int value) => SetProperty(id, "Saturation", value, 0, 100);
        public bool GetPanStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Pan", -10, 10, 1, out values);
        public bool SetPanStatus(string id, int value) => SetProperty(id, "Pan", value, -10, 10);
        public bool GetTiltStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Tilt", -10, 10, 1, out values);
        public bool SetTiltStatus(string id, int value) => SetProperty(id, "Tilt", value, -10, 10);
        public bool GetZoomStatus(string id, out CameraPropertyValues values) => GetProperty(id, "Zoom", 100, 400, 10, out values);
        public bool SetZoomStatus(string id, int value) => SetProperty(id, "Zoom", value, 100, 400);
        public bool GetWhiteBalanceStatus(string id, out CameraPropertyValues values) => GetProperty(id, "WhiteBalance", 2800, 6500, 100, out values);
        public bool SetWhiteBalanceStatus(string id, int value) => SetProperty(id, "WhiteBalance", value, 0, 6500);
        public bool GetBackLightCompensationStatus(string id, out CameraPropertyValues values) => GetProperty(id, "BackLightCompensation", 0, 1, 1, out values);
        public bool SetBackLightCompensationStatus(string id, int value) => SetProperty(id, "BackLightCompensation", value, 0, 1);

        public bool GetFaceAESupportStatus(string id) => GetFlag(id, "FaceAE", out _);
        public bool GetFaceAEStatus(string id, out bool value) => GetFlag(id, "FaceAE", out value);
        public bool SetFaceAEStatus(string id, bool value) => SetFlag(id, "FaceAE", value);

        public bool IsFOVSupported(string id) => IsCamera(id) && SimulatedDevices.Value("Camera", "FOV") != null;

        public bool GetFOVValue(string id, out FOVType value)
        {
            var token = IsCamera(id) ? SimulatedDevices.Value("Camera", "FOV") : null;
            value = token == null ? default(FOVType) : (FOVType)Enum.Parse(typeof(FOVType), (string)token);
            return token != null;
        }

        public bool SetFOVValue(string id, FOVType value, out CameraPropertyValues values)
        {
            values = null;
            return IsFOVSupported(id) && SimulatedDevices.SetValue("Camera", "FOV", value.ToString());
        }

        public bool GetAICameraAutoFramingStatus(string id, out bool value) => GetFlag(id, "AIAutoFraming", out value);
        public bool SetAICameraAutoFramingStatus(string id, bool value) => SetFlag(id, "AIAutoFraming", value);
        public bool GetAICameraBGBlurStatus(string id, out bool value) => GetFlag(id, "AIBGBlur", out value);
        public bool SetAICameraBGBlurStatus(string id, bool value) => SetFlag(id, "AIBGBlur", value);
        public bool GetAICameraHDRStatus(string id, out bool value) => GetFlag(id, "AIHDR", out value);
        public bool SetAICameraHDRStatus(string id, bool value) => SetFlag(id, "AIHDR", value);
        public bool GetAICameraFaceAEStatus(string id, out bool value) => GetFlag(id, "AIFaceAE", out value);
        public bool SetAICameraFaceAEStatus(string id, bool value) => SetFlag(id, "AIFaceAE", value);

        public bool ExecuteCameraReset(string id)
        {
            if (!IsCamera(id))
            {
                return false;
            }
            SimulatedDevices.Write(s => { s["Camera"]["Pan"] = s["Camera"]["Tilt"] = 0; s["Camera"]["Zoom"] = 100; });
            return true;
        }
    }

    /// <summary>The system's master volume, as the SDK's audio helper reports it.</summary>
    public class AudioHandler
    {
        public float GetMasterVolume() => (float)SimulatedDevices.Value("Values", "MasterVolume");
        public void SetMasterVolume(int value) => SimulatedDevices.SetValue("Values", "MasterVolume", value);
        public bool GetMasterVolumeMute() => (bool)SimulatedDevices.Value("Values", "MasterVolumeMute");
        public void SetMasterVolumeMute(bool value) => SimulatedDevices.SetValue("Values", "MasterVolumeMute", value);
    }

    public class ColorPresetHandler
    {
        public bool GetSupportedColorPresetValues(string serialNumber, out List<VCPSubFunction> values)
        {
            var token = DisplayControls.IsMonitor(serialNumber) ? SimulatedDevices.Value("Values", "ColorPresets") : null;
            values = token?.Values<string>().Select(v => (VCPSubFunction)Enum.Parse(typeof(VCPSubFunction), v)).ToList();
            return values != null;
        }

        public bool GetColorPresetValue(string serialNumber, out VCPSubFunction value) => DisplayControls.GetSub(serialNumber, "ColorPreset", out value);
        public bool SetColorPresetValue(string serialNumber, VCPSubFunction value) => DisplayControls.SetSub(serialNumber, "ColorPreset", value, "ColorPresets");

        public bool GetRGBGainValue(string serialNumber, VCPMasterFunction gain, out int value)
        {
            var token = DisplayControls.IsMonitor(serialNumber) ? SimulatedDevices.Value("Values", gain.ToString()) : null;
            value = token == null ? 0 : (int)token;
            return token != null;
        }

        public bool SetRGBGainValue(string serialNumber, VCPMasterFunction gain, int value) =>
            DisplayControls.IsMonitor(serialNumber) && value >= 0 && value <= 255 && SimulatedDevices.SetValue("Values", gain.ToString(), value);
    }

    public class ITAdminHandler
    {
        public bool IsITAdminSpeakerPresent(string serialNumber) => DisplayControls.GetSub(serialNumber, "ITAdminSpeaker", out _);
        public bool GetWebcamSupportStatus(string serialNumber) => DisplayControls.GetSub(serialNumber, "ITAdminWebCam", out _);

        public VCPErrorCode GetITAdminSpeakerStatus(string serialNumber, ref VCPSubFunction value) =>
            DisplayControls.GetSub(serialNumber, "ITAdminSpeaker", out value) ? VCPErrorCode.Success : VCPErrorCode.Unsupported;

        public VCPErrorCode SetITAdminSpeakerStatus(string serialNumber, VCPSubFunction value) =>
            DisplayControls.SetSub(serialNumber, "ITAdminSpeaker", value) ? VCPErrorCode.Success : VCPErrorCode.Unsupported;

        public VCPErrorCode GetITAdminWebCamStatus(string serialNumber, ref VCPSubFunction value) =>
            DisplayControls.GetSub(serialNumber, "ITAdminWebCam", out value) ? VCPErrorCode.Success : VCPErrorCode.Unsupported;

        public VCPErrorCode SetITAdminWebCamStatus(string serialNumber, VCPSubFunction value) =>
            DisplayControls.SetSub(serialNumber, "ITAdminWebCam", value) ? VCPErrorCode.Success : VCPErrorCode.Unsupported;
    }

    /// <summary>The power scheduler; the simulated monitor has none.</summary>
    public class PowerSchedulerHandler
    {
        public bool GetSchedulerDetails(string serialNumber, ref ArrayList details) => false;
        public bool DisableScheduler(string serialNumber) => false;
        public bool EnableScheduler(string serialNumber, SchedulerAction action, string time, SchedulerOccurrence occurrence,
            DateTime endDate = default(DateTime), List<VCPSubFunction> days = null) => false;
    }

    public class MonitorHelper
    {
        public bool GetMonitorInfo(string serialNumber, ref MonitorInfo info)
        {
            info = DisplayControls.Monitors().Find(m => m.SerialNumber == serialNumber);
            return info != null;
        }
    }
}
