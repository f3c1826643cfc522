/*
 * Answers firmware queries from a product catalog on local disk, standing in for the cloud GraphQL
 * service behind IGraphQlQuery. Each firmware method goes through one of three private lookups.
 * Each lookup rescans the catalog through the reader on every call and finds the entry by pid. For
 * version-specific calls, the entry's version must also compare equal to the requested one. A
 * found entry becomes a response whose version fields, single release node and stepped list all
 * carry the one local version and firmware path. Each cloud-only operation logs a warning and
 * returns null, or an InvitationResult carrying the message.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog
{
	public class LocalProductCatalogQuery : IGraphQlQuery, IDisposable
	{
		/// <summary>
		/// Handlers are discarded, so subscribers to QueryFailed are never called by this class.
		/// </summary>
		public event Action<string> QueryFailed
		{
			add
			{
				// We don't have any HTTP queries
			}
			remove
			{
				// We don't have any HTTP queries
			}
		}

		private readonly ILogger<LocalProductCatalogQuery> logger;
		private readonly ILocalProductCatalogReader localProductCatalogReader;

		public LocalProductCatalogQuery(ILogger<LocalProductCatalogQuery> logger, ILocalProductCatalogReader localProductCatalogReader)
		{
			this.logger = logger;
			this.localProductCatalogReader = localProductCatalogReader;
		}

		/// <summary>
		/// Like the other cloud-only members below, this completes with null rather than throwing,
		/// so callers see absence, not a fault.
		/// </summary>
		public async Task<CallDurationResponse?> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, reading call usage is not available");
			return null;
		}

		/// <summary>
		/// The catalog holds one build per pid, so newest and all versions both return that same
		/// single entry, or null when the pid has no folder.
		/// </summary>
		public async Task<FirmwareResponse?> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken)
		{
			return GetFirmwareResponseByPid(pid);
		}

		public async Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
		{
			return GetFirmwareResponseByPid(pid);
		}

		/// <summary>
		/// Returns null both when the pid is unknown and when the local version differs from
		/// firmwareVersion.
		/// </summary>
		public async Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
		{
			return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
		}

		/// <summary>
		/// currentVersion and targetVersion are not consulted; the stepped upgrade list in the
		/// result holds only the local version, e.g. ["2.1.0"].
		/// </summary>
		public async Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken)
		{
			return GetFirmwareResponseByPid(pid);
		}

		/// <summary>
		/// deviceComponentsJson is not consulted; the match is by pid and version alone, and a miss
		/// surfaces as a faulted task rather than null.
		/// </summary>
		public async Task<MatchedFirmwareResponse?> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken)
		{
			return GetMatchedFirmwareResponseByPid(pid, version);
		}

		/// <summary>
		/// Uses the same lookup as GetFirmwareInfoByVersionAsync; the rules document in the result
		/// is the Components list from the folder's rules file.
		/// </summary>
		public async Task<FirmwareResponse?> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
		{
			return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
		}

		public async Task<RootGetMyIp?> GetMyPublicIpAsync(CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, reading public ip is not available");
			return null;
		}

		public async Task<RegisteredDeviceModelRootObject?> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, registering device is not available");
			return null;
		}

		public async Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, reading device catalog data is not available");
			return null;
		}

		public async Task<RegisteredEndUserDeviceForTenantModelRootObject?> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, registering end user device for tenant is not available");
			return null;
		}

		public async Task<RegisteredEndUserDeviceModelRootObject?> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, registering end user device is not available");
			return null;
		}

		public async Task<ClientCredentialsFromTenantTokenModelRootObject?> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, reading client credentials from tenant token is not available");
			return null;
		}

		public async Task<ExchangePublicKeyModelRootObject?> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, exchanging public key is not available");
			return null;
		}

		/// <summary>
		/// Pid matching is case-insensitive because the reader's map uses OrdinalIgnoreCase: pid
		/// "0a1b" finds folder "0A1B", but not "0x0A1B", whose prefix is part of the key.
		/// </summary>
		private FirmwareResponse? GetFirmwareResponseByPid(string pid)
		{
			var firmwareInfo = localProductCatalogReader.ReadAllFirmwareAvailable();
			if (firmwareInfo.TryGetValue(pid, out var value))
			{
				logger.LogDebug("Firmware exists for pid: {Pid}", pid);
				return CreateFirmwareResponseObject(value);
			}
			logger.LogDebug("Firmware doesnt exists for pid: {Pid}", pid);
			return null;
		}

		private FirmwareResponse? GetFirmwareResponseByPidAndVersion(string pid, string version)
		{
			var firmwareInfo = localProductCatalogReader.ReadAllFirmwareAvailable();
			// Rules! relies on the reader in this document adding only entries with non-null
			// Rules. Example: a local "2.1.0" and a requested "2.1.0" compare to 0 and return a
			// response; a requested "2.0.9" yields null.
			if (firmwareInfo.TryGetValue(pid, out var localProductCatalogEntry)
				&& VersionsHelper.Compare(localProductCatalogEntry.Rules!.VersionOrSetId, version) == 0)
			{
				return CreateFirmwareResponseObject(localProductCatalogEntry);
			}
			return null;
		}

		private static FirmwareResponse CreateFirmwareResponseObject(LocalProductCatalogEntry value)
		{
			// One ProductBuild instance is shared by all three places it appears; its ArchiveUrl
			// is a local file path rather than a download address, and the Id fields are left
			// empty.
			var productBuild = new ProductBuild
			{
				Version = value.Rules!.VersionOrSetId,
				ArchiveUrl = value.PathToFirmwareFile,
				Rules = new()
				{
					Document = new()
					{
						Components = value.Rules.Components
					}
				}
			};

			// The stepped upgrade list has exactly one element, the local version, so a stepped
			// upgrade becomes a single direct step.
			var response = new FirmwareResponse
			{
				GetSteppedProductSoftwareByDeviceId = new()
				{
					ProductSoftware = new ProductSoftware
					{
						Id = "",
						ProductBuild = productBuild,
						Version = value.Rules.VersionOrSetId
					},
					SteppedUpgradeVersionList = [value.Rules.VersionOrSetId]
				},
				HardwareProduct = new()
				{
					AvailableProductSoftware = new AvailableProductSoftware
					{
						Id = "",
						ProductBuild = productBuild,
						Version = value.Rules.VersionOrSetId
					},
					SoftwareReleases = new()
					{
						Edges =
						[
							new()
							{
								// Exactly one release edge is produced, matching the single build
								// available locally.
								Node = new Node()
								{
									Id = "",
									Version = value.Rules.VersionOrSetId,
									ProductBuild = productBuild,
								}
							}
						]
					}
				}
			};

			return response;
		}

		public async Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, getting to pending invites is not available");
			return null;
		}

		public async Task<InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
		{
			var errorMsg = "Network communication disabled, accepting invitation is not available";
			logger.LogWarning(errorMsg);
			// The message is returned as the result's error text as well as logged, so callers of
			// accept and decline get a reason instead of null.
			return new InvitationResult(null, errorMsg);
		}

		public async Task<InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
		{
			var errorMsg = "Network communication disabled, declining invitation is not available";
			logger.LogWarning(errorMsg);
			return new InvitationResult(null, errorMsg);
		}

		/// <summary>
		/// Non-async members wrap null in a completed task; their behaviour matches the async stubs
		/// above.
		/// </summary>
		public Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, will not get product image data");
			return Task.FromResult((ProductImagesCatalogResponse?)null);
		}

		public Task<GlobalSettingsResponse?> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, will not get global settings");
			return Task.FromResult((GlobalSettingsResponse?)null);
		}

		private MatchedFirmwareResponse? GetMatchedFirmwareResponseByPid(string pid, string version)
		{
			var firmwareInfo = localProductCatalogReader.ReadAllFirmwareAvailable();
			// Applies the same pid and version check as GetFirmwareResponseByPidAndVersion.
			if (firmwareInfo.TryGetValue(pid, out var localProductCatalogEntry)
				&& VersionsHelper.Compare(localProductCatalogEntry.Rules!.VersionOrSetId, version) == 0)
			{
				logger.LogDebug("Matched firmware exists for pid: {Pid} and version: {Version}", pid, version);
				return CreateMatchedFirmwareResponseObject(localProductCatalogEntry);
			}
			logger.LogDebug("Matched firwmare doesnt exists for pid: {Pid} and version: {Version}", pid, version);
			// Unlike the other lookups, a miss throws a plain Exception instead of returning null.
			throw new Exception("Firmware doesnt exist");
		}

		private static MatchedFirmwareResponse CreateMatchedFirmwareResponseObject(LocalProductCatalogEntry value)
		{
			// This ProductBuild carries no Version; the version appears only on
			// AvailableProductSoftware and the release node, and there is no stepped upgrade
			// section.
			var productBuild = new ProductBuild
			{
				ArchiveUrl = value.PathToFirmwareFile,
				Rules = new()
				{
					Document = new()
					{
						Components = value.Rules!.Components
					}
				}
			};

			var response = new MatchedFirmwareResponse
			{
				HardwareProduct = new()
				{
					AvailableProductSoftware = new AvailableProductSoftware
					{
						Id = "",
						ProductBuild = productBuild,
						Version = value.Rules.VersionOrSetId
					},
					SoftwareReleases = new()
					{
						Edges =
						[
							new()
							{
								Node = new Node()
								{
									Id = "",
									Version = value.Rules.VersionOrSetId,
									ProductBuild = productBuild,
								}
							}
						]
					}
				}
			};

			return response;
		}

		public Task<AnalyticsKeyResponse?> GetAnalyticsKeyAsync(string pid, CancellationToken cancellationToken)
		{
			logger.LogWarning("Network communication disabled, reading analytics key is not available");
			return Task.FromResult((AnalyticsKeyResponse?)null);
		}

		public void Dispose()
		{
		}
	}
}
