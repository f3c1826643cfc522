/*
 * Hosts the service process: Main builds a generic host whose configuration stacks validated
 * flavor, admin and development JSON files under an in-memory set of computed path constants,
 * routes all logging through Serilog to a rolling file and the console, and registers services
 * through ServiceHostBuilderExtensions.AddServices. After Build, Main logs configuration and
 * version details, runs proxy detection, starts the host and waits for shutdown, returning 0, -1
 * or -2. The UseSerilog callback runs during Build and fills fileLogFolder and
 * serviceFileLogFolder, which Main reads afterwards, so those reads must stay after Build. One
 * CancellationTokenSource ends the wait when Ctrl+C is pressed or, in Development, when a command
 * is typed.
 */
namespace LensControlService;

using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Proxy;
using LensControlService.Interfaces.ServiceConfiguration;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using Destructurama;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Templates;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal class Program
{
    /// <summary>
    /// The chosen value is passed to UseEnvironment. Development also loads
    /// appsettings.Development.json and turns on the console shutdown channel.
    /// </summary>
    private enum ApplicationEnvironment
    {
        Production = 0,
        Development = 1
    }

    /// <summary>
    /// Returns 0 after a graceful shutdown, -1 when StartAsync throws and -2 when the run loop or
    /// the shutdown wait throws. Both parameters have defaults, so with no arguments the process
    /// runs as Production without waiting for a debugger.
    /// </summary>
    private static async Task<int> Main(
        ApplicationEnvironment environment = ApplicationEnvironment.Production,
        bool waitForDebugger = false)
    {
        if (waitForDebugger && environment == ApplicationEnvironment.Development)
        {
            // Polls every half second with no upper bound, so the process stays here until a
            // debugger attaches. This is only reached in Development with waitForDebugger set.
            while (!Debugger.IsAttached)
            {
                await Task.Delay(TimeSpan.FromSeconds(.5));
            }
        }

        IHostBuilder hostBuilder = Host.CreateDefaultBuilder();
        // Both folders are assigned inside the UseSerilog callback during Build and read after it.
        // fileLogFolder keeps the raw LogConfig value, while serviceFileLogFolder holds the folder
        // the file sink actually uses.
        string serviceFileLogFolder = string.Empty;
        string fileLogFolder = string.Empty;
        Task? serviceHostTask = null;

        bool isWindows = OperatingSystem.IsWindows();
        bool isMacOs = OperatingSystem.IsMacOS();
        var configFilesErrorMessages = new List<string>();
        var mtrOptions = new MtrOptions();
        // Passed by ref to each TryAddAppsettingsFlavor call and stays Vanilla unless some flavor
        // file passes validation.
        string flavor = "Vanilla";

        IHost? serviceHost = hostBuilder
            .UseEnvironment(environment.ToString())
            .ConfigureAppConfiguration((context, configurationBuilder) =>
            {
                IHostEnvironment hostingEnvironment = context.HostingEnvironment;
                // Each call replaces flavor only when its file is valid, so with several valid
                // files the last call checked wins. For example, valid files for both the first
                // and fourth calls leave the fourth call's flavor. Sources added later also
                // override earlier ones for the same keys.
                TryAddAppsettingsFlavor("Standalone DFU", configurationBuilder, configFilesErrorMessages, hostingEnvironment.ContentRootPath, ref flavor);
                TryAddAppsettingsFlavor("Lens Desktop", configurationBuilder, configFilesErrorMessages, hostingEnvironment.ContentRootPath, ref flavor);
                TryAddAppsettingsFlavor("Valnenex Studio", configurationBuilder, configFilesErrorMessages, hostingEnvironment.ContentRootPath, ref flavor);
                TryAddAppsettingsFlavor("Lens Room", configurationBuilder, configFilesErrorMessages, hostingEnvironment.ContentRootPath, ref flavor);

                // Added after the flavor files, so its values take precedence over theirs. Invalid
                // files are skipped, and configFilesErrorMessages is logged once the host is
                // built.
                if (JsonConfigValidator.IsValid("appsettings-Admin.json", hostingEnvironment.ContentRootPath, configFilesErrorMessages))
                {
                    configurationBuilder.AddJsonFile("appsettings-Admin.json", optional: true, reloadOnChange: true);
                }

                if (environment == ApplicationEnvironment.Development && JsonConfigValidator.IsValid("appsettings.Development.json", hostingEnvironment.ContentRootPath, configFilesErrorMessages))
                {
                    configurationBuilder.AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true);
                }

                // Added last, so these computed constants override any Constants keys in the JSON
                // files. It must follow the flavor calls because the chosen flavor selects a
                // program subfolder.
                InjectConstantsConfiguration(configurationBuilder, isWindows, isMacOs, flavor);
            })
            .ConfigureHostOptions(hostOptions =>
            {
                // Hosted services stop in parallel within the ShutdownTimeouts.ServiceHost limit
                // instead of one after another.
                hostOptions.ShutdownTimeout = ShutdownTimeouts.ServiceHost;
                hostOptions.ServicesStopConcurrently = true;
            })
            .ConfigureLogging((context, logging) =>
            {
                // Removes the default host providers so Microsoft.Extensions.Logging output flows
                // only through Serilog. dispose: true lets the provider dispose the Serilog logger
                // along with the host.
                logging.ClearProviders();
                logging.AddSerilog(logger: null, dispose: true);
            })
            .ConfigureServices(ServiceHostBuilderExtensions.AddServices)
            .UseSerilog((context, services, configuration) =>
            {
                var constantOptions = new ConstantsOptions();
                context.Configuration.GetSection("Constants").Bind(constantOptions);

                // Example: with LogConfig:FileLog:LogFolder unset, the log goes to
                // Constants:ServiceLogsProgramDataPath. InjectConstantsConfiguration builds that
                // path as the program data folder plus Logs and Lens Control Service.
                fileLogFolder = context.Configuration["LogConfig:FileLog:LogFolder"];
                string serviceFileLogName = "LensControlService.log";
                serviceFileLogFolder = fileLogFolder ?? constantOptions.ServiceLogsProgramDataPath;

                // Messages starting with eight asterisks are written as headers, with a line break
                // before and after and no timestamp. Every other message gets an ISO 8601 UTC
                // timestamp, a four-digit thread id, a four-letter uppercase level, the message
                // and its source context, plus the exception on the next line when one exists.
                string logOutputFormat = "{#if not StartsWith(@m, '********')}" +
                                "{UtcDateTime(@t):o}" +
                                "|{ThreadId:D4}" +
                                "|{@l:u4}| {@m}  " +
                                $"({{SourceContext}})" + Environment.NewLine +
                                "{@x}" + // exception. Show an additional line if it exists.
                                "{#end}" +
                                $"{{#if StartsWith(@m, '********')}}{Environment.NewLine}{{@m}}" + // Do the header which starts with ********
                                $"{Environment.NewLine}{{#end}}"; // The header ends with an end-of-line.

                var logFormatter = new ExpressionTemplate(logOutputFormat);

                // Both sinks accept Verbose, so the effective minimum level comes from whatever
                // ReadFrom.Configuration reads. Files roll at 10 * 1024 * 1024 = 10,485,760 bytes,
                // at most 10 files are kept, and files older than 7 days are removed.
                configuration
                    .Enrich.WithThreadId()
                    .Enrich.With<LogSanitizerEnricher>()
                    .ReadFrom.Configuration(context.Configuration)
                    .Destructure.UsingAttributes()
                    .Destructure.With<SensitiveDataDestructuringPolicy>()
                    .WriteTo.File(logFormatter,
                        path: Path.Combine(serviceFileLogFolder, serviceFileLogName),
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                         retainedFileCountLimit: 10,
                        rollOnFileSizeLimit: true,
                        retainedFileTimeLimit: TimeSpan.FromDays(7))
                    .WriteTo.Console(logFormatter, restrictedToMinimumLevel: LogEventLevel.Verbose);
            })
            .UseWindowsService()
            .Build();

        try
        {
            var gracefulShutdown = new CancellationTokenSource();
            try
            {
                CancellationToken gracefulShutdownToken = gracefulShutdown.Token;

                if (environment == ApplicationEnvironment.Development)
                {
                    // Development only: typing shutdown on standard input cancels
                    // gracefulShutdown, which ends the wait below.
                    AttachDebugShutdownChannels(gracefulShutdown);
                }

                // On macOS the main run loop is stopped before the token is cancelled, pairing
                // with the StartMainRunLoop call further down.
                Console.CancelKeyPress += delegate
                {
                    if (isMacOs)
                    {
                        MacOSCoreFoundationInterop.StopMainRunLoop();
                    }
                    gracefulShutdown.Cancel();
                };

                ILogger<Program> logger = serviceHost.Services.GetRequiredService<ILogger<Program>>();
                IConfiguration? configuration = serviceHost.Services.GetService<IConfiguration>();

                var systemDatabase = serviceHost.Services.GetService<ISystemDatabase>();
                var loggerFactory = serviceHost.Services.GetRequiredService<ILoggerFactory>();
                // Registers the raw configured folder, not the fallback folder. Every exit path
                // after this point calls RemoveMtrLogPath with the same value, so any new return
                // added here must do the same.
                systemDatabase.SetMtrLogPath(fileLogFolder);

                // Bind a copy of the Service configuration options
                var serviceOptions = new ServiceOptions();
                // This is a local copy used only for the startup log lines, so it does not follow
                // later reloads of the Service section.
                configuration.GetSection("Service").Bind(serviceOptions);

                // Log the configuration options
                ConfigurationLogger.LogConfigurationSettings(
                    logger,
                    configuration,
                    configFilesErrorMessages);

                // Log version info if logging level is set to Info
                LogProgramInformation(
                    logger,
                    serviceHost.Services.GetRequiredService<ILensControlServiceVersion>(),
                    serviceOptions);

                logger.LogInformation("Log files written to: {ServiceFileLogFolder}", serviceFileLogFolder);

                var proxyDetector = serviceHost.Services.GetService<IProxyDetector>();
                // The detector is optional. When none is registered, detection is skipped.
                proxyDetector?.Detect();

                try
                {
                    if (isMacOs)
                    {
                        // On macOS the host is started without awaiting it, so that the main run loop
                        // can be driven from this thread afterwards.
                        serviceHostTask = serviceHost.StartAsync(gracefulShutdownToken);
                    }
                    else
                    {
                        await serviceHost.StartAsync(gracefulShutdownToken);
                    }
                }
                catch (Exception ex)
                {
                    // Undoes the log path registration and cancels the token before returning -1,
                    // since WaitForShutdownAsync is never reached on this path.
                    systemDatabase.RemoveMtrLogPath(fileLogFolder);
                    gracefulShutdown.Cancel();
                    logger.LogCritical(ex, "Host start failed");
                    return -1;
                }

                try
                {
                    if (isMacOs)
                    {
                        // Hands over the start task that was left unawaited above. On other
                        // platforms startup has already completed by this point.
                        MacOSCoreFoundationInterop.StartMainRunLoop(serviceHostTask);
                    }

                    // Completes when the host stops or when gracefulShutdownToken is cancelled by
                    // Ctrl+C or the debug channel.
                    await serviceHost.WaitForShutdownAsync(gracefulShutdownToken);

                    systemDatabase.RemoveMtrLogPath(fileLogFolder);

                    logger.LogInformation("Exited gracefully");
                    return 0;
                }
                catch (Exception ex)
                {
                    systemDatabase.RemoveMtrLogPath(fileLogFolder);
                    logger.LogCritical(ex, "Exited ungracefully");
                    return -2;
                }
            }
            finally
            {
                // Runs only after the inner block has produced its exit code, including the early
                // -1 return.
                gracefulShutdown.Dispose();
            }
        }
        finally
        {
            // The host is disposed last, after the token source, on every exit path.
            if (serviceHost is not null)
            {
                serviceHost.Dispose();
            }
        }
    }
    /// <summary>Includes a project configuration file if it is valid, and updates flavor if so.</summary>
    private static void TryAddAppsettingsFlavor(
        string flavorToAssign,
        IConfigurationBuilder configurationBuilder,
        List<string> configFilesErrorMessages,
        string contentRootPath,
        ref string flavor)
    {
        // Maps each known flavor name to its JSON file under the content root.
        var flavorFile = flavorToAssign switch
        {
            "Standalone DFU" => "appsettings-StandaloneDFU-flavor.json",
            "Lens Room" => "appsettings-LensRoom-flavor.json",
            "Lens Desktop" => "appsettings-LensDesktop-flavor.json",
            "Valnenex Studio" => "appsettings-ValnenexStudio-flavor.json",
            _ => ""
        };

        // Only a file that passes JsonConfigValidator sets flavor and joins the configuration.
        // Otherwise flavor keeps its earlier value.
        if (JsonConfigValidator.IsValid(flavorFile, contentRootPath, configFilesErrorMessages))
        {
            flavor = flavorToAssign;
            configurationBuilder.AddJsonFile(flavorFile, optional: true, reloadOnChange: true);
        }
    }

    private static void LogProgramInformation(
        ILogger<Program> logger,
        ILensControlServiceVersion version,
        ServiceOptions serviceOptions)
    {
        // Returns early so none of these lines are written when Information is disabled. The
        // caller has already resolved the version object.
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        logger.LogInformation("Service run ID: {ServiceRunId}", ServiceRunContext.ServiceRunId);
        logger.LogInformation("{ProductName} version {Version}, {LegalCopyright}",
            version.ProductName,
            version.Version,
            version.LegalCopyright);
        logger.LogInformation("Configuration flavor: {ConfigurationFlavor}", serviceOptions.ConfigurationFlavor);
        logger.LogInformation("DisplayName: {DisplayName}", serviceOptions.DisplayName);
    }

    /// <summary>
    /// Starts a background loop that reads standard input and cancels gracefulShutdown when a
    /// chunk, trimmed of whitespace, equals shutdown. For example, typing shutdown and Enter
    /// delivers the word plus a line break, which Trim removes. The task is not awaited, and
    /// cancelling the token also ends the pending read.
    /// </summary>
    private static void AttachDebugShutdownChannels(CancellationTokenSource gracefulShutdown)
    {
        // Allow console shutdown when running in debug mode.
        _ = Task.Run(async () =>
        {
            var inputStream = Console.OpenStandardInput();
            var buffer = new byte[32];

            while (!gracefulShutdown.IsCancellationRequested)
            {
                // Reads at most 32 bytes at a time, decoding each chunk on its own. A longer line
                // is therefore split across reads, and only a short line can match.
                var bytesRead = await inputStream.ReadAsync(buffer, gracefulShutdown.Token);
                var input = Encoding.UTF8.GetString(buffer, 0, bytesRead).Trim();
                if (input == "shutdown")
                {
                    gracefulShutdown.Cancel();
                }
            }
        });
    }

    /// <summary>
    /// Builds the Constants section from OS folder paths, the LCS_TEST_PROGRAMDATA_PATH override,
    /// the system drive and the chosen flavor, then adds it as an in-memory source. The
    /// Windows-style paths are computed on every platform.
    /// </summary>
    private static void InjectConstantsConfiguration(IConfigurationBuilder configurationBuilder, bool isWindows, bool isMacOs, string flavor)
    {
        var programFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex"); 
        // When LCS_TEST_PROGRAMDATA_PATH is set, it replaces the platform folder. Every path
        // derived from programDataPath below follows it, including the default service log folder.
        var programDataPath = Environment.GetEnvironmentVariable("LCS_TEST_PROGRAMDATA_PATH")
            ?? (isMacOs
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support", "Valnenex")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex"));
        // On macOS the local data path is the same as the default program data path: both sit
        // under the user's Library/Application Support.
        var localDataPath = isMacOs ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support", "Valnenex") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
        var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Appdata", "Local", "Temp");
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var nightlyInstallerLogsPath = Path.Combine(windowsPath, "Temp");
        // Falls back to C: when SystemDrive is not set, and both the admin installer path and the
        // user AppData paths below are built on it.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var adminInstallerLogsPath = Path.Combine(systemDrive, "Users", "Admin", "AppData", "Local", "Temp");
        var macOsLegacyApplicationSupportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "oz-client");

        var lcsTempLogsPath = Path.Combine(programDataPath, "Lens Control Service");
        var dfuTempLogsPath = Path.Combine(programDataPath, "DFU");
        // Empty on macOS, so AudioServiceProgramDataPath carries no folder there.
        var audioTempLogsPath = isMacOs ? string.Empty : Path.Combine(programDataPath, "Audio");
        var wudfLogsPath = Path.Combine(programDataPath, "Logs");

        var notificationPath = Path.Combine(programFilesPath, "Notification UI");
        var lensDesktopPath = Path.Combine(programFilesPath, "Valnenex Lens Desktop");
        var lcsProgramFilesPath = Path.Combine(programFilesPath, "Lens Control Service");
        var quavoDorAppDataPath = Path.Combine(localDataPath, "QuavoDorUi");
        const string QuavoDorAppDataLogPath = "Ixvevo Pair";
        const string QuavoDorDriverAppDataLogPath = "QuavoDorDriver";
        const string DevicesAppDataLogPath = "Devices";
        var serviceLogsProgramDataPath = Path.Combine(wudfLogsPath, "Lens Control Service");
        var clockworkTempLogsPath = Path.Combine(wudfLogsPath, "Clockwork");
        var quavoDorAppTempLogsPath = Path.Combine(wudfLogsPath, QuavoDorAppDataLogPath);
        var quavoDorDriverAppTempLogsPath = Path.Combine(wudfLogsPath, QuavoDorDriverAppDataLogPath);
        var devicesDataLogsPath = Path.Combine(wudfLogsPath, DevicesAppDataLogPath);
        // Example: with the Valnenex Studio flavor, the QuavoDor path is the program files folder
        // plus the studio subfolder and QuavoDorApp. Any other flavor, including Vanilla, uses the
        // Lens Desktop subfolder and the pairing log folder name instead.
        var valnenexStudioSubFolder = flavor == "Valnenex Studio" ? "Valnenex Studio" : "Valnenex Lens Desktop";
        var quavoDorAppSubFolder = flavor == "Valnenex Studio" ? "QuavoDorApp" : QuavoDorAppDataLogPath;
        var quavoDorAppPath = Path.Combine(programFilesPath, valnenexStudioSubFolder, quavoDorAppSubFolder);

        const string lcsInstallerUpgradeCode = "8CADC38F-F0FB-43AF-9AB1-187665C977AE";
        const string lensRoomInstallerUpgradeCode = "17C246CB-6AC4-4707-AEE6-7BFBA3E80973";
        const string combinedInstallerUpgradeCode = "ED83D323-BD6E-49AD-A80E-A9EA19974C16";
        const string oobeClientLogPath = @"C:\Users\Skype\AppData\Roaming\Valnenex";
        var skypeUserAppDataPath = Path.Combine(systemDrive, "Users", "Skype", "AppData");
        var skypeUserTeamsRoomInstallPath = Path.Combine(skypeUserAppDataPath, "local", "Packages", "MSTeamsRooms_8wekyb3d8bbwe", "LocalCache", "Local", "Microsoft", "OneAuth", "accounts");

        //MIRIVO LOG PATHS
        var MiriVoLogPath = Path.Combine(skypeUserAppDataPath, "Roaming", "hpqlog");
        var TC10LogPath = Path.Combine(windowsPath, "system32", "config", "systemprofile", "AppData", "Roaming", "hpqlog");

        // The directory of the executing assembly, published as Constants:NugetRootPath.
        var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // Keys use the colon separator, so each one lands under the Constants section that the
        // UseSerilog callback binds into ConstantsOptions.
        configurationBuilder.AddInMemoryCollection(new Dictionary<string, string>
        {
            // constants for reading/writing state
            { "Constants:ValnenexParentFolder", "Valnenex" },

            // macOS Application Support and volume mount paths
            { "Constants:MacOsLibraryApplicationSupportPath", "Library/Application Support" },
            { "Constants:MacOSLibraryApplicationSupportLegacyPath", macOsLegacyApplicationSupportPath },
            { "Constants:MacOSVolumeMountPath", "/Volumes/" },

            // shared
            { "Constants:ProgramFilesValnenexPath", programFilesPath },
            { "Constants:ProgramDataPath", programDataPath },
            { "Constants:LocalDataPath", localDataPath },

            // LCS
            { "Constants:ServiceProgramDataPath", lcsTempLogsPath },

            // DFU
            { "Constants:DfuProgramDataPath", dfuTempLogsPath },
            { "Constants:AudioServiceProgramDataPath", audioTempLogsPath },
            { "Constants:ProgramdataLogsPath", wudfLogsPath },

            // Notification UI
            { "Constants:ProgramFilesValnenexNotificationsPath", notificationPath },

            // Lens Desktop
            { "Constants:ProgramFilesValnenexLensDesktopPath", lensDesktopPath },
            { "Constants:ProgramFilesValnenexLcsPath", lcsProgramFilesPath },

            // Ixvevo pair app and driver
            { "Constants:QuavoDorAppUserDataDir", quavoDorAppDataPath },
            { "Constants:QuavoDorLogsProgramDataPath", quavoDorAppTempLogsPath },
            { "Constants:QuavoDorDriverLogsProgramDataPath", quavoDorDriverAppTempLogsPath },
            { "Constants:DevicesDataLogsPath", devicesDataLogsPath },

            // modules
            { "Constants:ServiceLogsProgramDataPath", serviceLogsProgramDataPath },
            { "Constants:ClockworkLogsProgramDataPath", clockworkTempLogsPath },
            { "Constants:ProgramFilesValnenexQuavoDorPath", quavoDorAppPath },
            { "Constants:OobeClientLogsPath", oobeClientLogPath },
            { "Constants:NugetRootPath", basePath },

            // Installer
            { "Constants:InstallerLogsTempPath", tempPath },
            { "Constants:NightlyInstallerLogsPath", nightlyInstallerLogsPath },
            { "Constants:AdminInstallerLogsPath", adminInstallerLogsPath },
            { "Constants:UpgradeCodeLCS", lcsInstallerUpgradeCode },
            { "Constants:UpgradeCodeRoom", lensRoomInstallerUpgradeCode },
            { "Constants:UpgradeCodeCombined", combinedInstallerUpgradeCode },
            { "Constants:SkypeUserTeamsRoomInstallPath", skypeUserTeamsRoomInstallPath },

            //MIRIVO
            { "Constants:MIRIVOLogPath", MiriVoLogPath },
            { "Constants:TC10LogPath", TC10LogPath }
        });
    }
}
