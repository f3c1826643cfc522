/*
 * Translates between JSON strings and display manager calls. ProcessRequest deserializes a
 * CwRequest and dispatches on Command; DEVICE_REQUEST dispatches again on Method, GET on
 * ResourceId, and firmware GETs on Params.Name. Each handler calls the shared static
 * displayManager, which WorkerPool sets and clears, then serializes a CwResponse. Result is 0 on
 * success, 1 for an unsupported resource and 2 for a failed operation, and a null return means no
 * reply. HandleEvents turns display manager callbacks into serialized CwEvent messages, while
 * CreateDeviceSetting and CreateDeviceInfo map core types onto message types for both paths.
 */
using DisplayManagerCore;
using Serilog;
using System;
using System.Collections.Generic;

namespace LensDisplayManager
{
    public class RequestHandler
    {
        /// <summary>
        /// WorkerPool writes this on init and uninit, and every handler reads it through ?. calls.
        /// While it is null, INIT still answers READY, GETDEVICELIST returns an empty list, and
        /// device methods fail with Result 2.
        /// </summary>
        protected static IDisplayManager displayManager = null;

        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so "init" counts as unknown. Each
        /// handler receives the CwRequest typed as object and casts it back.
        /// </summary>
        private static readonly Dictionary<string, Func<object, string>> _commandHandlers = new Dictionary<string, Func<object, string>>
        {
            { "INIT", HandleINIT },
            { "GETDEVICELIST", HandleGETDEVICELIST },
            { "DEVICE_REQUEST", HandleDEVICEREQUEST }
        };

        /// <summary>
        /// Second-level table keyed on CwRequest.Method, consulted only for DEVICE_REQUEST.
        /// </summary>
        private static readonly Dictionary<string, Func<object, string>> _methodHandlers = new Dictionary<string, Func<object, string>>
        {
            { "LIST", HandleLIST },
            { "SET", HandleSET },
            { "GET", HandleGET }
        };

        public static void SetDisplayManager(IDisplayManager dm)
        {
            displayManager = dm;
        }

        public static string ProcessRequest(string strRequest)
        {
            DisplayManagerMessaging.CwRequest  request = DisplayManagerMessaging.JsonHelper.Deserialize<DisplayManagerMessaging.CwRequest>(strRequest);
            // When Deserialize yields null, nothing is sent back.
            if (request == null)
            {
                Log.Warning("Invalid request: " + strRequest);
                return null;
            }

            // A null Command makes TryGetValue throw ArgumentNullException, which the worker loop
            // in WorkerPool catches and logs. An unknown command just returns null.
            if (_commandHandlers.TryGetValue(request.Command, out var handler))
            {
                return handler(request);
            }
            else
            {
                Log.Warning("Unknown command/event: " + request.Command);
            }

            return null;
        }

