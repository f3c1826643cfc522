/*
 * Names the configuration flavors as fixed display strings, so callers select or compare a flavor
 * by these exact text values.
 */
namespace LensControlService.Utilities.ConfigurationOptions
{
    public class ConfigurationFlavor
    {
        public const string LensDesktop = "Lens Desktop";
        public const string LensRoom = "Lens Room";
        public const string Vanilla = "Vanilla";
        public const string StandaloneDFU = "Standalone DFU";
        public const string ValnenexStudio = "Valnenex Studio";
    }
}
