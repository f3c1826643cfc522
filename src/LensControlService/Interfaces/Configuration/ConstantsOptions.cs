/*
 * Holds path, log-location and upgrade-code strings grouped under the configuration section named
 * by Section, together with a shared list of identifiers. Every instance property starts as an
 * empty string, so a key that is never set reads as "" rather than null. The identifier list is
 * static, so it is one array for the whole process, not one per instance.
 */
using System;

namespace LensControlService.Interfaces.Configuration;

public class ConstantsOptions
{
    /// <summary>
    /// A compile-time constant, so the section name can be read without creating an instance.
    /// </summary>
    public const string Section = "Constants";
    /// <summary>
    /// The empty-string default, here and on every string property below, means string operations
    /// on an unset value do not throw a null reference error.
    /// </summary>
    public string ValnenexParentFolder { get; set; } = String.Empty;
    public string MacOsLibraryApplicationSupportPath { get; set; } = String.Empty;

    public string MacOSVolumeMountPath { get; set; } = String.Empty;

    public string MacOSLibraryApplicationSupportLegacyPath { get; set; } = String.Empty;
    public string ProgramFilesValnenexPath { get; set; } = String.Empty;
    public string ProgramDataPath { get; set; } = String.Empty;
    public string LocalDataPath { get; set; } = String.Empty;
    public string ServiceProgramDataPath { get; set; } = String.Empty;
    public string DfuProgramDataPath { get; set; } = String.Empty;
    public string AudioServiceProgramDataPath { get; set; } = String.Empty;
    public string ProgramdataLogsPath { get; set; } = String.Empty;
    public string ProgramFilesValnenexNotificationsPath { get; set; } = String.Empty;
    public string ProgramFilesValnenexLensDesktopPath { get; set; } = String.Empty;
    public string ProgramFilesValnenexLcsPath { get; set; } = String.Empty;
    public string QuavoDorAppUserDataDir { get; set; } = String.Empty;
    public string ValnenexLensRoomLogsProgramDataPath  { get; set; } = String.Empty;
    public string QuavoDorLogsProgramDataPath { get; set; } = String.Empty;
    public string QuavoDorDriverLogsProgramDataPath { get; set; } = String.Empty;
    public string DevicesDataLogsPath { get; set; } = String.Empty;
    public string ServiceLogsProgramDataPath { get; set; } = String.Empty;
    public string ClockworkLogsProgramDataPath { get; set; } = String.Empty;
    public string ProgramFilesValnenexQuavoDorPath { get; set; } = String.Empty;
    public string OobeClientLogsPath { get; set; } = String.Empty;
    public string SkypeUserTeamsRoomInstallPath { get; set; } = String.Empty;
    public string NugetRootPath { get; set; } = String.Empty;
    public string InstallerLogsTempPath { get; set; } = String.Empty;
    public string NightlyInstallerLogsPath { get; set; } = String.Empty;
    public string AdminInstallerLogsPath { get; set; } = String.Empty;
    /// <summary>
    /// The three upgrade-code strings follow the same empty-string default as the path strings
    /// above.
    /// </summary>
    public string UpgradeCodeLCS { get; set; } = string.Empty;
    public string UpgradeCodeRoom { get; set; } = string.Empty;
    public string UpgradeCodeCombined { get; set; } = string.Empty;

    public string MIRIVOLogPath { get; set; } = string.Empty;

    public string TC10LogPath { get; set; } = string.Empty;
    /// <summary>
    /// Static with a public setter, so assigning a new array replaces it for every reader at once.
    /// It holds five entries; the first is the value of TC10LensPid, "TC10-pc", which is a
    /// different string from the plain "TC10" entry, so both forms are listed.
    /// </summary>
    public static string[] PidsToIgnoreImplicitPolicy { get; set; } = [TC10LensPid,
        "MTR",
        "IXVEVO Console Control",
        "E70 Audio Service",
        "TC10"];

    /// <summary>
    /// Declared after the array that uses it; as a const it is resolved at compile time, so
    /// declaration order does not matter.
    /// </summary>
    public const string TC10LensPid = "TC10-pc";
}
