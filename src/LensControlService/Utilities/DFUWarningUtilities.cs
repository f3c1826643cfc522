/*
 * Exposes a static List of eleven DFUWarning values grouped as blocking DFU; because it is a plain
 * List, any code holding it can change it for the whole process.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities
{
    public class DFUWarningUtilities
    {
        public static readonly List<DFUWarning> WarningsBlockingDFU = new List<DFUWarning> { DFUWarning.BatteryLowError, DFUWarning.CallInProgressError, DFUWarning.CanPostpone, DFUWarning.DeviceIncorrectState,
            DFUWarning.DeviceNotSupportedByAnyExecutor, DFUWarning.DeviceOffline, DFUWarning.Postponed, DFUWarning.OperationCancelled, DFUWarning.SingleEarbudError, DFUWarning.MultipleDevicesError, DFUWarning.DeviceShouldBeConnectedOnlyViaUSBCable};
    }
}
