// Stand-in for Windows.ApplicationModel.Calls (the Windows VoIP call coordinator that hands calls to the Bluetooth
// hands-free profile): the members BluetoothDeviceCallController calls. The headset's hands-free buttons are simulated:
// each line appended to the file $BT_HEADSET_TRIGGER (default /tmp/bt-headset-trigger) -- answer, reject, end, hold or
// resume -- is raised on the latest call (the file is kept, and lines already in it when polling starts are skipped); the
// call states the app sets are printed to $BT_HEADSET_TRIGGER.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    public interface IAsyncAction
    {
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel.Calls
{
    public enum VoipPhoneCallMedia
    {
        None = 0,
        Audio = 1,
        Video = 2,
    }

    public sealed class CallAnswerEventArgs
    {
        /// <summary>
        /// This is always Audio in this stub. In Windows it reports the media the user accepted for
        /// the call.
        /// </summary>
        public VoipPhoneCallMedia AcceptedMedia => VoipPhoneCallMedia.Audio;
    }

    public sealed class CallRejectEventArgs
    {
    }

    public sealed class CallStateChangeEventArgs
    {
    }

    public sealed class VoipPhoneCall
    {
        internal VoipPhoneCall(string contactName) => ContactName = contactName;

        public string ContactName { get; set; }

        public event TypedEventHandler<VoipPhoneCall, CallAnswerEventArgs>? AnswerRequested;
        public event TypedEventHandler<VoipPhoneCall, CallRejectEventArgs>? RejectRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? EndRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? HoldRequested;
        public event TypedEventHandler<VoipPhoneCall, CallStateChangeEventArgs>? ResumeRequested;

        /// <summary>
        /// These only append the state to the log file, while Windows updates the system's call
        /// state and the Bluetooth headset.
        /// </summary>
        public void NotifyCallActive() => VoipCallCoordinator.Record(this, "active");
        public void NotifyCallHeld() => VoipCallCoordinator.Record(this, "held");
        public void NotifyCallEnded() => VoipCallCoordinator.Record(this, "ended");

        internal void Press(string button)
        {
            switch (button)
            {
                case "answer": AnswerRequested?.Invoke(this, new CallAnswerEventArgs()); break;
                case "reject": RejectRequested?.Invoke(this, new CallRejectEventArgs()); break;
                case "end": EndRequested?.Invoke(this, new CallStateChangeEventArgs()); break;
                case "hold": HoldRequested?.Invoke(this, new CallStateChangeEventArgs()); break;
                case "resume": ResumeRequested?.Invoke(this, new CallStateChangeEventArgs()); break;
            }
        }
    }

    public sealed class VoipCallCoordinator
    {
        private static readonly VoipCallCoordinator Default = new();
        private static readonly string TriggerPath = Environment.GetEnvironmentVariable("BT_HEADSET_TRIGGER") ?? "/tmp/bt-headset-trigger";
        private readonly Timer triggerTimer;
        private VoipPhoneCall? latestCall;
        private long triggerOffset = File.Exists(TriggerPath) ? new FileInfo(TriggerPath).Length : 0;

        private VoipCallCoordinator()
        {
            triggerTimer = new Timer(_ => ReadTrigger(), null, 200, 200);
        }

        public static VoipCallCoordinator GetDefault() => Default;

        /// <summary>
        /// Only contactName is kept, and all other arguments are ignored. No incoming call is
        /// shown, and ringTimeout never ends the call as it does in Windows.
        /// </summary>
        public VoipPhoneCall RequestNewIncomingCall(string context, string contactName, string contactNumber, Uri? contactImage,
            string serviceName, Uri? brandingImage, string callDetails, Uri? ringtone, VoipPhoneCallMedia media, TimeSpan ringTimeout)
        {
            var call = latestCall = new VoipPhoneCall(contactName);
            Record(call, "incoming");
            return call;
        }

        /// <summary>
        /// Only contactName is kept here too. The new call replaces latestCall, so button lines
        /// from then on reach only this call.
        /// </summary>
        public VoipPhoneCall RequestNewOutgoingCall(string context, string contactName, string serviceName, VoipPhoneCallMedia media)
        {
            var call = latestCall = new VoipPhoneCall(contactName);
            Record(call, "outgoing");
            return call;
        }

        internal static void Record(VoipPhoneCall call, string state)
        {
            lock (Default)
            {
                File.AppendAllText(TriggerPath + ".log", $"{call.ContactName} {state}\n");
            }
        }

        private void ReadTrigger()
        {
            try
            {
                lock (triggerTimer)
                {
                    if (!File.Exists(TriggerPath))
                    {
                        triggerOffset = 0;
                        return;
                    }
                    using var trigger = new FileStream(TriggerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    triggerOffset = trigger.Length < triggerOffset ? 0 : triggerOffset;
                    trigger.Position = triggerOffset;
                    var text = new StreamReader(trigger).ReadToEnd();
                    var lines = text.Substring(0, text.LastIndexOf('\n') + 1); // a last line not yet ended is read next time
                    triggerOffset += Encoding.UTF8.GetByteCount(lines);
                    foreach (var button in lines.Split('\n'))
                        latestCall?.Press(button.Trim());
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
