/*
 * Holds fixed strings for call control on a message bus: a base URI path, event names and method
 * names, gathered as constants so callers share one spelling.
 */
namespace LensControlService.DeviceLibraries
{
    public class BusCallControlConstants
    {
        public const string BusCallControlUri = "/extension/legacyhost/callcontrol/";

        #region Event
        public const string PrimaryDevice = "PrimaryDevice";
        public const string TwaEvent = "TwaEvent";
        public const string AcousticIncident = "AcousticIncident";
        public const string CallEvent = "CallEvent";
        public const string LinkQualityEvent = "LinkQualityEvent";
        public const string ConversationAnalyticsEvent = "ConversationAnalyticsEvent";
        #endregion

        #region Methods
        public const string GetPrimaryDevice = "GetPrimaryDevice";
        public const string SetPrimaryDevice = "SetPrimaryDevice";
        /// <summary>
        /// The constant's name and its string value differ, so code that uses this constant passes
        /// the string value.
        /// </summary>
        public const string SetAERSEventSetting = "SetAERSSettings";
        #endregion
    }
}
