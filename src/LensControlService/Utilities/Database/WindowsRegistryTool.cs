/*
 * Wraps Microsoft.Win32 registry keys behind IRegistryKey so callers open subkeys and read or
 * write values through an interface. WindowsRegistryTool starts from a raw system key, wraps it
 * and opens the named subkey. Each wrapper owns its system key and releases it on Dispose. Missing
 * subkeys come back as null rather than throwing.
 */
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace LensControlService.Utilities.Database
{
    public class RegistryKey : IRegistryKey, IDisposable
    {
        public RegistryKey(Microsoft.Win32.RegistryKey registryKey)
        {
            this.SystemRegistryKey = registryKey;
        }

        public Microsoft.Win32.RegistryKey SystemRegistryKey { get; private set; }

        public IRegistryKey OpenSubKey(string name, bool writable = true)
        {
            var registryKey = this.SystemRegistryKey.OpenSubKey(name, writable);
            // A subkey that does not exist yields null, so callers must check before reading
            // values.
            return registryKey != null ? new RegistryKey(registryKey) : null;
        }

        public object GetValue(string keyName)
        {
            return this.SystemRegistryKey.GetValue(keyName);
        }

        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            this.SystemRegistryKey.SetValue(valueName, value, valueKind);
        }

        public IRegistryKey GetSubKey(Func<IRegistryKey, bool> predicate)
        {
            var subKeyNames = SystemRegistryKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                // The probe key is disposed after each predicate call; on a match the subkey is
                // opened a second time, so the returned wrapper is fresh and the caller must
                // dispose it.
                using var key = OpenSubKey(subKeyName);
                if (predicate.Invoke(key))
                {
                    return OpenSubKey(subKeyName);
                }
            }

            return null;
        }

        public void Dispose()
        {
            this.SystemRegistryKey?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    public class WindowsRegistryTool : IWindowsRegistryTool
    {
        public IRegistryKey OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName)
        {
            // The temporary wrapper is not disposed, so the caller's key stays open; only the
            // returned subkey wrapper needs disposing.
            var registryKey = new RegistryKey(key);
            return registryKey.OpenSubKey(keyName);
        }

        public object GetValue(IRegistryKey key, string keyName)
        {
            return key.GetValue(keyName);
        }

        public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind)
        {
            key.SetValue(valueName, value, valueKind);
        }
    }
}
