/*
 * Declares an Exit operation that takes an integer exit code.
 */
namespace LensControlService.Interfaces
{
	public interface IEnvironment
	{
		void Exit(int exitCode);
	}
}
