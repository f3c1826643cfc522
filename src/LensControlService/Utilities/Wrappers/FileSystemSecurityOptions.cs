/*
 * Holds the configured allowed base paths and resolves them into the set used for path checks.
 * When nothing is configured, it falls back to the PathSafety defaults.
 */
using System.Collections.ObjectModel;

namespace LensControlService.Utilities.Wrappers;

using System.Collections.Generic;
using System.Linq;
using LensControlService.Utilities.Security;

public class FileSystemSecurityOptions
{
    private IReadOnlyList<string> allowedBasePaths = Array.Empty<string>();

    public IReadOnlyList<string> AllowedBasePaths
    {
        get => this.allowedBasePaths;
        init
        {
            // Null and empty both store an empty array, which makes ResolveAllowedBasePaths choose
            // the defaults.
            if (value == null || value.Count == 0)
            {
                this.allowedBasePaths = Array.Empty<string>();
            }
            else
            {
                // Copied into a new array, so later changes to the caller's list don't alter these
                // options.
                this.allowedBasePaths = new ReadOnlyCollection<string>(value.ToArray());
            }
        }
    }

    internal IReadOnlyCollection<string> ResolveAllowedBasePaths()
    {
        return this.AllowedBasePaths.Count > 0
            ? PathSafety.NormalizeAllowedBasePaths(this.AllowedBasePaths)
            : PathSafety.DefaultAllowedBasePaths;
    }
}
