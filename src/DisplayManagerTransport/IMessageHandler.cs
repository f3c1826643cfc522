/*
 * Contract for a consumer that trades string messages with a transport.
 */
namespace DisplayManagerTransport
{
    public interface IMessageHandler
    {
        void Send(string message);
        string Receive(int timeoutMilliseconds);
    }
}
