using System.Runtime.CompilerServices;
using System.Threading;
using LensControlService.Interfaces;
using LensControlService.Utilities.Security;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// Enhanced file system wrapper that provides security checks and validation
/// </summary>
public class SecureFileSystem : IFileSystem
{
    /// <summary>
    /// Normalized once at construction and never empty; every path-taking operation is checked
    /// against this list.
    /// </summary>
    private readonly IReadOnlyCollection<string> allowedBasePaths;
    private readonly IFileSystem fileSystem;

    /// <summary>
    /// Initializes a new instance of the SecureFileSystem class.
    /// </summary>
    /// <remarks>
    /// This constructor is primarily intended for unit tests and manual construction outside of
    /// dependency injection. It uses default security options (no AllowedBasePaths configured),
    /// so the default allowed base paths are used.
    /// </remarks>
    public SecureFileSystem()
        : this(options: null)
    {
    }

    public SecureFileSystem(IOptions<FileSystemSecurityOptions>? options)
        : this(options, null)
    {
    }

    // Constructor for unit tests.
    protected SecureFileSystem(IOptions<FileSystemSecurityOptions>? options, IFileSystem? fileSystem)
    {
        // Throws if neither the options nor the defaults give a base path, so an instance never
        // runs with an empty allow-list.
        this.allowedBasePaths = SecureFileSystem.InitializeAllowedBasePaths(options);
        // Falls back to the plain file system. All checks happen in this class before the call is
        // delegated.
        this.fileSystem = fileSystem ?? new FileSystemBasic();
    }

    #region IFileSystem Implementation with Security Checks

    public bool DirectoryExists(string path)
    {
        // Allow empty path to return false
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Non-blank paths still go through NormalizePath, so a path outside the allowed bases is
        // handled there instead of being reported as missing.
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.DirectoryExists(canonicalPath);
    }

    public bool FileExists(string path)
    {
        // Allow empty path to return false
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.FileExists(canonicalPath);
    }

    public void DeleteFile(string path)
    {
        // Unlike the existence checks, null or blank paths are not short-circuited here and go
        // straight to NormalizePath.
        var canonicalPath = this.NormalizePath(path);

        this.fileSystem.DeleteFile(canonicalPath);
    }

    public void MoveFile(string source, string destination)
    {
        // Both the source and the destination pass through the same check.
        var safeSource = this.NormalizePath(source);
        var safeDestination = this.NormalizePath(destination);

        this.fileSystem.MoveFile(safeSource, safeDestination);
    }

    public Stream CreateFileAndGetStream(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.CreateFileAndGetStream(canonicalPath);
    }

    public DirectoryInfo CreateDirectory(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.CreateDirectory(canonicalPath);
    }

    public string ReadAllText(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        // File.ReadAllText can throw security exceptions if path is invalid
        // This is expected behavior for security
        try
        {
            return this.fileSystem.ReadAllText(canonicalPath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            throw new UnauthorizedAccessException($"Access to '{path}' is denied or invalid.", ex);
        }
    }

    /// <summary>
    /// Unlike ReadAllText, read failures here are not rewrapped.
    /// </summary>
    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.ReadAllTextAsync(canonicalPath, cancellationToken);
    }

    public byte[] ReadAllBytes(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.ReadAllBytes(canonicalPath);
    }

    public string[] GetFiles(string path, string searchPattern)
    {
        // Reject wildcard reconstruction attempts (CWE-22)
        SecureFileSystem.ValidateSearchPattern(searchPattern);

        // CWE-22 fix: Use canonical path for IO operation (handles ".." and symlinks)
        // The canonical path is validated first, then used for the actual file operation
        var canonicalPath = this.NormalizePath(path);

        // The pattern is passed on unchanged after validation, so wildcards such as *.log still
        // work.
        return this.fileSystem.GetFiles(canonicalPath, searchPattern);
    }

    public string[] GetFiles(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.GetFiles(canonicalPath);
    }

