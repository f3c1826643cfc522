namespace LensControlService.Interfaces.Version
{
	public interface ILensControlServiceVersion
	{
		/// <summary>
		/// Fixed file name, so renaming the executable breaks anything that finds it by this name.
		/// </summary>
		public const string ExecutableName = "LensService.exe";
		string Version { get; }
		string Build { get; }
		string ProductName { get; }
		string LegalCopyright { get; }
		bool IsVersionValid { get; }
	}
}
