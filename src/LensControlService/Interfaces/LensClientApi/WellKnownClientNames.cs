/*
 * Fixed display-name strings for two known clients, usable without an instance.
 */
namespace LensControlService.Interfaces.LensClientApi
{
    public class WellKnownClientNames
    {
        public const string LensDesktop = "Lens Desktop UI";

        public const string ValnenexStudio = "Valnenex Studio Desktop UI";
    }
}
