namespace LensControlService.Interfaces.ClientContext
{
	/// <summary>
	/// Unknown is 0, so a default-initialized value means the context was never set. The later
	/// members take implicit values 1 to 6 in declaration order. Inserting or reordering members
	/// changes any number already stored.
	/// </summary>
	public enum Context
	{
		/// <summary>
		/// Not initialized.
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Vanilla (OpenSource)
		/// </summary>
		Vanilla,

		/// <summary>
		/// MTR client context
		/// </summary>
		Mtr,

		/// <summary>
		/// Room PC client context
		/// </summary>
		Zoom,

		/// <summary>
		/// Lens Desktop Windows or Linux
		/// </summary>
		LensDesktopWindows,

		/// <summary>
		/// Lens Desktop Mac
		/// </summary>
		LensDesktopMac,

		/// <summary>
		/// Lens Standalone DFU (using anythign other than Lens App or Lens Service to perform DFU)
		/// </summary>
		StandaloneDfu,
	}
}
