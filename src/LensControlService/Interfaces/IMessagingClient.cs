using System;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Interfaces
{
	public interface IMessage
	{
		string Type { get; }
	}

	public delegate void MessageClientEventHandler();

	// MessageBaseT is the base class of the messages expected to be sent and received by the message client
	// This allows the messaging framework to not care about the specific message types and only about the base class
	// For example, if message type Foo derives from MessageBase, the type should be IMessageClient<MessageBase>
	// This doesn't mean the client cannot send or receive other message types.
	// Type constraint ensures that the MessageBaseT argument implements the IMessage interface.
	public interface IMessageClient<MessageBaseT> where MessageBaseT : IMessage
	{
		/// <summary>
		/// A message type may derive from MessageBaseT and still be sent or handled through the
		/// same client.
		/// </summary>
		bool IsConnected { get; }
		bool ReconnectAutomatically { get; set; }
		int ReconnectionInterval { get; set; }

		event MessageClientEventHandler Disconnected;
		event MessageClientEventHandler Connected;

		/// <summary>
		/// IncomingMessageT must derive from MessageBaseT. Keep the returned registration, because
		/// it is the only value UnregisterMessageHandler accepts.
		/// </summary>
		IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler) where IncomingMessageT : MessageBaseT;

		bool UnregisterMessageHandler(IMessageHandlerRegistration registration);

		void Start();
		void Stop();

		/// <summary>
		/// bypassEncryption defaults to false, so only callers passing true skip encryption.
		/// </summary>
		void Send<OutgoingMessageT>(OutgoingMessageT message, bool bypassEncryption = false) where OutgoingMessageT : MessageBaseT;
	}
}
