using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Represents a setting that controls the enablement and visibility of other settings.
    /// There are two kinds of parent relation:
    /// <list type="bullet">
    ///   <item>A <b>child-parent</b>: this setting drives the enablement and visibility of its children.
    ///         Register these with the (<c>settingName</c>, <c>deviceOperations</c>, <c>childSettingNames</c>, ...)
    ///         constructor or with <see cref="AddChild"/>.</item>
    ///   <item>An <b>own-parent</b> (<see cref="AddParent"/>): an unrelated setting whose value drives this
    ///         setting's enablement and visibility. It is evaluated in <see cref="UpdateSettingList"/> from the
    ///         settings list and in <see cref="GetAsync"/> by reading the parent from the device.</item>
    /// </list>
    /// </summary>
    internal class ParentSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        private readonly ILogger<ParentSettingConfig> logger;
        private readonly Func<string, bool> visibilityPredicate;
        private readonly Func<string, bool> enablementPredicate;
        private object previousValue;
        private bool? previousEnablement;

        /// <summary>
        /// Children driven by this parent, with optional per-child predicates.
        /// </summary>
        private readonly Dictionary<string, (Func<string, bool> visibilityPredicate, Func<string, bool> enablementPredicate)> children;

        /// <summary>
        /// Parents that are not children of this setting but that drive its enablement and visibility.
        /// Each carries optional predicates decided when the dependency is wired up.
        /// </summary>
        private readonly List<(string parentSettingName, Func<string, bool> visibilityPredicate, Func<string, bool> enablementPredicate)> ownParents = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="ParentSettingConfig"/> class with child dependencies.
        /// </summary>
        /// <param name="settingName">The name of the parent setting.</param>
        /// <param name="deviceOperations">The device operations instance.</param>
        /// <param name="childSettingNames">The list of child enablement setting data.</param>
        /// <param name="logger">The logger instance.</param>
        /// <param name="visibilityPredicate">Predicate to evaluate parent value for child visibility.</param>
        /// <param name="enablementPredicate">Predicate to evaluate parent value for child enablement.</param>
        public ParentSettingConfig(string settingName, IDeviceOperations deviceOperations, List<string> childSettingNames,
            ILogger<ParentSettingConfig> logger, Func<string, bool> visibilityPredicate = null,
            Func<string, bool> enablementPredicate = null)
            : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            // Children from this constructor carry no per-child predicates, so the config-level
            // predicates apply to them.
            children = childSettingNames.ToDictionary(n => n, _ => (visibilityPredicate: (Func<string, bool>)null, enablementPredicate: (Func<string, bool>)null));
            this.logger = logger;
            this.visibilityPredicate = visibilityPredicate;
            this.enablementPredicate = enablementPredicate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParentSettingConfig"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="deviceOperations">The device operations instance.</param>
        /// <param name="logger">The logger instance.</param>
        public ParentSettingConfig(string settingName, IDeviceOperations deviceOperations, ILogger<ParentSettingConfig> logger)
            : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            children = new Dictionary<string, (Func<string, bool> visibilityPredicate, Func<string, bool> enablementPredicate)>();
            this.logger = logger;
        }

        /// <summary>
        /// Registers a setting that is not a child of this setting, but whose value drives this setting's
        /// enablement and visibility. The optional predicates decide, for each parent value, whether this
        /// setting is still hidden/disabled on top of any child-parent rules.
        /// </summary>
        /// <param name="parentSettingName">The name of the parent setting supplying the value.</param>
        /// <param name="visibilityPred">Returns whether this setting is visible for a given parent value.</param>
        /// <param name="enablementPred">Returns whether this setting is enabled for a given parent value.</param>
        public void AddParent(string parentSettingName, Func<string, bool> visibilityPred,
            Func<string, bool> enablementPred)
        {
            ownParents.Add((parentSettingName, visibilityPred, enablementPred));
        }

        /// <summary>
        /// Adds a child setting name to the parent's child list.
        /// </summary>
        /// <param name="childName">The child setting name.</param>
        public void AddChild(string childName, Func<string, bool> visibilityPredicate = null,
            Func<string, bool> enablementPredicate = null)
        {
            // Adding an existing child again replaces its predicates.
            children[childName] = (visibilityPredicate, enablementPredicate);
        }
        /// <summary>
        /// Called when a setting changes. This override reclaculates the enablement of child Settings.
        /// </summary>
        /// <param name="changedSetting">The changed setting.</param>
        /// <param name="device">The attached device.</param>
        /// <returns>The updated setting.</returns>
        public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        {
            var changedValue = changedSetting.Value?.ToString();
            var changed = true;

            if (previousValue != null && changedValue != null)
            {
                // When both values parse as booleans they compare as booleans, so "True" and
                // "true" count as unchanged. Otherwise they compare as strings. The first call, or
                // a null value on either side, always counts as a change.
                changed = bool.TryParse(changedValue, out var newBool) && bool.TryParse(previousValue?.ToString(), out var prevBool) ? newBool != prevBool : changedValue != previousValue?.ToString();
            }

            if (previousEnablement != null)
            {
                // An unchanged value still counts as a change when the parent's own Enabled flag
                // flipped, because children's enablement also follows it.
                changed = !changed ? changedSetting.Meta.Enabled != previousEnablement.GetValueOrDefault() : true;
            }

            if (!changed)
            {
                return changedSetting;
            }

            // Stored state moves only after a real change. Repeated notifications with the same
            // value and enablement therefore do not re-publish the children.
            previousValue = changedValue;
            previousEnablement = changedSetting.Meta.Enabled;

            // Update the enablement setting data for dependents
            foreach (var (childName, (childVisibility, childEnablement)) in children)
            {
                var childSetting = (Setting)null;
                try
                {
                    // Children the device does not support are logged and skipped. Any other
                    // exception propagates.
                    childSetting = await device.GetSettingAsync(childName, CancellationToken.None);
                }
                catch (SettingNotSupportedException ex)
                {
                    logger.LogDebug(ex, "Setting '{ChildName}' not supported by this device, skipping.", childName);
                }
                if (childSetting is not null)
                {
                    UpdateChildEnablementAndVisibility(childSetting, changedSetting, childVisibility, childEnablement);
                    // Every child found is re-published, even when no predicate altered it.
                    InvokeSettingChanged(childSetting);
                }
            }

            return changedSetting;
        }

        /// <summary>
        /// Retrieves the current value of the setting. Without own-parents the base behavior is used; otherwise
        /// the setting is read from the device and its enablement and visibility are derived from the values of
        /// its own-parents.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device.</param>
        /// <param name="device">The attached device.</param>
        /// <returns>The setting with its current value.</returns>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            if (ownParents.Count == 0)
            {
                return await base.GetAsync(deviceId, device);
            }

            // A parent that cannot be read is skipped; the device default is only returned when none of the
            // parents can be read at all.
            var appliedSettingValue = false;
            var appliedVisibility = false;
            var parentAppliedValue = false;

            Setting setting;
            try
            {
                // If this setting cannot be read at all, a hidden, disabled placeholder holding
                // only the name is returned instead of throwing.
                setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read setting '{SettingName}' while evaluating parent-driven visibility and enablement, hiding it.", SettingName);
                return new Setting
                {
                    Name = SettingName,
                    Meta = new BusListSettingsMetadata
                    {
                        Visible = false,
                        Enabled = false,
                    },
                };
            }

            // Parents missing from the device's metadata are skipped without a read.
            var settingsList = await device.GetSettingsMetadataAsync(CancellationToken.None);

            foreach (var (name, visibilityPred, enablementPred) in ownParents)
            {
                // Each effect is applied once, by the first parent that fails its predicate. The
                // loop stops once both the enablement and the visibility effect have been applied.
                if (appliedSettingValue && appliedVisibility)
                {
                    break;
                }

                if (!settingsList.Any(s => s.Name == name))
                {
                    continue;
                }

                Setting parentSetting;

                try
                {
                    parentSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None);
                    // This is set by any successful read, even if the value turns out null. The
                    // fallback below therefore runs only when no parent could be read.
                    parentAppliedValue = true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not read parent setting '{ParentSettingName}' for '{SettingName}', skipping this parent.",
                    name, SettingName);
                    continue;
                }

                var parentValue = parentSetting?.Value?.ToString();

                if (parentValue is null)
                {
                    continue;
                }

                // Parent rules only disable or hide. A parent that passes never re-enables what
                // the device reports as disabled. Union keeps each status once.
                if (!appliedSettingValue && enablementPred is not null && !enablementPred(parentValue))
                {
                    setting.Meta.Enabled = false;
                    setting.Meta.Statuses = setting.Meta.Statuses.Union(
                    new[] { SettingStatus.DisabledByParent });
                    appliedSettingValue = true;
                }

                if (!appliedVisibility && visibilityPred is not null && !visibilityPred(parentValue))
                {
                    setting.Meta.Visible = false;
                    appliedVisibility = true;
                }
            }

            // The fallback reads the setting again and returns the device's own view, without any
            // parent effect.
            if (parentAppliedValue is false)
            {
                logger.LogWarning("Could not read any parent settings for '{SettingName}', falling back to device default.",
                    SettingName);
                return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
            }

            return setting;
        }

        /// <summary>
        /// Updates the setting list with this parent's children and, where their values are present in the
        /// list, applies the own-parents' effect to this setting.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device.</param>
        /// <param name="device">The attached device.</param>
        /// <param name="existingSettings">The list of existing settings.</param>
        /// <param name="includesCurrentValues">Whether the the list of existing settings includes their values.</param>
        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // This pass uses only values present in the list. A parent with no value, or missing
            // from the list, is skipped.
            if (ownParents.Count > 0)
            {
                var own = existingSettings.FirstOrDefault(s => s.Name == SettingName);

                if (own != null)
                {
                    var appliedEnablement = false;
                    var appliedVisibility = false;

                    foreach (var (name, visibilityPred, enablementPred) in ownParents)
                    {
                        if (appliedEnablement && appliedVisibility)
                        {
                            break;
                        }

                        var parentSetting = existingSettings.FirstOrDefault(s => s.Name == name);
                        var parentValue = parentSetting?.Value?.ToString();

                        if (parentValue is null)
                        {
                            continue;
                        }

                        if (!appliedEnablement && enablementPred is not null && !enablementPred(parentValue))
                        {
                            own.Meta.Enabled = false;
                            own.Meta.Statuses = own.Meta.Statuses.Union(
                            new[] { SettingStatus.DisabledByParent });
                            appliedEnablement = true;
                        }

                        if (!appliedVisibility && visibilityPred is not null && !visibilityPred(parentValue))
                        {
                            own.Meta.Visible = false;
                            appliedVisibility = true;
                        }
                    }
                }
            }

            // Children controlling this setting
            var setting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            // If this setting is not in the list, the helper returns early and leaves children
            // untouched.
            foreach (var (childName, (childVisibility, childEnablement)) in children)
            {
                var childSetting = existingSettings.FirstOrDefault(s => s.Name == childName);

                if (childSetting is not null)
                {
                    UpdateChildEnablementAndVisibility(childSetting, setting, childVisibility, childEnablement);
                }
            }
        }

        /// <summary>
        /// Updates the enablement and visibility of the child setting based on the parent setting.
        /// </summary>
        /// <param name="childSetting">The current value of the child setting.</param>
        /// <param name="parentSetting">The parent setting.</param>
        /// <param name="childVisibilityPredicate">The predicate to determine visibility of the child setting.</param>
        /// <param name="childEnablementPredicate">The predicate to determine enablement of the child setting.</param>
        private void UpdateChildEnablementAndVisibility(Setting childSetting, Setting parentSetting, Func<string, bool> childVisibilityPredicate = null, Func<string, bool> childEnablementPredicate = null)
        {
            if (parentSetting == null)
            {
                return;
            }

            var parentValue = parentSetting.Value?.ToString();

            // Per-child predicates override the config-level ones. With neither, that aspect of
            // the child is left as it is.
            var visibilityPredicate = childVisibilityPredicate ?? this.visibilityPredicate;
            var enablementPredicate = childEnablementPredicate ?? this.enablementPredicate;

            if (visibilityPredicate != null)
            {
                // Unlike own-parent rules, this sets visibility both ways, showing as well as
                // hiding.
                childSetting.Meta.Visible = visibilityPredicate.Invoke(parentValue);
            }

            if (enablementPredicate != null)
            {
                // A child is enabled only if its predicate passes and the parent itself is
                // enabled, so disabling the parent disables its children.
                childSetting.Meta.Enabled = enablementPredicate.Invoke(parentValue) && (parentSetting?.Meta.Enabled ?? true);
                if (!childSetting.Meta.Enabled)
                {
                    // Union keeps DisabledByParent from appearing twice.
                    childSetting.Meta.Statuses = childSetting.Meta.Statuses.Union(new[] { SettingStatus.DisabledByParent });
                }
            }
        }
    }
}
