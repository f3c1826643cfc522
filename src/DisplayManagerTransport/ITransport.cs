/*
 * Contract for a disposable transport that takes a message handler and is started and stopped.
 */
using System;

namespace DisplayManagerTransport
{
    public interface ITransport : IDisposable
    {
        void SubscribeHandler(IMessageHandler receiver);
        void Start();
        void Stop();
    }
}
