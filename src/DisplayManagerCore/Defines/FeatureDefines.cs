using DisplayManagerCore.DisplayCamera;
using System.ComponentModel;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Names for every feature command.
    /// Must match the SpecKit names.
    /// </summary>
    public enum FeatureName
    {
        /// <summary>The brightness of the display.</summary>
        [Description("Display Brightness")]
        Brightness,

        /// <summary>The contrast level of the display.</summary>
        [Description("Display Contrast")]
        Contrast,

        /// <summary>The Sharpness level of the display.</summary>
        [Description("Display Sharpness")]
        Sharpness,

        /// <summary>The Black Stretch level of the display.</summary>
        [Description("Display Black Stretch")]
        BlackStretch,

        /// <summary>The Dynamic Contrast level of the display.</summary>
        [Description("Display Dynamic Contrast")]
        DynamicContrast,

        /// <summary>The input source of the Display.</summary>
        [Description("Display Input Source")]
        InputSource,

        /// <summary>The Traditional Color Mode.</summary>
        [Description("Display Traditional")]
        ColorPreset,

        /// <summary>The current power consumption in Watts (read-only).</summary>
        [Description("Display Power Consumption")]
        PowerConsumption,

        /// <summary>The Custom RGB Colors.</summary>
        [Description("Display Custom RGB")]
        CustomRGB,

        /// <summary>The Custom Preset Red Color.</summary>
        [Description("Display Color Preset Red")]
        CustomRed,

        /// <summary>The Custom Preset Green Color.</summary>
        [Description("Display Color Preset Green")]
        CustomGreen,

        /// <summary>The Custom Preset Blue Color.</summary>
        [Description("Display Color Preset Blue")]
        CustomBlue,

        /// <summary>The Auto Switch Input Source.</summary>
        [Description("Display Auto Switch Input Source")]
        AutoSwitchInputSource,

        /// <summary>Hot Plug Detection.</summary>
        [Description("Display Hot Plug Detection")]
        HotPlugDetection,

        /// <summary>The DDC Power Mode.</summary>
        [Description("Display Power Mode")]
        PowerMode,

        /// <summary>The list of the cameras available.</summary>
        [Description("Display Cameras List")]
        CamerasList,

        /// <summary>The Resolution and Refresh Rate.</summary>
        [Description("Display Resolution and Refresh Rate")]
        ResolutionAndRefreshRate,

        /// <summary>The Resolution.</summary>
        [Description("Display Resolution")]
        Resolution,

        /// <summary>The Refresh Rate.</summary>
        [Description("Display Refresh Rate")]
        RefreshRate,

        /// <summary>
        /// Like every member here, this has no explicit value, so its number is its position.
        /// Inserting or removing a member above it renumbers it and every member after it, and any
        /// stored integer would then point at a different feature. It also has no summary of its
        /// own. Its Description differs from ResolutionAndRefreshRate's only by the "Cloud" suffix,
        /// so anything matching on Description text treats the two as separate features.
        /// </summary>
        [Description("Display Resolution and Refresh Rate Cloud")]
        ResolutionAndRefreshRateCloud,

       /// <summary>The Speaker Volume Level. 
       /// Can be either 3 or 0  - On or Off.</summary> 
        [Description("Display Speaker Volume")] 
        SystemVolume,

       /// <summary>Speaker Mute Mode.</summary> 
        [Description("Display Speaker Mute")] 
        SystemMute,

        /// <summary>The Meeting AI Microphone Mode.</summary> 
        [Description("Display AI Noise Cancellation")] 
        AINoiseCancellation,

        /// <summary>The HardwareRevision.</summary>
        [Description("Display Hardware Revision")] 
        HardwareRevision,

        /// <summary>The MainMACAddress.</summary>
        [Description("Device Info Main MAC Address")] 
        MacAddress,

        /// <summary>The ResponseTime.</summary> 
        [Description("Display Response Time")] 
        ResponseTime,

        /// <summary>The AutoSleep Mode.</summary> 
        [Description("Display Auto Sleep")] 
        AutoSleep,

        /// <summary>Reset device to the factory defaults</summary> 
        [Description("Display Factory Reset")] 
        FactoryReset,

        /// <summary>The UsbcConfigurationStatus.</summary>
        [Description("Display USB-C Configuration Status")] 
        UsbcConfigurationStatus,

        /// <summary>The AutoBrightness.</summary> 
        [Description("Display Auto-Brightness")] 
        AutoBrightness,

        /// <summary>The HDR.</summary> 
        [Description("Display HDR")] 
        HDR,

        /// <summary>The PowerScheduler.</summary> 
        [Description("Display Power Scheduler")] 
        PowerScheduler,

        /// <summary>The Scheduler Action.</summary> 
        [Description("Display Scheduler Action")] 
        SchedulerAction,

        /// <summary>The Scheduler Start Time.</summary> 
        [Description("Display Scheduler Start Time")] 
        SchedulerTime,

        /// <summary>The Scheduler Occurrence.</summary> 
        [Description("Display Scheduler Occurrence")] 
        SchedulerOccurrence,

        /// <summary>The Scheduler End Date Time.</summary> 
        [Description("Display Scheduler End Date Time")] 
        SchedulerEndDateTime,

        /// <summary>The Scheduler Days.</summary> 
        [Description("Display Scheduler Days")] 
        SchedulerDays,

        /// <summary>The Scheduler Enable/disable.</summary> 
        [Description("Display Scheduler Enable")] 
        SchedulerEnable,

        /// <summary>The PortMode.</summary> 
        [Description("Display Port Mode")] 
        PortMode,

        /// <summary>The AudioPreset.</summary> 
        [Description("Display Audio Preset")] 
        AudioPreset,
        
        /// <summary>The ConferencingMode.</summary> 
        [Description("Display Conferencing Mode")] 
        ConferencingMode,

        /// <summary>The Persistent USB-C Input state.</summary> 
        [Description("Display Persistent USB-C Input State")] 
        PersistentUSBCInputState,

        /// <summary>The Persistent Disable Display Camera</summary>
        [Description("Display Disable Display Camera")]
        ITAdminDisableDisplayCamera,

        /// <summary>The Persistent Disable Camera Stream</summary>
        [Description("Display Disable Camera Stream")]
        DisableDisplayCamera,

        /// <summary>The Persistent Disable Display Speaker</summary>
        [Description("Display Disable Display Speaker")]
        DisableDisplaySpeaker,

        /// <summary>The Backlight Hours count</summary>
        [Description("Display Backlight Hours")]
        BacklightHours,

        /// <summary>
        /// Add new features above this member. Because the numbering is implicit, a member added
        /// just before Unknown leaves every existing feature's number unchanged; only Unknown's
        /// number moves. The Description text is what must match the SpecKit names, not the member
        /// name. The two can differ: ColorPreset carries "Display Traditional", and MacAddress
        /// carries "Device Info Main MAC Address", which does not start with "Display".
        /// </summary>
        [Description("Unknown")]
        Unknown,
    }
}