    public DateTime GetLastWriteTime(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.GetLastWriteTime(canonicalPath);
    }

    public string[] ReadAllLines(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.ReadAllLines(canonicalPath);
    }

    public void WriteAllLines(string path, string[] lines)
    {
        var canonicalPath = this.NormalizePath(path);

        this.fileSystem.WriteAllLines(canonicalPath, lines);
    }

    public void WriteAllText(string path, string text)
    {
        var canonicalPath = this.NormalizePath(path);

        this.fileSystem.WriteAllText(canonicalPath, text);
    }

    public Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.WriteAllTextAsync(canonicalPath, text, cancellationToken);
    }

    public void AppendAllText(string path, string text)
    {
        var canonicalPath = this.NormalizePath(path);

        this.fileSystem.AppendAllText(canonicalPath, text);
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
    {
        // Reject wildcard reconstruction attempts (CWE-22)
        SecureFileSystem.ValidateSearchPattern(searchPattern);

        // CWE-22 fix: Use canonical path for IO operation (handles ".." and symlinks)
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.EnumerateFiles(canonicalPath, searchPattern);
    }

    public string GetFullPath(string path)
    {
        // Returns the checked, normalized form, the same path the other operations use.
        return this.NormalizePath(path);
    }

    public void CopyFile(string sourceFileName, string destFileName, bool overwrite)
    {
        var canonicalSource = this.NormalizePath(sourceFileName);
        var canonicalDest = this.NormalizePath(destFileName);

        this.fileSystem.CopyFile(canonicalSource, canonicalDest, overwrite);
    }

    public bool IsFileEmpty(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.IsFileEmpty(canonicalPath);
    }

    public string GetFileName(string path)
    {
        // Path utilities don't need security checks as they don't access file system
        return this.fileSystem.GetFileName(path);
    }

    public string GetExtension(string path)
    {
        // Path utilities don't need security checks as they don't access file system
        return this.fileSystem.GetExtension(path);
    }

    public string[] GetDirectories(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.GetDirectories(canonicalPath);
    }

    public string GetDirectoryName(string path)
    {
        // Path utilities don't need security checks as they don't access file system
        return this.fileSystem.GetDirectoryName(path);
    }

    public void DeleteDirectory(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        this.fileSystem.DeleteDirectory(canonicalPath);
    }

    public string Combine(string path1, string path2)
    {
        // Path utilities should apply the same normalization and security checks.
        // Combine the paths on the already-normalized base path instead of delegating to the
        // underlying FileSystem implementation (which may return a non-normalized path).
        var normalizedBase = this.NormalizePath(path1);

        // A null or blank second part yields the normalized base alone.
        if (string.IsNullOrWhiteSpace(path2))
        {
            return normalizedBase;
        }

        // A rooted second part would make Path.Combine discard the base, so it is refused
        // outright.
        if (Path.IsPathRooted(path2))
        {
            throw new UnauthorizedAccessException("The relative path component cannot be rooted.");
        }

        var combined = Path.Combine(normalizedBase, path2);

        // The result is checked again because path2 can still climb out with .. segments. For
        // example, C:\data with ..\etc gives C:\data\..\etc, which resolves to C:\etc.
        return PathSafety.EnsureSafeFullPath(combined, this.allowedBasePaths);
    }

    public Stream OpenRead(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.OpenRead(canonicalPath);
    }

    public bool IsDirectoryEmpty(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.IsDirectoryEmpty(canonicalPath);
    }

    public Stream OpenFile(string path)
    {
        var canonicalPath = this.NormalizePath(path);

        return this.fileSystem.OpenFile(canonicalPath);
    }

    public bool IsFileEmpty(Stream fs)
    {
        // Works on an already open stream, so there is no path to check.
        return this.fileSystem.IsFileEmpty(fs);
    }

    public bool FileExistsUserSelected(string path)
    {
        // Allow empty path to return false
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Passes true as the third argument, unlike NormalizePath. This method and
        // DeleteFileUserSelected are the only callers that do.
        var canonicalPath = PathSafety.EnsureSafeFullPath(path, this.allowedBasePaths, true);

        return this.fileSystem.FileExists(canonicalPath);
    }

    public void DeleteFileUserSelected(string path)
    {
        var canonicalPath = PathSafety.EnsureSafeFullPath(path, this.allowedBasePaths, true);

        this.fileSystem.DeleteFile(canonicalPath);
    }

    #endregion

    private static IReadOnlyCollection<string> InitializeAllowedBasePaths(IOptions<FileSystemSecurityOptions>? options)
    {
        // Configured paths are used only when there is at least one. Null options, a null Value or
        // an empty list all fall back to the defaults, and both branches are normalized the same
        // way.
        var resolvedPaths = (options?.Value?.AllowedBasePaths.Count > 0
            ? PathSafety.NormalizeAllowedBasePaths(options.Value.AllowedBasePaths)
            : PathSafety.NormalizeAllowedBasePaths(PathSafety.DefaultAllowedBasePaths));
        // The count is checked after normalization, so an empty result from either branch is
        // rejected.
        if (resolvedPaths.Count == 0)
        {
            throw new InvalidOperationException(
                "SecureFileSystem requires at least one configured allowed base path.");
        }

        return resolvedPaths;
    }

    private string NormalizePath(string path, [CallerArgumentExpression(nameof(path))] string? parameterName = null)
    {
        return PathSafety.EnsureSafeFullPath(path, this.allowedBasePaths);
    }

    private static void ValidateSearchPattern(string searchPattern)
    {
        if (searchPattern == null)
        {
            throw new ArgumentNullException(nameof(searchPattern));
        }

        // Any ".." substring is refused, including names such as a..b*.
        if (searchPattern.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("Search pattern cannot contain parent directory traversal.", nameof(searchPattern));
        }

        // Backslash is checked explicitly as well as the platform separators, so a pattern like
        // sub\*.txt cannot reach into a subdirectory on any platform.
        if (searchPattern.IndexOf(Path.DirectorySeparatorChar) >= 0
            || searchPattern.IndexOf(Path.AltDirectorySeparatorChar) >= 0
            || searchPattern.IndexOf('\\') >= 0)
        {
            throw new ArgumentException("Search pattern cannot contain directory separators.", nameof(searchPattern));
        }
    }

    /// <summary>
    /// True if the path lies under any configured base; an empty list gives false.
    /// </summary>
    private bool IsWithinAllowedBaseDirectories(string canonicalPath)
    {
        foreach (var baseDir in this.allowedBasePaths)
        {
            if (SecureFileSystem.IsPathWithinBaseDirectory(canonicalPath, baseDir))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prefix test on separator boundaries, ignoring case. With base C:\data, the paths C:\data and
    /// C:\data\x are within it, but C:\database is not.
    /// </summary>
    private static bool IsPathWithinBaseDirectory(string canonicalCandidatePath, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return false;
        }

        // Canonicalize base path: resolve '.' and '..'
        var baseFull = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Canonicalize candidate as well (should already be canonicalized by NormalizePath),
        // but ensure the same normalization is applied before comparing.
        var candidateFull = canonicalCandidatePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Quick sanity: candidate must be at least as long as base to possibly be within it
        if (candidateFull.Length < baseFull.Length)
        {
            return false;
        }

        if (!candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Ensure that the character after the base path (if any) is a directory separator
        if (candidateFull.Length == baseFull.Length)
        {
            // Equal => within
            return true;
        }

        // The character just past the prefix must be a separator; this is what rejects sibling
        // names that only share the prefix.
        var nextChar = candidateFull[baseFull.Length];
        return nextChar == Path.DirectorySeparatorChar || nextChar == Path.AltDirectorySeparatorChar;
    }
}
