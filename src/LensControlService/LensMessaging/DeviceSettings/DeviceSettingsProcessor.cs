/*
 * Turns device, MTR, application and software-update settings into entity update messages and
 * sends them through LensMessageSender. Raw settings flow through two stages.
 * ExpandCompoundSettings first splits compound settings into plain ones. GetSchemaProperties then
 * walks the schema types by reflection, matching each property's SettingNameAttribute to a setting
 * name, and GetValueBasedOnType and GetOptionsFromMetaData convert values and options. The
 * constructor loads a per-setting translation table from DeviceSetting.json; value and option
 * lookups then use it to map device values back to their table keys. When includeNullValues is
 * set, absent properties are filled with non-readable placeholder objects instead of null.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.BraroRa;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;
using BusListSettingsMetadataCompound = LensControlService.BraroRa.BusListSettingsMetadataCompound;
using BusListSettingsValueCompound = LensControlService.BraroRa.BusListSettingsValueCompound;
using Setting = LensControlService.BraroRa.Setting;

namespace LensControlService.LensMessaging.DeviceSettings;

internal class DeviceSettingsProcessor
{
	/// <summary>
	/// Fixed option list attached as constraints to the postpone-count properties built for
	/// application settings and device software settings.
	/// </summary>
	public static readonly string[] AllowFirmwareUpdatePostponeTimesConstraintsOptions = ["-1", "3", "0"];
	/// <summary>
	/// Options attached to every boolean property built here, so the cloud side sees the two
	/// lowercase literals that bool values are sent as.
	/// </summary>
	public static readonly string[] ReportBoolTypeEventsConstraintsOptions = ["true", "false"];

	/// <summary>
	/// Built once at type initialisation: 24 whole-hour strings from "00:00:00" to "23:00:00", used
	/// as options for the update time-frame start and end.
	/// </summary>
	public static readonly string[] StartEndTimeConstraintOptions = GetStartEndTimeConstraints();
	public static readonly string[] CheckIntervalConstraintsOptions = ["300", "604800"];
	internal const string EarCupModeOnEar = "onEar";
	internal const string EarCupModeOverEar = "overEar";
	internal const string EarCushionTypeSettingName = "Ear Cushion Type";
	/// <summary>
	/// Options for the ear cup trait; GetDeviceProperties only ever sends one of these two values.
	/// </summary>
	internal static readonly string[] EarCupModeConstraintOptions = [EarCupModeOnEar, EarCupModeOverEar];
	private readonly Context context;

	private readonly IKeyValueDatabase keyDatabase;
	private readonly bool isRoom;
	private readonly ILogger<DeviceSettingsProcessor> logger;
	private readonly LensMessageSender lensMessageSender;
	private readonly ISystemDatabase systemDatabase;
	private readonly ITelemetryConfigurationService telemetryConfigurationService;

    /// <summary>
    /// Built at type initialisation by reflection over each schema type. Maps a schema type to all
    /// the setting names reachable through its properties, nested types included. SchemaHasSettings
    /// uses it to decide whether a device report touches a schema at all. A schema type missing
    /// from this table makes SchemaHasSettings return false for it.
    /// </summary>
    public static readonly Dictionary<Type, IEnumerable<string>> AvailableSettings = new()
	{
		{ typeof(GeneralSchema), SupportedSchemaSettings<GeneralSchema>() },
		{ typeof(VideoSchema), SupportedSchemaSettings<VideoSchema>() },
		{ typeof(AudioSchema), SupportedSchemaSettings<AudioSchema>() },
		{ typeof(CustomSchema), SupportedSchemaSettings<CustomSchema>() },
		{ typeof(CallControlSchema), SupportedSchemaSettings<CallControlSchema>() },
		{ typeof(WirelessSchema), SupportedSchemaSettings<WirelessSchema>() },
		{ typeof(PolyPerimeter), SupportedSchemaSettings<PolyPerimeter>() },
		{ typeof(PresenterTracking), SupportedSchemaSettings<PresenterTracking>() },
		{ typeof(ManagementSchema), SupportedSchemaSettings<ManagementSchema>() },
		{ typeof(DisplaySchema), SupportedSchemaSettings<DisplaySchema>() }
	};

	/// <summary>
	/// Shared placeholder for an absent string setting when includeNullValues is set. Mutable and
	/// Readable are false so it is distinguishable from a real empty value. The same instance is
	/// reused in every message, so it must not be modified.
	/// </summary>
	private static readonly BaseStringProperty stringNullValue = new BaseStringProperty
	{
		Data = new PropertyData<string>
		{
			Value = null,
			Mutable = false,
			Readable = false,
		}
	};

	/// <summary>
	/// Shared placeholder for an absent bool setting; same rules as stringNullValue, including that
	/// the single instance must never be mutated.
	/// </summary>
	private static readonly BaseBoolProperty boolNullValue = new BaseBoolProperty
	{
		Data = new PropertyData<bool?>
		{
			Value = default,
			Mutable = false,
			Readable = false,
		}
	};

	/// <summary>
	/// Loaded from DeviceSetting.json: setting name mapped to a table of key to device value. A
	/// setting with an entry here has its values and options translated from the device value back
	/// to the key. Settings without an entry are just lowercased.
	/// </summary>
	private ConcurrentDictionary<string, ConcurrentDictionary<string, string>> DeviceSettingsList { get; set; }
	
	internal DeviceSettingsProcessor(ILogger<DeviceSettingsProcessor> logger,
		LensMessageSender lensMessageSender,
		IKeyValueDatabase keyDatabase,
		IFileSystem fileSystem,
		ITelemetryConfigurationService telemetryConfigurationService,
		IClientContextProvider clientContextProvider,
		ISystemDatabase systemDatabase)
	{
		this.logger = logger;
		this.lensMessageSender = lensMessageSender;
		this.keyDatabase = keyDatabase;
		this.telemetryConfigurationService = telemetryConfigurationService;
		this.systemDatabase = systemDatabase;

		// The file is read from a DataModel folder next to the application binaries; a missing or
		// malformed file throws here and the processor is never created.
		var dsInfo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
		var dsRaw = fileSystem.ReadAllText(dsInfo);
		DeviceSettingsList = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(dsRaw);
		// Restores saved telemetry configuration before any later call reads the current telemetry
		// enabled/server values in ProcessAppSettings.
		telemetryConfigurationService.InitializeFromSavedConfiguration();
		// Context and room flag are captured once; GetMtrAudioService, GetMtrCameraSnapshot and
		// the camera snapshot trait all rely on these fixed values.
		context = clientContextProvider.Context;
		isRoom = clientContextProvider.IsRoom;
	}

	public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
	{
		telemetryConfigurationService.ProcessTelemetrySettings(policy);
	}

	/// <summary>
	/// Entry point for a device settings report. Compound settings are flattened first, then the
	/// whole Valnenex tree is built, and the message is sent only when the root has at least one
	/// populated property.
	/// </summary>
	public void ProcessDeviceSettings(DeviceSettingsRead settingsList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
	{
		// The record copy replaces Settings with the expanded list, so every later lookup by
		// setting name also sees the parts of compound settings.
		DeviceZooEntityUpdateData zooEntityUpdateData = GetZooEntityUpdateData(settingsList with { Settings = ExpandCompoundSettings(settingsList) }, deviceInfo, includeNullValues);

		// SchemaNotEmptyOrNull only looks at properties whose types share BaseStringProperty's
		// namespace, so a root whose nested schemas all came back null counts as empty and is not
		// sent.
		if (!SchemaNotEmptyOrNull(zooEntityUpdateData.Data.Com.Valnenex))
		{
			logger.LogTrace(
				"Skipping empty zoo entity update for device with lens device ID: {DeviceId}, EntityUpdateData: {EntityUpdateData} ",
				deviceInfo.DeviceId,
				JsonSerializer.Serialize(zooEntityUpdateData)
			);

			return;
		}

		logger.LogInformation("Sending zoo entity settings update to cloud for device with lens device ID: {DeviceId}", deviceInfo.DeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdateData);
	}

	/// <summary>
	/// Unlike the device path, the MTR update is sent even when GetMtrSchema returns null, so an
	/// empty Mtr entry can still go out.
	/// </summary>
	public void ProcessMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		DeviceZooEntityUpdateData zooEntityUpdateData = GetZooEntityForMtrSettings(mtrDeviceId, mtrSettingsRead, includeNullValues);
		logger.LogInformation("Sending zoo entity MTR settings update to cloud for MTR device ID: {DeviceId}", mtrDeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdateData);
	}

	/// <summary>
	/// Cached application settings path. The telemetry and preload fields are overwritten with live
	/// values from the telemetry service and system database before building. The message is sent
	/// without an emptiness check.
	/// </summary>
	public void ProcessAppSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
	{
        var updatedAppSettings = cachedApplicationSettings with
        {
            TelemetryReportsEnabled = telemetryConfigurationService.GetCurrentTelemetryEnabled(),
            TelemetryReportsServer = telemetryConfigurationService.GetCurrentTelemetryServer(),
            Preload = systemDatabase.IsPreloaded()
        };

        DeviceZooEntityUpdateData zooEntityUpdateData = GetZooEntityForApplicationSettings(applicationDeviceId, updatedAppSettings);
		logger.LogInformation("Sending zoo entity settings update to cloud for App with lens device ID: {ApplicationDeviceId}", applicationDeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdateData);
	}

    /// <summary>
    /// Uncached application settings path. It is skipped when neither application schema produced
    /// any property.
    /// </summary>
    public void ProcessAppSettings(string applicationDeviceId, AppSettingsUpdatedEvent uncachedAppSettings)
    {
        DeviceZooEntityUpdateData zooEntityUpdateData = GetZooEntityForApplicationSettings(applicationDeviceId, uncachedAppSettings);

		if (!SchemaNotEmptyOrNull(zooEntityUpdateData.Data.Com.Valnenex))
		{
			logger.LogTrace(
				"Skipping empty zoo entity update for device with lens device ID: {DeviceId}, EntityUpdateData: {EntityUpdateData} ",
				applicationDeviceId,
				JsonSerializer.Serialize(zooEntityUpdateData)
			);

			return;
		}

		logger.LogInformation("Sending zoo entity settings update to cloud for App with lens device ID: {ApplicationDeviceId}", applicationDeviceId);
        lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdateData);
    }

    /// <summary>
    /// Always returns all three management properties. A missing reports-enabled flag becomes false
    /// and a missing server becomes an empty string, so neither is ever sent as null. Preload is
    /// marked read-only.
    /// </summary>
    private ManagementSchema GetApplicationManagementProperties(ApplicationSettingsUpdated settings)
    {
		return new ManagementSchema
		{
			ReportsEnabled = new BaseBoolProperty()
			{
				Data = new PropertyData<bool?>()
				{
					Value = settings.TelemetryReportsEnabled.GetValueOrDefault(),
					Mutable = true,
					Readable = true,
					Constraints = new ConstraintsData()
					{
						Options = ReportBoolTypeEventsConstraintsOptions
					}
				}
			},
			ReportsServer = new BaseStringProperty()
			{
				Data = new PropertyData<string>()
				{
					Value = settings.TelemetryReportsServer ?? string.Empty,
					Mutable = true,
					Readable = true
				}
			},
			Preload = new BaseBoolProperty()
			{
				Data = new PropertyData<bool?>()
				{
					Value = settings.Preload,
					Mutable = false,
					Readable = true,
					Constraints = new ConstraintsData()
					{
						Options = ReportBoolTypeEventsConstraintsOptions
					}
				}
			},
		};
    }

    /// <summary>
    /// Generic builder for application schemas from a flat name/value event. It returns null for a
    /// null or empty event, and also when no property could be filled, so callers can leave the
    /// schema out entirely.
    /// </summary>
    private T GetApplicationSchemaProperties<T>(AppSettingsUpdatedEvent appSettingsUpdated) where T : class, new()
	{
		if (appSettingsUpdated == null || appSettingsUpdated.Settings.Length == 0)
			return null;

		var schema = new T();
		var hasAnySettings = false;

		var properties = typeof(T).GetProperties();
		foreach (var schemaProp in properties)
		{
			// A property matches a setting either by its own CLR name or by its
			// SettingNameAttribute name. Both comparisons ignore case, and the first matching
			// setting wins.
			var settingNameAttr = schemaProp.GetCustomAttribute<SettingNameAttribute>()?.Name;

			var setting = appSettingsUpdated.Settings.FirstOrDefault(s =>
				string.Equals(s.Name, schemaProp.Name, StringComparison.OrdinalIgnoreCase) ||
				(settingNameAttr != null && string.Equals(s.Name, settingNameAttr, StringComparison.OrdinalIgnoreCase)));

			// Settings with null or empty values are skipped, so they never overwrite the
			// property's default null.
			if (setting == null || string.IsNullOrEmpty(setting.Value))
				continue;

			// A bool property whose value does not parse as bool does not match either of the
			// branches below, so it is left unset rather than sent as a string.
			if (schemaProp.PropertyType == typeof(BaseBoolProperty) && bool.TryParse(setting.Value, out var boolValue))
			{
				schemaProp.SetValue(schema, new BaseBoolProperty
				{
					Data = new PropertyData<bool?>
					{
						Value = boolValue,
						Mutable = true,
						Readable = true,
						Constraints = new ConstraintsData
						{
							Options = ReportBoolTypeEventsConstraintsOptions
						}
					}
				});
				hasAnySettings = true;
			}
			else if (schemaProp.PropertyType == typeof(BaseStringProperty))
			{
				schemaProp.SetValue(schema, new BaseStringProperty
				{
					Data = new PropertyData<string>
					{
						Value = setting.Value,
						Mutable = true,
						Readable = true,
						Constraints = setting?.Constraints?.PossibleValues != null
							? new ConstraintsData
							{
								Options = setting.Constraints.PossibleValues
							}
							: null
					}
				});
				hasAnySettings = true;
			}
			else if (schemaProp.PropertyType == typeof(BaseDataProperty))
			{
				// For generic complex types
				schemaProp.SetValue(schema, new BaseDataProperty
				{
					Data = new PropertyData
					{
						Value = setting.Value,
						Mutable = true,
						Readable = true,
						Constraints = setting?.Constraints != null
							? new ConstraintsData
							{
								Options = setting.Constraints.PossibleValues
							}
							: null
					}
				});
				hasAnySettings = true;
			}
		}

		return hasAnySettings ? schema : null;
	}

	/// <summary>
	/// Sends the software postpone policy of another device. Reports whose device ID equals the
	/// application's own ID are ignored; the comparison is case-insensitive through ToLower.
	/// </summary>
	public void ProcessDeviceSoftwareSettings(string applicationDeviceId, DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
        if (deviceSoftwareSettings.DeviceId.ToLower() == applicationDeviceId.ToLower())
		{
			return;
		}

		var properties = GetZooEntityForDeviceSoftwareSettings(deviceSoftwareSettings);

		logger.LogInformation("Sending zoo entity settings update to cloud for device software settings with device ID: {DeviceID}", deviceSoftwareSettings.DeviceId);
		lensMessageSender?.SendZooEntityUpdateMessage(properties);
	}

	/// <summary>
	/// Builds the audio schema, then reconciles the ANC and transparency mode values with the
	/// active-state setting. Returns null when no audio setting is present and null placeholders
	/// are not requested, or when anything throws.
	/// </summary>
	private AudioSchema? GetAudioSchemaProperties(DeviceSettingsRead settingList, bool includeNullValues)
	{
		if (!(SchemaHasSettings<AudioSchema>(settingList) || includeNullValues))
		{
			return null;
		}

		try
		{
			var audioSchema = new AudioSchema();

			foreach (var property in typeof(AudioSchema).GetProperties())
			{
				// With includeNullValues, properties lacking a setting get a placeholder; without
				// it they stay null.
				var value = !includeNullValues ? GetPropertyValue(property, settingList, includeNullValues) : GetPropertyValue(property, settingList, includeNullValues) ?? NullPropertyValue(property);
				property.SetValue(audioSchema, value);
			}

			var activeState = audioSchema.AncTransparencyState?.Data?.Value;

			// Without an active state the mode values are returned exactly as read from the
			// device.
			if (string.IsNullOrWhiteSpace(activeState))
			{
				return audioSchema;
			}

			var offState = "Off".ToLower();
			// The comparison targets are the spaceless forms of the labels. For example, an active
			// state of "ancmodeactive" matches the first and keeps the device's AncMode value.
			// TransparencyMode is then forced to "off".
			var ancModeActive = new string("Anc Mode Active".Where(c => !char.IsWhiteSpace(c)).ToArray());
			var transparencyModeActive = new string("Transparency Mode Active".Where(c => !char.IsWhiteSpace(c)).ToArray());

			var isAncModeActiveState = string.Equals(activeState, ancModeActive, StringComparison.OrdinalIgnoreCase);
			var isTransparencyModeActiveState = string.Equals(activeState, transparencyModeActive, StringComparison.OrdinalIgnoreCase);

			string ancMode = isAncModeActiveState
				? (audioSchema.AncMode?.Data?.Value ?? offState)
				: offState;

			// Only the mode named by the active state keeps its value; the other is reported as
			// "off", and so is a missing value for the active mode.
			string transparencyMode = isTransparencyModeActiveState
				? (audioSchema.TransparencyMode?.Data?.Value ?? offState)
				: offState;

			// Properties without Data, such as a null placeholder, are left untouched rather than
			// getting a mode value.
			audioSchema = audioSchema with
			{
				AncMode = audioSchema.AncMode is not null && audioSchema.AncMode.Data is not null
					? audioSchema.AncMode with { Data = audioSchema.AncMode.Data with { Value = ancMode } }
					: audioSchema.AncMode,

				TransparencyMode = audioSchema.TransparencyMode is not null && audioSchema.TransparencyMode.Data is not null
					? audioSchema.TransparencyMode with { Data = audioSchema.TransparencyMode.Data with { Value = transparencyMode } }
					: audioSchema.TransparencyMode
			};

			return audioSchema;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while getting audio schema properties");
			return null;
		}
	}

	/// <summary>
	/// Assembles the full device entity. The Audio and Device members are filled separately here
	/// and replace whatever GetSchemaProperties put in those slots of the root.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityUpdateData(DeviceSettingsRead settingList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
	{
		// A null root, when nothing matched and placeholders are off, becomes an empty Valnenex so
		// the record copy below always has a target.
		var poly = GetSchemaProperties<Valnenex>(settingList, includeNullValues) ?? new Valnenex();
		var audio = GetAudioSchemaProperties(settingList, includeNullValues);

		return new DeviceZooEntityUpdateData
		{
			EntityId = deviceInfo.DeviceId.ToLower(),
			Data = new Data
			{
				Com = new Com
				{
					Valnenex = poly with
					{
						Audio = audio!,
						Device = ValidateSchema(GetDeviceProperties(settingList, deviceInfo.ProductId, SchemaNotEmptyOrNull(poly)))
					}
				}
			}
		};
	}

	/// <summary>
	/// Wraps both application schemas for the uncached event; each may be null when the event has
	/// no values for it.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForApplicationSettings(string applicationDeviceId, AppSettingsUpdatedEvent uncachedApplicationSettings)
	{
		return new DeviceZooEntityUpdateData
		{
			EntityId = applicationDeviceId.ToLower(),
			Data = new Data
			{
				Com = new Com
				{
					Valnenex = new Valnenex
					{
						ApplicationManagementSchema = GetApplicationSchemaProperties<ApplicationManagementSchema>(uncachedApplicationSettings),
						ApplicationSettingsSchema = GetApplicationSchemaProperties<ApplicationSettingsSchema>(uncachedApplicationSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// Each of the three sections returns null when it has no data, so only populated sections
	/// appear in the message.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForApplicationSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
	{
		return new DeviceZooEntityUpdateData
		{
			EntityId = applicationDeviceId.ToLower(),
			Data = new Data
			{
				Com = new Com
				{
					Valnenex = new Valnenex
					{
						Audio = GetApplicationAudioProperties(cachedApplicationSettings),
						SoftwareUpdate = GetApplicationSoftwareUpdateProperties(cachedApplicationSettings),
						ManagementSchema = GetApplicationManagementProperties(cachedApplicationSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// The postpone property is always present here, even when its value could not be parsed.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForDeviceSoftwareSettings(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
		return new DeviceZooEntityUpdateData
		{
			EntityId = deviceSoftwareSettings.DeviceId.ToLower(),
			Data = new Data
			{
				Com = new Com
				{
					Valnenex = new Valnenex
					{
						SoftwareUpdate = GetSoftwareProperties(deviceSoftwareSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// The entity ID is lowercased, like every other entity built here.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		return new DeviceZooEntityUpdateData
		{
			EntityId = mtrDeviceId.ToLower(),
			Data = new Data
			{
				Com = new Com
				{
					Valnenex = new Valnenex
					{
						Mtr = GetMtrSchema(mtrSettingsRead, includeNullValues)
					}
				}
			}
		};
	}

	/// <summary>
	/// Example: i = 7 gives "07:00:00", i = 15 gives "15:00:00"; the zero pad keeps every entry
	/// eight characters long.
	/// </summary>
	private static string[] GetStartEndTimeConstraints()
	{
		List<string> timeConstraints = [];

		for (int i = 0; i < 24; i++)
		{
			timeConstraints.Add(i < 10 ? $"0{i}:00:00" : $"{i}:00:00");
		}

		return timeConstraints.ToArray();
	}

	/// <summary>
	/// An empty report has no settings for any schema, including Valnenex. For other schemas, at
	/// least one reported name must appear in AvailableSettings for that type.
	/// </summary>
	private static bool SchemaHasSettings<T>(DeviceSettingsRead settingList)
	{
		if (!settingList.Settings.Any())
			return false;

		//Poly settings has special case because it can contain all custom settings we don't know about in advance
		var isPolySchema = typeof(T) == typeof(Valnenex);
		if (isPolySchema)
			return true;

		return AvailableSettings.TryGetValue(typeof(T), out var schemaSettings)
			&& settingList.Settings.Where(s => schemaSettings.Contains(s.Name)).Any();
	}

	/// <summary>
	/// Recursively gathers SettingNameAttribute names. Only properties whose type lives in the
	/// given namespace are followed. Types with more than one property are treated as containers
	/// and descended into; others are leaves that contribute their own attribute name when it is
	/// non-blank.
	/// </summary>
	private static IEnumerable<string> SettingsFromProperties(PropertyInfo[] properties, string targetNamespace)
	{
		var settingNames = new List<string>();

		foreach (var p in properties.Where(prop => prop.PropertyType.Namespace == targetNamespace))
		{
			var name = p.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() as SettingNameAttribute;
			string settingName = name?.Name ?? string.Empty;

			if (p.PropertyType.GetProperties().Length > 1)
			{
				settingNames.AddRange(SettingsFromProperties(p.PropertyType.GetProperties(), targetNamespace));
			}
			else if (!string.IsNullOrWhiteSpace(settingName))
			{
				settingNames.Add(settingName);
			}
		}

		return settingNames;
	}

	private static IEnumerable<string> SupportedSchemaSettings<T>()
	{
		var t = typeof(T);
		return SettingsFromProperties(t.GetProperties(), t.Namespace);
	}

	/// <summary>
	/// A schema counts as non-empty when any property typed from BaseStringProperty's namespace
	/// holds a non-null value. Null placeholders are non-null, so a schema filled only with
	/// placeholders still passes.
	/// </summary>
	private static bool SchemaNotEmptyOrNull<T>(T schema)
	{
		if (schema is not null)
		{
			var stringProperties = schema.GetType().GetProperties().Where(prop => prop.PropertyType.Namespace == typeof(BaseStringProperty).Namespace);
			var propertyValues = stringProperties.Select(prop => prop.GetValue(schema));
			var nonEmptyProperties = propertyValues.Where(value => value != null);

			return nonEmptyProperties.Any();
		}

		return false;
	}

	//Skip nested complex types if none of its members contain a value
	private static T ValidateSchema<T>(T schema) where T : class, new()
	{
		if (!SchemaNotEmptyOrNull(schema))
			return null;

		return schema;
	}

	/// <summary>
	/// Builds the device identity section from the report plus the product ID. Returns null for an
	/// empty report or on any exception. It also returns null when only serial or PID would be
	/// present and allowPidOnly is false.
	/// </summary>
	private DeviceSchema? GetDeviceProperties(DeviceSettingsRead settingList, string lensProductId, bool allowPidOnly)
	{
		if (!settingList.Settings.Any())
			return null;

		try
		{
			// Normalises the product ID before parsing as hex. For example "0x0A2B-unencrypted"
			// becomes "0A2B", which parses to 2603.
			lensProductId = lensProductId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? lensProductId[2..] : lensProductId;
			lensProductId = lensProductId.EndsWith("-unencrypted", StringComparison.OrdinalIgnoreCase) ?
				lensProductId[..^"-unencrypted".Length] :
				lensProductId;

			if (!int.TryParse(lensProductId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int parsedProductId))
			{
				logger.LogWarning("Inconvertible PID {LensProductId}, will not set device property com.poly.device.pid in Zoo Entity", lensProductId);
				// The -1 sentinel, like a parsed 0, fails the > 0 check below, so no PID property
				// is emitted.
				parsedProductId = -1;
			}

			var device = new DeviceSchema();

			var softwareVersion = GetValueBasedOnType<string>(
				settingList.Settings
					.FirstOrDefault(s => s.Name == "Device Info Version SW"));

			bool hasSoftwareVersion = !string.IsNullOrWhiteSpace(softwareVersion);
			if (hasSoftwareVersion)
			{
				device.SoftwareVersion = new BaseStringProperty
				{
					Data = new PropertyData<string>
					{
						Value = softwareVersion,
						Mutable = false,
						Readable = true
					}
				};
			}

            // The serial number is sent lowercased and read-only, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(settingList.SerialNumber))
			{
				device.SerialNumber = new BaseStringProperty
				{
					Data = new PropertyData<string>
					{
						Value = settingList.SerialNumber.ToLower(),
						Mutable = false,
						Readable = true
					}
				};
			}

			if (parsedProductId > 0)
			{
				device.Pid = new BaseIntProperty
				{
					Data = new PropertyData<int?>
					{
						Value = parsedProductId,
						Readable = true,
						Mutable = false
					}
				};
			}

			// The trait's setting name is read from the attribute on the schema property, so
			// renaming the attribute changes which reported setting triggers this trait.
			var supportsCameraSnapshotName = typeof(DeviceTraitsSchema).GetProperty(nameof(DeviceTraitsSchema.SupportsCameraSnapshot))?
				.GetCustomAttribute<SettingNameAttribute>()?.Name;
			if (!string.IsNullOrEmpty(supportsCameraSnapshotName) &&
				settingList.Settings.Any(s => s.Name == supportsCameraSnapshotName))
			{
				device = device with
				{
					Traits = new DeviceTraitsSchema
					{
						SupportsCameraSnapshot = new BaseBoolProperty
						{
							Data = new PropertyData<bool?>
							{
								Value = isRoom ? true : null,
								Mutable = false,
								Readable = isRoom
							}
						}
					}
				};
			}

			var earCushionSetting = settingList.Settings
				.FirstOrDefault(s => s.Name == EarCushionTypeSettingName);

			if (earCushionSetting != null)
			{
				// The raw cushion value goes through the usual translation and lowercasing first.
				// Unrecognised cushion types map to null and add no trait.
				var earCushionMode = GetValueBasedOnType<string>(earCushionSetting)!.ToEarCushionType() switch
				{
					EarCushionType.OnEar => EarCupModeOnEar,
					EarCushionType.OverEar => EarCupModeOverEar,
					_ => null
				};

				if (earCushionMode != null)
				{
					device = device with
					{
						Traits = (device.Traits ?? new DeviceTraitsSchema()) with
						{
							EarCupMode = new BaseStringProperty
							{
								Data = new PropertyData<string>
								{
									Value = earCushionMode,
									Mutable = false,
									Readable = true,
									Constraints = new ConstraintsData
									{
										Options = EarCupModeConstraintOptions
									}
								}
							}
						}
					};
				}
			}

            // Traits alone are enough to return the section; serial and PID alone need
            // allowPidOnly.
            return hasSoftwareVersion || allowPidOnly || device.Traits != null ? device : null;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error in Zoo Entity Device properties");
		}

		return null;
	}

	/// <summary>
	/// Looks up the first setting with the exact name and wraps its converted data in a new T.
	/// Returns null when the setting is missing, has no metadata, fails conversion, or converts to
	/// a null value. Data is assigned by reflection, so T needs a property named Data that accepts
	/// PropertyData&lt;R&gt;.
	/// </summary>
	private T? GetProperty<T, R>(IImmutableList<Setting> settingList, string propertyName)
		where T : class, new()
	{
		var property = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
		if (property is null)
			return null;

		var propertyData = GetPropertyData<R>(property);
		if (propertyData is null || propertyData.Value is null)
			return null;

		var dataProperty = new T();

		var dataPropertyInfo = typeof(T).GetProperty("Data");
		if (dataPropertyInfo is not null)
		{
			dataPropertyInfo.SetValue(dataProperty, new PropertyData<R>
			{
				Value = propertyData.Value,
				Constraints = propertyData.Constraints,
				Mutable = propertyData.Mutable,
				Readable = propertyData.Readable,
			});
		}

		return dataProperty;
	}

	/// <summary>
	/// Unlike GetProperty, this reads the setting's AutoMode flag rather than its value. It is
	/// returned whenever the setting exists, even when AutoMode is null.
	/// </summary>
	private static LinkedAutoModeProperty? GetLinkedAutoModeProperty(IImmutableList<Setting> settingList, string propertyName)
	{
		var property = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
		if (property is null)
			return null;

		var dataProperty = new LinkedAutoModeProperty();
		dataProperty.Data = new PropertyData<bool?>
		{
			Mutable = !property.Meta.ReadOnly,
			Readable = true,
			Constraints = new()
			{
				Options = ["true", "false"],
			},
			Value = property.AutoMode
		};

		return dataProperty;
	}

	/// <summary>
	/// Placeholder used when includeNullValues is set. String and bool reuse the shared static
	/// instances, while int, linked-auto and data properties get a fresh object each call. Any
	/// other property type, nested schemas included, yields null.
	/// </summary>
	private static object? NullPropertyValue(PropertyInfo property)
	{
		return property.PropertyType switch
		{
			Type t when t == typeof(BaseStringProperty) => stringNullValue,
			Type t when t == typeof(BaseBoolProperty) => boolNullValue,
			Type t when t == typeof(BaseIntProperty) => new BaseIntProperty
			{
				Data = new PropertyData<int?>
				{
					Value = default,
					Mutable = false,
					Readable = false,
				}
			},
			Type t when t == typeof(LinkedAutoModeProperty) => new LinkedAutoModeProperty
			{
				Data = new PropertyData<bool?>
				{
					Value = default,
					Mutable = false,
					Readable = false,
				}
			},
			Type t when t == typeof(BaseDataProperty) => new BaseDataProperty
			{
				Data = new PropertyData
				{
					Value = null,
					Mutable = false,
					Readable = false,
				}
			},
			_ => null,
		};
	}

	/// <summary>
	/// Dispatches on the CLR property type; BaseDataProperty and every other type return null here,
	/// so such properties can only be filled with placeholders.
	/// </summary>
	private object? GetPropertyValueFromSettingsList(IImmutableList<Setting> settingList, PropertyInfo property, string propertyName)
	{
		return property.PropertyType switch
		{
			Type t when t == typeof(BaseStringProperty) => GetProperty<BaseStringProperty, string>(settingList, propertyName),
			Type t when t == typeof(BaseBoolProperty) => GetProperty<BaseBoolProperty, bool?>(settingList, propertyName),
			Type t when t == typeof(BaseIntProperty) => GetProperty<BaseIntProperty, int?>(settingList, propertyName),
			Type t when t == typeof(LinkedAutoModeProperty) => GetLinkedAutoModeProperty(settingList, propertyName),
			_ => null,
		};
	}

	/// <summary>
	/// Readable is always true for a real setting, and mutability is the inverse of the metadata
	/// read-only flag. Conversion errors are logged and turn into null.
	/// </summary>
	private PropertyData<T>? GetPropertyData<T>(Setting setting)
	{
		if (setting == null || setting.Meta == null)
			return null;

		try
		{
			return new PropertyData<T>
			{
				Mutable = !setting.Meta.ReadOnly,
				Readable = true,
				Constraints = GetOptionsFromMetaData(setting),
				Value = GetValueBasedOnType<T>(setting)
			};
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
			return null;
		}
	}

	/// <summary>
	/// For int settings the options are [min, max, step] as strings. For example min 0, max 10,
	/// step 1 gives ["0","10","1"]. Other types use PossibleValues. Null or empty entries are
	/// removed, and an empty result yields null constraints.
	/// </summary>
	private ConstraintsData GetOptionsFromMetaData(Setting setting)
	{
		if (setting?.Meta == null)
		{
			return null!;
		}

		var optionsList = new List<string>();

		if (setting.Meta.Type == "int")
		{
			optionsList.Add(setting.Meta.MinRange?.ToString());
			optionsList.Add(setting.Meta.MaxRange?.ToString());
			optionsList.Add(setting.Meta.RangeStep?.ToString());
		}
		else
		{
			optionsList.AddRange(setting.Meta.PossibleValues ?? []);
		}

		optionsList.RemoveAll(string.IsNullOrEmpty);
		if (!optionsList.Any())
		{
			return null!;
		}

		var translatedOptions = new List<string>();

		//If DeviceSettingsList contains CamelCase, figure out inverted key and send this back as options on Lens
		if (DeviceSettingsList != null && DeviceSettingsList.ContainsKey(setting.Name))
		{
			var translationTable = DeviceSettingsList[setting.Name];
			if (translationTable != null)
			{
				foreach (var option in optionsList)
				{
					var keyPair = translationTable.FirstOrDefault(value => value.Value.ToLower() == option?.ToLower());
					if (!string.IsNullOrEmpty(keyPair.Key))
					{
						translatedOptions.Add(keyPair.Key);
					}
				}
			}
		}
		else
		{
			optionsList = optionsList.Select(value => value?.ToLower()).ToList();
		}

		if (translatedOptions.Any())
		{
			optionsList = translatedOptions;
		}

		return new ConstraintsData
		{
			Options = [.. optionsList]
		};
	}

	private T? GetValueBasedOnType<T>(Setting setting)
	{
		if (setting?.Meta == null)
		{
			return default;
		}

		try
		{
			// The value is taken from the typed field named by the metadata type and rendered as
			// text. An "unknown" type yields an empty string, and any other type falls back to the
			// untyped Value.
			dynamic? value = setting.Meta.Type switch
			{
				"string" => setting.ValueString,
				"bool" => setting.ValueBool?.ToString(),
				"int" => setting.ValueInt?.ToString(),
				"enum" => setting.ValueEnum?.ToString(),
				"unknown" => string.Empty,
				_ => setting?.Value,
			};

			// Table lookup maps the device value back to its key, ignoring case. A value with no
			// match keeps its original text and case, while settings without a table are
			// lowercased instead.
			if (setting != null && (DeviceSettingsList != null && DeviceSettingsList.ContainsKey(setting.Name)))
			{
				var translationTable = DeviceSettingsList[setting.Name];
				if (translationTable != null)
				{
					var keyPair = translationTable.FirstOrDefault(trans => trans.Value.ToLower() == value?.ToString()?.ToLower());
					if (!string.IsNullOrEmpty(keyPair.Key))
					{
						value = keyPair.Key;
					}
				}
			}
			else
			{
				value = value?.ToString()?.ToLower();
			}

			// Converts the text to T's underlying type, for example "5" to 5 for int? or "true" to
			// true for bool?. A value that cannot be converted, such as an empty string for int,
			// throws and is logged, and default is returned.
			return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
			return default;
		}
	}

	/// <summary>
	/// Replaces each compound setting with one setting per part, using the metadata entry at the
	/// same index. Compounds whose part count differs from the metadata count are kept unchanged.
	/// Parts with null metadata or a null Value are dropped.
	/// </summary>
	private IImmutableList<Setting> ExpandCompoundSettings(DeviceSettingsRead settingList)
	{
		IImmutableList<Setting> expandedSettingList = ImmutableList<Setting>.Empty;
		foreach (var setting in settingList.Settings)
		{
			if (setting.ValueCompound is not null && setting.ValueCompound.Count > 0 && setting.Meta.Compound is not null && setting.Meta.Compound.Length == setting.ValueCompound.Count)
			{
				foreach (var compoundValue in setting.ValueCompound)
				{
					var compoundMeta = setting.Meta.Compound[setting.ValueCompound.IndexOf(compoundValue)];

					if (compoundMeta is not null && compoundValue.Value is not null)
					{
						expandedSettingList = expandedSettingList.Add(SettingFromBusListSettingCompound(compoundValue, compoundMeta));
					}
				}

				continue;
			}

			expandedSettingList = expandedSettingList.Add(setting);
		}

		return expandedSettingList;
	}

	private Setting SettingFromBusListSettingCompound(BusListSettingsValueCompound compoundSetting, BusListSettingsMetadataCompound compoundMeta)
	{
		return new Setting
		{
			Meta = SettingsMetadataFromCompound(compoundMeta),
			Value = compoundSetting.Value,
			ValueInt = compoundSetting.ValueInt,
			ValueString = compoundSetting.ValueString,
			ValueBool = compoundSetting.ValueBool,
			ValueEnum = compoundSetting.ValueEnum,
			Name = compoundSetting.Name
		};
	}

	/// <summary>
	/// Readable/writable flags default to true when the compound metadata leaves them unset, and
	/// auto mode is never supported for compound parts.
	/// </summary>
	private BusListSettingsMetadata SettingsMetadataFromCompound(BusListSettingsMetadataCompound compoundMeta)
	{
		return new BusListSettingsMetadata
		{
			DefaultValue = compoundMeta.DefaultValue,
			DefaultIntValue = compoundMeta.DefaultIntValue,
			DefaultStringValue = compoundMeta.DefaultStringValue,
			DefaultBoolValue = compoundMeta.DefaultBoolValue,
			DefaultEnumValue = compoundMeta.DefaultEnumValue,
			DefaultStructArrayValue = compoundMeta.DefaultStructArrayValue,
			PossibleValues = compoundMeta.PossibleValues,
			MinRange = compoundMeta.MinRange,
			MaxRange = compoundMeta.MaxRange,
			RangeStep = compoundMeta.RangeStep,
			Type = compoundMeta.Type,
			Visible = compoundMeta.IsReadable ?? true,
			Enabled = compoundMeta.IsWritable ?? true,
			IsAutoSupported = false
		};
	}

	/// <summary>
	/// Returns null when none of the three policy entries has data, so an empty policy is left out
	/// of the message.
	/// </summary>
	private SoftwareUpdateSchema GetApplicationSoftwareUpdateProperties(ApplicationSettingsUpdated cachedApplicationSettings)
	{
		var softwareUpdate = new SoftwareUpdateSchema
		{
			Policy = new Policy
			{
				Auto = (Auto)GetApplicationSettingsData(nameof(Policy.Auto), cachedApplicationSettings),
				AllowUpdatePostponeTimes = (BaseIntProperty)GetApplicationSettingsData(nameof(Policy.AllowUpdatePostponeTimes), cachedApplicationSettings),
				DisableSoftwareUpdate = (BaseBoolProperty)GetApplicationSettingsData(nameof(Policy.DisableSoftwareUpdate), cachedApplicationSettings)
			}
		};

		return softwareUpdate.Policy.Auto != null ||
			softwareUpdate.Policy.AllowUpdatePostponeTimes != null ||
			softwareUpdate.Policy.DisableSoftwareUpdate != null ? softwareUpdate : null;
	}

	/// <summary>
	/// Fills only properties carrying a SettingNameAttribute. Returns null for an empty report or
	/// when no such property found a value, which makes the caller omit that member.
	/// </summary>
	private T? GetMtrSchemaMember<T>(MtrSettingsRead mtrSettingsRead) where T : class, new()
	{
		if (!mtrSettingsRead.Settings.Any())
			return null;

		var schema = new T();

		var properties = typeof(T).GetProperties();
		foreach (var schemaProperty in properties)
		{
			var name = schemaProperty.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() as SettingNameAttribute;
			if (name is not null)
				schemaProperty.SetValue(schema, GetPropertyValueFromSettingsList(mtrSettingsRead.Settings, schemaProperty, name.Name));
		}

		return SchemaNotEmptyOrNull(schema) ? schema : null;
	}

	/// <summary>
	/// Any exception while building the three members is logged and yields a null Mtr section.
	/// </summary>
	private MtrSchema? GetMtrSchema(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		if (!mtrSettingsRead.Settings.Any())
			return null;

		try
		{
			var mtrSchema = new MtrSchema
			{
				Mirivo = GetMtrSchemaMember<MirivoSchema>(mtrSettingsRead),
				AudioService = GetMtrAudioService(mtrSettingsRead, includeNullValues),
				CameraSnapshot = GetMtrCameraSnapshot(mtrSettingsRead, includeNullValues),
			};
			return mtrSchema;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while getting MTR settings for entity update");
			return null;
		}
	}

	private AudioServiceSchema? GetMtrAudioService(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		// Audio service data is read only in the MTR context; elsewhere the section is omitted, or
		// sent as placeholders when null values are requested.
		if (context != Context.Mtr)
		{
			if (!includeNullValues)
				return null;

			return new AudioServiceSchema
			{
				Enabled = boolNullValue,
				Version = stringNullValue,
			};
		}

		return GetMtrSchemaMember<AudioServiceSchema>(mtrSettingsRead);
	}

	private CameraSnapshotSchema? GetMtrCameraSnapshot(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		// Camera snapshot data is read only on room clients, with the same omit-or-placeholder
		// rule otherwise.
		if (!isRoom)
		{
			if (!includeNullValues)
				return null;

			return new CameraSnapshotSchema
			{
				CameraSnapshotEnabled = boolNullValue,
			};
		}

		return GetMtrSchemaMember<CameraSnapshotSchema>(mtrSettingsRead);
	}

	private AudioSchema GetApplicationAudioProperties(ApplicationSettingsUpdated cachedApplicationSettings)
	{
		var audio = new AudioSchema
        {
			ReportAcousticEvents = (BaseBoolProperty)GetApplicationSettingsData(nameof(AudioSchema.ReportAcousticEvents), cachedApplicationSettings)
        };

		// The audio section carries only the acoustic events flag and is dropped when that flag is
		// absent.
		return audio.ReportAcousticEvents == null  ? null : audio;
	}

    /// <summary>
    /// Builds one application setting property by name. A recognised name whose cached value is
    /// missing falls out of the switch, just like an unknown name, so it reaches the same warning
    /// and returns null.
    /// </summary>
    private object? GetApplicationSettingsData(string propertyName, ApplicationSettingsUpdated cachedApplicationSettings)
	{
		keyDatabase.Read("DeviceId");

		switch (propertyName)
		{
			case nameof(AudioSchema.ReportAcousticEvents):
				if (cachedApplicationSettings.ReportAcousticEvents is { } bValue)
				{
					return new BaseBoolProperty()
					{
						Data = new PropertyData<bool?>
						{
							Value = bValue,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData
							{
								Options = ReportBoolTypeEventsConstraintsOptions
							}
						}
					};
				}
				break;
			case nameof(Policy.Auto):
				// The whole auto-update block depends only on StartTime being set; EndTime and
				// CheckInterval are sent as-is, even when null.
				if (!String.IsNullOrEmpty(cachedApplicationSettings.StartTime))
				{
					return new Auto()
					{
						TimeFrame = new TimeFrame()
						{
							StartTime = new BaseDataProperty
							{
								Data = new PropertyData
								{
									Value = cachedApplicationSettings.StartTime,
									Mutable = true,
									Readable = true,
									Constraints = new ConstraintsData
									{
										Options = StartEndTimeConstraintOptions
									}
								}
							},
							EndTime = new BaseDataProperty
							{
								Data = new PropertyData
								{
									Value = cachedApplicationSettings.EndTime,
									Mutable = true,
									Readable = true,
									Constraints = new ConstraintsData
									{
										Options = StartEndTimeConstraintOptions
									}
								}
							}
						},
						CheckInterval = new BaseDataProperty
						{
							Data = new PropertyData
							{
								Value = cachedApplicationSettings.CheckInterval,
								Mutable = true,
								Readable = true,
								Constraints = new ConstraintsData
								{
									Options = CheckIntervalConstraintsOptions
								}
							}
						}
					};
				}
				break;
			case nameof(Policy.AllowUpdatePostponeTimes):
				if (cachedApplicationSettings.PostponeUpdateTimes != null)
				{
					return new BaseIntProperty()
					{
						Data = new PropertyData<int?>
						{
							Value = cachedApplicationSettings.PostponeUpdateTimes.Value,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData
							{
								Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions
							}
						}
					};
				}
				break;
			case nameof(Policy.DisableSoftwareUpdate):
				if (cachedApplicationSettings.DisableSoftwareUpdate is { } disableSoftwareUpdate)
				{
					return new BaseBoolProperty()
					{
						Data = new PropertyData<bool?>
						{
							Value = disableSoftwareUpdate,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData
							{
								Options = ReportBoolTypeEventsConstraintsOptions
							}
						}
					};
				}
				break;
		}

		logger.LogWarning("Application Setting {PropertyName} not recognized, returning null.", propertyName);
		return null;
	}

	/// <summary>
	/// An unparsable postpone count becomes a null value; the property and its constraints are
	/// still sent.
	/// </summary>
	private SoftwareUpdateSchema GetSoftwareProperties(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
		return new SoftwareUpdateSchema()
		{
			Policy = new Policy
			{
				AllowFirmwareUpdatePostponeTimes = new BaseIntProperty()
				{
					Data = new PropertyData<int?>
					{
						Value = int.TryParse(deviceSoftwareSettings.AllowUpdatePostponeTimes, out var postponeTimes) ? postponeTimes : (int?)null,
						Mutable = true,
						Readable = true,
						Constraints = new ConstraintsData
						{
							Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions
						}
					}
				}
			}
		};
	}

	/// <summary>
	/// Looks up the setting named by the property's SettingNameAttribute. Properties without the
	/// attribute, or whose setting is absent, get the placeholder when includeNullValues is set and
	/// null otherwise.
	/// </summary>
	private object? GetPropertyValue(PropertyInfo property, DeviceSettingsRead settingList, bool includeNullValues)
	{
		object nullValue = includeNullValues ? NullPropertyValue(property) : null;

		var name = property.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() as SettingNameAttribute;
		return name is not null
			? GetPropertyValueFromSettingsList(settingList.Settings, property, name.Name) ?? nullValue
			: nullValue;
	}

	/// <summary>
	/// Recursive schema builder. It returns null when the report has no settings for T and
	/// placeholders are off. It also returns null on any exception, which drops the whole subtree.
	/// </summary>
	private T? GetSchemaProperties<T>(DeviceSettingsRead settingList, bool includeNullValues) where T : class, new()
	{
		if (!(SchemaHasSettings<T>(settingList) || includeNullValues))
		{
			return null;
		}

		try
		{
			var schema = new T();

			var properties = typeof(T).GetProperties();
			foreach (var property in properties)
			{
				// Nested schemas are chosen by type name and built recursively; ValidateSchema
				// then turns empty ones into null. Other types, AudioSchema and DeviceSchema
				// included, go through GetPropertyValue, which yields null or a placeholder for
				// them.
				object? value = property!.PropertyType.Name switch
				{
					nameof(GeneralSchema) => ValidateSchema(GetSchemaProperties<GeneralSchema>(settingList, includeNullValues)),
					nameof(VideoSchema) => ValidateSchema(GetSchemaProperties<VideoSchema>(settingList, includeNullValues)),
					nameof(CustomSchema) => ValidateSchema(GetSchemaProperties<CustomSchema>(settingList, includeNullValues)),
					nameof(CallControlSchema) => ValidateSchema(GetSchemaProperties<CallControlSchema>(settingList, includeNullValues)),
					nameof(WirelessSchema) => ValidateSchema(GetSchemaProperties<WirelessSchema>(settingList, includeNullValues)),
					nameof(PolyPerimeter) => ValidateSchema(GetSchemaProperties<PolyPerimeter>(settingList, includeNullValues)),
					nameof(PresenterTracking) => ValidateSchema(GetSchemaProperties<PresenterTracking>(settingList, includeNullValues)),
					nameof(ManagementSchema) => ValidateSchema(GetSchemaProperties<ManagementSchema>(settingList, includeNullValues)),
					nameof(DisplaySchema) => ValidateSchema(GetSchemaProperties<DisplaySchema>(settingList, includeNullValues)),
					_ => GetPropertyValue(property, settingList, includeNullValues),
				};

				// A nested schema rejected by ValidateSchema also ends up null here, since
				// NullPropertyValue has no placeholder for schema types.
				property.SetValue(schema, value ?? (includeNullValues ? NullPropertyValue(property) : null));
			}

			return schema;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error while getting schema properties for type {Type}", typeof(T).Name);
			return null;
		}
	}
}
