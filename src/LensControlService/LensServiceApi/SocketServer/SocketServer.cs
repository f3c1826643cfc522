/*
 * Defines the contract between a source of Lens service messages and whatever delivers messages to
 * a connected client. IMessageProvider exposes one event per message type for subscribers. It also
 * offers cache getters that return nothing themselves: each takes an IMessageSender and answers
 * through it, so the reply goes to the recipient the caller chose. IMessageSender is the outbound
 * half, sending one message or a batch, both restricted to LensClientApiMessage types.
 */
using System;
using System.Collections.Generic;
using LensControlService.LensServiceApi.Messages.Devices.Password;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.LensServiceApi.SocketServer
{
    using SystemInformation = LensControlService.LensServiceApi.Messages.SystemInformation;

    /// <summary>
    /// Subscribers attach to these events with += and receive the typed message as the single
    /// argument; the interface sets no order among the events.
    /// </summary>
    public interface IMessageProvider
    {
        event Action<UpdateAppSettings> UpdateAppSettingsReceived;
        event Action<MtrOnboardingStatus> MtrOnboardingStatusUpdated;
        event Action<DfuExecutionStatus> DfuExecutionStatusUpdated;
        event Action<DfuAutomaticUpdateSettings> DfuAutomaticUpdateUpdated;
        event Action<DeviceSettings> DeviceSettingsUpdated;
        event Action<MtrSetting> MtrSettingUpdated;
        event Action<MtrSettingsList> MtrSettingsUpdated;
        event Action<DeviceSettingsMetadata> DeviceSettingMetadataUpdated;
        event Action<DeviceSetting> DeviceSettingUpdated;
        event Action<DeviceLibraryLogConfiguration> DeviceLibraryLogUpdated;
        event Action<DeviceAttached> DeviceAttachedUpdate;
        event Action<DeviceUpdated> DeviceUpdatedUpdate;
        event Action<DeviceDetached> DeviceDetachedUpdate;
        event Action<AvailableDeviceFirmware> FirmwareListUpdated;
        event Action<DeviceList> DeviceListUpdated;
        event Action<NetworkInformation> NetworkInformationUpdated;
        /// <summary>
        /// SystemInformation here resolves through the file's alias to the type in the Messages
        /// namespace.
        /// </summary>
        event Action<SystemInformation> SystemInformationUpdated;
        event Action<DeviceLibraryVersion> DeviceLibraryVersionUpdated;
        event Action<SoftphonesRegistered> SoftphonesRegisteredUpdated;
        event Action<SoftphonesList> SoftphonesListUpdated;
        event Action<SoftphoneStatus> SoftphoneStatusUpdated;
        event Action<SoftphoneControl> SoftphoneControlReceived;
        event Action<NewPrimaryDeviceSet> CallControlPrimaryDeviceSetUpdate;
        event Action<SetPrimaryDevice> CallControlSetPrimaryDevice;
        event Action<GetPrimaryDevice> CallControlGetPrimaryDevice;
        /// <summary>
        /// The event shares its name with its payload type Error.
        /// </summary>
        event Action<Error> Error;
        event Action<DeviceDFUStatus> AvailableNewerDFUUpdated;
        event Action<ReplugDevice> ReplugDeviceReceived;
        event Action<DevicePasswordChanged> DevicePasswordChangedReceived;
        event Action<AvailableSoftwareUpdate> AvailableSoftwareUpdateReceived;
        event Action<SoftwareUpdateExecutionStatus> SoftwareUpdateExecutionStatusReceived;
        event Action<TenantTokenJWT> GetJWTForTenantTokenResponseReceived;
        event Action<DeviceSettingUpdated> DeviceSettingUpdatedAfterSet;
        event Action<MtrSettingUpdated> MtrSettingUpdatedAfterSet;
        event Action<TargetSoftphone> TargetSoftphoneReceived;
        event Action<CallUsage> CallUsageReceived;
        event Action<SetAERSSettings> AERSSettingsReceived;
        event Action<CallsStateUpdated> CallsStateUpdatedReceived;
        event Action<TenantAccessorPendingInvitationsResponse> TenantAccessorPendingInvitationsReceived;
        event Action<TenantAccessorInvitationUserResponse> TenantAccessorInvitationUserReceived;
        event Action<PrepareLogs> CallsClientLogsPrepare;
        event Action<DeviceSettingSlewUpdated> DeviceSettingSlewUpdated;
        event Action<GAnalyticsSent> GoogleAnalyticsSentReceived;
        event Action<CloudDiagnosticEnd> CloudDiagnosticEnded;
        event Action<RequestSnapshotConsent> SendRequestSnapshotConsent;
        event Action<MIRIVOLogsCollected> MIRIVOLogsCollectedReceived;
        /// <summary>
        /// Each cache getter returns void, so the caller gets nothing back directly; the result can
        /// only come through the handler passed in.
        /// </summary>
        void GetMtrOnboardingStatusFromCache(IMessageSender handler);
        void GetMtrSettingsFromCache(IMessageSender handler);
        void GetDfuAutomaticUpdateFromCache(IMessageSender handler);
        void GetDeviceListFromCache(IMessageSender handler);
        void GetNetworkInformationFromCache(IMessageSender handler);
        void GetSystemInformationFromCache(IMessageSender handler);
        void GetDeviceLibraryVersionFromCache(IMessageSender handler);
        void GetDeviceSettingsMetadataFromCache(IMessageSender handler, string deviceId);
        void GetSoftphonesListFromCache(IMessageSender handler);
        void GetDfuExecutionStatusesFromCache(IMessageSender handler);
        void GetAvailableNewerDFUFromCache(IMessageSender handler);
        void GetDevicesSettingsMetadataFromCache(IMessageSender handler);
        void GetSoftphoneStatusesFromCache(IMessageSender handler);
        void GetSilentUpdateModeFromCache(IMessageSender handler);
        /// <summary>
        /// Unlike the cache getters, the two Route methods take no sender, so the recipient is not
        /// supplied by the caller.
        /// </summary>
        void RouteSoftphoneControlMessage(SoftphoneControl message);
        void RouteTargetSoftphoneMessage(TargetSoftphone message);
    }
    /// <summary>
    /// Lets the provider answer without knowing the recipient's concrete type.
    /// </summary>
    public interface IMessageSender
    {
        /// <summary>
        /// The constraint limits T to LensClientApiMessage or its subclasses, so other types fail
        /// at compile time.
        /// </summary>
        void Send<T>(T message) where T : LensClientApiMessage;
        /// <summary>
        /// Takes any sequence of a single message type T, so one call cannot mix message types.
        /// </summary>
        void SendMultiple<T>(IEnumerable<T> messages) where T : LensClientApiMessage;
    }
}
