/*
 * Callback signature for replug device state events, carrying only a DFU request identifier.
 */
using System;

namespace LensControlService.DfuExecution.Executor
{
   public delegate void ReplugDeviceStateHandler(Guid dfuRequestId);
}
