namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Represents the constraints associated with a property, such as allowed options.
    /// </summary>
    public record ConstraintsData
    {
        /// <summary>
        /// Starts as an empty array, so Options is never null unless assigned null.
        /// </summary>
        public string[] Options { get; set; } = [];
    }
}
