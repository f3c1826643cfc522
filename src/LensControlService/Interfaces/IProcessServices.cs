/*
 * Declares starting a process as the current user, with success returned as a bool.
 */
namespace LensControlService.Interfaces
{
	public interface IProcessServices
	{
		bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args);
	}
}
