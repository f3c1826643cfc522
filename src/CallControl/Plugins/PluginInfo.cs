namespace CallControl.Plugins
{
    /// <summary>
    /// Represents plugin GUID information
    /// </summary>
    public class PluginGuid
    {
        /// <summary>
        /// GUID identifier for Galdevia one-X Agent plugin
        /// </summary>
        public static readonly Guid GALDEVIA_ONE_X_AGENT = new("58D3DB71-90EA-43DE-A89F-5FF4A3D88713");

        /// <summary>
        /// GUID identifier for Cisco Jabber plugin
        /// </summary>
        public static readonly Guid JABBER = new("8E3C249D-B268-4DC1-9249-B8F555F2DF7F");

        /// <summary>
        /// GUID identifier for Microsoft Teams plugin
        /// </summary>
        public static readonly Guid TEAMS = new("7D4B178E-A486-41AF-91DB-512A743698B4");

        /// <summary>
        /// GUID identifier for Webex plugin
        /// </summary>
        public static readonly Guid WEBEX = new("D4AE138C-D157-45C0-8138-A7E444F1CE6E");

        /// <summary>
        /// GUID identifier for Zoom plugin
        /// </summary>
        public static readonly Guid ZOOM = new("F2AA7FC1-05E4-4590-86B4-210E72844F8F");

        /// <summary>
        /// GUID identifier for Galdevia Workplace plugin
        /// </summary>
        public static readonly Guid GALDEVIA_WORKPLACE = new("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");
    }

    /// <summary>
    /// Represents plugin id information
    /// </summary>
    public class PluginId
    {
        /// <summary>
        /// Plugin id for Galdevia one-X Agent plugin
        /// </summary>
        public const int GALDEVIA_ONE_X_AGENT = 1100;

        /// <summary>
        /// Plugin id for Cisco Jabber plugin
        /// </summary>
        public const int JABBER = 3100;

        /// <summary>
        /// Plugin id for Microsoft Teams plugin
        /// </summary>
        public const int TEAMS = 4400;

        /// <summary>
        /// Plugin id for Webex plugin
        /// </summary>
        public const int WEBEX = 4600;

        /// <summary>
        /// Plugin id for Zoom plugin
        /// </summary>
        public const int ZOOM = 4300;

        /// <summary>
        /// Plugin id for Galdevia Workplace plugin
        /// </summary>
        public const int GALDEVIA_WORKPLACE = 4500;
    }

    /// <summary>
    /// Represents plugin name information
    /// </summary>
    public class PluginName
    {
        /// <summary>
        /// Plugin name for Galdevia one-X Agent plugin
        /// </summary>
        public const string GALDEVIA_ONE_X_AGENT = "Galdevia one-X Agent";

        /// <summary>
        /// Plugin name for Cisco Jabber plugin
        /// </summary>
        public const string JABBER = "Cisco Jabber";

        /// <summary>
        /// Plugin name for Microsoft Teams plugin
        /// </summary>
        public const string TEAMS = "Microsoft Teams";

        /// <summary>
        /// Plugin name for Webex plugin
        /// </summary>
        public const string WEBEX = "Webex";

        /// <summary>
        /// Plugin name for Zoom plugin
        /// </summary>
        public const string ZOOM = "Zoom";

        /// <summary>
        /// Plugin name for Galdevia Workplace plugin
        /// </summary>
        public const string GALDEVIA_WORKPLACE = "Galdevia IX Workplace";
    }

    /// <summary>
    /// Represents plugin process information
    /// </summary>
    public class PluginProcessName
    {
        /// <summary>
        /// Plugin process name for Galdevia one-X Agent plugin
        /// </summary>
        public const string GALDEVIA_ONE_X_AGENT = "OneXAgentUI";

        /// <summary>
        /// Plugin process name for Cisco Jabber plugin
        /// </summary>
        public const string JABBER_1 = "CiscoJabber";

        /// <summary>
        /// Plugin process name for Microsoft Teams plugin
        /// </summary>
        public const string TEAMS_1 = "ms-teams";
        /// <summary>
        /// TEAMS_2 and TEAMS_3 are further process names for the same plugin as TEAMS_1. A list of
        /// names for this plugin needs all three.
        /// </summary>
        public const string TEAMS_2 = "msteams";
        /// <summary>
        /// Ignoring case, TEAMS_3 occurs inside both longer names, so a case-insensitive substring
        /// match on it would also hit them; an exact match would not.
        /// </summary>
        public const string TEAMS_3 = "Teams";

        /// <summary>
        /// Plugin process name for Webex plugin
        /// </summary>
        public const string WEBEX_1 = "Webex";
        /// <summary>
        /// WEBEX_2 shares no text with WEBEX_1, so it cannot be derived from the other name and
        /// must be listed on its own.
        /// </summary>
        public const string WEBEX_2 = "CiscoCollabHost";

        /// <summary>
        /// Plugin process name for Zoom plugin
        /// </summary>
        public const string ZOOM = "Zoom";
        /// <summary>
        /// There is no ZOOM_1. The first name for this plugin uses the unsuffixed ZOOM constant, so
        /// code listing these names must reference ZOOM and ZOOM_2.
        /// </summary>
        public const string ZOOM_2 = "zoom.us";

        /// <summary>
        /// Plugin process name for Galdevia Workplace plugin
        /// </summary>
        public const string GALDEVIA_WORKPLACE = "Galdevia IX Workplace";
        /// <summary>
        /// GALDEVIA_WORKPLACE above has the same value as PluginName.GALDEVIA_WORKPLACE. This _2
        /// form lacks one of its words, so it is a distinct name.
        /// </summary>
        public const string GALDEVIA_WORKPLACE_2 = "Galdevia Workplace";
        /// <summary>
        /// This value is a cut-off prefix of GALDEVIA_WORKPLACE. An exact comparison treats the two
        /// as different names, so both have to be listed.
        /// </summary>
        public const string GALDEVIA_WORKPLACE_3 = "Galdevia IX Workpl";
    }

    /// <summary>
    /// Represents plugin configuration information from appsettings.Plugins.json
    /// </summary>
    public class PluginInfo
    {
        /// <summary>
        /// Plugin unique identifier
        /// </summary>
        public int PluginId { get; init; }

        /// <summary>
        /// Plugin GUID identifier
        /// </summary>
        public Guid Guid { get; init; } = Guid.Empty;

        /// <summary>
        /// Plugin display name
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// Plugin assembly path
        /// </summary>
        public string Path { get; init; } = string.Empty;

        /// <summary>
        /// Process names that are monitored and managed by this plugin
        /// </summary>
        public IEnumerable<string> ProcessNames { get; init; } = [];
    }
}
