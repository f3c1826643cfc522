using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities {
    public class MacLensControlServiceVersion : ILensControlServiceVersion {
        private readonly string productVersion;
        private readonly string productName;
        private readonly string legalCopyright;

        /// <summary>
        /// After Info dictionary parsing, each of these holds -1 when its segment was absent, or 0
        /// when the segment was present but not numeric.
        /// </summary>
        private int ProductMajorPart => productMajorPart;

        private int ProductMinorPart => productMinorPart;

        private int ProductPatchPart => productPatchPart;

        private int ProductBuildPart => productBuildPart;

        public string Version {
            get {
                return $"{ProductMajorPart}.{ProductMinorPart}.{ProductPatchPart}";
            }
        }

        public string Build {
            get {
                return $"{ProductBuildPart}";
            }
        }

        public string ProductName => productName;

        public string LegalCopyright => legalCopyright;
        public bool IsVersionValid => (ProductMajorPart != 0 || ProductMinorPart != 0 || ProductPatchPart != 0) && !string.IsNullOrWhiteSpace(Version);

        private readonly int productMajorPart;
        private readonly int productMinorPart;
        private readonly int productPatchPart;
        private readonly int productBuildPart;

        private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;

        public MacLensControlServiceVersion(IMacOSCoreFoundationInterop macOSCoreFoundationInterop) {
            this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;

            // productVersion must be set before GetVersionParts runs, because that method reads
            // the field rather than taking the string as an argument.
            productVersion = macOSCoreFoundationInterop.GetInfoDictionaryValue("CFBundleShortVersionString");
            productName = macOSCoreFoundationInterop.GetInfoDictionaryValue("CFBundleName");
            legalCopyright = macOSCoreFoundationInterop.GetInfoDictionaryValue("NSHumanReadableCopyright");

            // Example: short version "1.4.2" and bundle version "57" give (1, 4, 2, 57), so
            // Version is "1.4.2" and Build is "57".
            var versionParts = GetVersionParts();

            productMajorPart = versionParts.Major;
            productMinorPart = versionParts.Minor;
            productPatchPart = versionParts.Patch;
            productBuildPart = versionParts.Build;

            //If version parsing failed we read the file version of the assembly instead
            if (productMajorPart == -1) {

                // Major is -1 here only when the short version string was null or empty. A
                // non-numeric first segment such as "x.1" yields 0, because int.TryParse writes 0
                // on failure, so the bundle values are kept.
                var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();

                // Location is empty when the assembly was not loaded from a file on disk, so a
                // fixed executable name is read instead.
                var fileVersionInfo = string.IsNullOrEmpty(executingAssembly.Location)
                    ? System.Diagnostics.FileVersionInfo.GetVersionInfo("LensService.exe")
                    : System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);

                productVersion = fileVersionInfo.ProductVersion ?? string.Empty;
                productName = fileVersionInfo.ProductName ?? string.Empty;
                legalCopyright = fileVersionInfo.LegalCopyright ?? string.Empty;

                // The file version's third field becomes the patch number and its fourth the build
                // number, the same mapping WindowsLensControlServiceVersion uses.
                productMajorPart = fileVersionInfo.ProductMajorPart;
                productMinorPart = fileVersionInfo.ProductMinorPart;
                productPatchPart = fileVersionInfo.ProductBuildPart;
                productBuildPart = fileVersionInfo.ProductPrivatePart;
            }
        }

        private (int Major, int Minor, int Patch, int Build) GetVersionParts() {

            var productBuild = macOSCoreFoundationInterop.GetInfoDictionaryValue("CFBundleVersion");

            var versionMajorPart = -1;
            var versionMinorPart = -1;
            var versionPatchPart = -1;
            var versionBuildPart = -1;

            if (!string.IsNullOrEmpty(productVersion)) {
                var parts = productVersion.Split('.');

                if (parts.Length != 0) {
                    int.TryParse(parts[0], out versionMajorPart);
                }

                if (parts.Length > 1) {
                    int.TryParse(parts[1], out versionMinorPart);
                }

                if (parts.Length > 2) {
                    int.TryParse(parts[2], out versionPatchPart);
                }
            }

            if (!string.IsNullOrEmpty(productBuild)) {
                var parts = productBuild.Split('.');

                if (parts.Length != 0) {
                    int.TryParse(parts[0], out versionBuildPart);
                }
            }

            return (versionMajorPart, versionMinorPart, versionPatchPart, versionBuildPart);
        }
    }
}
