namespace DisplayManagerCore
{
    /// <summary>
    /// The value types of a display feature
    /// </summary>
    public enum DisplayFeatureType
    {
        /// <summary>
        /// Int
        /// </summary>
        Int,
        /// <summary>
        /// Enumeration
        /// </summary>
        Enum,
        /// <summary>
        /// Bool
        /// </summary>
        Bool,
        /// <summary>
        /// String
        /// </summary>
        String,
        /// <summary>
        /// Compound
        /// </summary>
        Compound,
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,
    }
}
