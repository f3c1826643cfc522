/*
 * Record message that identifies, by its Guid, the DFU request to cancel; it derives directly from
 * JsonMessage.
 */
using System;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages
{
    public record CancelDfu : JsonMessage
    {
        #region Init-only Properties
        public Guid DfuRequestId { get; init; }
        #endregion // Init-only Properties
    }
}
