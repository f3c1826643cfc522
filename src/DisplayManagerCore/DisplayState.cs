namespace DisplayManagerCore
{
    /// <summary>
    /// These are the possible display States
    /// </summary>
    public enum DisplayState
    {
        /// <summary>
        /// The Display is in a command-capable state.
        /// </summary>
        Online,
        /// <summary>
        /// The Display is in an unknown state.
        /// </summary>
        Offline,
        /// <summary>
        /// The Display is in SPI DFU mode.
        /// </summary>
        DfuMode,
    }
}
