using System;
using LensControlService.DeviceLibraries;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Represents a setting whose enablement and visibility are driven by the values of one or more parent settings.
    /// It is a <see cref="ParentSettingConfig"/> with own-parents only, so child changes request updated state from the parents.
    /// </summary>
    internal class ChildSettingConfig : ParentSettingConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChildSettingConfig"/> class.
        /// </summary>
        /// <param name="parentSettingName">The name of the parent setting supplying the value.</param>
        /// <param name="settingName">The name of this (child) setting.</param>
        /// <param name="deviceOperations">The device operations instance.</param>
        /// <param name="logger">The logger instance.</param>
        /// <param name="visibilityPredicate">Returns whether this setting is visible for a given parent value.</param>
        /// <param name="enablementPredicate">Returns whether this setting is enabled for a given parent value.</param>
        public ChildSettingConfig(string parentSettingName, string settingName, IDeviceOperations deviceOperations,
            ILogger<ChildSettingConfig> logger, Func<string, bool> visibilityPredicate = null,
            Func<string, bool> enablementPredicate = null)
            : base(settingName, deviceOperations, logger)
        {
            // Exactly one parent is registered at construction. Its predicates are passed through
            // as given, null included, so the child's visibility and enablement follow that
            // parent's value.
            AddParent(parentSettingName, visibilityPredicate, enablementPredicate);
        }
    }
}
