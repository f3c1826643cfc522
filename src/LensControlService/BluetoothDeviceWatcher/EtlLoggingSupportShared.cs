namespace LensControlService.BluetoothDeviceWatcher
{
	/// <summary>
	/// Interface to <see cref="EtlLogger"/>
	/// </summary>
	public interface IEtlLogger
	{
		/// <summary>
		/// Starts logging process
		/// </summary>
		void Start();
		/// <summary>
		/// Ends logging process
		/// </summary>
		void Stop();
	}
}
