/*
 * Defines the shared numeric codes and fixed binary layouts that managed code exchanges with a
 * native plugin component over interop. The enums fix command, status and event values by their
 * position or by explicit assignment, so both sides must agree on every number. The three structs
 * use sequential Unicode layout with inline fixed-size string buffers, so they can be copied to
 * and from unmanaged memory as flat blocks. IZoomSdkDll groups the native calls that set
 * callbacks, query versions and features, and send audio commands and device selections.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Reflection.PortableExecutable;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Members are numbered implicitly from 0. For example, IPC_Command_AudioFunc is 2,
    /// IPC_Command_UIControlStatus is 10 and IPC_Command_Max is 11, one past the last command.
    /// Inserting a member shifts every later value and breaks agreement with the native side.
    /// </summary>
    public enum CommandId
    {
        IPC_Command_None,
        IPC_Command_GetIMPresenceStatus,
        IPC_Command_AudioFunc,
        IPC_Command_ScreenShareStatus,
        IPC_Command_ConfChatStatus,
        IPC_Command_CameraStatus,
        IPC_Command_ConfAudioStatus,
        IPC_Command_ConfEvent,
        IPC_Command_PTEvent,
        IPC_Command_ConfDeviceEvent,
        IPC_Command_UIControlStatus,
        IPC_Command_Max
    };

    /// <summary>
    /// The explicit Int32 base fixes the size at 4 bytes, with SDK as 0 and App as 1.
    /// </summary>
    internal enum ZoomEventSource : Int32
    {
        SDK,
        App
    } 

    /// <summary>
    /// Values from Unknown (0) to Flash (10) are contiguous. The device-related commands then jump
    /// to explicit values 99 to 102. A new implicit member added after SelectDevice would get 103.
    /// </summary>
    public enum ZoomAudioCmdData : int
    {
        ZoomAudio_Unknown,
        ZoomAudio_HOOK_ON,
        ZoomAudio_HOOK_OFF,
        ZoomAudio_MUTE,
        ZoomAudio_UNMUTE,
        ZoomAudio_RING_ON,
        ZoomAudio_RING_OFF,
        ZoomAudio_HOLD,
        ZoomAudio_UNHOLD,
        ZoomAudio_HOOK_ON_FAILED,
        ZoomAudio_Flash,
        ZoomAudio_SETDEVNAME = 99,
        ZoomAudio_GETDEVNAME = 100,
        ZoomAudio_SDK_UNINIT = 101,
        ZoomAudio_SelectDevice = 102
    };

    public enum PresenceExtraReasonFor3rd
    {
        PresenceExtraReasonFor3rd_Unknown = 0,
        PresenceExtraReasonFor3rd_Pbx_Answerd_By_Other,
        PresenceExtraReasonFor3rd_Mtg_Joined_By_Other
    };

    /// <summary>
    /// Offline is implicitly 5, so the explicit Away = 6 continues the sequence without a gap or
    /// collision. Presenting ends the list at 8.
    /// </summary>
    public enum PresenceFor3rd
    {
        PresenceFor3rd_Unknown = 0,
        PresenceFor3rd_Online,
        PresenceFor3rd_IncomingCall,
        PresenceFor3rd_InMeeting,
        PresenceFor3rd_DND,
        PresenceFor3rd_Offline,

        PresenceFor3rd_Away = 6,
        PresenceFor3rd_InCalendarEvent = 7,
        PresenceFor3rd_Presenting = 8
    };

    public enum ScreenShareStatus
    {
        ScreenShare_Unknown,
        ScreenShare_ON,
        ScreenShare_OFF,
        ScreenShare_Dialog_Close,
        ScreenShare_Dialog_Open
    };

    public enum ZoomScreenShareCmdData
    {
        ZoomScreenShare_Unknown,
        ZoomScreenShare_START,
        ZoomScreenShare_STOP,
        ZoomScreenShare_GetStatus
    };

    public enum ConfChatStatus
    {
        ConfChat_Unknown,
        ConfChat_NewMsgNotify,
        ConfChat_NewMsgClean,
        ConfChat_Open,
        ConfChat_Close
    };

    public enum ZoomConfChatCmdData
    {
        ZoomConfChat_Unknown,
        ZoomConfChat_Close,
        ZoomConfChat_Open,
        ZoomConfChat_GetStatus
    };

    public enum CameraStatus
    {
        Camera_Unknown,
        Camera_ON,
        Camera_OFF,
    };

    public enum ZoomCameraCmdData
    {
        ZoomCamera_Unknown,
        ZoomCamera_ON,
        ZoomCamera_OFF,
        ZoomCamera_GetStatus
    };

    public enum ConfAudioStatus
    {
        ConfAudio_Unknown,
        ConfAudio_ON,
        ConfAudio_OFF,
    };

    public enum ZoomConfAudioCmdData
    {
        ZoomConfAudio_Unknown,
        ZoomConfAudio_ON,
        ZoomConfAudio_OFF,
        ZoomConfAudio_GetStatus
    };

    public enum ConfEvent
    {
        ConfEvent_Unknown,
        ConfEvent_Start,
        ConfEvent_Leave,
        ConfEvent_Status,
        ConfEvent_Call_Invitation,
        ConfEvent_Call_Accept,
        ConfEvent_Call_Decline,
        ConfEvent_Phone_Call_Invitation,
        ConfEvent_Phone_Call_HookOff,
        ConfEvent_Phone_Call_HookOn,
        ConfEvent_DeadLock
    };

    /// <summary>
    /// Implicit values run from MEETING = 0 to WEBINAR_VIEWONLY = 3.
    /// </summary>
    public enum Conf3rdEventType
    {
        CONF_3RD_EVENT_MEETING,
        CONF_3RD_EVENT_PHONE,
        CONF_3RD_EVENT_WEBINAR,
        CONF_3RD_EVENT_WEBINAR_VIEWONLY

    };

    public enum ConfSessionsCount
    {
        ConfSessionsCount_None,
        ConfSessionsCount_Single,
        ConfSessionsCount_Multiple
    };

    public enum ZoomConfEventCmdData
    {
        ZoomConfEvent_Unknown,
        ZoomConfEvent_GetStatus,
        ZoomConfEvent_Hook_On,
        ZoomConfEvent_Hook_Off
    };

    public enum PTEvent
    {
        PTEvent_Unknown,
        PTEvent_On_Login,
        PTEvent_On_Logout
    };

    public enum ConfDeviceType
    {
        ConfDeviceType_Unknown,
        ConfDeviceType_Mic,
        ConfDeviceType_Spk,
        ConfDeviceType_Cam,
    };

    public enum ConfDeviceStatus
    {
        ConfDevice_Unknown,
        ConfDevice_Available,
        ConfDevice_Unavailable,
    };

    public enum ZoomConfDeviceCmdData
    {
        ZoomConfDevice_Unknown,
        ZoomConfDevice_MicStatus,
        ZoomConfDevice_SpkStatus,
        ZoomConfDevice_CamStatus
    };

    public enum ConfUIControlStatus
    {
        ConfUIControl_Unknown,
        ConfUIControl_Enable,
        ConfUIControl_Disable,
    };

    public enum ZoomConfUIControlStatusCmdData
    {
        ZoomConfUIControl_Unknown,
        ZoomConfUIControl_GetStatus
    };

    public enum ZoomConfUIControlStatusType
    {
        ZoomConfUIControl_Type_Unknown,
        ZoomConfUIControl_Type_AudioStatus,
        ZoomConfUIControl_Type_VideoStatus,
        ZoomConfUIControl_Type_ShareStatus,
        ZoomConfUIControl_Type_ChatStatus
    };


    /// <summary>
    /// Internal only and numbered implicitly from Ignore = 0 to UnMuted = 13.
    /// </summary>
    internal enum ZoomAggregateEvent
    {
        Ignore,
        Ringing,
        CallAccepted,
        CallAcceptedOrDeclined,
        RecreateCall,
        OutgoingCallStarted,
        EndCallConfirmationShowed,
        CallEnded,
        HookOffBackoff,
        AllCallsEnded,
        Hold,
        Resume,
        Muted,
        UnMuted
    }


    /// <summary>
    /// Struct is used to transfer data from plugin_For_Zoom to CallControlPlugin
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    public struct ResponseData
    {
		/// <summary>
		/// Fields marshal in declaration order. A bool defaults to a 4-byte BOOL and each enum to a
		/// 4-byte int, so the struct takes 1236 bytes: six 4-byte fields (24), two 100-char and two
		/// 200-char UTF-16 buffers (1200), then three 4-byte fields (12).
		/// </summary>
		public bool bResult;			//相应结果-成功/失败

		[MarshalAs(UnmanagedType.I4)]
		public int errorCode;			//错误码
		public int from;				//命令来源
		public int dataId;				//带标识号
		public int dataIdV2;			//带标识 + 带app type
		
		public CommandId commandId;		//相应的命令类型

        //audioFunc
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceName;
        /// <summary>
        /// Each ByValTStr field is an inline buffer of SizeConst UTF-16 chars that includes the
        /// terminator. This field therefore holds at most 99 characters in 200 bytes, and longer
        /// strings are cut when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceGUID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string errorInfo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string sessionId;
        /// <summary>
        /// These trailing fields sit after all the string buffers. Moving a field changes every
        /// later offset, and the native side reads the block by position.
        /// </summary>
        public bool bIsInComputerAudio;
        public ConfSessionsCount sessionsCount;
        public int type;
    };


    /// <summary>
    /// Struct is used to transfer data from plugin_For_Zoom to CallControlPlugin
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    public struct AudioResponseData
    {
        /// <summary>
        /// Same marshaling rules as ResponseData: three 4-byte fields (12) plus 100, 100, 200, 100
        /// and 100-char buffers (1200), for 1212 bytes.
        /// </summary>
        public bool bResult;						//相应结果-成功/失败
        [MarshalAs(UnmanagedType.I4)]
        public int errorCode;				//错误码
        public ZoomAudioCmdData audioStatus;    
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceGUID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string errorInfo;

        /// <summary>
        /// The USB identifiers travel as text in fixed 100-char buffers, like the device name, not
        /// as numbers.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string usbVid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string usbPid;
    };


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [Serializable]
    public struct ConfData
    {
		/// <summary>
		/// Three 4-byte fields (12), two 200-char buffers (800) and two 4-byte enums (8) give 820
		/// bytes.
		/// </summary>
		public bool bResult;			//相应结果-成功/失败

		[MarshalAs(UnmanagedType.I4)]
		public int errorCode;			//错误码
        public ConfEvent event_;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string errorInfo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string sessionId;
        public ConfSessionsCount sessionsCount;
        /// <summary>
        /// Unlike ResponseData.type, this field is typed as Conf3rdEventType, so it reads as 0 to 3
        /// for the named kinds.
        /// </summary>
        public Conf3rdEventType type;
    }

    /// <summary>
    /// Members that can fail with a reason return ZoomSdkErrorCode. RegisterMsg and the two device
    /// setters return only a bool.
    /// </summary>
    public interface IZoomSdkDll
    {
		ZoomSdkErrorCode SetAudioCallBack(AudioCallBack pfnAudioFunc);

        ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion);

        Int64 GetSDKAvailableFeatures();

        bool RegisterMsg(Int64 zoomFeatures);

        ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData cmd);

		bool SetAudioDevice(string deviceName, string usb_vid, string usb_pid);

        /// <summary>
        /// The V2 form adds a deviceGUID argument ahead of the USB identifiers.
        /// </summary>
        bool SetAudioDeviceV2(string deviceName, string deviceGUID, string usb_vid, string usb_pid);

		ZoomSdkErrorCode DestroySdkChannel(); 
    }

    /// <summary>
    /// Values are explicit and sparse. A native result such as 1 or 3 still casts to this enum as
    /// an unnamed value whose ToString is the bare number, so a switch over it needs a default
    /// branch.
    /// </summary>
    public enum ZoomSdkErrorCode : int
    {
       ZoomSdkErrorCode_Success = 0,
       ZoomAppErrorCode_NoClient = 2,
       ZoomSdkErrorCode_AppNotRunning = 5,
       ZoomSdkErrorCode_InternalPara = 6,
       ZoomSdkErrorCode_ClientNeedUpdate = 7,
       ZoomSdkErrorCode_CertNotValid = 8,
       ZoomSdkErrorCode_System = 999
    };
}
