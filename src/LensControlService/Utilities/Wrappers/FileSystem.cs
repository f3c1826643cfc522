/*
 * Exposes SecureFileSystem under this name, built either with no options, by passing null, or with
 * injected security options.
 */
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Wrappers {
    public class FileSystem : SecureFileSystem {
        public FileSystem() : base(null) {
        }

        public FileSystem(IOptions<FileSystemSecurityOptions> options) : base(options) {
        }
    }
}
