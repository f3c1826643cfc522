/*
 * Starts the Windows call control app by loading the "Messages" assembly, setting up file logging,
 * and building a generic host that uses Serilog, in-memory path constants and a set of singleton
 * services. It then starts a timer for log cleanup, creates a hidden message window and runs the
 * WinForms message loop on the resolved CallControlAppContext until the app exits. The order
 * matters: app configuration is built before services are configured, so the "Constants" section
 * that InjectConstantsConfiguration adds is there when ConstantsOptions is bound. The finally
 * block flushes Serilog whether the loop ends normally or with an exception.
 */
using CalveBex.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Database;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities.Wrappers;
using Serilog;
using Serilog.Extensions.Logging;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using CallControl.Services;
using CallControl.Services.LcsConnection;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.PluginStatusNotifier;
using CallControl.Services.CallEventReporter;
using CallControl.Services.PluginDeviceActivator;
using CallControl.Services.DeviceMetadataResolver;
using CallControl.Services.DeviceMatcher;
using CallControl.Services.ActiveDeviceStore;
using CallControl.Plugin.GaldeviaOneXAgent;
using CallControl.Plugin.GaldeviaWorkplace;
using CallControl.Plugin.Jabber;
using CallControl.Plugin.Teams;
using CallControl.Plugin.Webex;
using CallControl.Plugin.Zoom;
using CallControl.Softphones;
using CallControl.PluginLoader;
using CallControl.Utilities;
using CallControl.CallControlProvider;
using System.Runtime.CompilerServices;
using Environment = System.Environment;

