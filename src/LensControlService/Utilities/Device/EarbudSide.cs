namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// Earbud Side - Held by Application
    /// </summary>
    public enum EarbudSide
    {
        /// <summary>
        /// Left is 0, so an unset value reads as Left.
        /// </summary>
        Left,
        Right
    }
}
