namespace LensControlService.Interfaces
{
	/// <summary>The handle of a message handler registered with an <see cref="IMessageClient{MessageBaseT}"/>, used to unregister it.</summary>
	public interface IMessageHandlerRegistration
	{
	}
}
