namespace LensControlService.DeviceLibraries
{
	/// <summary>
	/// Each alias has the same value as its base member, so a switch cannot list both names, and
	/// ToString on such a value may return either.
	/// </summary>
	public enum BusCallControlCommands
	{
		Unknown,
		PrimaryDevice,
		TwaEvent,
		AcousticIncident,
		CallEvent,
		LinkQualityEvent,
		ConversationAnalyticsEvent,
		InCall,

		// the same commands under the names of the events the device service publishes for them
		PrimaryDeviceUpdated = PrimaryDevice,
		TwaEventOccurred = TwaEvent,
		AcousticIncidentOccurred = AcousticIncident,
		CallStateUpdated = CallEvent,
		LinkQualityEventOccurred = LinkQualityEvent,
		ConversationAnalyticsEventOccurred = ConversationAnalyticsEvent,
		SoftphoneInCallUpdated = InCall
	}
}
