namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Represents a generic property structure with value, mutability, readability, and constraints.
    /// </summary>
    public record PropertyData<T>
    {
        /// <summary>
        /// Never overrides any global ignore setting, so Value is always written, even when null or
        /// default.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public T Value { get; set; } = default!;
        public bool Mutable { get; set; } = true;
        public bool Readable { get; set; } = true;
        public ConstraintsData Constraints { get; set; } = new();
    }

    /// <summary>
    /// Represents a generic property structure with value, mutability, readability, and constraints.
    /// </summary>
    public record PropertyData
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public object Value { get; set; } = default!;
        public bool Mutable { get; set; } = true;
        public bool Readable { get; set; } = true;
        public ConstraintsData Constraints { get; set; } = new();
    }
}
