/*
 * Reports the outcome of an image download for one device: per-image data plus a success flag.
 */
using System;
using System.Collections.Generic;
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record DownloadedImages : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array, so an unset value enumerates as empty instead of throwing.
        /// </summary>
        public IEnumerable<ProductImageData> ProductImageData { get; init; } = Array.Empty<ProductImageData>();
        public bool Success { get; init; }
    }
}
