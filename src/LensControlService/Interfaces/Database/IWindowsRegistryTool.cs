/*
 * Declares value reads and writes on IRegistryKey wrappers, plus opening a subkey of a raw
 * RegistryKey as a wrapper.
 */
using Microsoft.Win32;

namespace LensControlService.Interfaces.Database
{
	public interface IWindowsRegistryTool
	{
		object GetValue(IRegistryKey key, string keyName);
		IRegistryKey OpenSubKey(RegistryKey key, string keyName);
		void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind);
	}
}
