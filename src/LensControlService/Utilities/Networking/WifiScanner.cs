/*
 * Asks the WLAN service to start a scan on the interface returned by EnumInterfaces, calling
 * IWlanApi in the order open handle, enumerate, scan. Any nonzero status throws, so the method
 * either returns true or throws. The finally block closes the handle whenever one was opened,
 * including when a later step fails.
 */
using LensControlService.Interfaces;

using System;

namespace LensControlService.Utilities.Networking
{
	public class WifiScanner : IWifiScanner
	{
		private readonly IWlanApi wlanApi;

		public WifiScanner(IWlanApi wlanApi)
		{
			this.wlanApi = wlanApi;
		}
		public bool ScanForAvailableWifi()
		{
			IntPtr clientHandle = IntPtr.Zero;
			try
			{
				// Open a handle with WLAN service
				var result = wlanApi.OpenHandle(out clientHandle);
				if (result != 0) throw new Exception("WlanOpenHandle failed.");

				// Enumerate the WLAN interfaces
				Guid interfaceGuid;
				result = wlanApi.EnumInterfaces(clientHandle, out interfaceGuid);
				if (result != 0) throw new Exception("WlanEnumInterfaces failed.");

				// Trigger active scan with a broadcast dot11 ssid
				result = wlanApi.Scan(clientHandle, interfaceGuid);
				if (result != 0) throw new Exception("WlanScan failed.");

				return true;
			}
			finally
			{
				if (clientHandle != IntPtr.Zero)
				{
					wlanApi.CloseHandle(clientHandle);
				}
			}
		}
	}
}
