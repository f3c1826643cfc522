using System.Collections.Immutable;
using LensControlService.BraroRa;

namespace LensControlService.MtrSettings
{
    /// <summary>
    /// Settings manager interface to expose settings handling <see cref="Setting"/>.
    /// </summary>
    /// <seealso cref="IImmutableList{T}" />
    public interface ISettingsManager
    {
        /// <summary>
        /// Process the MTR settings request and update the settings.
        /// </summary>
        /// <param name="settingName">The setting.</param>
        /// <param name="value">The setting value.</param>
        /// <returns>true if the service restart is required to apply the change; otherwise, false.</returns>
        bool ProcessMtrSettingsRequest(string settingName, object value);

        /// <summary>
        /// Gets the application setting.
        /// </summary>
        /// <param name="settingName">The setting.</param>
        /// <returns>Returns the <see cref="Setting"/>.</returns>
        Setting GetMtrSetting(string settingName);

        /// <summary>
        /// Returns the current settings.
        /// </summary>
        /// <returns>Returns the current settings.</returns>
        IImmutableList<Setting> GetMtrSettings();
    }
}
