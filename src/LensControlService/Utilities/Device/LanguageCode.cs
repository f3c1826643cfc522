/*
 * Maps each device language to its numeric LCID, so a language value can be cast straight to or
 * from the integer the device uses.
 */
namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// Device supported language LCID
    /// https://docs.microsoft.com/en-us/openspecs/office_standards/ms-oe376/6c085406-a698-4e12-9d4d-c3b0ee3dbc4a
    /// </summary>
    public enum LanguageCode
    {
        /// <summary>
        /// Zero marks an unknown language and is also the default value of an unset field of this
        /// type.
        /// </summary>
        Unknown = 0,
        Danish = 0x406,
        German = 0x407,
        EnglishUS = 0x409,
        French = 0x40C,
        Italian = 0x410,
        Japanese = 0x411,
        Korean = 0x412,
        Norwegian = 0x414,
        Russian = 0x419,
        Swedish = 0x41D,
        Thai = 0x41E,
        Indonesian = 0x421,
        Mandarin = 0x804,
        EnglishUK = 0x809,
        Cantonese = 0xC04,
        Spanish = 0x40A
    }
}
