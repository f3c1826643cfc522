namespace LensControlService.Interfaces.Database
{
	/// <summary>
	/// Each value is the literal key text. Renaming a constant is harmless, but changing its value
	/// changes the key itself. Most values repeat the constant name, though FileIv is "file.iv".
	/// </summary>
	public class Keys
	{
		/// <summary>
		/// Tenant ID key name sent by Lens Desktop UI.
		/// </summary>
		public const string TenantId = "TenantId";

		/// <summary>
		/// Lens Environment key name used to read in value from Onboarding JSON file.
		/// </summary>
		public const string LensEnvironment = "LensEnvironment";

		/// <summary>
		/// Socket Port Number name used to provide to Lens Desktop UI.
		/// </summary>
		public const string SocketPortNumber = "SocketPortNumber";

		/// <summary>
		/// Onboarding Status key name used to read in value from Onboarding JSON file.
		/// </summary>
		public const string OnboardingStatus = "OnboardingStatus";

		/// <summary>
		/// Settings Group key name used to read in value from Onboarding JSON file.
		/// </summary>
		public const string SettingsGroup = "SettingsGroup";

        /// <summary>
        /// Assigned Hub key name used to read in value from Management Portal.
        /// </summary>
        public const string AssignedHub = "AssignedHub";

		/// <summary>
		/// Release channel key name used to read in value from Onboarding JSON file.
		/// </summary>
		public const string ReleaseChannel = "ReleaseChannel";

		/// <summary>
		/// Valnenex Lens Room Installer key name used to read in short name value from Onboarding JSON file.
		/// </summary>
		public const string ValnenexLensRoomInstaller = "ValnenexLensRoomInstaller";

		/// <summary>
		/// Lens Desktop Installer key name used to read in short name value from Onboarding JSON file.
		/// </summary>
		public const string LensDesktopInstaller = "LensDesktopInstaller";

		/// <summary>
		/// Standalone Installer key name used to read in short name value from Onboarding JSON file.
		/// </summary>
		public const string StandaloneDFUInstaller = "StandaloneDFUInstaller";

		/// <summary>
		/// Graph QL secrets key name used to read in values from Configs json
		/// </summary>
		public const string GraphQlSecrets = "GraphQlSecrets";

        /// <summary>
        /// Name of the key containing the device id 
        /// </summary>
		public const string DeviceId = "DeviceId";

		/// <summary>
		/// Name of the key containing the file IV 
		/// </summary>
		public const string FileIv = "file.iv";

        /// <summary>
        /// The value "TPM" repeats the constant name in upper case, as most keys here repeat
        /// theirs.
        /// </summary>
        public const string TPM = "TPM";
	}
}
