/*
 * Wraps one Core Audio endpoint (an MMDevice) as an IDevice and keeps its mute state in sync with
 * an external listener. SetMuted pushes mute changes to the endpoint. OnVolumeNotification reports
 * endpoint-side changes to the listener registered by SetActivated. A small time-based state
 * machine suppresses the echo, where a mute set by one side comes back as a notification from the
 * other. Serial number, Bluetooth address, PID and system path are plain values set by callers.
 * GetConnectionType derives its result from them. All mutable state is guarded by devLock.
 */
using CallControl.Plugins;
using CallControlProvider;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CallControl.CallControlApp
{
    public class WinSystemAudioDevice : IDevice, IDisposable
    {
        /// <summary>
        /// Property key whose value is a Bluetooth enumerator path; GetBtMacAddress reads it.
        /// </summary>
        public static readonly PropertyKey PKEY_BTHENUM_Path =
            new(new Guid(0xB3F8FA53, 0x0004, 0x438E, 0x90, 0x03, 0x51, 0xA4, 0x6E, 0x13, 0x9B, 0xFC), 39);

        private enum MuteOperationState
        {
            OnSetMuteOperation = 0,
            OnVolumeNotificationOperation = 1,
            Idle = 2,
        }

        /// <summary>
        /// Mute operation state machine
        /// </summary>
        private class MuteOperationStateMachine
        {
            private MuteOperationState mLastOpState = MuteOperationState.Idle;
            /// <summary>
            /// Window in milliseconds during which a switch between two different non-idle
            /// operations is refused.
            /// </summary>
            private static readonly long TRANSITION_DELAY = 200L; // about 200 ms
            private long mLastOpTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            /// <summary>
            /// Allows the new state if it is Idle, the current state is Idle, it repeats the
            /// current state, or more than 200 ms have passed since the last accepted change.
            /// Example: SetMuted at t=0 sets OnSetMuteOperation, and a notification at t=60 asks
            /// for OnVolumeNotificationOperation; 60 is not above 200, so it is refused. At t=250
            /// it would be accepted. Only accepted changes refresh the timestamp.
            /// </summary>
            public bool TrySetOperationState(MuteOperationState newState)
            {
                long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                bool allowed = newState == MuteOperationState.Idle || mLastOpState == MuteOperationState.Idle ||
                               newState == mLastOpState || (currentTime - mLastOpTime > TRANSITION_DELAY);
                if (allowed)
                {
                    mLastOpState = newState;
                    mLastOpTime = currentTime;
                }

                return allowed;
            }
        }

        /// <summary>
        /// Set by SetActivated and cleared by SetDeactivated; null while the device is inactive.
        /// </summary>
        private IAudioMixerMuteListener? audioMixerMuteListener;
        private readonly WinSystemAudioDevice.MuteOperationStateMachine mMuteOperationStateMachine = new();
        /// <summary>
        /// Owned by this instance and disposed in Dispose.
        /// </summary>
        private readonly MMDevice mDevice;
        private readonly object devLock = new();
        /// <summary>
        /// Last mute state this object applied or observed; OnVolumeNotification compares against
        /// it to drop repeated notifications.
        /// </summary>
        private bool mIsMuted;
        private bool mIsDisposed;
        private bool mIsActivated;
        private uint devicePid;
        private string deviceSerialNumber = string.Empty;
        private string deviceBluetoothAddress = string.Empty;
        private string deviceSystemPath = string.Empty;
        private readonly ILogger<WinSystemAudioDevice> logger;
        private readonly VolumeController volumeController;

        public WinSystemAudioDevice(MMDevice mmDevice, ILogger<WinSystemAudioDevice> logger)
        {
            this.logger = logger;
            mDevice = mmDevice;
            volumeController = new VolumeController(logger);
        }

        public IEnumerable<IDeviceAudioSession> Sessions
        {
            get
            {
                List<IDeviceAudioSession> sessList = [];

                // Refreshed on every read, so each access returns a new list of wrappers built
                // from the current sessions.
                mDevice.AudioSessionManager.RefreshSessions();
                SessionCollection Sessions = mDevice.AudioSessionManager.Sessions;
                for (int i = 0; i < Sessions.Count; i++)
                {
                    global::CallControlApp.AudioDeviceSession sess = new(Sessions[i]);
                    sessList.Add(sess);
                }

                return sessList;
            }
        }

        public string GetId()
        {
            return mDevice.ID;
        }

        public string GetBtMacAddress()
        {
            var btAddress = string.Empty;

            if (mDevice.Properties.Contains(PKEY_BTHENUM_Path))
            {
                var btHEnumPath = (string)mDevice.Properties[PKEY_BTHENUM_Path].Value;

                logger.LogInformation("Extracting Bluetooth Mac address from path: \"{btHEnumPath}\".", btHEnumPath);

                var start = btHEnumPath.LastIndexOf('&');
                // Substring(start + 1, 12) needs start + 13 characters to exist, which is exactly
                // start + 12 < Length; a shorter tail or no '&' leaves the result empty.
                if (start != -1 && start + 12 < btHEnumPath.Length)
                {
                    btAddress = btHEnumPath.Substring(start + 1, 12);
                }
            }

            logger.LogInformation("Bluetooth Mac address for device {DeviceName} is: \"{BtAddress}\".", mDevice.DeviceFriendlyName, btAddress);

            return btAddress;
        }

        public string GetDeviceSerialNumber()
        {
            return deviceSerialNumber;
        }

        public void SetDeviceSerialNumber(string deviceSerialNumber)
        {
            this.deviceSerialNumber = deviceSerialNumber;
        }

        public string GetDeviceBluetoothAddress()
        {
            return deviceBluetoothAddress;
        }

        public void SetSdkAttachedDeviceName(string sdkAttachedDeviceName)
        {
            volumeController.SetSdkAttachedDeviceName(sdkAttachedDeviceName);
        }

        public string GetSdkAttachedDeviceName()
        {
            return volumeController.GetSdkAttachedDeviceName();
        }

        public void SetDeviceSystemPath(string systemPath)
        {
            deviceSystemPath = systemPath;
        }

        public string GetDeviceSystemPath()
        {
            return deviceSystemPath;
        }

        public void SetDeviceBluetoothAddress(string bluetoothAddress)
        {
            deviceBluetoothAddress = bluetoothAddress;
        }

        public void SetDevicePid(uint pid)
        {
            devicePid = pid;
        }

        public uint GetDevicePid()
        {
            return devicePid;
        }

        public string GetFriendlyName()
        {
            return mDevice.FriendlyName;
        }

        public string GetDeviceInterfaceFriendlyName()
        {
            return mDevice.DeviceFriendlyName;
        }

        public bool SetMuted(bool isMuted)
        {
            try
            {
                lock (devLock)
                {
                    // A refusal here means a notification was handled within the last 200 ms, so
                    // this call is treated as an echo, skipped, and still reported as true.
                    var blockMute = !mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnSetMuteOperation);
                    if (blockMute)
                    {
                        logger.LogInformation("BLOCKED: WinSystemAudioDevice.SetMuted({isMuted})", isMuted);
                        return true;
                    }

                    // Set device mute state to avoid infinite device mute state transition:
                    // Skype->Device->Skype->Device->Skype...
                    if (mDevice.AudioEndpointVolume.Mute != isMuted)
                    {
                        mDevice.AudioEndpointVolume.Mute = isMuted;
                        logger.LogInformation("SET: WinSystemAudioDevice.SetMuted({isMuted})", isMuted);
                    }
                    else
                    {
                        // This may occur when recording application has muted speaker.
                        mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);
                        logger.LogInformation("Ignored: WinSystemAudioDevice.SetMuted({isMuted})", isMuted);
                    }

                    // Recorded even when unchanged, so a later notification carrying the same
                    // value is ignored as no change.
                    mIsMuted = isMuted;

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SetMuted() exception.");
            }

            // Reached only when an exception was caught above.
            return false;
        }

        public bool IsActivated()
        {
            lock (devLock)
            {
                return mIsActivated;
            }
        }

        public void VolumeUp()
        {
            lock (devLock)
            {
                volumeController.VolumeUp();
            }
        }

        public void VolumeDown()
        {
            lock (devLock)
            {
                volumeController.VolumeDown();
            }
        }

        private void OnVolumeNotification(AudioVolumeNotificationData data)
        {
            // Audio devie will detect its state not enough fast, like headset sate will be wx_off
            // when user it off headset power. So we must sleep 50ms to let headset detecte its
            // state correctly.
            Thread.Sleep(50);
            lock (devLock)
            {
                var masterVolume = mDevice.AudioSessionManager.SimpleAudioVolume.Volume;
                logger.LogInformation("WinSystemAudioDevice.OnVolumeNotification(): isMuted={IsMuted}, previousIsMuted={PreviousMuted}, masterVolume={MasterVolume}, systemVolume={SystemVolume}, dataMuted={DataMuted}, dataGuid={DataGuid}",
                    data.Muted, mIsMuted, data.MasterVolume, masterVolume, data.Muted, data.Guid);

                // No state change since last notification
                if (mIsMuted == data.Muted)
                {
                    logger.LogInformation("Ignored: WinSystemAudioDevice.OnVolumeNotification(). isMuted = {isMuted}", data.Muted);
                    return;
                }

                // Updated before the block check, so a refused notification still moves the stored
                // state.
                mIsMuted = data.Muted;

                // Prevent mute operation nesting
                // such as call SetMuted() to set Mute then trigger OnVolumeNotification()
                var blockMute = !mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnVolumeNotificationOperation);
                if (blockMute)
                {
                    logger.LogInformation("BLOCKED: WinSystemAudioDevice.OnVolumeNotification(). isMuted = {isMuted}", data.Muted);
                    return;
                }

                logger.LogInformation("SET: WinSystemAudioDevice.OnVolumeNotification(). isMuted = {isMuted}", data.Muted);

                // The listener receives the interface friendly name, not the endpoint ID.
                audioMixerMuteListener?.OnAudioMixerMuteChanged(mDevice.DeviceFriendlyName, data.Muted);
            }
        }

        public void SetActivated(IAudioMixerMuteListener listener)
        {
            lock (devLock)
            {
                if (!mIsActivated)
                {
                    audioMixerMuteListener = listener;

                    // Removing first makes sure the handler is attached only once, even if an
                    // earlier subscription was left in place.
                    mDevice.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;
                    mDevice.AudioEndpointVolume.OnVolumeNotification += this.OnVolumeNotification;
                    logger.LogInformation("SetActivated(): Device ACTIVATED: {DeviceFriendlyName}, muted={IsMuted}", mDevice.DeviceFriendlyName, mIsMuted);

                    mIsActivated = true;
                }
                else
                {
                    logger.LogError("SetActivated(): Device:{DeviceFriendlyName} already activated.", mDevice.DeviceFriendlyName);
                }

                // Runs on both branches: the stored mute state is re-read from the endpoint and
                // the state machine is reset, so a repeated call resynchronizes state without
                // re-subscribing.
                mIsMuted = mDevice.AudioEndpointVolume.Mute;
                mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);
            }
        }

        public void SetDeactivated()
        {
            lock (devLock)
            {
                if (mIsActivated)
                {
                    this.audioMixerMuteListener = null;

                    mDevice.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;
                    // Reset so a later SetActivated or SetMuted is not refused by a stale
                    // operation.
                    mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                    logger.LogInformation("SetDeactivated(): Device deactivated: {DeviceFriendlyName}", mDevice.DeviceFriendlyName);

                    //mIsMuted should keep the state of the attached device

                    mIsActivated = false;
                }
                else
                {
                    logger.LogError("SetDeactivated(): Device already deactivated: {DeviceFriendlyName}", mDevice.DeviceFriendlyName);
                }
            }
        }

        public DeviceConnectionType GetConnectionType()
        {
            // A Bluetooth address takes priority: a device with both values set counts as
            // Bluetooth.
            if (!string.IsNullOrEmpty(deviceBluetoothAddress))
            {
                return DeviceConnectionType.Bluetooth;
            }
            else if (!string.IsNullOrEmpty(deviceSerialNumber))
            {
                return DeviceConnectionType.Usb;
            }
            else
            {
                return DeviceConnectionType.Unknown;
            }
        }

        public void Dispose()
        {
            lock (devLock)
            {
                // Makes a second Dispose call a no-op, so mDevice is disposed only once.
                if (mIsDisposed)
                {
                    return;
                }

                mIsDisposed = true;

                //Make sure to deactivate the device, remove to deactivation listener
                if (mIsActivated)
                {
                    // Detached before mDevice is disposed, so no notification arrives for a
                    // disposed endpoint.
                    mDevice.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;
                    mIsActivated = false;
                }

                mDevice.Dispose();
                volumeController?.Dispose();
            }
        }
    }
}
