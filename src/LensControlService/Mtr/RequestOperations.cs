/*
 * Request names placed in the Request field of messages sent to MTR; the background service sends
 * Register and Subscribe.
 */
namespace LensControlService.Mtr;

public static class RequestOperations
{
	public const string Register = "Register";
	public const string GetDeviceId = "GetDeviceID";
	public const string Subscribe = "Subscribe";
	public const string Unsubscribe = "Unsubscribe";
	public const string Ping = "Ping";
	public const string FlushLogs = "FlushLogs";
}
