namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// Device color
    /// 0=Black, 1=Grey, 2=Red, 3=Carbon 4=White and 5=Green
    /// </summary>
    public enum Color
    {
        Black,
        Grey,
        Red,
        Carbon,
        White,
        Green,
        /// <summary>
        /// Empty is not in the 0 to 5 list above and takes the value 6.
        /// </summary>
        Empty
    }
}
