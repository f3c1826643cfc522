/*
 * Softphones identified by process; Unknown is the default zero value.
 */
namespace CallControl.Softphones
{
    public enum SoftphoneProcessType
    {
        Unknown,
        Zoom,
        Teams,
        Webex,
        Jabber,
        GaldeviaOneXAgent,
        GaldeviaWorkplace
    }
}
