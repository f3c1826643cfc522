/*
 * Exposes the Channel string and declares a null constant as the fallback.
 */
namespace LensControlService.Interfaces
{
	public interface IChannelProvider
	{
		public const string ChannelFallback = null;

		string Channel { get; }
	}
}
