namespace LensControlService.Interfaces
{
	/// <summary>
	/// Exit codes defined by "system service control manager" (SCM)
	/// These exit codes can be in the range of either 0 through 255 or 0 through 65,535,
	/// see <see cref="ServiceExitCode" />"/>
	/// </summary>
	public struct ExitCodes
	{
		/// <summary>
		/// In spec is not specified, using universal error code within Lens
		/// https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
		/// </summary>
		public const int ShutdownGracefully = 0x0;

		/// <summary>
		/// Indicates an fatal exception raised when running service host.
		/// In spec is not specified, using universal error code within Lens
		/// https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
		/// </summary>
		public const int ServiceHostFailed = -0x0001;

		/// <summary>
		/// Indicates an unexpected exception has been raised on web host shutdown.
		/// In spec is not specified, using universal error code within Lens
		/// https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
		/// </summary>
		public const int ShutdownUngracefully = -0x0002;
	}
}