namespace CallControl.CallControlApp.Win;
static class Program
{
    // Default log file names
    private const string appDefaultLogFileName = "CallControlApp";

    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]

    static void Main(string[] args)
    {
        // The assembly is loaded by name before the try block, so if it cannot be found the
        // exception escapes Main before the finally that flushes logs.
        System.Reflection.Assembly.Load("Messages");

        // Initialize Logger
        var logManager = new LogManager(appDefaultLogFileName);
        string appWorkingDirectory = GetAppWorkingDirectory();
        string appLogsDir = GetAppLogsDirectory();
        logManager.Configure(appLogsDir, true);
        // Host building, service resolution and the message loop all run inside this try, so
        // Log.CloseAndFlush runs even if one of them throws.
        try
        {

            // Initialize DI container
            using var host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureAppConfiguration((context, configurationBuilder) => InjectConstantsConfiguration(configurationBuilder))
            .ConfigureServices((context, services) => ConfigureServices(context.Configuration, services))
            .Build();

            // Run logs cleanup every 7 days
            using System.Threading.Timer clearLogsTimer = new System.Threading.Timer(_ => logManager.ClearLogs(appLogsDir), null, TimeSpan.Zero, TimeSpan.FromDays(7));
            // Both calls must come before any window is created in the process, which is why they
            // precede MessageForm and Application.Run; SetCompatibleTextRenderingDefault throws
            // InvalidOperationException if a window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Resolving the context here builds its whole singleton dependency graph from the
            // registrations in ConfigureServices, and throws if any dependency cannot be resolved.
            var callControlAppContext = host.Services.GetRequiredService<CallControlAppContext>();
            // Creating the form creates its native window handle in the constructor, while its
            // SetVisibleCore override keeps it hidden.
            Form messageForm = new MessageForm();
            // Run blocks until the context exits its thread or Application.Exit is called, for
            // example from MessageForm on a close message; the timer and then the host are
            // disposed when Main's scope ends.
            Application.Run(callControlAppContext);
        }
        finally
        {
            // Flushes and closes Serilog's static logger so that buffered log events are written
            // before the process ends.
            Log.CloseAndFlush();
        }

    }

    /// <summary>
    /// Returns app working directory regardless of whether app was debugged via Visual Studio or IDE
    /// Visual Studio output path - https://stackoverflow.com/a/39109980
    /// </summary>
    private static string GetAppWorkingDirectory()
    {
        // Starts from the current directory and replaces it with the executable's folder when that
        // is known; Environment.ProcessPath can be null, and Path.GetDirectoryName then returns
        // null, so the current directory is kept.
        string appWorkingDirectory = string.Empty;
        appWorkingDirectory = Directory.GetCurrentDirectory();
        string processDirectory = string.Empty;
        processDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(processDirectory))
        {
            appWorkingDirectory = processDirectory;
        }
        return appWorkingDirectory;
    }

    /// <summary>
    /// Builds LocalApplicationData\Valnenex\Call Control App\Logs; if a step throws after the first
    /// assignment, the current directory read at the start is returned.
    /// </summary>
    private static string GetAppLogsDirectory()
    {
        string appLogsDir = string.Empty;
        try
        {
            appLogsDir = Directory.GetCurrentDirectory();
            string valnenexFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
            string _ccwProgramData = Path.Combine(valnenexFolder, "Call Control App");
            string ccwUAP = Application.LocalUserAppDataPath; //this will return userid specific path
            appLogsDir = Path.Combine(_ccwProgramData, "Logs"); //don't change folder for backward compatibility
        }
        catch (Exception ex)
        {

        }

        return appLogsDir;
    }

    /// <summary>
    /// Every service is a singleton, so each is created once per host and shared by all consumers.
    /// </summary>
    private static void ConfigureServices(IConfiguration configuration,IServiceCollection services)
    {
        // Six factories are registered under one interface; resolving IEnumerable<IPluginFactory>
        // yields all six in this order, while resolving a single IPluginFactory yields the last
        // one registered, ZoomPluginFactory.
        services.AddSingleton<IPluginFactory, GaldeviaOneXAgentPluginFactory>();
        services.AddSingleton<IPluginFactory, GaldeviaWorkplacePluginFactory>();
        services.AddSingleton<IPluginFactory, JabberPluginFactory>();
        services.AddSingleton<IPluginFactory, TeamsPluginFactory>();
        services.AddSingleton<IPluginFactory, WebexPluginFactory>();
        services.AddSingleton<IPluginFactory, ZoomPluginFactory>();

        // A factory lambda is used because the constructor takes a literal string that the
        // container cannot supply, so its other two arguments are resolved by hand.
        services.AddSingleton<ILcsClientService>(provider => new LcsClientService(provider.GetRequiredService<ILogger<LcsClientService>>(), provider.GetRequiredService<IMessageClient<JsonMessage>>(), "RenvaBex"));
        services.AddSingleton<ILcsEventHandler, CallControl.Services.LcsEventHandler.LcsEventHandler>();

        services.AddSingleton<IPluginStatusNotifier, PluginStatusNotifier>();
        services.AddSingleton<ICallEventReporter, CallEventReporter>();

        services.AddSingleton<IPluginDeviceActivator, PluginDeviceActivator>();
        services.AddSingleton<IDeviceMetadataResolver, DeviceMetadataResolver>();
        services.AddSingleton<IDeviceMatcher, DeviceMatcher>();
        services.AddSingleton<IActiveDeviceStore, ActiveDeviceStore>();

        services.AddSingleton<IGaldeviaIpcFactory, GaldeviaIpcFactory>();
        services.AddSingleton<IZoomSdkDll, ZoomSdkDll>();
        // The plugin list is built once, on first resolution, and the same instance is then
        // shared.
        services.AddSingleton<IEnumerable<PluginInfo>>(provider => GetSupportedPlugins());
        services.AddSingleton<ITeamsApi, CallControlProvider.TeamsApi>();
        services.AddSingleton<ISoftphoneProcessWatcher, SoftphoneProcessWatcher>();
        services.AddSingleton<IProcessEventWatcher, WmiProcessEventWatcher>();
        services.AddSingleton<IProcessProvider, ProcessProvider>();
        services.AddSingleton<IFileSystem, FileSystem>();
        services.AddSingleton<IPluginLoader, SoftphonePluginLoader>();
        services.AddSingleton<CallControl.CallManager.ICallManager, CallControl.CallControlApp.CallManager>();
        services.AddSingleton<IDeviceConnectionService, DeviceConnectionService>();
        services.AddSingleton<IDeviceConnectionRegistry, DeviceConnectionRegistry>();
        // Keyed registrations let consumers choose an implementation by enum key; for example,
        // asking for ICallFactory with ICallFactory.FactoryType.Usb returns UsbCallFactory.
        services.AddKeyedSingleton<ICallFactory, BluetoothCallFactory>(ICallFactory.FactoryType.Bluetooth);
        services.AddKeyedSingleton<ICallFactory, UsbCallFactory>(ICallFactory.FactoryType.Usb);
        services.AddKeyedSingleton<IDeviceConnectionManager, BluetoothDeviceConnectionManager>(IDeviceConnectionManager.ConnectionType.Bluetooth);
        services.AddKeyedSingleton<IDeviceConnectionManager, UsbDeviceConnectionManager>(IDeviceConnectionManager.ConnectionType.Usb);
        services.AddSingleton<ISystemAudioDeviceEnumerator, SystemAudioDeviceEnumerator>();
        services.AddSingleton<ISoftphonePluginManager, SoftphoneAppManager>();
        services.AddSingleton<IDeviceMuteManager, DeviceMuteManager>();
        services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
        services.AddSingleton<LcsDevices.ILcsDeviceRepository, LcsDevices.LcsDeviceRepository>();
        services.AddSingleton<IMessageClient<JsonMessage>, JsonSocketClient>();
        services.AddSingleton<CallControlAppContext>();
        services.AddSingleton<IBus, ConcurrentBus>();
        // Binds ConstantsOptions to the "Constants" section, so its properties are filled from the
        // keys after the prefix, such as ProgramDataPath.
        services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
    }

    /// <summary>
    /// This in-memory source is added after the default host sources, so its keys win over the same
    /// keys from those sources.
    /// </summary>
    private static void InjectConstantsConfiguration(IConfigurationBuilder configurationBuilder)
    {
        string programFilesValnenexPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex");
        // The environment variable, when set, replaces the program data root, and
        // ServiceProgramDataPath is derived from it; for example, D:\tmp gives D:\tmp\Lens Control
        // Service.
        string programDataPath = Environment.GetEnvironmentVariable("LCS_TEST_PROGRAMDATA_PATH") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex");
        string localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
        string serviceProgramDataPath = Path.Combine(programDataPath, "Lens Control Service");
        string programFilesValnenexLcsPath = Path.Combine(programFilesValnenexPath, "Lens Control Service");

        configurationBuilder.AddInMemoryCollection(new Dictionary<string, string>
        {
            { "Constants:ValnenexParentFolder", "Valnenex" },
            { "Constants:ProgramFilesValnenexPath", programFilesValnenexPath },
            { "Constants:ProgramDataPath", programDataPath },
            { "Constants:LocalDataPath", localDataPath },
            { "Constants:ServiceProgramDataPath", serviceProgramDataPath },
            { "Constants:ProgramFilesValnenexLcsPath", programFilesValnenexLcsPath }
        });
    }

    /// <summary>
    /// Returns one entry per softphone, one for each of the six plugin factories registered in
    /// ConfigureServices, each pairing a PluginGuid with a numeric id, a display name, an empty
    /// Path and one or more process names.
    /// </summary>
    private static IEnumerable<PluginInfo> GetSupportedPlugins()
    {
        return[
            new()
            {
                Guid = PluginGuid.GALDEVIA_ONE_X_AGENT,
                PluginId = 1100, Name = "Galdevia one-X Agent",
                Path = string.Empty,
                ProcessNames =[
                    "OneXAgentUI"
                ]
            },
            new()
            {
                Guid = PluginGuid.ZOOM,
                PluginId = 4300,
                Name = "Zoom",
                Path = string.Empty,
                ProcessNames =[
                    "Zoom"
                ]
            },
            new()
            {
                Guid = PluginGuid.TEAMS,
                PluginId = 4400,
                Name = "Microsoft Teams",
                Path = string.Empty,
                ProcessNames =[
                    "ms-teams",
                    "msteams",
                    "Teams"
                ]
            },
            new()
            {
                Guid = PluginGuid.WEBEX,
                PluginId = 4600,
                Name = "Webex",
                Path = string.Empty,
                ProcessNames =[
                    "Webex",
                    "CiscoCollabHost"
                ]
            },
            new()
            {
                Guid = PluginGuid.JABBER,
                PluginId = 3100,
                Name = "Cisco Jabber",
                Path = string.Empty,
                ProcessNames =[
                    "CiscoJabber"
                ]
            },
            new()
            {
                Guid = PluginGuid.GALDEVIA_WORKPLACE,
                PluginId = 4500,
                Name = "Galdevia IX Workplace",
                Path = string.Empty,
                ProcessNames =[
                    "Galdevia IX Workplace"
                ]
            },
        ];
    }

    /// <summary>
    /// A hidden window titled "CCMW" that exists only to receive window messages, and that ends the
    /// app when it gets a close message.
    /// </summary>
    public class MessageForm : Form
    {
        /// <summary>
        /// Static, so it holds the handle of the most recently constructed instance.
        /// </summary>
        private static volatile IntPtr hwnd;
        private const int WM_CLOSE = 0x0010;

        public MessageForm()
        {
            this.Text = "CCMW";
            // Reading Handle forces the native window to be created now, even though the form is
            // never shown.
            hwnd = this.Handle;
        }

        protected override void WndProc(ref Message m)
        {
            // On the close message, Application.Exit closes all forms and ends Application.Run in
            // Main; base.WndProc still handles the message afterward.
            if (m.Msg == WM_CLOSE)
            {
                Application.Exit();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// This is to hide window during app initialization. Prevent window from showing (manually control visibility of the form)
        /// Ref: https://stackoverflow.com/a/37232113
        /// Using this.Hide(); this.Opacity = 0; still shows app icon in taskbar
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Passing false for every request, including ones from Show or Visible = true, means
            // the form never becomes visible, while the handle created in the constructor still
            // receives messages.
            base.SetVisibleCore(false);
        }
    }
}
