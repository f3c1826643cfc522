using LensControlService.DeviceLibraries;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Central registry for managing setting configurations for a specific device.
/// Handles the registration and retrieval of setting configs based on device ID.
/// </summary>
internal class SettingConfigRegistry : ISettingConfigRegistry
{
    /// <summary>
    /// One config per setting name, using the default case-sensitive string comparer. The registry
    /// disposes every config held here until TransferOwnership hands them over.
    /// </summary>
    private readonly Dictionary<string, SettingConfigBase> settingConfigs;

    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<SettingConfigRegistry> logger;
    private readonly ILogger<ParentSettingConfig> parentSettingLogger;
    private readonly ILogger<ChildSettingConfig> childSettingLogger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingConfigRegistry"/> class.
    /// </summary>
    /// <param name="deviceOperations">Device operations interface for device commands.</param>
    /// <param name="loggerFactory">Logger factory for logging.</param>
    public SettingConfigRegistry(
        IDeviceOperations deviceOperations,
        ILoggerFactory loggerFactory)
    {
        this.settingConfigs = new Dictionary<string, SettingConfigBase>();
        this.deviceOperations = deviceOperations;
        this.logger = loggerFactory.CreateLogger<SettingConfigRegistry>();
        this.parentSettingLogger = loggerFactory.CreateLogger<ParentSettingConfig>();
        this.childSettingLogger = loggerFactory.CreateLogger<ChildSettingConfig>();
    }

    /// <summary>
    /// Registers a parent setting with its child settings.
    /// Parent changes propagate updates to its children.
    /// </summary>
    /// <param name="parentName">The name of the parent setting.</param>
    /// <param name="childSettings">The names of the child settings.</param>
    /// <param name="visibilityPredicate">Optional delegate controlling setting's visibility.</param>
    /// <param name="enablementPredicate">Optional delegate controlling setting's enablement.</param>
    public void RegisterParentSetting(
        string parentName,
        string[] childSettings,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null)
    {
        // The spread copies the caller's array, so later edits to that array do not reach the
        // config.
        ParentSettingConfig config = new ParentSettingConfig(
            parentName,
            this.deviceOperations,
            [.. childSettings],
            this.parentSettingLogger,
            visibilityPredicate,
            enablementPredicate);

        // If the name is already taken, Register logs the clash, disposes this new config and
        // keeps the existing entry. Unlike RegisterRelationship, nothing is merged and nothing is
        // thrown.
        this.Register(parentName, config);
    }

