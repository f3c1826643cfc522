using LensControlService.Events.Data;
using LensControlService.BraroRa;
using System;


namespace LensControlService.DeviceLibraries
{
    /// <summary>
    /// Enable or Disable Aers sreams for devices determined by the DeviceId
    /// </summary>
    public record BusAERSEventSetting
    {
        /// <summary>
        /// Unique Device Identifier
        /// </summary>
        public string DeviceId
        {
            get
            {
                return _deviceId;
            }
            init
            {
                _deviceId = value;
            }
        }
        /// <summary>
        /// Defaults to empty so DeviceId is non-null when an initializer omits it.
        /// </summary>
        private readonly string _deviceId = string.Empty;

        /// <summary>
        /// Sets the individual AERS setting for the device
        /// </summary>
        public AERSEventSetting[] Settings
        {
            get
            {
                return _settings;
            }
            init
            {
                _settings = value;
            }
        }
        /// <summary>
        /// Defaults to an empty array so callers can enumerate without a null check. Record
        /// equality compares this array by reference, so equal contents in separate arrays are
        /// unequal.
        /// </summary>
        private readonly AERSEventSetting[] _settings = Array.Empty<AERSEventSetting>();
    }

    /// <summary>
    /// The setting serializes under "payload", whatever the C# property name.
    /// </summary>
    public record BusCallControlAERSEventSetting : BusRequest
    {
        /// <summary>
        /// Payload of bus request
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("payload")]
        public BusAERSEventSetting AERSSetting
        {
            get
            {
                return _aersSettings;
            }
            init
            {
                _aersSettings = value;
            }
        }
        /// <summary>
        /// Defaults to an empty instance so the payload object is present when omitted.
        /// </summary>
        private readonly BusAERSEventSetting _aersSettings = new();
    } 

    public record BusSetPrimaryDevice
    {
        /// <summary>
        /// Unique Device Identifier
        /// </summary>
        public string DeviceId
        {
            get
            {
                return _deviceId;
            }
            init
            {
                _deviceId = value;
            }
        }
        private readonly string _deviceId = string.Empty;
    }

    /// <summary>
    /// Payload serializes under "payload" and defaults to an empty instance.
    /// </summary>
    public record BusCallControlSetPrimaryDevice : BusRequest
    {
        /// <summary>
        /// Payload of bus request
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("payload")]
        public BusSetPrimaryDevice Payload
        {
            get
            {
                return _payload;
            }
            init
            {
                _payload = value;
            }
        }
        private readonly BusSetPrimaryDevice _payload = new();
    }
}
