/*
 * Finds Windows Installer products whose cached package carries one specific upgrade code and
 * whose major version is below 2, grouped by the SID each is registered under, and removes
 * products through a silent msiexec run. Enumeration walks MsiEnumProductsExW by index. For each
 * product it reads the name and version through MsiGetProductInfo(Ex)W, and it reads the upgrade
 * code by opening the cached LocalPackage with MsiOpenPackageW. Both property readers use the same
 * two-call pattern: first a one-character buffer, then a retry sized from the length the first
 * call reports. Uninstall returns msiexec's exit code, which UninstallSucceeded classifies, and an
 * overload retries while another installation holds the installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Valnenex.Lens.Cleaner.Logging;

namespace Valnenex.Lens.Cleaner.Installer
{
    public static class Extensions
    {
        /// <summary>
        /// Writes each key on its own line, followed by its GUIDs one per line with a leading tab.
        /// For example, {"A": [g1, g2]} gives "A\n\tg1\n\tg2\n", and an empty dictionary gives an
        /// empty string.
        /// </summary>
        public static string Format(this System.Collections.Generic.Dictionary<string, List<Guid>> dict)
        {
            string rv = "";
            foreach (var kvp in dict)
            {
                rv += kvp.Key + "\n";
                foreach (var guid in kvp.Value)
                    rv += $"\t{guid}\n";
            }
            return rv;
        }
    }

    public class InstallerCleaner
    {
        private const uint MSIINSTALLCONTEXT_USERMANAGED = 1;  // user-managed install
        private const uint MSIINSTALLCONTEXT_USERUNMANAGED = 2;  // user-unmanaged install
        private const uint MSIINSTALLCONTEXT_MACHINE = 4;  // machine install
        private const uint ERROR_SUCCESS = 0;
        private const uint ERROR_MORE_DATA = 0xEA;
        private const uint ERROR_NO_MORE_ITEMS = 0x103;
        private const int MSI_ADVANCED_INSTALLER_SPURIOUS_ERROR = (1626);
        private const int MSI_ERROR_PRODUCT_VERSION = (1638);
        private const int MSI_RESTARTING = (1641);
        private const int MSI_RESTART_REQUEST = (3010);
        private const int MSI_OK = (0);
        private const int MSI_ERROR_INSTALL_ALREADY_RUNNING = 1618;
        /// <summary>
        /// Upgrade code compared against each enumerated product's package; only products carrying
        /// it are considered for removal.
        /// </summary>
        private static Guid _guidLensDesktop = new Guid("{F2DF66E0-0805-11EB-ADC1-0242AC120002}");

        /// <summary>
        /// Owns a handle from MsiOpenPackageW and closes it with MsiCloseHandle on disposal,
        /// reporting the release as successful when the close returns 0. A value of -1 marks the
        /// handle invalid, so no close is attempted for it.
        /// </summary>
        private class MsiHandle : Microsoft.Win32.SafeHandles.SafeHandleMinusOneIsInvalid
        {
            public MsiHandle() : base(true) { }

            override protected bool ReleaseHandle()
            {
                return InstallerCleaner.MsiCloseHandle(this.handle) == 0;
            }
        }

        /// <summary>
        /// The installed-context and SID-length outputs are raw pointers so the caller can point
        /// them at stack locals; the SID length is in-out and tells the API how large the SID
        /// buffer is.
        /// </summary>
        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumProductsExW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MsiEnumProductsExW(string szProductCode, string szUserSid, uint dwContext, uint dwIndex, StringBuilder szInstalledProductCode, IntPtr pdwInstalledContext, StringBuilder szSid, IntPtr pcchSid);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int MsiGetProductInfoW(string productCode, string attribute, StringBuilder valueBuf, out int size);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoExW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int MsiGetProductInfoExW(string productCode, string szUserSid, uint dwContext, string szProperty, StringBuilder valueBuf, out int size);

        [DllImport("Msi.dll", EntryPoint = "MsiSetInternalUI", ExactSpelling = true)]
        private static extern int MsiSetInternalUI(int value, IntPtr hwnd);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiOpenPackageW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MsiOpenPackageW(string szPackagePath, out MsiHandle product);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiCloseHandle", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MsiCloseHandle(IntPtr hAny);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductPropertyW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint MsiGetProductPropertyW(MsiHandle hProduct, string szProperty, StringBuilder value, ref int length);
        
        /// <summary>
        /// Returns a map from SID to the product codes of matching products below version 2. Each
        /// pass asks for the product at dwIndex. The loop stops on ERROR_NO_MORE_ITEMS or on any
        /// other nonzero result and returns whatever was collected up to that point.
        /// </summary>
        public static unsafe Dictionary<string, List<System.Guid>> EnumValnenexLensPerMachineProductsForAllUsers()
        {
            Logger.Info("Enumerating products on the machine to find Valnenex Lens version 1.x");
            var rv = new Dictionary<string, List<System.Guid>>();
            uint retVal = 0;
            uint dwIndex = 0;
            while (retVal == 0)
            {
                string productCode = null;  // get all installed products
                string szSid = "s-1-1-0";  // everyone
                uint dwContext = MSIINSTALLCONTEXT_USERUNMANAGED;  // only user-unmanaged installs appear in the registry for user
                uint mpcInstalledContext = 0;
                // Taking the address of a local needs no pinning because locals live on the stack;
                // the pointer stays valid for the enumeration call below.
                IntPtr pdwInstalledContext = new IntPtr(&mpcInstalledContext);
                // 39 characters hold a braced GUID (38 characters) plus the terminator.
                StringBuilder szInstalledProductCode = new StringBuilder(39);
                // Reset on every pass because the call writes back the length it actually used.
                uint cchSid = 256; // max size per documentation
                IntPtr pcchSid = new IntPtr(&cchSid);
                StringBuilder sbSid = new StringBuilder((int)cchSid);
                retVal = MsiEnumProductsExW(productCode, szSid, dwContext, dwIndex, szInstalledProductCode, pdwInstalledContext, sbSid, pcchSid);
                if (retVal == ERROR_NO_MORE_ITEMS)
                {
                    Logger.Info("All products found");
                    break;
                }
                else if (retVal != 0)
                {
                    Logger.Error($"MsiEnumProductsExW returned {retVal}");
                    break;
                }

                // A product code that does not parse as a GUID makes this constructor throw, which
                // aborts the whole enumeration.
                var productGuid = new System.Guid(szInstalledProductCode.ToString());
                // The name is read without SID or context, so it goes through MsiGetProductInfoW;
                // the version and upgrade code use the enumerated SID and context.
                var productName = GetProductCodeInstalledProductName(productGuid);

                var productVersion = GetProductCodeVersion(productGuid, sbSid.ToString(), mpcInstalledContext);

                var productUpgradeCode = GetProductCodeUpgradeCode(productGuid, sbSid.ToString(), mpcInstalledContext);

                Logger.Info($"({dwIndex}) found:\n"
                        + "\tproduct name: " + productName + ",\n"
                        + $"\tver {productVersion},\n"
                        + $"\tproduct code {productGuid:B},\n"
                        + $"\tupgrade code {productUpgradeCode:B}, \n"
                        + $"\tcontext: {mpcInstalledContext},\n"
                        + $"\tsid {sbSid},\n"
                        + $"\tcchSid {cchSid},\n");

                // A product whose package could not be read has Guid.Empty here and is skipped
                // like any unrelated product.
                if (productUpgradeCode != _guidLensDesktop)
                {
                    dwIndex++;
                    continue;
                }
                // Example: VersionString "1.5.3" parses to Major 1 and is queued, while "2.0.1" or
                // an unparsable value (null) is skipped.
                if (productVersion == null || productVersion.Major >= 2)
                {
                    Logger.Info($"Found Valnenex Lens version {productVersion}, skipping...");
                }
                else
                {
                    Logger.Info($"{productName} version {productVersion} - adding to deletion list.");
                    // Products registered under the same SID share one list.
                    if (rv.ContainsKey(sbSid.ToString()))
                    {
                        rv[sbSid.ToString()].Add(productGuid);
                    }
                    else
                    {
                        rv.Add(sbSid.ToString(), new List<System.Guid>() { productGuid });
                    }
                }
                dwIndex++;
            }
            return rv;
        }

        /// <summary>
        /// Runs msiexec /x on the braced product code with no restart, no UI (/qn) and verbose
        /// logging to a randomly named file in the temp folder, then returns msiexec's exit code
        /// unchanged.
        /// </summary>
        public static int Uninstall(Guid productCode)
        {
            var logfile = Path.Combine(Path.GetTempPath(), "MSI_LENS_" + System.IO.Path.GetRandomFileName() + ".LOG");
            Logger.Info($"Uninstalling product code {productCode:B}, log can be found in {logfile}... ");
            var cmd = "msiexec.exe";
            var args = $"/x \"{productCode:B}\" /norestart /qn /lv \"{logfile}\"";
            var retval = RunCommand(cmd, args);
            Logger.Debug($"Uninstall returned exit code {retval}");
            return retval;
        }
        /// <summary>
        /// Repeats the uninstall while msiexec returns 1618, waiting 10 s after each such result.
        /// With retriesIfAlreadyRunning = 20 the loop allows up to 21 attempts. Any other exit
        /// code, success or failure, ends the loop at once.
        /// </summary>
        public static int Uninstall(Guid productCode, uint retriesIfAlreadyRunning)
        {
            int retval = 0;
            for (int i = 0; i < retriesIfAlreadyRunning + 1; i++)
            {
                Logger.Info($"Uninstall attempt #{i + 1}");
                retval = Uninstall(productCode);
                if (retval != MSI_ERROR_INSTALL_ALREADY_RUNNING)
                    break;
                Logger.Info($"Another installation already in progress, waiting 10s and trying again...");
                Task.Delay(TimeSpan.FromSeconds(10)).Wait();
            }
            if (retval == MSI_ERROR_INSTALL_ALREADY_RUNNING)
                Logger.Error($"Could not uninstall beacuse some installation is still in progress");
            return retval;
        }

        /// <summary>
        /// Blocks until the process exits. If the process cannot be started, Start throws and the
        /// exception reaches the caller.
        /// </summary>
        static int RunCommand(string cmd, string args)
        {
            var process = new Process
            {
                StartInfo = { FileName = cmd, Arguments = args }
            };
            process.Start();
            process.WaitForExit();
            return process.ExitCode;
        }

        static string GetProductCodeInstalledProductName(System.Guid productCode, string sid = null, uint installContext = 0)
        {
            GetPropertyForProductCode(productCode, "InstalledProductName", out var value, sid, installContext);
            return value;
        }

        /// <summary>
        /// Returns null when the property is missing (the lookup then yields an empty string) or is
        /// not a dotted version.
        /// </summary>
        static System.Version GetProductCodeVersion(System.Guid productCode, string sid = null, uint installContext = 0)
        {
            GetPropertyForProductCode(productCode, "VersionString", out var value, sid, installContext);
            return System.Version.TryParse(value, out var version) ? version : null;
        }

        static string GetProductCodeMsiLocation(System.Guid productCode, string sid = null, uint installContext = 0)
        {
            GetPropertyForProductCode(productCode, "LocalPackage", out var value, sid, installContext);
            return value;
        }

        /// <summary>
        /// The upgrade code is read from the cached package file named by LocalPackage, not from
        /// the installer's product info. A missing file, an unopenable package or a missing
        /// property gives Guid.Empty, while a present but malformed value makes the Guid
        /// constructor throw.
        /// </summary>
        static System.Guid GetProductCodeUpgradeCode(System.Guid productCode, string sid = null, uint installContext = 0)
        {
            var locationOnDisk = GetProductCodeMsiLocation(productCode, sid, installContext);
            if (!File.Exists(locationOnDisk))
            {
                return Guid.Empty;
            }

            var retVal = GetPropertyFromMsi(locationOnDisk, "UpgradeCode", out var value);
            if (!retVal)
            {
                return Guid.Empty;
            }
            var upgradeCode = new System.Guid(value);
            return upgradeCode;
        }

        /// <summary>
        /// Queries one product property, using MsiGetProductInfoExW when a SID is given and
        /// MsiGetProductInfoW otherwise. The one-character starting buffer makes any nonempty value
        /// return ERROR_MORE_DATA along with the needed length. On failure, value is empty and
        /// false is returned.
        /// </summary>
        static bool GetPropertyForProductCode(System.Guid productCode, string property, out string value, string sid = null, uint installContext = 0)
        {
            string szProductCode = productCode.ToString("B");
            int pcchValue = 1; // pcchValue is set to 1 in case a property is needed
            System.Text.StringBuilder szValueBuf = new System.Text.StringBuilder(pcchValue);

            var retval = (sid == null) ? MsiGetProductInfoW(szProductCode, property, szValueBuf, out pcchValue) 
                                        : MsiGetProductInfoExW(szProductCode, sid, installContext, property, szValueBuf, out pcchValue);
            if (retval == ERROR_MORE_DATA)
            {
                // The reported count excludes the terminator. Example: the value "1.2.3" reports
                // 5, and the buffer grows to 6.
                pcchValue += 1; // returned length is one less
                szValueBuf = new System.Text.StringBuilder(pcchValue);

                retval = (sid == null) ? MsiGetProductInfoW(szProductCode, property, szValueBuf, out pcchValue)
                                        : MsiGetProductInfoExW(szProductCode, sid, installContext, property, szValueBuf, out pcchValue);
            }

            if (retval != ERROR_SUCCESS)
            {
                value = string.Empty;
                return false;
            }

            value = szValueBuf.ToString();
            return true;
        }

        /// <summary>
        /// Opens the package file as a session and reads one property from it, using the same
        /// grow-and-retry buffer sizing as GetPropertyForProductCode. After a successful open, the
        /// using block disposes the handle on every return path.
        /// </summary>
        static bool GetPropertyFromMsi(string msiPath, string property, out string value)
        {
            // Called before MsiOpenPackageW so the UI level is already in effect when the package
            // session is created.
            MsiSetInternalUI(2, IntPtr.Zero);

            MsiHandle hProduct;
            uint pdwCode = MsiOpenPackageW(msiPath, out hProduct);
            if (pdwCode != 0)
            {
                Logger.Error($"Failed to open msi package " + msiPath);
                value = string.Empty;
                return false;
            }

            int dwValueBufferLen = 1;
            StringBuilder sbValueBuf = new StringBuilder(dwValueBufferLen);
            using (hProduct)
            {
                pdwCode = MsiGetProductPropertyW(hProduct, property, sbValueBuf, ref dwValueBufferLen);
                if (pdwCode == ERROR_MORE_DATA)
                {
                    dwValueBufferLen += 1;
                    sbValueBuf = new StringBuilder(dwValueBufferLen);
                    pdwCode = MsiGetProductPropertyW(hProduct, property, sbValueBuf, ref dwValueBufferLen);
                }

                if (pdwCode != 0)
                {
                    Logger.Error($"Error getting property {property} from msi: {pdwCode}");
                    value = string.Empty;
                    return false;
                }
                value = sbValueBuf.ToString();
                return true;
            }
        }

        /// <summary>
        /// Counts 0, 1626, 1641 and 3010 as success. A removal that ends with a restart code
        /// therefore counts as done, and every other code, including 1618, counts as failure.
        /// </summary>
        public static bool UninstallSucceeded(int return_code)
        {
            switch (return_code)
            {
                case MSI_OK:
                case MSI_ADVANCED_INSTALLER_SPURIOUS_ERROR:
                case MSI_RESTARTING:
                case MSI_RESTART_REQUEST:
                    return true;
                default:
                    return false;
            }
        }
    }
}
