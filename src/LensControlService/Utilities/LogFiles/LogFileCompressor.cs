/*
 * Gathers log file paths from several configured directories and packs those files into an
 * in-memory zip archive. Three public methods choose a set of paths and all pass it to
 * CompressLogPaths: TC10 service logs, MIRIVO logs, or a broad latest set. On non-macOS platforms
 * the latest set also covers installer, audio and MIRIVO logs. Each file is copied into a
 * temporary subdirectory of the service log directory, added to the archive from that copy, and
 * the copy is then removed. Missing and empty files are skipped with a log entry, and the returned
 * stream is rewound to its start.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.IO;
using System.IO.Compression;
using System.Linq;

namespace LensControlService.Utilities.LogFiles;

public class LogFileCompressor : ILogFileCompressor
{
    private readonly ILogger<LogFileCompressor> logger;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Holds only ProgramdataLogsPath but is kept as a sequence, so GetOtherLogFiles walks it as a
    /// list of roots.
    /// </summary>
    private readonly IEnumerable<string> logDirectories;
    private readonly string serviceLogDirectory;
    private readonly string installerLogDirectory;
    private readonly string nightlyInstallerLogsDirectory;
    private readonly string adminInstallerLogsPath;
    /// <summary>
    /// The three upgrade codes are not paths. They are text searched for inside installer log
    /// contents.
    /// </summary>
    private readonly string upgradeCodeLCS;
    private readonly string upgradeCodeRoom;
    private readonly string upgradeCodeCombined;
    private readonly string mirivoServiceLogPath;
    private readonly string rdcpLogPath;
    private readonly string mirivoPluginLogPath;
    private readonly string audioServiceLogsPath;

    public LogFileCompressor(
    ILogger<LogFileCompressor> logger,
    IOptions<ConstantsOptions> constantsOptions,
    IFileSystem fileSystem
    )
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        this.logDirectories = [constantsOptions.Value.ProgramdataLogsPath];
        this.serviceLogDirectory = constantsOptions.Value.ServiceLogsProgramDataPath;
        this.installerLogDirectory = constantsOptions.Value.InstallerLogsTempPath;
        this.nightlyInstallerLogsDirectory = constantsOptions.Value.NightlyInstallerLogsPath;
        this.adminInstallerLogsPath = constantsOptions.Value.AdminInstallerLogsPath;
        this.audioServiceLogsPath = constantsOptions.Value.AudioServiceProgramDataPath;
        this.upgradeCodeLCS = constantsOptions.Value.UpgradeCodeLCS;
        this.upgradeCodeRoom = constantsOptions.Value.UpgradeCodeRoom;
        this.upgradeCodeCombined = constantsOptions.Value.UpgradeCodeCombined;
        this.mirivoServiceLogPath = constantsOptions.Value.TC10LogPath;
        // This RDCP subfolder under the TC10 log path is searched with the same patterns as the
        // other MIRIVO directories.
        this.rdcpLogPath = this.fileSystem.Combine(this.mirivoServiceLogPath, "RDCP");
        this.mirivoPluginLogPath = constantsOptions.Value.MIRIVOLogPath;
    }

    public MemoryStream CompressTC10LogFiles()
    {
        // Includes only files in the TC10 directory that match "*.Syslog.Svc*", in no particular
        // order and with no count limit.
        return this.CompressLogPaths(this.GetTC10LogFiles(this.mirivoServiceLogPath), this.serviceLogDirectory);
    }

    public MemoryStream CompressMIRIVOLogFiles()
    {
        var mirivoAllLogFiles = new List<string>();
        mirivoAllLogFiles.AddRange(this.GetMIRIVOLogFiles(this.mirivoServiceLogPath));
        mirivoAllLogFiles.AddRange(this.GetMIRIVOLogFiles(this.mirivoPluginLogPath));
        mirivoAllLogFiles.AddRange(this.GetMIRIVOLogFiles(this.rdcpLogPath));
        // Files are listed in this order: service path, plugin path, then the RDCP folder. Each
        // directory that does not exist contributes nothing.
        return this.CompressLogPaths(mirivoAllLogFiles, this.serviceLogDirectory);
    }

    public MemoryStream CompressLatestLogFiles()
    {
        var allLogDirectories = this.GetAllLogFiles(this.logDirectories, this.serviceLogDirectory, this.installerLogDirectory,
            this.nightlyInstallerLogsDirectory, this.adminInstallerLogsPath, this.upgradeCodeLCS, this.upgradeCodeRoom,
            this.upgradeCodeCombined);
        // The second argument is where temporary copies are made, not another source of logs.
        return this.CompressLogPaths(allLogDirectories, this.serviceLogDirectory);
    }

    private MemoryStream CompressLogPaths(IEnumerable<string> allLogDirectories, string serviceLogDirectory)
    {
        // The stream is returned to the caller, who owns it and must dispose it.
        var memoryStream = new MemoryStream();
        // Disposing the archive writes its central directory. leaveOpen keeps the stream alive
        // past that point, so it holds a complete zip only after this block ends.
        using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var logFiles in allLogDirectories)
            {
                if (this.fileSystem.FileExists(logFiles))
                {
                    if (!this.fileSystem.IsFileEmpty(logFiles))
                    {
                        // Only the file name becomes the entry name, which flattens the folder
                        // structure. For example, C:\a\x.log and C:\b\x.log both become "x.log".
                        var entryName = Path.GetFileName(logFiles);
                        this.AddFileToZip(zip, logFiles, entryName, serviceLogDirectory);
                    }
                    else
                    {
                        this.logger.LogDebug("Empty log file found for {LogDirectory}, skipped", logFiles);
                    }
                }
                else
                {
                    this.logger.LogWarning("Log path {LogDirectory} does not exist, skipped.", logFiles);
                }
            }
        }

        // Rewinds the stream so the caller reads from the first byte of the zip.
        memoryStream.Position = 0;
        return memoryStream;
    }

    private IEnumerable<string> GetAllLogFiles(IEnumerable<string> logDirectories, string serviceLogDirectory,
        string installerLogDirectory, string nightlyInstallerLogsDirectory, string adminInstallerLogsPath,
        string upgradeCodeLCS, string upgradeCodeRoom, string upgradeCodeCombined)
    {
        var allLogFiles = new List<string>();

        allLogFiles.AddRange(this.GetOtherLogFiles(logDirectories));
        allLogFiles.AddRange(this.GetServiceRunLogFiles(serviceLogDirectory));

        // On macOS the set contains only the ProgramData logs and the two newest service logs.
        if (!OperatingSystem.IsMacOS())
        {
            // These nine calls pair each of the three directories with each of the three upgrade
            // codes. A log mentioning two codes is therefore listed twice.
            allLogFiles.AddRange(this.GetInstallerLogs(installerLogDirectory, upgradeCodeLCS));
            allLogFiles.AddRange(this.GetInstallerLogs(installerLogDirectory, upgradeCodeRoom));
            allLogFiles.AddRange(this.GetInstallerLogs(installerLogDirectory, upgradeCodeCombined));
            allLogFiles.AddRange(this.GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeLCS));
            allLogFiles.AddRange(this.GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeRoom));
            allLogFiles.AddRange(this.GetInstallerLogs(nightlyInstallerLogsDirectory, upgradeCodeCombined));
            allLogFiles.AddRange(this.GetInstallerLogs(adminInstallerLogsPath, upgradeCodeLCS));
            allLogFiles.AddRange(this.GetInstallerLogs(adminInstallerLogsPath, upgradeCodeRoom));
            allLogFiles.AddRange(this.GetInstallerLogs(adminInstallerLogsPath, upgradeCodeCombined));
            allLogFiles.AddRange(this.GetAudioServiceLogs(this.audioServiceLogsPath));
            allLogFiles.AddRange(this.GetMIRIVOLogFiles(this.mirivoServiceLogPath));
            allLogFiles.AddRange(this.GetMIRIVOLogFiles(this.mirivoPluginLogPath));
            allLogFiles.AddRange(this.GetMIRIVOLogFiles(this.rdcpLogPath));
        }

        return allLogFiles;
    }

    private void AddFileToZip(ZipArchive zip, string sourceFilePath, string entryName, string servicelogDirectory)
    {
        // Safe temp directory and generate safe filename
        string tempDir = Path.Combine(servicelogDirectory, Guid.NewGuid().ToString().Substring(0, 5));
        // The folder name is the first five characters of a new GUID, for example "3f2a9", placed
        // inside the service log directory.
        CreateSecureDirectory(tempDir);

        string safeFileName = Path.GetRandomFileName();
        string tempFilePath = Path.Combine(tempDir, safeFileName);

        // Copy the file to the temp location
        try
        {
            // The zip entry is built from the copy rather than the source. The overwrite flag is
            // true.
            this.fileSystem.CopyFile(sourceFilePath, tempFilePath, true);

            // Create a zip entry with the original file's name
            zip.CreateEntryFromFile(tempFilePath, entryName);
        }
        catch (IOException ex)
        {
            // Only IOException is handled here. An UnauthorizedAccessException from the copy or
            // zip step still propagates to the public caller, after the finally block has run.
            this.logger.LogError(ex, "Error while copying file");
        }
        finally
        {
            // Delete the temporary file
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            // Delete the temporary directory if empty
            if (Directory.Exists(tempDir) && !Directory.EnumerateFileSystemEntries(tempDir).Any())
            {
                // The folder is deleted only when empty, so a leftover file keeps it in place.
                Directory.Delete(tempDir);
            }
        }
    }

    private static void CreateSecureDirectory(string path)
    {
        // Create the directory
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);

        }
    }

    private IEnumerable<string> GetOtherLogFiles(IEnumerable<string> directories)
    {
        var otherLogFiles = new List<string>();

        foreach (var directory in directories)
        {
            if (this.fileSystem.DirectoryExists(directory))
            {
                // GetAllFile returns the files ordered newest first by last write time.
                var files = this.GetAllFile(directory, "*.*");

                foreach (var file in files)
                {
                    otherLogFiles.Add(file.FullName);
                }

                // Only one level of subdirectories is scanned. Files nested deeper are not
                // collected.
                var subDirectories = this.fileSystem.GetDirectories(directory);

                foreach (var subDirectory in subDirectories)
                {
                    if (this.fileSystem.DirectoryExists(subDirectory))
                    {
                        var subDirectoryFiles = this.GetAllFile(subDirectory, "*.*");

                        foreach (var file in subDirectoryFiles)
                        {
                            otherLogFiles.Add(file.FullName);
                        }
                    }
                }
            }
        }

        return otherLogFiles;
    }

    private IEnumerable<FileInfo> GetAllFile(string directory, string searchPattern = "*.*")
    {
        var logFiles = this.fileSystem
            .GetFiles(directory, searchPattern)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime);

        return logFiles;
    }

    private IEnumerable<string> GetTC10LogFiles(string directory)
    {
        if (!this.fileSystem.DirectoryExists(directory))
        {
            return [];
        }

        var logFiles = this.fileSystem
            .GetFiles(directory, "*.Syslog.Svc*")
            .Select(path => new FileInfo(path))
            .Select(f => f.FullName);

        return logFiles;
    }

    private IEnumerable<string> GetMIRIVOLogFiles(string directory)
    {
        if (!this.fileSystem.DirectoryExists(directory))
        {
            return [];
        }

        var logFilesLog = this.fileSystem.GetFiles(directory, "*.log");
        var logFilesGz = this.fileSystem.GetFiles(directory, "*.log.gz");
        var logFilesZip = this.fileSystem.GetFiles(directory, "*.log.zip");

        // The three result arrays are concatenated. For example, 3 .log, 1 .log.gz and 2 .log.zip
        // files give length 6, with the .log files at indexes 0–2, the .gz at 3, and the .zip
        // files at 4–5.
        int totalLength = logFilesLog.Length + logFilesGz.Length + logFilesZip.Length;
        string[] logFiles = new string[totalLength];

        int index = 0;

        // Copy all sources into the destination array
        ReadOnlySpan<string> spanLog = logFilesLog;
        spanLog.CopyTo(logFiles.AsSpan().Slice(index, spanLog.Length));

        index += spanLog.Length;
        ReadOnlySpan<string> spanGz = logFilesGz;
        spanGz.CopyTo(logFiles.AsSpan().Slice(index, spanGz.Length));
        index += spanGz.Length;

        ReadOnlySpan<string> spanZip = logFilesZip;
        spanZip.CopyTo(logFiles.AsSpan().Slice(index, spanZip.Length));
        index += spanZip.Length;

        // Converting through FileInfo turns each entry into a full path.
        var logFilesInfo = logFiles
            .Select(path => new FileInfo(path))
            .Select(f => f.FullName);

        return logFilesInfo;
    }

    private IEnumerable<string> GetServiceRunLogFiles(string directory)
    {
        // Unlike the other collectors, this one does not check that the directory exists. It keeps
        // the two most recently written .log files; with five logs present, only the newest two
        // are returned.
        var logFiles = this.fileSystem
            .GetFiles(directory, "*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .Take(2)
            .Select(f => f.FullName);

        return logFiles;
    }

    private IEnumerable<string> GetInstallerLogs(string directory, string searchString)
    {
        if (!this.fileSystem.DirectoryExists(directory))
        {
            return [];
        }

        // Every .log file in the directory is read in full to test for the upgrade code. The query
        // is lazy, so the reads happen when AddRange enumerates it.
        var logFiles = this.fileSystem
            .GetFiles(directory, "*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .Where(file => this.FileContainsString(file.FullName, searchString))
            .Select(f => f.FullName);

        return logFiles;
    }

    private IEnumerable<string> GetAudioServiceLogs(string directory)
    {
        // A blank audio path in configuration is treated the same as a missing directory.
        if (string.IsNullOrWhiteSpace(directory) || !this.fileSystem.DirectoryExists(directory))
        {
            return [];
        }

        var logFiles = this.fileSystem
            .GetFiles(directory, "*.txt")
            .Select(path => new FileInfo(path))
            .Select(f => f.FullName);

        return logFiles;
    }

    private bool FileContainsString(string filePath, string searchString)
    {
        try
        {
            // string.Contains here is ordinal and case-sensitive. Only access-denied errors are
            // turned into false; any other read failure propagates to the caller.
            return this.fileSystem.ReadAllText(filePath).Contains(searchString);
        }
        catch (UnauthorizedAccessException ex)
        {
            this.logger.LogError(ex, "Error reading file {Filepath}", filePath);
            return false;
        }
    }
}