        private static string HandleINIT(object req)
        {
            // The READY reply is sent even without a display manager. Unlike the other replies, it
            // carries no RequestId.
            displayManager?.Init();

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                ClientVersion = Application.Version,
                Command = "READY",
                ErrorDesc = "",
                Successful = true,
            });
        }

        private static string HandleGETDEVICELIST(object req)
        {
            // A null list, whether from a missing manager or from the manager itself, yields an
            // empty device list that is still reported as successful.
            List<DisplayInfo> displays = displayManager?.GetDisplays();
            List<DisplayManagerMessaging.DeviceInfo> displayList = new List<DisplayManagerMessaging.DeviceInfo>();
            if (displays != null)
            {
                foreach (DisplayInfo display in displays)
                {
                    displayList.Add(CreateDeviceInfo(display));
                }
            }

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                Command = "DEVICELIST",
                ErrorDesc = "",
                RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                Successful = true,
                Devices = displayList
            });
        }

        private static string HandleDEVICEREQUEST(object req)
        {
            // A null Method likewise throws from TryGetValue, while an unknown one returns null
            // and sends no reply.
            if (_methodHandlers.TryGetValue(((DisplayManagerMessaging.CwRequest)req).Method, out var handler))
            {
                return handler(req);
            }
            else
            {
                Log.Warning("Unknown method: $" + ((DisplayManagerMessaging.CwRequest)req).Method + ".");
            }

            return null;
        }

        private static string HandleLIST(object req)
        {
            // A null list, from the manager or because there is none, is reported with Result 2.
            // An empty list succeeds with no settings.
            List<DisplaySetting> settings = displayManager?.GetDisplaySettings(((DisplayManagerMessaging.CwRequest) req).DeviceId);
            if (settings == null)
            {
                return HandleFailure(req);
            }

            List<DisplayManagerMessaging.DeviceSetting> deviceSettingsList = new List<DisplayManagerMessaging.DeviceSetting>();
            foreach (DisplaySetting setting in settings)
            {
                deviceSettingsList.Add(CreateDeviceSetting(setting));
            }

            // The list is wrapped in a ReplyList, whereas a single GET puts the DeviceSetting
            // itself in Reply.
            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                Command = "DEVICE_RESPONSE",
                ErrorDesc = "",
                RequestId = ((DisplayManagerMessaging.CwRequest) req).RequestId,
                Result = 0,
                Reply = new DisplayManagerMessaging.ReplyList { DeviceSettings = deviceSettingsList }
            });
        }

        private static string HandleSET(object req)
        {
            // "!= true" treats both false and a null manager as failure. When the manager is null,
            // ?. skips evaluating the arguments; otherwise a null Params throws here and the
            // worker loop catches it.
            if (displayManager?.SetDisplaySetting(((DisplayManagerMessaging.CwRequest)req).DeviceId, ((DisplayManagerMessaging.CwRequest)req).Params.Name, CreateDisplaySettingParam(((DisplayManagerMessaging.CwRequest)req).Params)) != true)
            {
                return HandleFailure(req);
            }

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                Command = "DEVICE_RESPONSE",
                ErrorDesc = "",
                RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                Result = 0
            });
        }

        private static string HandleGET(object req)
        {
            // A null ResourceId matches no case and gets the Result 1 "Not Yet Supported!" reply.
            switch (((DisplayManagerMessaging.CwRequest)req).ResourceId)
            {
                case "/settings":
                    DisplaySetting setting = displayManager?.GetDisplaySetting(((DisplayManagerMessaging.CwRequest)req).DeviceId, ((DisplayManagerMessaging.CwRequest)req).Params.Name);
                    if (setting == null)
                    {
                        return HandleFailure(req);
                    }
                    return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
                    {
                        Command = "DEVICE_RESPONSE",
                        ErrorDesc = "Success",
                        Reply = CreateDeviceSetting(setting),
                        RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                        Result = 0
                    });

                case "/firmware":
                    return HandleFirmwareRequest(req);

                default:
                    return HandleUnknownRequest(req);
            }
        }

        private static string HandleFirmwareRequest(object req)
        {
            // Any other name, including null, and any false or null result end in HandleFailure
            // with Result 2, not the unsupported reply.
            switch (((DisplayManagerMessaging.CwRequest)req).Params.Name)
            {
                case "check_update":
                    // Initialised because the out argument stays unassigned when displayManager is
                    // null and ?. skips the call.
                    string version = string.Empty;
                    if (displayManager?.CheckFirmwareUpdateAvailability(((DisplayManagerMessaging.CwRequest)req).DeviceId, out version) == true)
                    {
                        // Reply is an anonymous object holding just the reported version string.
                        return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
                        {
                            Command = "DEVICE_RESPONSE",
                            ErrorDesc = "Success",
                            Successful = true,
                            RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                            Result = 0,
                            Reply = new { version = version }
                        });
                    }
                    break;

                case "execute_update":
                    if (displayManager?.ExecuteFirmwareUpdate(((DisplayManagerMessaging.CwRequest)req).DeviceId) == true)
                    {
                        return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
                        {
                            Command = "DEVICE_RESPONSE",
                            ErrorDesc = "Success",
                            Successful = true,
                            RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                            Result = 0
                        });
                    }
                    break;
            }

            return HandleFailure(req);
        }
        
        /// <summary>
        /// Returns true only when a non-empty message was built, which is the case in which
        /// WorkerPool queues it. The per-event builders return null for a missing device id,
        /// display info or setting, and unhandled commands log a warning and yield an empty
        /// message.
        /// </summary>
        public static bool HandleEvents(CallbackEvent callbackEvent, out string eventMessage)
        {
            switch (callbackEvent.Command)
            {
                case CallBackCommand.EVENT_ATTACHED:
                    eventMessage = HandleEventDeviceAttached(callbackEvent.DisplayInfo);
                    break;
                case CallBackCommand.EVENT_DETACHED:
                    eventMessage = HandleEventDeviceDetached(callbackEvent.DeviceId);
                    break;
                case CallBackCommand.EVENT_SETTING_UPDATE:
                    eventMessage = HandleEventSettingUpdate(callbackEvent.DeviceId, callbackEvent.DisplaySetting);
                    break;
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_AVAILABLE:
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_STARTED:
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_COMPLETED:
                    // All three firmware commands share one builder. The version goes in as a
                    // string, or null when there is none.
                    eventMessage = HandleEventDeviceFirmwareUpdate(callbackEvent.Command, callbackEvent.DeviceId, callbackEvent.FirmwareVersion?.ToString(), callbackEvent.Success);
                    break;
                default:
                    eventMessage = string.Empty;
                    Log.Warning(string.Format("Not handled event. {0}", callbackEvent));
                    break;
            }

            return !string.IsNullOrEmpty(eventMessage);
        }

        private static string HandleEventDeviceFirmwareUpdate(CallBackCommand command, string deviceId, string fwVersion, bool success)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;

            // Each of the three firmware commands routed here sets its own state string.
            string eventState = null;
            switch (command)
            {
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_AVAILABLE:
                    eventState = "firmware_update_available";
                    break;
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_STARTED:
                    eventState = "firmware_update_started";
                    break;
                case CallBackCommand.EVENT_FIRMWARE_UPDATE_COMPLETED:
                    eventState = "firmware_update_completed";
                    break;
            }

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwEvent
            {
                Command = "FIRMWARE_UPDATE",
                DeviceId = deviceId,
                Message = new DisplayManagerMessaging.MessageBody
                {
                    FirmwareUpdateInfo = new DisplayManagerMessaging.FirmwareUpdateInfo
                    {
                        Version = fwVersion,
                        Success = success
                    },
                    State = eventState
                }
            });
        }

        private static string HandleEventDeviceAttached(DisplayInfo displayInfo)
        {
            // Without display info there is no event, and HandleEvents then reports false.
            if (displayInfo == null) return null;

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwEvent
            {
                Command = "ATTACH",
                Device = CreateDeviceInfo(displayInfo)
            });
        }

        private static string HandleEventDeviceDetached(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwEvent
            {
                Command = "DEATTACH",
                DeviceId = deviceId,
            });
        }

        private static string HandleEventSettingUpdate(string deviceId, DisplaySetting displaySetting)
        {
            // Both the device id and the setting are required to build a notification.
            if (string.IsNullOrEmpty(deviceId) || displaySetting == null) return null;

            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwEvent
            {
                Command = "NOTIFICATION",
                DeviceId = deviceId,
                Message = new DisplayManagerMessaging.MessageBody
                {
                    Setting = CreateDeviceSetting(displaySetting),
                    Type = "setting change"
                }
            });
        }

        /// <summary>
        /// Result 1 marks a resource this handler does not support.
        /// </summary>
        private static string HandleUnknownRequest(object req)
        {
            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                Command = "DEVICE_RESPONSE",
                ErrorDesc = "Not Yet Supported!",
                RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                Result = 1
            });
        }

        /// <summary>
        /// Result 2 marks an operation the display manager rejected or could not run. The request
        /// is cast back only to echo its RequestId.
        /// </summary>
        private static string HandleFailure(object req)
        {
            return DisplayManagerMessaging.JsonHelper.Serialize(new DisplayManagerMessaging.CwResponse
            {
                Command = "DEVICE_RESPONSE",
                ErrorDesc = "Operation failed!",
                RequestId = ((DisplayManagerMessaging.CwRequest)req).RequestId,
                Result = 2
            });
        }

        /// <summary>
        /// setting must not be null. The same Value is offered through typed slots using as, so
        /// only the slot matching its runtime type is filled. A boxed int 50 gives ValueInt 50 with
        /// ValueBool and ValueEnum null, and any string value lands in ValueEnum. Compound values
        /// are converted by recursing into this method.
        /// </summary>
        public static DisplayManagerMessaging.DeviceSetting CreateDeviceSetting(DisplaySetting setting)
        {
            // Without DisplayMeta, the meta fields stay null, ReadOnly defaults to false, and
            // Enabled and Visible default to true. Each compound meta entry is mapped the same
            // way, is also marked readable, and gets IsWritable as the inverse of its ReadOnly.
            return new DisplayManagerMessaging.DeviceSetting
            {
                Name = setting.Name,
                Value = setting.Value,
                Type = setting.Type,
                ValueInt = setting.Value as int?,
                ValueBool = setting.Value as bool?,
                ValueEnum = setting.Value as string,
                ValueString = setting.ValueString as string,
                ValueCompound = setting.ValueCompound?.ConvertAll(CreateDeviceSetting),
                DeviceMeta = new DisplayManagerMessaging.DeviceMeta
                {
                    DefaultIntValue = setting.DisplayMeta?.DefaultValue as int?,
                    DefaultBoolValue = setting.DisplayMeta?.DefaultValue as bool?,
                    DefaultEnumValue = setting.DisplayMeta?.DefaultValue as string,
                    DefaultStringValue = setting.DisplayMeta?.DefaultValueString as string,
                    DefaultValue = setting.DisplayMeta?.DefaultValue,
                    Name = setting.DisplayMeta?.Name,
                    PossibleValues = setting.DisplayMeta?.PossibleValues,
                    RangeMax = setting.DisplayMeta?.RangeMax,
                    RangeMin = setting.DisplayMeta?.RangeMin,
                    RangeStep = setting.DisplayMeta?.RangeStep,
                    ReadOnly = setting.DisplayMeta?.ReadOnly ?? false,
                    Type = setting.DisplayMeta?.Type,
                    Enabled = setting.DisplayMeta?.Enable ?? true,
                    Visible = setting.DisplayMeta?.Visible ?? true,
                    Compound = setting.DisplayMeta?.Compound?.ConvertAll(dm => new DisplayManagerMessaging.DeviceMeta
                    {
                        DefaultIntValue = dm?.DefaultValue as int?,
                        DefaultBoolValue = dm?.DefaultValue as bool?,
                        DefaultEnumValue = dm?.DefaultValue as string,
                        DefaultStringValue = dm?.DefaultValue as string,
                        DefaultValue = dm?.DefaultValue,
                        Name = dm?.Name,
                        PossibleValues = dm?.PossibleValues,
                        RangeMax = dm?.RangeMax,
                        RangeMin = dm?.RangeMin,
                        RangeStep = dm?.RangeStep,
                        ReadOnly = dm?.ReadOnly ?? false,
                        Type = dm?.Type,
                        Enabled = dm?.Enable ?? true,
                        Visible = dm?.Visible ?? true,
                        IsReadable = true,
                        IsWritable = !dm.ReadOnly
                    })
                },
            };
        }

        /// <summary>
        /// Builds the value passed to SetDisplaySetting. It is null when Params or its Name is
        /// missing, the scalar Value when present, and otherwise a list of DisplaySetting built
        /// from Settings.
        /// </summary>
        private static object CreateDisplaySettingParam(DisplayManagerMessaging.Params param)
        {
            object dataParam = null;
            if (param != null && !string.IsNullOrEmpty(param.Name))
            {
                if (param.Value != null)
                {
                    // A non-null Value takes precedence, so Settings is ignored when both are
                    // sent.
                    dataParam = param.Value;
                }
                else if (param.Settings != null && param.Settings.Count > 0)
                {
                    // Only Name, Type and Value are copied. An empty or missing Settings list
                    // leaves the result null.
                    List<DisplaySetting> compoundSettings = new List<DisplaySetting>();
                    param.Settings.ForEach(setting => compoundSettings.Add(new DisplaySetting
                    {
                        Name = setting.Name,
                        Type = setting.Type,
                        Value = setting.Value
                    }));
                    dataParam = compoundSettings;
                }
            }

            return dataParam;
        }

        /// <summary>
        /// displayInfo must not be null. The state enum becomes a wire string through
        /// ToDisplayStateString.
        /// </summary>
        public static DisplayManagerMessaging.DeviceInfo CreateDeviceInfo(DisplayInfo displayInfo)
        {
            return new DisplayManagerMessaging.DeviceInfo
            {
                DeviceId = displayInfo.DeviceId,
                FirmwareVersion = displayInfo.FirmwareVersion,
                Manufacturer = displayInfo.Manufacturer,
                ProductId = displayInfo.ProductId,
                ProductName = displayInfo.ProductName,
                SerialNumber = displayInfo.SerialNumber,
                VendorId = displayInfo.VendorId,
                DeviceState = ToDisplayStateString(displayInfo.State),
            };
        }

        /// <summary>
        /// Any state other than Online, Offline and DfuMode, including values outside the enum,
        /// maps to "Unknown".
        /// </summary>
        public static string ToDisplayStateString(DisplayState state)
        {
            switch (state)
            {
                case DisplayState.Online: return "on-line";
                case DisplayState.Offline: return "off-line";
                case DisplayState.DfuMode: return "dfu-mode";
                default: return "Unknown";
            }
        }
    }
}
