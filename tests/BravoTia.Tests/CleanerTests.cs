/*
 * Runs the cleaner's enumeration and uninstall steps against a product list file that each test
 * writes, reached through the MSI_PRODUCT_LIST and PATH variables. Program's private static steps
 * are called by reflection, in the order Main runs them, and each one changes the dictionary the
 * enumeration returned. A further test blocks the log file's path so that every write falls back
 * to the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Valnenex.Lens.Cleaner.Installer;
using Xunit;

namespace Valnenex.Lens.Cleaner.Tests
{
    // Runs the steps of Program.Main (without its 10 s start delay) over the Msi, msiexec and Impersonation stand-ins.
    public class CleanerTests
    {
        private const string LensUpgradeCode = "{F2DF66E0-0805-11EB-ADC1-0242AC120002}";
        /// <summary>
        /// Built from the process's own uid, which is the SID the tests expect the cleaner to treat
        /// as the current user's; OtherSid differs only in that last part.
        /// </summary>
        private static readonly string CurrentSid = "S-1-5-21-0-0-0-" + getuid();
        private const string OtherSid = "S-1-5-21-0-0-0-4242";

        [DllImport("libc")]
        private static extern uint getuid();

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private static void SetEnvironment(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value); // for the processes the program starts
            // The last argument 1 replaces any value the variable already has.
            setenv(name, value, 1); // for the native stand-ins
        }

        // writes the simulated product list (lines of: user SID, product code, version, name, package) and points the stand-ins at it
        private static string ProductList(params string[] products)
        {
            // Each call gets a fresh random folder, so tests never share a product list or package
            // files.
            var dir = Path.Combine(Path.GetTempPath(), "BravoTia.Tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The two package files differ only in their UpgradeCode, so a row's last column
            // decides whether it counts as the lens product.
            File.WriteAllText(Path.Combine(dir, "lens.msi"), "UpgradeCode=" + LensUpgradeCode + "\n");
            File.WriteAllText(Path.Combine(dir, "other.msi"), "UpgradeCode={00000000-1111-2222-3333-444444444444}\n");
            var list = Path.Combine(dir, "products.tsv");
            // $DIR is replaced by the folder, so the package column holds the absolute path of one
            // of the two files above.
            File.WriteAllLines(list, products.Select(product => product.Replace("$DIR", dir)));

            var repo = AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder containing stubs is found; for
            // example "/r/tests/bin/" is trimmed to "/r/tests/bin" and its parent is "/r/tests".
            // Without the trim, GetDirectoryName would return the same folder and the loop would
            // never move.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            // Prepended with the Unix ':' separator, so the msiexec in that folder is found before
            // any other.
            SetEnvironment("PATH", Path.Combine(repo, "stubs", "BravoTiaWindowsInstaller") + ":" + Environment.GetEnvironmentVariable("PATH"));
            SetEnvironment("MSI_PRODUCT_LIST", list);
            return list;
        }

        /// <summary>
        /// Returns the second tab-separated column, the product codes, in file order, so the
        /// asserts can see which rows are still left.
        /// </summary>
        private static string[] Products(string list)
            => File.ReadAllLines(list).Select(line => line.Split('\t')[1]).ToArray();

        private static void RunProgramStep(string name, object argument)
        {
            // The steps are non-public statics; Invoke wraps any exception they throw in a
            // TargetInvocationException.
            var program = typeof(InstallerCleaner).Assembly.GetType("Valnenex.Lens.Cleaner.Program");
            program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { argument });
        }

        [Fact]
        public void UninstallsOldLensOfTheCurrentUserAndHandsOtherUsersToTheImpersonationHelper()
        {
            // The current user has lens versions 1.2.0, 2.1.0 and 1.5.3 plus one product with a
            // different upgrade code; the other user has lens 1.4.0.
            var list = ProductList(
                CurrentSid + "\t{11111111-1111-1111-1111-111111111111}\t1.2.0\tValnenex Lens\t$DIR/lens.msi",
                CurrentSid + "\t{33333333-3333-3333-3333-333333333333}\t2.1.0\tValnenex Lens\t$DIR/lens.msi",
                CurrentSid + "\t{22222222-2222-2222-2222-222222222222}\t1.5.3\tValnenex Lens\t$DIR/lens.msi",
                CurrentSid + "\t{55555555-5555-5555-5555-555555555555}\t1.0.0\tOther product\t$DIR/other.msi",
                OtherSid + "\t{44444444-4444-4444-4444-444444444444}\t1.4.0\tValnenex Lens\t$DIR/lens.msi");

            var found = InstallerCleaner.EnumValnenexLensPerMachineProductsForAllUsers();
            Assert.Equal(new[] { CurrentSid, OtherSid }, found.Keys);
            // Only the 1.x versions are expected, in file order: 2.1.0 ({333…}) and the product
            // with a different upgrade code ({555…}) are left out.
            Assert.Equal(new[] { new Guid("11111111-1111-1111-1111-111111111111"), new Guid("22222222-2222-2222-2222-222222222222") }, found[CurrentSid]);
            Assert.Equal(new[] { new Guid("44444444-4444-4444-4444-444444444444") }, found[OtherSid]);

            // The step removes the current user's entry from the dictionary it is given, so only
            // OtherSid remains afterwards.
            RunProgramStep("UninstallEnumeratedProductsForCurrentUser", found);
            Assert.Equal(new[] { OtherSid }, found.Keys);
            Assert.Equal(new[] { "{33333333-3333-3333-3333-333333333333}", "{55555555-5555-5555-5555-555555555555}", "{44444444-4444-4444-4444-444444444444}" },
                         Products(list)); // the old ones uninstalled through msiexec

            RunProgramStep("RemoveRemainingProductsForOtherUsers", found);
            Assert.Equal(new[] { "{33333333-3333-3333-3333-333333333333}", "{55555555-5555-5555-5555-555555555555}" },
                         Products(list)); // the other user's uninstalled by the impersonation helper
        }

        [Fact]
        public void ReportsNoProductsForTheCurrentUser()
        {
            ProductList();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // Console output is restored in finally, so a failing assert does not leave later
            // tests writing into the StringWriter.
            try
            {
                var found = InstallerCleaner.EnumValnenexLensPerMachineProductsForAllUsers();
                RunProgramStep("UninstallEnumeratedProductsForCurrentUser", found);
                Assert.Empty(found);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("There are no installed products for current user.", output.ToString());
        }

        [Fact]
        public void LogsOnTheConsoleWhenTheLogFileCannotBeOpened()
        {
            // folders where the log files of the next seconds would be, so that the log file cannot be opened
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex", "Logs", "BravoTia");
            // Creates a directory at the exact path of each log file name for the next ten
            // seconds. The parent directory can still be created, so InitFileLogging succeeds, but
            // every StreamWriter open hits a directory and falls into the catch.
            var blocked = Enumerable.Range(0, 10).Select(second => Path.Combine(dir, "MSI_valnenex_lens_cleaner_1x_"
                + DateTimeOffset.Now.AddSeconds(second).ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".log")).ToList();
            blocked.ForEach(path => Directory.CreateDirectory(path));
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Logging.Logger.InitFileLogging();
                Logging.Logger.Info("Seaching for Lens 1.x installed per-user for all users on system");
            }
            finally
            {
                Console.SetOut(console);
                // The blocking folders are empty, so a plain Delete removes them.
                blocked.ForEach(path => Directory.Delete(path));
            }
            Assert.Contains("Seaching for Lens 1.x installed per-user for all users on system", output.ToString());
            Assert.Contains("ERROR: Cant write to file", output.ToString());
        }
    }
}
