using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;

using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// Provider of startable and stoppable watchdog that monitors lower filter list setting on system enumerator and reverts it if needed
	/// </summary>
	public class LowerFiltersSettingWatchdog : ILowerFiltersSettingWatchdog
	{
		private const string EnumDeviceRegPath = @"SYSTEM\CurrentControlSet\Enum\";
		private const string LowerFiltersRegHive = @"HKEY_LOCAL_MACHINE";
		private const string LowerFiltersRegValue = "LowerFilters";
		/// <summary>
		/// These paths are tried in this order, and the first one giving a non-blank instance path
		/// wins.
		/// </summary>
		private static readonly string[] btEnumDevRegistryPaths = 
		{
			@"SYSTEM\CurrentControlSet\Services\BTHUSB\Enum",
			@"SYSTEM\CurrentControlSet\Services\BthMini\Enum"
		};
		/// <summary>
		/// Under Services\&lt;name&gt;\Enum the value named "0" holds the instance path of that
		/// service's first device.
		/// </summary>
		private const string BtEnumDevValueName = "0";
		private const string QuavoDorFilterListEntry = @"QuavoDor";
		private const string QuavoDorInfFileName = "quavodor.inf";
		/// <summary>
		/// The doubled braces survive interpolation as {0}, {1} and {2}, so this stays a
		/// string.Format pattern. WQL needs every backslash in KeyPath doubled, which Start does
		/// before formatting.
		/// </summary>
		private const string WqlQueryFormat = $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='{{0}}'"
										  + $" AND KeyPath='{{1}}' AND ValueName='{{2}}'";

		private readonly object synchronizationMutex;
		private bool started;

		private readonly ILogger<LowerFiltersSettingWatchdog> logger;
		private readonly IInterop interop;
		private readonly IManagementEventWatcherFactory managementEventWatcherFactory;
		private readonly IWindowsRegistryTool registryTool;

		private IManagementEventWatcher? lowerFiltersRegistryWatcher;
		/// <summary>
		/// Stays empty until Start succeeds. The read and write helpers open this HKLM-relative
		/// path, for example "SYSTEM\CurrentControlSet\Enum\" followed by the discovered instance
		/// path.
		/// </summary>
		private string btEnumDevice = string.Empty;

		/// <summary>
		/// Constructor of <see cref="LowerFiltersSettingWatchdog"/>
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="interop"></param>
		/// <param name="managementEventWatcherFactory"></param>
		/// <param name="windowsRegistryTool"></param>
		public LowerFiltersSettingWatchdog(ILogger<LowerFiltersSettingWatchdog> logger,
										   IInterop interop,
										   IManagementEventWatcherFactory managementEventWatcherFactory,
										   IWindowsRegistryTool windowsRegistryTool)
		{
			this.synchronizationMutex = new(); 
			this.logger = logger;
			this.interop = interop;
			this.managementEventWatcherFactory = managementEventWatcherFactory;
			this.registryTool = windowsRegistryTool;
		}

		/// <summary>
		/// Starts lower filters list watchdog
		/// </summary>
		/// <returns></returns>
		public bool Start()
		{
			// Start, Stop and the registry change handler share this lock, so a change event
			// cannot verify or rewrite the list while the watcher is being set up or torn down.
			lock (synchronizationMutex)
			{
				if (started)
				{
					logger.LogInformation("QuavoDor lower filters watchdog already started.");
					return started;
				}

				// Any exception from discovery or WMI setup leaves started false, so Start can be
				// called again later.
				try
				{
					// Get bluetooth enumeration device
					btEnumDevice = DiscoverBluetoothEnumDevice();

					// Create WQL query for watching enum device value
					string query = string.Format(
						WqlQueryFormat,
						LowerFiltersRegHive,
						btEnumDevice.Replace(@"\", @"\\"),
						LowerFiltersRegValue);
					lowerFiltersRegistryWatcher = managementEventWatcherFactory.CreateManagementEventWatcher(query);
					lowerFiltersRegistryWatcher.EventArrived += OnLowerFiltersRegistryChanged;
					lowerFiltersRegistryWatcher.Start();
				}
				catch (Exception ex)
				{
					logger.LogError("Failed to start LowerFilters value watchdog: {ExMessage}", ex.Message);
					return false; // Failed to start watchdog, return false
				}

				// Verify value of enum device lower filters list
				VerifyQuavoDorDriverSettings();

				// The first check runs before started is set, so an entry removed while the
				// watchdog was not running is restored at start, not only on the next change.
				started = true;
			}

			return started;
		}

		/// <summary>
		/// Stops lower filters list watchdog
		/// </summary>
		public void Stop()
		{
			lock (this.synchronizationMutex)
			{
				if (!started)
				{
					logger.LogInformation("QuavoDor lower filters watchdog already stopped.");
					return;
				}
				try
				{
					if (lowerFiltersRegistryWatcher is not null)
					{
						lowerFiltersRegistryWatcher.EventArrived -= OnLowerFiltersRegistryChanged;
						lowerFiltersRegistryWatcher.Stop();
					}
				}
				catch (Exception ex)
				{
					logger.LogWarning("Failed to stop LowerFilters value watchdog: {ExMessage}", ex.Message);
				}

				// started is cleared even when stopping the watcher throws, so a later Start
				// creates a new watcher.
				started = false;
			}
		}

		/// <summary>
		/// Checks if the watchdog has been started already
		/// </summary>
		public bool Started => started;

		/// <summary>
		/// Turns a missing key into an exception so that callers handle "not found" and access
		/// failures on one path.
		/// </summary>
		private IRegistryKey OpenRegistrySubKey(RegistryKey key, string keyName)
		{
			IRegistryKey? registryKey = registryTool.OpenSubKey(key, keyName);
			if (registryKey is not null)
			{
				return registryKey; // Registry key was found, return key
			}
			throw new Exception("Registry sub-key " + keyName + " not found."); // Registry key was not found, throw
		}

		private object GetRegistryValue(IRegistryKey key, string registryValueName)
		{
			object? value = registryTool.GetValue(key, registryValueName);
			if (value is not null)
			{
				return value; // Registry value was found, return value
			}
			throw new Exception("Registry value " + registryValueName + " not found."); // Registry value was not found, throw
		}

		/// <summary>
		/// Returns the first usable device path. A value that is not a string fails the cast and
		/// moves on to the next path. If no path yields a non-blank value, this throws, and Start
		/// fails.
		/// </summary>
		private string DiscoverBluetoothEnumDevice()
		{
			// Loop through defined bluetooth enumerator device paths and return first found
			foreach (var path in btEnumDevRegistryPaths)
			{
				string? enumDevice;
				try
				{
					// Open registry sub-key
					IRegistryKey enumDevKey = OpenRegistrySubKey(Registry.LocalMachine, path);

					// Get registry value and return with enum path
					enumDevice = (string)GetRegistryValue(enumDevKey, BtEnumDevValueName);
					if (string.IsNullOrWhiteSpace(enumDevice))
					{
						continue; // Registry value data is not usable as enum device part, continue
					}

					logger.LogInformation("Bluetooth enumeration device: {Value}.", EnumDeviceRegPath + enumDevice);
					return EnumDeviceRegPath + enumDevice; // Everything is found, return enum device with registry path
				}
				catch (Exception ex)
				{
					logger.LogInformation(
						"Failed to read registry value {Btenumdevvaluename} from {Btenumdevregistrypath}: {ExMessage}",
						BtEnumDevValueName,
						path,
						ex.Message);
					continue; // Proceed with next registry key
				}
			}

			throw new Exception("Bluetooth enumeration device not found.");
		}

		private void OnLowerFiltersRegistryChanged(object sender, ManagementEventArgs e)
		{
			lock (this.synchronizationMutex)
			{
				logger.LogInformation("Bluetooth device filter list changed.");
				VerifyQuavoDorDriverSettings();
			}
		}

		/// <summary>
		/// The cheap registry check runs first. The INF scan runs only when the entry is missing.
		/// </summary>
		private void VerifyQuavoDorDriverSettings()
		{
			List<string>? bluetoothFilters;
			try
			{
				bluetoothFilters = ReadBtEnumDeviceLowerFiltersList();
			}
			catch (Exception ex)
			{
				logger.LogWarning("Failed to read LowerFilters list of enumerator device. Ignoring change. Message: '{ExMessage}'", ex.Message);
				return; // Failed to read enum device lower filters list
			}

			// Check if QuavoDor entry is in the filters list, if so return no special actions required
			if (bluetoothFilters.Contains(QuavoDorFilterListEntry, StringComparer.InvariantCultureIgnoreCase))
			{
				logger.LogInformation("QuavoDor driver is present in LowerFilters list. Nothing to do.");
				return;
			}

			// QuavoDor driver was removed from the list but check if QuavoDor exist on the system
			if (!IsQuavoDorDriverInstalled())
			{
				logger.LogInformation("Driver is not installed on the system. Ignoring removal from filters list.");
				return; // Driver not on the system, nothing we can do
			}

			logger.LogInformation("Driver was removed from LowerFilters list but is still installed on the system. Reverting LowerFilters change.");
			// Appended after the existing entries, which keep their order.
			bluetoothFilters.Add(QuavoDorFilterListEntry);
			// This write raises another change event. That event finds the entry present and
			// stops, so the revert does not loop.
			WriteBtEnumDeviceLowerFiltersList(bluetoothFilters.ToArray());
		}

		/// <summary>
		/// A missing LowerFilters value, or one that is not a multi-string, gives an empty list, so
		/// QuavoDor is then written as the only entry. A missing device key throws instead, because
		/// the key is opened outside the try.
		/// </summary>
		private List<string> ReadBtEnumDeviceLowerFiltersList()
		{
			// Open registry sub-key for enumerator device
			IRegistryKey enumDevKey = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);

			try
			{
				// Read LowerFilters value
				string[] btFilters = (string[])GetRegistryValue(enumDevKey, LowerFiltersRegValue);
				return btFilters.ToList();
			}
			catch (Exception ex)
			{
				logger.LogInformation("Failed to read LowerFilters list: {ExMessage}. ", ex.Message);
				return new List<string>(); // Value doesn't exist
			}
		}

		private void WriteBtEnumDeviceLowerFiltersList(string[] filters)
		{
			try
			{
				// Open registry sub-key for enumerator device and write value
				IRegistryKey enumDevKey = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);
				// LowerFilters is a REG_MULTI_SZ list, so it must be written as MultiString.
				registryTool.SetValue(enumDevKey, LowerFiltersRegValue, filters, RegistryValueKind.MultiString);
			}
			catch (Exception ex)
			{
				logger.LogError("Failed to write LowerFilters list. QuavoDor may not function. Message: {ExMessage}", ex.Message);
			}
		}

		/// <summary>
		/// Installed INFs are renamed to oem&lt;N&gt;.inf, so the name that was originally
		/// installed has to be queried for each file.
		/// </summary>
		private bool IsQuavoDorDriverInstalled()
		{
			// Check every inf file if it's the one we're looking for
			string[] instInfFiles = GetInfFilesFromSystem();

			foreach (string instInfFile in instInfFiles)
			{
				// Get the original, not autogenerated filename of inf file
				string origInfFileName = GetOriginalInfFileName(instInfFile);

				// Compare to filename of inf we're looking for
				if (origInfFileName.Equals(QuavoDorInfFileName, StringComparison.CurrentCultureIgnoreCase))
				{
					return true; // Driver we're looking is installed, return result
				}
			}

			return false; // QuavoDor driver is not installed
		}

		private string[] GetInfFilesFromSystem()
		{
			try
			{
				// Check buffer size by setting buffer to nullptr
				interop.CallSetupGetInfFileList(null, (uint)InfStyle.INF_STYLE_WIN4, null!, 0, out uint requiredSize);

				// Create buffer, call setup for function and split result to array
				uint bufferSize = (uint)(requiredSize * Unsafe.SizeOf<char>());
				byte[] outputBuffer = new byte[bufferSize];
				interop.CallSetupGetInfFileList(null, (uint)InfStyle.INF_STYLE_WIN4, outputBuffer, bufferSize, out requiredSize);
				// Splitting on NUL leaves empty strings at the end, and those are dropped. Only
				// names containing "oem", that is third-party INFs, are kept.
				return Encoding.Unicode.GetString(outputBuffer)
								 .Split('\0')
								 .Where(s => (!string.IsNullOrEmpty(s)) && s.Contains("oem", StringComparison.CurrentCultureIgnoreCase))
								 .ToArray();
			}
			catch (Win32Exception ex)
			{
				logger.LogError("Failed to get Inf files list: {ErrorMessage}, 0x{ErrorCode:X}.", ex.Message, ex.NativeErrorCode);
				return Array.Empty<string>();
			}
		}

		private unsafe string GetOriginalInfFileName(string infFile)
		{
			try
			{
				// Get size of Inf info for SPINF_WIN4_2600_INFO
				uint size = 0;
				interop.CallSetupGetInfInformation(infFile,
												   (uint)SearchControl.INFINFO_DEFAULT_SEARCH,
												   Interop.UnmanagedMemoryHandle.Null,
												   size,
												   out size);

				using Interop.UnmanagedMemoryHandle infInformationBuffer = new Interop.UnmanagedMemoryHandle(
					Marshal.AllocHGlobal((int)size));

				// Call setup again with valid buffer to get Inf info for SPINF_WIN4_2600_INFO
				interop.CallSetupGetInfInformation(infFile,
												   (uint)SearchControl.INFINFO_DEFAULT_SEARCH,
												   infInformationBuffer,
												   size,
												   out size);

				// Set cbSize member to size of the structure
				Interop.SpOriginalFileInfo originalFileInfo = new Interop.SpOriginalFileInfo();

				// Allocate unmanaged memory for SpOriginalFileInfo and write the real size to the pointer
				using Interop.UnmanagedMemoryHandle originalFileInfoBuffer = new Interop.UnmanagedMemoryHandle(
					Marshal.AllocHGlobal((int)originalFileInfo.cbSize));
				// The query reads cbSize from this unmanaged buffer, so the struct is copied in
				// before the call and read back only afterwards.
				Marshal.StructureToPtr(originalFileInfo, originalFileInfoBuffer.DangerousGetHandle(), false);

				// Get the original inf file information from the Inf information buffer
				interop.CallSetupQueryInfOriginalFileInformation(infInformationBuffer,
																 0,
																 nint.Zero,
																 originalFileInfoBuffer);

				// Copy output back into originalFileInfo struct and return name of Inf file
				originalFileInfo = Marshal.PtrToStructure<Interop.SpOriginalFileInfo>(originalFileInfoBuffer.DangerousGetHandle());
				// originalInfName is a fixed char buffer. The string constructor reads up to the
				// first NUL.
				return new(&originalFileInfo.originalInfName.FixedElementField);
			}
			catch (Win32Exception ex)
			{
				logger.LogError("Failed to get original Inf filename for {InfFile}. Error: {ErrorMessage}, 0x{ErrorCode:X}.",
					infFile,
					ex.Message,
					ex.NativeErrorCode);
				// An empty name never equals quavodor.inf, so this file is simply skipped.
				return string.Empty; // An exception occurred, return empty string
			}
		}
	}
}
