/*
 * Removes matching pre-version-2 installs in stages after a 10-second startup delay and logging
 * setup. It enumerates matching products by SID, uninstalls the current user's entries directly
 * with msiexec, and drops each success from the shared dictionary. It then hands every remaining
 * SID and product pair to Impersonation.dll, which is asked to enumerate logged-in users and apply
 * the queued requests. Finally it enumerates again and logs what is still installed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Valnenex.Lens.Cleaner.Logging;
using Logger = Valnenex.Lens.Cleaner.Logging.Logger;
using Valnenex.Lens.Cleaner.Installer;
using System.Security.Principal;

namespace Valnenex.Lens.Cleaner
{
    class Program
    {
        /// <summary>
        /// RemoveProductsForLoggedInUsers calls RequestUninstall for every pair before calling
        /// EnumerateLoggedinUsers and UninstallApply.
        /// </summary>
        [DllImport("Impersonation.dll",
               CharSet = CharSet.Unicode, EntryPoint = "EnumerateLoggedinUsers",
               SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EnumerateLoggedinUsers();

        [DllImport("Impersonation.dll",
               CharSet = CharSet.Unicode, EntryPoint = "RequestUninstall",
               SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern void RequestUninstall(string sid, string productCode);

        [DllImport("Impersonation.dll",
               CharSet = CharSet.Unicode, EntryPoint = "UninstallApply",
               SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UninstallApply();

        /// <summary>
        /// Main reaches this through InitializeDLLLogger before any other native call, so the DLL
        /// has its log target first.
        /// </summary>
        [DllImport("Impersonation.dll",
               CharSet = CharSet.Unicode, EntryPoint = "InitializeLogger",
               SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern void InitializeLogger(string logFileDir, string logFilename);

        static void Main(string[] args)
        {
            Task.Delay(TimeSpan.FromSeconds(10)).Wait();
            Logger.InitFileLogging();
            InitializeDLLLogger();

            Logger.Info("Seaching for Lens 1.x installed per-user for all users on system");
            var sids_with_product_codes = InstallerCleaner.EnumValnenexLensPerMachineProductsForAllUsers();
            Logger.Info($"Found SIDs with product codes: {sids_with_product_codes.Format()}");
            Logger.Info("---------------------------------------------------------------");
            UninstallEnumeratedProductsForCurrentUser(sids_with_product_codes);
            Logger.Info("---------------------------------------------------------------");
            RemoveRemainingProductsForOtherUsers(sids_with_product_codes);
            Logger.Info("Finished everything, exiting...");
        }

        static void UninstallEnumeratedProductsForCurrentUser(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> sids_with_product_codes)
        {
            // Falls back to an empty string when no identity or user SID is available, which
            // matches no key and skips this stage. The dictionary compares keys case-sensitively,
            // so the SID text must match exactly what MsiEnumProductsExW returned.
            var current_sid = WindowsIdentity.GetCurrent()?.User?.ToString() ?? string.Empty;
            Logger.Info($"Current user SID is {current_sid}");
            if (!sids_with_product_codes.ContainsKey(current_sid))
            {
                Logger.Info("There are no installed products for current user.");
                return;
            }
            // The loop below walks a ToList copy because successful uninstalls remove codes from
            // the same list; removing while enumerating the original would throw
            // InvalidOperationException.
            Logger.Info("Uninstalling all product codes for current user...");
            // get all product codes for current user
            foreach (var product_code in sids_with_product_codes[current_sid].ToList())
            {
                // Products whose uninstall fails stay in the list and are passed on to the
                // logged-in-user stage.
                var retval = InstallerCleaner.Uninstall(product_code, 20);

                if (InstallerCleaner.UninstallSucceeded(retval))
                {
                    Logger.Info("Successfully uninstalled product, removing from list");
                    sids_with_product_codes[current_sid].Remove(product_code);
                }
            }
            // Dropping the emptied key keeps the current SID out of the native uninstall requests.
            if (sids_with_product_codes[current_sid].Count() == 0)
            {
                Logger.Info("All products for current user uninstalled");
                sids_with_product_codes.Remove(current_sid);
            }
        }

        /// <summary>
        /// The dictionary arrives already trimmed by the current-user stage.
        /// </summary>
        static void RemoveRemainingProductsForOtherUsers(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> sids_with_product_codes)
        {
            Logger.Info("Remaining sids with product codes to be uninstalled:\n" + sids_with_product_codes.Format());

            Logger.Info("---------------------------------------------------------------");
            RemoveProductsForLoggedInUsers(sids_with_product_codes);

            Logger.Info("---------------------------------------------------------------");
            // Reassigns only the local parameter; this fresh enumeration shows what is still
            // installed after the native stage, and it is only logged.
            sids_with_product_codes = InstallerCleaner.EnumValnenexLensPerMachineProductsForAllUsers();
            Logger.Info("---------------------------------------------------------------");
            Logger.Info("TODO: remove remaining products in a different way. Remaining:\n" + sids_with_product_codes.Format());
        }

        /// <summary>
        /// Queues every SID and product pair first, then enumerates sessions, then applies, in that
        /// order. Product codes are passed in the unbraced "D" format, unlike the braced form
        /// msiexec receives.
        /// </summary>
        static void RemoveProductsForLoggedInUsers(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> sids_with_product_codes)
        {
            Logger.Info("Remove products for logged in users");
            foreach (var kvp in sids_with_product_codes)
            {
                var sid = kvp.Key;
                foreach (var product_code in kvp.Value)
                {
                    Logger.Info($"Schedule uninstall {sid} ----> {product_code}");
                    RequestUninstall(sid, product_code.ToString());
                }
            }
            Logger.Info("Enumerating active user sessions");
            var enum_retval = EnumerateLoggedinUsers();
            Logger.Info($"Enumerated logged in users returned success - {enum_retval}");
            Logger.Info("Applying uninstall request");
            UninstallApply();
            Logger.Info("Uninstall applied.");
        }

        /// <summary>
        /// Builds a log folder under CommonApplicationData\Valnenex\Logs\BravoTia and a file name
        /// that combines a yyyyMMdd_HHmmss invariant-culture timestamp with a random name, so runs
        /// within the same second still get distinct files. Both the folder and the full path are
        /// passed to the DLL.
        /// </summary>
        static void InitializeDLLLogger()
        {
            var log_file_dir = System.IO.Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "Valnenex",
                                    "Logs",
                                    "BravoTia");
            var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);

            var log_file_name = System.IO.Path.Combine(log_file_dir, $"MSI_valnenex_lens_cleaner_1x_DLL_{timestamp}_{System.IO.Path.GetRandomFileName()}.LOG");
            InitializeLogger(log_file_dir, log_file_name);
        }
    }
}
