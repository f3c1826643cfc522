/*
 * Internal registry of parent-child setting relationships, each of which can carry optional string
 * predicates for visibility and enablement. Relationships can be registered with one child or with
 * many. TransferOwnership returns the collected setting-name and SettingConfigBase pairs as a
 * read-only list. The registry is disposable.
 */
namespace LensControlService.Devices.Settings
{
    internal interface ISettingConfigRegistry : IDisposable
    {
        void RegisterParentSetting(string parentName, string[] childSettings,
          Func<string, bool>? visibilityPredicate = null,
          Func<string, bool>? enablementPredicate = null);
        void RegisterChildSetting(string parentSetting, string childSetting,
            Func<string, bool>? visibilityPredicate = null,
            Func<string, bool>? enablementPredicate = null);
        void RegisterRelationship(string parentSetting, string childSetting,
        Func<string, bool>? visibilityPredicate = null,
        Func<string, bool>? enablementPredicate = null);
        void RegisterRelationship(string parentSetting, IEnumerable<string> childSettings,
            Func<string, bool>? visibilityPredicate = null,
            Func<string, bool>? enablementPredicate = null);
        IReadOnlyList<(string SettingName, SettingConfigBase Config)> TransferOwnership();
    }
}
