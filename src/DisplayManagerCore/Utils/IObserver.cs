namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Device Notification type for relaying messages. List update, Setting Update to start.
    /// </summary>
    /// <remarks>Ideally, we will handle this as an aggregate Status message, but we work with what we have.</remarks>
    public enum DeviceNotificationType
    {
        ///<summary>The DeviceListUpdate indicates that there is an update from a subordinate HID class devices.</summary>
        DeviceListUpdate,

        /// <summary>
        /// DeviceSettingUpdate indicates there was a setting update to process.
        /// </summary>
        DeviceSettingUpdate,
    }

    /// <summary>
    /// The Base class for all Observers.
    /// </summary>
    public interface IDeviceObserver
    {
        /// <summary>
        /// Called to accept updates from the subject its subscribing to.
        /// </summary>
        void ProcessNotification(DeviceNotificationType notificationType, string deviceId, object value);
    }

    /// <summary>
    /// The Subject or Publisher Interface
    /// </summary>
    public interface IDevicePublisher
    {
        /// <summary>
        /// An observer keeps receiving ProcessNotification calls until it is passed to Unsubscribe.
        /// Pair each Subscribe with an Unsubscribe.
        /// </summary>
        void Subscribe(IDeviceObserver subscriber);
        void Unsubscribe(IDeviceObserver subscriber);
        /// <summary>
        /// This has the same parameters as IDeviceObserver.ProcessNotification, so the arguments
        /// can be relayed to each subscriber unchanged. The value is untyped, and its meaning
        /// depends on notificationType.
        /// </summary>
        void PublishNotification(DeviceNotificationType notificationType, string deviceId, object value);
    }
}
