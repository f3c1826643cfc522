/*
 * Holds complete GraphQL documents as verbatim string constants. The queries cover call analytics,
 * firmware releases, product catalog data, invites, global settings and the public IP. The
 * mutations cover device registration, client credentials, key exchange and invite responses. Each
 * document declares typed variables: a trailing ! marks a value that must be supplied, and the
 * rest may be null or omitted. The selection sets fix the JSON shape of each response, so
 * renaming, adding or removing a field here needs matching changes wherever that response is
 * deserialized.
 */
namespace LensControlService.CloudConnectivity.GraphQl;

internal static class GraphQlQueries
{
    /// <summary>
    /// Needs $tenantId and $timeRange. The DAY increment and filterCurrentUser: true are written
    /// into the text, so a different granularity needs a different document. Results come grouped
    /// per app, each with its own totalSeconds and a timeSeries of totalSeconds/datetime points.
    /// </summary>
    internal const string TenantCallDurationQuery = @"query CallDuration($tenantId: ID!, $timeRange: TimeRange!) {
            tenant(id: $tenantId) {
                analytics {
                    callDuration(
                        timeRange: $timeRange,
                        increment: DAY,
                        filterCurrentUser: true
                    ) {
                        byApp {
                            appName
                            timeSeries {
                                totalSeconds
                                datetime
                            }
                            totalSeconds
                        }
                    }
                }
            }
        }";

    /// <summary>
    /// Only $id is required. $releaseChannel is a nullable String, so it can be left out. Returns
    /// availableProductSoftware with id, version, archive URL and release notes.
    /// </summary>
    internal const string NewestFirmwareQuery = @"query HardwareProduct($id: ID!, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    id
                    version
                    productBuild {
                        archiveUrl
                        rules {
                            releaseNotes
                        }
                    }
                }
            }
        }";

    /// <summary>
    /// Reads softwareReleases in pages of at most 50. To collect all of them, send $cursor as null
    /// first, then pass pageInfo.endCursor back while hasNextPage is true. availableProductSoftware
    /// is in the same request, so its version comes back again with every page. $releaseChannel
    /// applies only to that field, not to the release list. Only this document selects both
    /// releaseNotes and document under rules.
    /// </summary>
    internal const string FirmwareQuery = @"query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        limit: 50
                        cursor: $cursor
                    }
                ) {
                    pageInfo {
                        endCursor
                        hasNextPage
                    }
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                    document
                                }
                            }
                        }
                    }
                }
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    version
                }
            }
        }";

    /// <summary>
    /// Filters softwareReleases to version EQUAL $version instead of paging. The answer is still an
    /// edges list, so a caller must handle zero or several matches. Unlike FirmwareQuery, it leaves
    /// out rules.document.
    /// </summary>
    internal const string FirmwareByVersionQuery = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                }
                            }
                        }
                    }
                }
            }
        }";

    /// <summary>
    /// Takes no variables and asks only for getMyIp.ip.
    /// </summary>
    internal const string PublicIpQuery = @"query {
            getMyIp {
                ip
            }
        }";

    /// <summary>
    /// Uses the same version filter as FirmwareByVersionQuery but selects only version and
    /// rules.document, leaving out id, archive URL and release notes.
    /// </summary>
    internal const string RulesJsonDocumentForFirmwareVersionQuery = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            version
                            productBuild {
                                rules {
                                    document
                                }
                            }
                        }
                    }
                }}}";

    /// <summary>
    /// $pid is required; currentVersion, targetVersion and releaseChannel are nullable. Besides
    /// productSoftware with its build URLs, rules document and release notes, the response carries
    /// steppedUpgradeVersionList, isExplicitTarget and foundSoftware.
    /// </summary>
    internal const string SteppedFirmwareQuery = @"query GetSteppedProductSoftwareByDeviceId(
                $pid: String!,
                $currentVersion: String,
                $targetVersion: String,
                $releaseChannel: String
                ) {
                getSteppedProductSoftwareByDeviceId(
                    query: {
                        pid: $pid
                        currentVersion: $currentVersion
                        targetVersion: $targetVersion
                        releaseChannel: $releaseChannel
                        }
                        )
                    {
                    productSoftware {
                    id
                    version
                    productBuild {
                        archiveUrl
                        version
                        url
                        rules {
                        document
                        releaseNotes
                        }
                    }
                    }
                    steppedUpgradeVersionList
                    isExplicitTarget
                    foundSoftware
                }
               }";

    /// <summary>
    /// getSoftServeMatchedVersion has no selection set. GraphQL allows that only for a scalar or
    /// enum result, so the response holds a single leaf value rather than an object. $pid is
    /// required; $deviceComponents and $version are nullable.
    /// </summary>
    internal const string MatchedFirmwareQuery = @"query GetSoftServeMatchedVersion(
            $deviceComponents: DeviceComponents,
            $pid: String!,
            $version: String
            ) {
                getSoftServeMatchedVersion(
                    query: {
                    deviceComponents: $deviceComponents,
                    pid: $pid,
                    version: $version
                    }
                )
                }";

    /// <summary>
    /// All six variables are declared String!, so each must be present and non-null or variable
    /// coercion rejects the request. The payload reports success and error alongside deviceId,
    /// deviceKey, idScope and tenantId.
    /// </summary>
    internal const string RegisterMtrDeviceMutation = @"mutation registerMTRDevice($deviceId: String!, $deviceName: String!, $sipMailbox: String!, $token: String!, $tenantToken: String!, $roomType: String!) {
            registerMTRDevice(device: { deviceId: $deviceId, deviceName: $deviceName, sipMailbox: $sipMailbox, token: $token, tenantToken: $tenantToken, roomType: $roomType}) {
                error
                success
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }";

    /// <summary>
    /// Both variables are required, and $parameters must fit the CatalogImageConnectionParams input
    /// type. Returns the product name, quick-start and user-guide URLs, and images with key/value
    /// tags. It also returns the hardware model's launch and end-of-life dates and the client
    /// products and versions listed as supporting it.
    /// </summary>
    internal const string DeviceCatalogDataQuery = @"query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                metadata {
                    quickStartUrl
                    userGuideUrl
                }
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
                hardwareModel {
                    launchDate
                    endOfLifeDate
                    supportedByClients {
                          productId
                          version
                        }
                } 
            }
        }";

    /// <summary>
    /// Both variables are nullable here, unlike the MTR registration, yet the payload has the same
    /// six fields.
    /// </summary>
    internal const string RegisterEndUserDeviceForTenantMutation = @"mutation registerEndUserDeviceForTenant($deviceId: String, $tenantToken: String) {
            registerEndUserDeviceForTenant(registerRequest: { deviceId: $deviceId, tenantToken: $tenantToken }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }";

    /// <summary>
    /// Returns the same payload as the tenant-token variant but takes $tenantId instead of
    /// $tenantToken; both variables are nullable.
    /// </summary>
    internal const string RegisterEndUserDeviceMutation = @"mutation registerEndUserDevice($deviceId: String, $tenantId: String) {
            registerEndUserDevice(device: { deviceId: $deviceId, tenantId: $tenantId }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }";

    /// <summary>
    /// Requires $tenantToken and returns an id and secret pair.
    /// </summary>
    internal const string ClientCredentialsFromTenantTokenMutation = @"mutation clientCredentialsFromTenantToken($tenantToken: String!) {
            clientCredentialsFromTenantToken(tenantToken: $tenantToken) {
                id
                secret
            }
        }";

    /// <summary>
    /// All four String variables are required. The reply answers the client vector and public key
    /// with serverVector and serverPublicKey plus a success flag.
    /// </summary>
    internal const string ExchangePublicKeyMutation = @"mutation exchangePublicKey($clientVector: String!, $clientPublicKey: String!, $userOID: String!, $tenantToken: String!) {
            exchangePublicKey(clientVector: $clientVector, clientPublicKey: $clientPublicKey, userOID: $userOID, tenantToken: $tenantToken) {
                success
                serverPublicKey
                serverVector
            }
        }";

    /// <summary>
    /// The leading newline is ignored by GraphQL parsing. Requires $code of type ID! and returns
    /// only the invite id.
    /// </summary>
    internal const string RejectUserInviteMutation = @"
        mutation rejectUserInvite($code: ID!) {
            rejectUserInvite(code: $code) {
                invite {
                    id
                }
            }   
        }";

    /// <summary>
    /// Same shape as RejectUserInviteMutation but also returns resource_id. The field names are
    /// snake_case, so the response model must use the same keys.
    /// </summary>
    internal const string AcceptUserInviteMutation = @"
        mutation acceptUserInvite($code: ID!) {
            acceptUserInvite(code: $code) {
                invite {
                    id
                    resource_id
                }
            }
        }";

    /// <summary>
    /// Takes no variables. Every selected field is snake_case, and a response model must match
    /// those keys exactly, including accepted_at and the invited_by_ fields.
    /// </summary>
    internal const string GetPendingInvitesQuery = @"
        query {
            userInvites {
                invites {
                    id
                    email
                    created_at
                    resource_id
                    resource_type
                    role_name
                    invited_by_accessor_id
                    invited_by_email
                    tenant_name
                    accepted_at
                }
            }
        }";

    /// <summary>
    /// A subset of DeviceCatalogDataQuery with the same two variables: it returns only name and
    /// productImages, without metadata or hardwareModel.
    /// </summary>
    internal const string GetProductImagesDataQuery = @"
        query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
            }
        }";

    /// <summary>
    /// Both variables are nullable, and the selection asks only for label.text.
    /// </summary>
    internal const string GlobalSettingsQuery = @"
        query GlobalSettings($pid: String, $version: String) {
            globalSettings(pid: $pid, version: $version) {
                label {
                    text
                }
            }
        }";

    /// <summary>
    /// The alias renames property(key: $key), so the value always arrives under
    /// metadata.analyticsKey whatever key is passed.
    /// </summary>
    internal const string GetAnalyticsKeyDataQuery = @"
        query AnalyticsKey($hardwareProductId: ID!, $key: String!) {
            hardwareProduct(id: $hardwareProductId) {
                metadata {
                    analyticsKey: property(key: $key) 
                }
            }
         }";
}
