namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Constants shared with the display controls; DisplayManager imports it with using static.
    /// </summary>
    public static class DisplayControlsDefines
    {
    }
}
