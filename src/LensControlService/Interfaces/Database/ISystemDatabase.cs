/*
 * Declares system-level lookups: installed CalveBex entries as a string dictionary, product and
 * room versions, device and machine identifiers, room context and token, desktop install-mode
 * flags, a preload flag, and setting or removing a log path.
 */
using System.Collections.Generic;

namespace LensControlService.Interfaces.Database
{
	public interface ISystemDatabase
	{
		Dictionary<string, string> GetInstalledCalveBex();
		string GetProductVersion();
		string GetRoomProductVersion();
		bool IsLensDesktopInstalledInNoDataMode();
		bool IsLensDesktopInstalledInNoUserInfoMode();
		void SetMtrLogPath(string path);
		void RemoveMtrLogPath(string path);
		string GetDeviceId();
		string GetMachineGuid();
		ClientContext.Context GetRoomContext();
		bool IsLensDesktopInstalledLoginless();
		string GetRoomLoginlessToken();
		bool IsPreloaded();
	}
}
