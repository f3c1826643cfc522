using LensControlService.Interfaces.Version;
using System.Diagnostics;
using System.Reflection;

namespace LensControlService.Utilities {
    /// <summary>
    /// Version data comes from the executable's file version resource, read once in the
    /// constructor.
    /// </summary>
    public class WindowsLensControlServiceVersion : ILensControlServiceVersion {

        private readonly FileVersionInfo fileVersionInfo;

        private int ProductMajorPart => fileVersionInfo.ProductMajorPart;

        private int ProductMinorPart => fileVersionInfo.ProductMinorPart;

        private int ProductPatchPart => fileVersionInfo.ProductBuildPart;

        private int ProductBuildPart => fileVersionInfo.ProductPrivatePart;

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

        public string ProductName => fileVersionInfo.ProductName ?? string.Empty;

        public string LegalCopyright => fileVersionInfo.LegalCopyright ?? string.Empty;

        public bool IsVersionValid => (ProductMajorPart != 0 || ProductMinorPart != 0 || ProductPatchPart != 0) && !string.IsNullOrWhiteSpace(Version);

        public WindowsLensControlServiceVersion() {

            var executingAssembly = Assembly.GetExecutingAssembly();

            // Location is empty in single-file deployments. The fallback name resolves against the
            // current directory and throws if that file is absent.
            fileVersionInfo = string.IsNullOrEmpty(executingAssembly.Location)
                ? System.Diagnostics.FileVersionInfo.GetVersionInfo("LensService.exe")
                : System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);
        }
    }
}
