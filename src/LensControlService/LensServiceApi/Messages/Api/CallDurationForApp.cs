using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages.Api
{
    /// <summary>
    /// Represents an amount of calling time for a particular application.
    /// </summary>
    public record CallDurationForApp
    {
        /// <summary>
        /// Gets the process name of the application that is represented
        /// by this <see cref="CallDurationForApp"/> record.
        /// </summary>
        /// <value>
        /// The name of the application.
        /// </value>
        [JsonRequired]
        public string AppName { get; init; } = string.Empty;

        /// <summary>
        /// Gets the time series to which this <see cref="CallDurationForApp"/> record belongs.
        /// </summary>
        /// <value>
        /// The time series.
        /// </value>
        [JsonRequired]
        public IImmutableList<CallDurationOnDay> TimeSeries { get; init; } = ImmutableList<CallDurationOnDay>.Empty;


        /// <summary>
        /// Gets the call duration in seconds for this <see cref="CallDurationForApp"/> record.
        /// </summary>
        /// <value>
        /// The time interval.
        /// </value>
        [JsonRequired]
        public int TotalSeconds { get; init; }
    }
}
