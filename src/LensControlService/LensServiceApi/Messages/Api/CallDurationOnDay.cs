using System;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages.Api
{
    /// <summary>
    /// Contains the amount of seconds the user was in a
    /// call in a certain day. 
    /// </summary>
    public record CallDurationOnDay
    {
        /// <summary>
        /// Gets the total amount of seconds of a Devices CallDuration.
        /// </summary>
        [JsonRequired]
        public int TotalSeconds { get; init; }

        /// <summary>
        /// Gets the date and time associated with this <see cref="CallDurationOnDay"/> record.
        /// </summary>
        [JsonRequired]
        public DateTime DateTime { get; init; }
    }
}
