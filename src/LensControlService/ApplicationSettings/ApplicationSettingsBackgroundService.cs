/*
 * Tracks the current application id from system information events and uses it to filter device
 * policy updates. An incoming policy is deserialized and dropped unless its device ids include
 * that id. Otherwise, locked setting names come from the locked-capabilities schemas and values
 * from the input schemas. Lock events are published first: one ClearLockedSettings, then one
 * LockedSettingUpdated per locked name. After them comes a single UpdateAppSettings carrying every
 * non-blank input value.
 */
using System.Text.Json;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.DeviceSettingsPolicies.DataModel;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.ApplicationSettings;

/// <summary>
/// Handles device policy updates and updates application settings accordingly.
/// </summary>
public sealed class ApplicationSettingsBackgroundService : EventHandlingBackgroundService {
    /// <summary>
    /// Stays null until a SystemInformationCollected event arrives; while null, no policy can
    /// match, so every policy update is skipped.
    /// </summary>
    string? applicationId;

    /// <inheritdoc/>
    public ApplicationSettingsBackgroundService( ILogger< ApplicationSettingsBackgroundService > logger, IBus eventBus ) : base( logger, nameof( ApplicationSettingsBackgroundService ), eventBus ) {
        subscription.RegisterBlocking< DevicePolicyUpdateReceived >( HandleDevicePolicyUpdateReceived );
        subscription.RegisterBlocking< SystemInformationCollected >( HandleSystemInformation );
    }

    void HandleSystemInformation( SystemInformationCollected systemInformationCollected ) {
        applicationId = systemInformationCollected.SystemInformation.ApplicationId;
    }

    void HandleDevicePolicyUpdateReceived( DevicePolicyUpdateReceived devicePolicyUpdateReceived ) {
        logger.LogInformation( "Received device policy update, refreshing application settings" );

        // A JSON literal null deserializes to a null policy, which the null-conditional checks
        // below turn into a failed target check.
        var policy = JsonSerializer.Deserialize< C10Policy >( devicePolicyUpdateReceived.Policy, Utilities.DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs );

        if( !PolicyTargetsCurrentApplication( policy ) ) {
            return;
        }

        var lockedSettingNames = ExtractLockedSettingNames( policy );
        var allSettings = ExtractSettingValues( policy );

        PublishLockedSettingEvents( lockedSettingNames, allSettings );

        logger.LogDebug( "Publishing batched app settings update with {Count} settings ({LockedCount} locked)", allSettings.Count, lockedSettingNames.Count );
        subscription.Publish( new UpdateAppSettings { Settings = allSettings } );
    }

    bool PolicyTargetsCurrentApplication( C10Policy? policy ) {
        // Ids are compared ignoring case. Find returns the matching element, so a match counts
        // only when that element is non-null; a null policy yields null and therefore false.
        if( policy?.GetDeviceIds().Find( id => string.Equals( id, applicationId, StringComparison.OrdinalIgnoreCase ) is true ) != null ) {
            return true;
        }

        logger.LogDebug( "Received policy is not for the current application {ApplicationId}, skipping", applicationId );
        return false;
    }

    static HashSet< string > ExtractLockedSettingNames( C10Policy? policy ) {
        var schema = policy?.LockedCapabilities?.Com?.Valnenex;
        if( schema == null ) {
            return [];
        }

        // A name counts as locked only when its value in a locked-capabilities schema is
        // non-blank. Names from both schemas are merged, and the set drops duplicates.
        return [.. new object?[ ] { schema.ApplicationManagement, schema.ApplicationSettings }
            .Where( schema => schema != null )
            .SelectMany( schema => new PolicySettingsHelper( schema! ).GetPropertiesMap() )
            .Where( kvp => !string.IsNullOrWhiteSpace( kvp.Value ) )
            .Select( kvp => kvp.Key )];
    }

    static Dictionary< string, AppSetting > ExtractSettingValues( C10Policy? policy ) {
        var schemas = new object?[ ] {
            policy?.Input?.Com?.Valnenex?.ApplicationManagement,
            policy?.Input?.Com?.Valnenex?.ApplicationSettings
        };

        // Blank values are dropped, so such settings are absent from the batch. A key present in
        // both the management and settings maps makes ToDictionary throw.
        return schemas
            .Where( schema => schema != null )
            .SelectMany( schema => new PolicySettingsHelper( schema! ).GetPropertiesMap() )
            .Where( kvp => !string.IsNullOrWhiteSpace( kvp.Value ) )
            .ToDictionary( g => g.Key, g => new AppSetting {
                Value = g.Value
            } );
    }

    void PublishLockedSettingEvents( HashSet< string > lockedSettingNames, Dictionary< string, AppSetting > allSettings ) {
        if( applicationId == null ) {
            return;
        }

        subscription.Publish( new ClearLockedSettings {
            DeviceId = applicationId
        } );

        foreach( var settingName in lockedSettingNames ) {
            // A locked name with no non-blank input value leaves appSetting null, so the event
            // locks the setting with a null Value.
            allSettings.TryGetValue( settingName, out var appSetting );
            subscription.Publish( new LockedSettingUpdated {
                DeviceId = applicationId,
                SettingName = settingName,
                Value = appSetting?.Value,
                LockSetting = true
            } );
        }
    }
}
