using System;
using System.Collections.Immutable;
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities
{
    /// <summary>
    /// As a record, instances compare by the values of all properties. ConnectionDetails compares
    /// by list reference, not by contents. Properties with set can change after creation, which
    /// changes equality and the hash code, so an instance used as a dictionary key or set member
    /// must not be mutated. A with expression copies references, so ProductImages and SupportData
    /// are shared between the copy and the original.
    /// </summary>
    public record DeviceData
    {
        /// <summary>
        /// Unique Identifier of the Device
        /// </summary>
        public string DeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Unique Identifier of either Device itself or it's parent device
        /// </summary>
        public string ParentDeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Product Id of the Device
        /// </summary>
        public string Pid { get; init; } = string.Empty;

        /// <summary>
        /// Vendor Id of the device
        /// </summary>
        public string Vid { get; init; } = string.Empty;

        /// <summary>
        /// Bus ID of the USB\VID_046D device. Mostly being supplied via Bladerunner events.
        /// </summary>
        public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Bus ID of the USB connection. Mostly being supplied via Bladerunner events.
        /// </summary>
        public string UsbConnectionBusDeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Field for data from BladeRunner - for completely new devices will be populated from DigitalCatalog
        /// </summary>
        public string ProductName { get; set; } = string.Empty;

        /// <summary>
        /// Field for data from Lens
        /// </summary>
        public string SystemName { get; set; } = string.Empty;

        /// <summary>
        /// Manufacturer name of the device"
        /// </summary>
        public string ManufacturerName { get; init; } = string.Empty;

        /// <summary>
        /// Serial number of the device"
        /// </summary>
        public string SerialNumber { get; init; } = string.Empty;

        /// <summary>
        /// Tattoo number of the device (if any - not all devices use tattoo)
        /// </summary>
        public string TattooSerialNumber { get; init; } = string.Empty;

        /// <summary>
        /// Serial number that's displayed to the user in LGS\LGHUB and which is stored in registry.
        /// This one takes into account all other numbers: SerialNumber, TattooSerialNumber and BuildCode.
        /// So if only BuildCode exists the displayed one will be BuildCode
        /// if both BuildCode and Serial exist the displayed one will be BuildCode_SerialNumber...
        /// Logic is here: BL::DataCollector::getDeviceDataFromHidppDev
        /// If display SN had to be changed retrieved somehow after device attach this should be changed
        /// the same way as it's done by BladeRunner. Unfortunately changing cache of devices doesn't work!
        /// </summary>
        public string DisplaySerialNumber { get; init; } = string.Empty; 

        /// <summary>
        /// Build codes are appended to the end of the serial number, as trailing digits.
        /// </summary>
        public string BuildCode { get; init; } = string.Empty;

        /// <summary>
        /// It's called as InternalDevice in legacy. Internal device represent the different software module on the device (e.g MCU, Bootloader)
        /// It Tells about the different version of the software module on the device. 
        /// `FirmwareComponents` is a mapping of software module (e.g MCU, Bootloader, Hardware etc) with their name (MCU SB, Bl HB) e.g,
        /// MCU => MCU_32.00_0003, MCU_32.00_0003 => <minor_version> _ <majro_version> _ <build_number>
        /// We can check the availability of update using these `FirmwareComponents`.
        /// And also used to update the software module on the device usign unifying pairing protocol (e.g 0x00c1)
        /// </summary>
        public FirmwareComponentsVersions FirmwareComponents { get; init; } = new FirmwareComponentsVersions();

        /// <summary>
        /// String representation of `FirmwareComponents`
        /// </summary>
        public string FirmwareVersion { get; init; } = string.Empty;

        /// <summary>
        /// Whether device is attached or not
        /// </summary>
        public bool Attached { get; set; }

        /// <summary>
        /// Whether device in in DFU mode or not
        /// </summary>
        public bool DfuMode { get; init; }

        /// <summary>
        /// Constant to store value of DFU Protocol type from Bladerunner.
        /// </summary>
        public string BladerunnerDfuProtocolType { get; init; } = string.Empty;

        /// <summary>
        /// Stores Last attached time.
        /// </summary>
        public DateTime LastAttachedUtc { get; init; }

        /// <summary>
        /// Whether device is disabled or not
        /// </summary>
        public DeviceState State { get; set; }

        /// <summary>
        /// The UUPUpdate2 protocol (0x00C1) v4 introduced support for devices with multiple components and state per component. But only with up to 3 components.
        /// This state shows this.
        /// </summary>
        public MultiComponentState MultiComponentState { get; init; }

        /// <summary>
        /// Null unless set. Unlike ProductImages and SupportData, it has no default instance.
        /// </summary>
        public PeerDevices? PeerDevices { get; init; }

        /// <summary>
        /// Identifying device in lens
        /// </summary>
        public string LensProductId { get; set; } = string.Empty;

        /// <summary>
        /// Private IP of the device
        /// </summary>
        public string PrivateIp { get; set; } = string.Empty;

        /// <summary>
        /// MAC address of the device
        /// </summary>
        public string MacAddress { get; set; } = string.Empty;

        /// <summary>
        /// Whether the device is directly connected via USB (e.g mouse) or via Wireless (e.g Unifying receiver)
        /// </summary>
        public string DeviceConnectionTypeToHostPc { get; set; } = "Unknown";

        /// <summary>
        /// Type of the DFU protocol (0x01c1, 0x1d4b or unknown) used by the device. Used when determining which protocol to use.
        /// </summary>
        public DeviceDfuProtocol DfuProtocol { get; set; }

        /// <summary>
        /// Address of the device. e.g added via AddDevice API, where hostpc have to specify the address
        /// </summary>
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// Path for archieve used for restoring firmware
        /// </summary>
        public string RecoveryArchivePath { get; set; } = string.Empty;

        /// <summary>
        /// Registered DigitalCatalog DeviceType of device
        /// </summary>
        public DeviceType DeviceType { get; init; }

        /// <summary>
        /// It's used in GHub only
        /// </summary>
        public string LensDeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Ull to fetch device specific quick start
        /// </summary>
        public string ProductQuickStartUrl { get; set; } = string.Empty;

        /// <summary>
        /// Url to fetch device specific quick start
        /// </summary>
        public string ProductUserGuideUrl { get; set; } = string.Empty;

        /// <summary>
        /// Stores images of any device
        /// </summary>
        public ProductImages ProductImages { get; set; } = new();

        /// <summary>
        /// Stores a flag to display whether device is able to become primary for call control
        /// </summary>
        public bool IsAbleToBePrimaryForCallControl { get; init; }

        /// <summary>
        /// Stores a flag to display whether device is connected directly via USB
        /// </summary>
        public bool IsConnectedDirectlyViaUsb { get; init; }

        /// <summary>
        /// Constant to store value of color code of device to be used in Lens UI
        /// </summary>
        public string ColorCode { get; set; } = string.Empty;

        /// <summary>
        /// Stores Hardware Model(keyboard, mouse, composite headset etc)
        /// </summary>
        public HardwareModel HardwareModel { get; init; }

        /// <summary>
        /// Constant to use to store earbud side,is populated for earbuds
        /// </summary>
        public EarbudSide? PrimaryEarbudSide { get; set; }

        /// <summary>
        /// Constant to store bluetooth address.
        /// </summary>
        public string BluetoothAddress { get; init; } = string.Empty;

        /// <summary>
        /// Stores support data information.
        /// </summary>
        public SupportData SupportData { get; set; } = new();

        /// <summary>
        /// Stores hardware layer transport protocol wise connection details
        /// </summary>
        public ImmutableList<ConnectionDetails> ConnectionDetails { get; init; } = ImmutableList<ConnectionDetails>.Empty;

        /// <summary>
        /// Tells whether a device is third party or not (used by earbuds)
        /// </summary>
        public bool IsThirdPartyDevice { get; init; }

        /// <summary>
        /// Tells whether the specific device has charge case or not (used in next gen OS2.0 devices)
        /// </summary>
        public bool HasChargeCase { get; set; }

        /// <summary>
        /// Whether or not this device was active when detached. Used to activate devices after reattaching to Lens App
        /// </summary>
        public bool WasActiveBeforeDetach { get; init; }

        /// <summary>
        /// Constant to use to store earbud ear cushion type
        /// </summary>
        public EarCushionType? EarCushionType { get; set; }

        /// <summary>
        /// Encryption state of device
        /// </summary>
        public DeviceEncryption DeviceEncryption { get; set; } = DeviceEncryption.Unknown;

        /// <summary>
        /// Returns true if its not allowed to change your language/locale
        /// </summary>
        public bool IsLanguageChangeForbidden { get; init; }

        /// <summary>
        /// Returns true  true for devices manufactured in Taiwan. 
        /// null is not disclosed in product manual for a device
        /// </summary>
        public bool? TaaCompliant { get; init; }

        /// <summary>
        /// Gets whether the device has been renamed by the user
        /// </summary>
        public bool HasBeenRenamed { get; init; }
    }
}
