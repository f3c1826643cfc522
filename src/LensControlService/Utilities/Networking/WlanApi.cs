/*
 * Wraps native wlanapi.dll calls behind IWlanApi and returns their status codes unchanged, so
 * callers treat 0 as success. EnumInterfaces reduces the native interface list to a single GUID
 * and frees the list itself.
 */
using System;
using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Networking
{
	public class WlanApi : IWlanApi
	{
		[DllImport("wlanapi.dll")]
		private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

		[DllImport("wlanapi.dll")]
		private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

		[DllImport("wlanapi.dll")]
		private static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

		[DllImport("wlanapi.dll")]
		private static extern void WlanFreeMemory(IntPtr pMemory);

		[DllImport("wlanapi.dll")]
		private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

		public int OpenHandle(out IntPtr phClientHandle)
		{
			uint negotiatedVersion;
			// Requests client version 2 and discards the negotiated version.
			return WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out phClientHandle);
		}

		public int EnumInterfaces(IntPtr hClientHandle, out Guid interfaceGuid)
		{
			IntPtr pInterfaceList = IntPtr.Zero;
			try
			{
				int result = WlanEnumInterfaces(hClientHandle, IntPtr.Zero, out pInterfaceList);
				if (result != 0)
				{
					// The out GUID must be assigned on every path, so it is set to Empty on
					// failure.
					interfaceGuid = Guid.Empty;
					return result;
				}

				// Reads only the first interface entry; the GUID is copied out before finally
				// frees the native list.
				var interfaceList = Marshal.PtrToStructure<Structs.WLAN_INTERFACE_INFO_LIST>(pInterfaceList);
				interfaceGuid = interfaceList.interfaceInfo0.interfaceGuid;

				return 0;
			}
			finally
			{
				if (pInterfaceList != IntPtr.Zero)
				{
					WlanFreeMemory(pInterfaceList);
				}
			}
		}
		public int Scan(IntPtr hClientHandle, Guid interfaceGuid)
		{
			// Null SSID and IE-data pointers request a scan that targets no specific network.
			return WlanScan(hClientHandle, ref interfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		}

		public int CloseHandle(IntPtr hClientHandle)
		{
			return WlanCloseHandle(hClientHandle, IntPtr.Zero);
		}
	}
}
