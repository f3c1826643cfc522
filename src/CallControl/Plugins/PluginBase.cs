namespace CallControl.Plugins
{
    /// <summary>
    /// Abstract base class for call control plugins.
    /// Provides automatic event injection of PluginId so plugins don't need to pass it explicitly.
    /// </summary>
    public abstract class BasePlugin(Guid pluginGuid, int pluginId, string pluginName) : IPlugin, IDisposable
	{
		/// <summary>
		/// The primary-constructor arguments are stored in readonly fields, so the GUID, id and
		/// name stay fixed for the plugin's lifetime. They are kept exactly as passed in, with no
		/// checks.
		/// </summary>
		private readonly Guid _pluginGuid = pluginGuid;
		/// <summary>
		/// The integer id is exposed only through PluginId. None of the events below carry it; they
		/// all pass _pluginGuid as the plugin identifier.
		/// </summary>
		private readonly int _pluginId = pluginId;
		private readonly string _pluginName = pluginName;

		/// <summary>
		/// Gets the plugin GUID identifier.
		/// </summary>
		public Guid PluginGuid => _pluginGuid;

		/// <summary>
		/// Gets the plugin identifier.
		/// </summary>
		public int PluginId => _pluginId;

		/// <summary>
		/// Gets the plugin name.
		/// </summary>
		public string PluginName => _pluginName;

		/// <summary>
		/// Gets the plugin version.
		/// </summary>
		public abstract string PluginVersion { get; }

		/// <summary>
		/// Gets the name of the plugin's active device.
		/// </summary>
		public abstract string PluginActiveDeviceName { get; }

		#region Events

		/// <summary>
		/// Event raised when the mixer mute command was sent successfully. Plugins should
		/// invoke this to signal that the mixer indicator light should be updated to the muted state.
		/// </summary>
		public event Action<Guid, Guid>? MixerMuted;

		/// <summary>
		/// Event raised when the mixer unmute command was sent successfully. Plugins should
		/// invoke this to signal that the mixer indicator light should be updated to the unmuted state.
		/// </summary>
		public event Action<Guid, Guid>? MixerUnmuted;

		/// <summary>
		/// Event raised when an incoming call is ringing (USB ON).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? IncomingCallRinging;

		/// <summary>
		/// Event raised when an outgoing call is initiated (USB ON).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? OutgoingCallStarted;

		/// <summary>
		/// Event raised when an outgoing call is accepted by the callee (USB ON).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? CallAccepted;

		/// <summary>
		/// Event raised when an incoming call is accepted by the manager (USB OFF).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? CallAcceptedOrDeclined;

		/// <summary>
		/// Event raised when a call is held (USB OFF).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? CallHeld;

		/// <summary>
		/// Event raised when a call is resumed (USB OFF).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? CallResumed;

		/// <summary>
		/// Event raised when a call is ended (USB OFF).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid, Guid>? CallEnded;

		/// <summary>
		/// This event is raised when client apps (i.e. Jabber) shows a confirm to manager user to answer end call.
		/// </summary>
		public event Action<Guid, Guid>? EndCallConfirmationShowed;

		/// <summary>
		/// Event raised when all calls are ended (USB OFF).
		/// Subscribers should handle this event to update system state.
		/// </summary>
		public event Action<Guid>? AllCallsEnded;

		/// <summary>
		/// Event raised when a device is selected (received from USB message).
		/// Subscribers can reference the selected device information.
		/// </summary>
		public event Action<PluginSelectedDevice>? DeviceSelected;

		/// <summary>
		/// Event raised when plugin's status changed.
		/// Subscribers can reference the changed status information.
		/// </summary>
		/// <param name="pluginGuid">Plugin GUID that status changed</param>
		/// <param name="isConnected">Plugin's connected status</param>
		/// <param name="isEnabled">Plugin's enabled status</param>
		public event Action<Guid, bool, bool>? StatusChanged;

		/// <summary>
		/// Event raised when a device is reset.
		/// Subscribers can reference the changed status information.
		/// </summary>
		/// <param name="pluginGuid">Plugin GUID that status changed</param>
		/// <param name="device">The reset device</param>
		public event Action<Guid, IDevice>? DeviceReset;

		/// <summary>
		/// Event raised when a device is activated.
		/// Subscribers can reference the changed status information.
		/// </summary>
		/// <param name="pluginGuid">Plugin GUID that status changed</param>
		/// <param name="device">The activated device</param>
		public event Action<Guid, IDevice>? DeviceActivated;

		/// <summary>
		/// Event raised by plugins when they need to request an active device from the system.
		/// </summary>
		/// <param name="pluginGuid">Plugin GUID requesting the active device</param>
		/// <param name="connectionType">The requested device connection type</param>
		public event Action<Guid, SupportedDeviceConnectionType>? ActiveDeviceRequested;

		/// <summary>
		/// Gets a value indicating whether any subscriber has subscribed to the <see cref="ActiveDeviceRequested"/> event.
		/// </summary>
		protected bool HasActiveDeviceRequestedSubscribers => ActiveDeviceRequested != null;

		#endregion // Events

		#region Methods

		/// <summary>
		/// Triggers the MixerMuted event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID associated with the mixer action</param>
		protected void OnMixerMuted(Guid callId)
		{
			// The ?. operator turns raising into a no-op when nobody has subscribed. When there
			// are subscribers, each handler runs synchronously on the caller's thread. An
			// exception from one handler propagates out of this method and skips the handlers
			// after it. The same holds for every On* method below.
			MixerMuted?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the MixerUnmuted event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID associated with the mixer action</param>
		protected void OnMixerUnmuted(Guid callId)
		{
			// Mute and unmute are separate events, so a subscriber tracking the mixer indicator
			// must handle both to stay in step.
			MixerUnmuted?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the IncomingCallRinging event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnIncomingCallRinging(Guid callId)
		{
			IncomingCallRinging?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the OutgoingCallStarted event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnOutgoingCallStarted(Guid callId)
		{
			OutgoingCallStarted?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the CallAccepted event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnCallAccepted(Guid callId)
		{
			CallAccepted?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the CallAcceptedOrDeclined event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnCallAcceptedOrDeclined(Guid callId)
		{
			CallAcceptedOrDeclined?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the CallHeld event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnCallHeld(Guid callId)
		{
			CallHeld?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the CallResumed event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnCallResumed(Guid callId)
		{
			CallResumed?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the CallEnded event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnCallEnded(Guid callId)
		{
			// This concerns one call. AllCallsEnded is a separate event, and raising one never
			// raises the other.
			CallEnded?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the EndCallConfirmationShowed event with automatic PluginId injection.
		/// </summary>
		/// <param name="callId">Call ID</param>
		protected void OnEndCallConfirmationShowed(Guid callId)
		{
			EndCallConfirmationShowed?.Invoke(_pluginGuid, callId);
		}

		/// <summary>
		/// Triggers the AllCallsEnded event with automatic PluginId injection.
		/// </summary>
		protected void OnAllCallsEnded()
		{
			// Unlike the per-call events, only the plugin GUID is passed here. Subscribers get no
			// call id.
			AllCallsEnded?.Invoke(_pluginGuid);
		}

		/// <summary>
		/// Triggers the DeviceSelected event with automatic PluginId injection.
		/// </summary>
		/// <param name="selected">Device selection information</param>
		protected void OnDeviceSelected(PluginSelectedDevice selected)
		{
			// The with expression makes a copy, so the caller's instance keeps its own PluginId.
			// Any PluginId the caller set is replaced by this plugin's GUID in what subscribers
			// receive. The copy is made even when nobody is subscribed.
			var updated = selected with { PluginId = _pluginGuid };
			DeviceSelected?.Invoke(updated);
		}

		/// <summary>
		/// Triggers the StatusChanged event.
		/// </summary>
		protected void OnStatusChanged(bool isConnected, bool isEnabled)
		{
			// Both flags are bools in the order (isConnected, isEnabled). Swapping them at a call
			// site still compiles, so callers and subscribers depend on this order.
			StatusChanged?.Invoke(_pluginGuid, isConnected, isEnabled);
		}

		/// <summary>
		/// Triggers the DeviceReset event.
		/// </summary>
		protected void OnDeviceReset(IDevice device)
		{
			// The device reference is passed through as received. Subscribers get the same object
			// the plugin passed in, not a copy.
			DeviceReset?.Invoke(_pluginGuid, device);
		}

		/// <summary>
		/// Triggers the DeviceActivated event.
		/// </summary>
		protected void OnDeviceActivated(IDevice device)
		{
			DeviceActivated?.Invoke(_pluginGuid, device);
		}

		/// <summary>
		/// Triggers the ActiveDeviceRequested event with automatic PluginGuid injection.
		/// </summary>
		/// <param name="connectionType">The requested device connection type</param>
		protected void OnActiveDeviceRequested(SupportedDeviceConnectionType connectionType)
		{
			// With no subscriber the request is dropped silently and no device comes back.
			// Subclasses can check HasActiveDeviceRequestedSubscribers first to tell that case
			// apart from a request that was handled.
			ActiveDeviceRequested?.Invoke(_pluginGuid, connectionType);
		}

		/// <summary>
		/// Initialize and validate the plugin
		/// </summary>
		/// <returns>True if initialization was successful, false otherwise</returns>
		public abstract bool Initialize();

		/// <summary>
		/// This function will be called when the selected device needs to be set as active,
		/// i.e. when A1 is clicked).
		/// </summary>
		/// <param name="dev">Device details</param>
		/// <returns>True if set operation was successful, false otherwise</returns>
		public abstract bool SetActiveDevice(IDevice dev);

		/// <summary>
		/// This function is typically called when application is going into EndAll due to
		/// DND or Log Out scenarios. Mixer Implementation that does NOT manage Teams 
		/// should implement this as empty.
		/// </summary>
		public abstract void ResetActiveDevice();

		/// <summary>
		/// Sends VCM set mute request to the sip client and hardware.
		/// </summary>
		public abstract void SendSetMuteRequest(bool isMute);

		/// <summary>
		/// Sends CC answer call request to the sip client.
		/// This request is triggered by CC User.
		/// </summary>
		public abstract void SendAnswerCallRequest(Guid callId);

		/// <summary>
		/// Sends CC end call request to the sip client.
		/// This request is triggered by CC User.
		/// </summary>
		public abstract void SendEndCallRequest(Guid callId);

		/// <summary>
		/// Sends CC hold call request to the sip client.
		/// This request is triggered by CC User.
		/// </summary>
		public abstract void SendHoldCallRequest(Guid callId);

		/// <summary>
		/// Sends CC flash request to the sip client.
		/// This request is triggered by CC User. So, it only has meaning for the caller.
		/// </summary>
		public abstract void SendFlashRequest(Guid callId);

		/// <summary>
		/// Sends CC reject call request to the sip client.
		/// This request is triggered by CC User.
		/// </summary>
		public abstract void SendRejectCallRequest(Guid callId);

		/// <summary>
		/// Sends CC resume call request to the sip client.
		/// This request is triggered by CC User.
		/// </summary>
		public abstract void SendResumeCallRequest(Guid callId);

		/// <summary>
		/// Releases all resources used by this plugin
		/// </summary>
		public abstract void Dispose();

		#endregion // Methods
	}
}