    /// <summary>
    /// Registers a child setting with its parent reference.
    /// Child changes request updated state from the parent.
    /// </summary>
    /// <param name="parentSetting">The parent setting providing data processing.</param>
    /// <param name="childSetting">The child setting requesting data from the parent.</param>
    /// <param name="visibilityPredicate">Optional delegate controlling setting's visibility.</param>
    /// <param name="enablementPredicate">Optional delegate controlling setting's enablement.</param>
    public void RegisterChildSetting(
        string parentSetting,
        string childSetting,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null)
    {
        // An existing child or parent entry gains another parent instead of being replaced. Any
        // other config type is only logged, and this method never throws.
        if (this.settingConfigs.TryGetValue(childSetting, out SettingConfigBase? existingConfig))
        {
            if (existingConfig is ChildSettingConfig childConfig)
            {
                childConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            if (existingConfig is ParentSettingConfig parentConfig)
            {
                parentConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
                return;
            }

            this.logger.LogError(
                "Attempted to register child setting for '{SettingName}', but it is already registered as an incompatible type.",
                childSetting);
            return;
        }

        // Only the child is created here. No parent entry is created, and no parent learns of this
        // child.
        ChildSettingConfig config = new ChildSettingConfig(
            parentSetting,
            childSetting,
            this.deviceOperations,
            this.childSettingLogger,
            visibilityPredicate,
            enablementPredicate);

        this.Register(childSetting, config);
    }

    /// <summary>
    /// Registers a setting as both a child (of the parent) and a parent (of the child).
    /// A parent may have multiple children and may itself be a child of another setting.
    /// </summary>
    /// <param name="parentSetting">The setting that propagates its state down to the child.</param>
    /// <param name="childSetting">The setting that requests updated state from the parent.</param>
    /// <param name="visibilityPredicate">Optional delegate controlling setting's visibility.</param>
    /// <param name="enablementPredicate">Optional delegate controlling setting's enablement.</param>
    public void RegisterRelationship(
        string parentSetting,
        string childSetting,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null)
    {
        // The parent is resolved first, so a name held by an incompatible type throws before the
        // child side is touched. A newly created parent gets no predicates of its own; they reach
        // it only through AddChild.
        ParentSettingConfig parent = this.GetOrCreateParent(parentSetting, visibilityPredicate, enablementPredicate);
        parent.AddChild(childSetting, visibilityPredicate, enablementPredicate);

        // The parent already lists the child at this point, so an exception here leaves that link
        // in place.
        this.RegisterChildForParent(parentSetting, childSetting, visibilityPredicate, enablementPredicate);
    }

    /// <summary>
    /// Registers a parent setting with multiple children in a single call.
    /// </summary>
    /// <param name="parentSetting">The setting that propagates its state down to its children.</param>
    /// <param name="childSettings">The settings that request updated state from the parent.</param>
    /// <param name="visibilityPredicate">Optional delegate controlling setting's visibility.</param>
    /// <param name="enablementPredicate">Optional delegate controlling setting's enablement.</param>
    public void RegisterRelationship(
        string parentSetting,
        IEnumerable<string> childSettings,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null)
    {
        // The sequence is enumerated once. If it is empty, the parent is still registered with no
        // children, so it exists for later lookups.
        bool any = false;
        foreach (string childSetting in childSettings)
        {
            any = true;
            this.RegisterRelationship(parentSetting, childSetting, visibilityPredicate, enablementPredicate);
        }

        if (!any)
        {
            this.GetOrCreateParent(parentSetting, visibilityPredicate, enablementPredicate);
        }
    }

    /// <summary>
    /// Uses Add directly rather than Register. A name held by any type other than
    /// ParentSettingConfig throws InvalidOperationException.
    /// </summary>
    private ParentSettingConfig GetOrCreateParent(
        string parentSetting,
        Func<string, bool>? visibilityPredicate,
        Func<string, bool>? enablementPredicate)
    {
        if (!this.settingConfigs.TryGetValue(parentSetting, out SettingConfigBase? existingConfig))
        {
            ParentSettingConfig newParent = new ParentSettingConfig(
                parentSetting,
                this.deviceOperations,
                this.parentSettingLogger);

            this.settingConfigs.Add(parentSetting, newParent);
            return newParent;
        }

        if (existingConfig is not ParentSettingConfig parent)
        {
            this.logger.LogError(
                "Attempted to register relationship for parent '{SettingName}', but it is already registered as an incompatible type.",
                parentSetting);
            throw new InvalidOperationException(
                $"Setting '{parentSetting}' is already registered as '{existingConfig.GetType().Name}' and cannot also be used as a parent.");
        }

        return parent;
    }

    /// <summary>
    /// The ParentSettingConfig branch lets one setting be both a child and a parent, as in a chain
    /// A→B→C. Any other existing type throws.
    /// </summary>
    private void RegisterChildForParent(
        string parentSetting,
        string childSetting,
        Func<string, bool>? visibilityPredicate,
        Func<string, bool>? enablementPredicate)
    {
        if (!this.settingConfigs.TryGetValue(childSetting, out SettingConfigBase? existingConfig))
        {
            ChildSettingConfig newChild = new ChildSettingConfig(
                parentSetting,
                childSetting,
                this.deviceOperations,
                this.childSettingLogger,
                visibilityPredicate,
                enablementPredicate);

            this.settingConfigs.Add(childSetting, newChild);
            return;
        }

        if (existingConfig is ChildSettingConfig childConfig)
        {
            childConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
            return;
        }

        if (existingConfig is ParentSettingConfig parentConfig)
        {
            parentConfig.AddParent(parentSetting, visibilityPredicate, enablementPredicate);
            return;
        }

        this.logger.LogError(
            "Attempted to register relationship for child '{SettingName}', but it is already registered as an incompatible type.",
            childSetting);
        throw new InvalidOperationException(
            $"Setting '{childSetting}' is already registered as '{existingConfig.GetType().Name}' and cannot also be used as a child.");
    }

    /// <summary>
    /// Retrieves all registered setting configurations.
    /// </summary>
    /// <returns> An enumerable collection of all setting names and their corresponding ChildSettingConfig. </returns>
    public IEnumerable<(string SettingName, SettingConfigBase Config)> GetAllConfigs()
    {
        // This is a lazy projection over the live dictionary. Registering while it is enumerated
        // throws InvalidOperationException, and it yields nothing after TransferOwnership or
        // Dispose.
        return this.settingConfigs.Select(kvp => (kvp.Key, kvp.Value));
    }

    /// <summary>
    /// Hands over current registered configs to caller and clears the internal collection.
    /// After this call the registry no longer owns the configs, so disposal of them becomes the caller's responsibility.
    /// </summary>
    /// <returns>A snapshot of all registered setting configurations that are no longer owned by the registry.</returns>
    public IReadOnlyList<(string SettingName, SettingConfigBase Config)> TransferOwnership()
    {
        // The list is built before Clear, so the snapshot survives it. The registry's later
        // Dispose no longer reaches these configs.
        List<(string SettingName, SettingConfigBase Config)> snapshot = [.. this.settingConfigs.Select(kvp => (kvp.Key, kvp.Value))];
        this.settingConfigs.Clear();
        return snapshot;
    }

    private void Register(
        string settingName,
        SettingConfigBase config)
    {
        if (this.settingConfigs.ContainsKey(settingName))
        {
            this.logger.LogError(
                "Attempted to register setting config for '{SettingName}', but it is already registered.",
                settingName);
            // The rejected config is never stored, so it is disposed here. The first registration
            // for a name wins.
            config.Dispose();
            return;
        }

        this.settingConfigs.Add(settingName, config);
    }

    /// <summary>
    /// Disposes all registered setting configurations.
    /// </summary>
    public void Dispose()
    {
        // Disposing and then clearing makes a second Dispose call do nothing.
        foreach (var config in this.settingConfigs.Values)
        {
            config.Dispose();
        }

        this.settingConfigs.Clear();
    }
}
