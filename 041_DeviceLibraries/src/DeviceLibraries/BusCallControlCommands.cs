namespace LensControlService.DeviceLibraries
{
	public enum BusCallControlCommands
	{
		Unknown,
		PrimaryDevice,
		TwaEvent,
		AcousticIncident,
		CallEvent,
		LinkQualityEvent,
		ConversationAnalyticsEvent,
		InCall
	}
}
