/*
 * Declares a disposable registry key wrapper that exposes the underlying RegistryKey, opens
 * subkeys writable by default, gets and sets values, and finds a subkey by predicate.
 */
using Microsoft.Win32;
using System;

namespace LensControlService.Interfaces.Database
{
	public interface IRegistryKey : IDisposable
	{
		RegistryKey SystemRegistryKey { get; }
		IRegistryKey OpenSubKey(string name, bool writable = true);
		object GetValue(string keyName);
		void SetValue(string valueName, object value, RegistryValueKind valueKind);
		IRegistryKey GetSubKey(Func<IRegistryKey, bool> predicate);
	}
}
