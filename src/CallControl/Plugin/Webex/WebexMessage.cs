/*
 * Defines a message record with a fixed, packed memory layout for passing to native code: three
 * enum fields, a call id, three fixed-capacity Unicode strings and two fixed-size byte buffers.
 * The constructor checks every string and buffer against its capacity before storing it, so a
 * value built through it matches the sizes the marshaler expects.
 */
using System;
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Webex
{
    /// <summary>
    /// Pack = 1 removes padding between fields, and CharSet.Unicode makes each ByValTStr a UTF-16
    /// buffer whose SizeConst counts characters, not bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WebexMessage
    {
        public WebexMessageType messageType;
        public WebexCallState callState;
        public WebexDeviceState deviceState;
        public uint callId;

        /// <summary>
        /// These constants serve both as the marshaled buffer sizes and as the limits the
        /// constructor enforces.
        /// </summary>
        private const int DeviceSerialNumberLength = 128;
        private const int CallerNameLength = 256;
        private const int CallerNumberLength = 128;
        private const int OptionLength = 64;
        private const int ValueLength = 64;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DeviceSerialNumberLength)]
        public string deviceSerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CallerNameLength)]
        public string callerName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CallerNumberLength)]
        public string callerNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = OptionLength)]
        public byte[] option;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ValueLength)]
        public byte[] value;

        public WebexMessage(WebexMessageType messageType, WebexCallState callState, WebexDeviceState deviceState, uint callId, string deviceSerialNumber, string callerName, string callerNumber, byte[] option, byte[] value)
        {
            this.messageType = messageType;
            this.callState = callState;
            this.deviceState = deviceState;
            this.callId = callId;

            this.deviceSerialNumber = ValidateStringValue(deviceSerialNumber, DeviceSerialNumberLength);
            this.callerName = ValidateStringValue(callerName, CallerNameLength);
            this.callerNumber = ValidateStringValue(callerNumber, CallerNumberLength);
            this.option = ValidateByteArrayValue(option, OptionLength);
            this.value = ValidateByteArrayValue(value, ValueLength);
        }

        /// <summary>
        /// Null and empty strings pass unchanged; only a string longer than maxLength throws. For
        /// example, a 129-character serial number is rejected against the limit of 128.
        /// </summary>
        private static string ValidateStringValue(string value, int maxLength)
        {
            if (!string.IsNullOrEmpty(value) && value.Length > maxLength)
            {
                throw new ArgumentOutOfRangeException($"String length exceeds maximum of {maxLength} characters.");
            }
            return value;
        }

        /// <summary>
        /// Unlike strings, arrays must match exactly: null or any other length throws, so a 32-byte
        /// option is rejected against the required 64.
        /// </summary>
        private static byte[] ValidateByteArrayValue(byte[] value, int targetLength)
        {
            if (value == null || value.Length != targetLength)
            {
                throw new ArgumentOutOfRangeException($"Byte array length is not equal to {targetLength} elements.");
            }
            return value;
        }
    }
}
