/*
 * Loads legacy data once, in the constructor, by reading a JSON file from a configured directory
 * through IObjectDatabase, and exposes its IotDeviceId as LegacyDeviceId. Read failures are logged
 * rather than thrown.
 */
using System;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Configuration;

namespace LensControlService.Utilities
{
    public class MacLegacyRepository : IMacLegacyRepository
    {
        private const string LegacyStorageFileName = "browserStorage.json";

        private readonly ILogger<MacLegacyRepository> logger;
        private readonly IObjectDatabase database;
        private readonly string macOSLibraryApplicationSupportLegacyPath;

        /// <summary>
        /// Holds at most one entry, since LoadLegacyDatabase runs only from the constructor; empty
        /// means nothing usable was read.
        /// </summary>
        private ImmutableList<MacLegacyDatabase.MacLegacyData> legacyProperties = ImmutableList<MacLegacyDatabase.MacLegacyData>.Empty;

        public MacLegacyRepository(
            ILogger<MacLegacyRepository> logger,
            IOptions<ConstantsOptions> constantsOptions,
            IObjectDatabase database)
        {
            this.logger = logger;
            this.database = database;
            this.macOSLibraryApplicationSupportLegacyPath = constantsOptions.Value.MacOSLibraryApplicationSupportLegacyPath;

            LoadLegacyDatabase();
        }

        private void LoadLegacyDatabase()
        {
            // If Read throws, this pre-created default object is kept and still added to the list.
            MacLegacyDatabase.MacLegacyData legacyData = new();

            try
            {
                // Locks on the shared database instance so this read is serialized with any other
                // code locking the same object.
                lock (database)
                {
                    legacyData = database.Read<MacLegacyDatabase.MacLegacyData>(LegacyStorageFileName, directory: macOSLibraryApplicationSupportLegacyPath);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load legacy properties from database: \"{Legacystoragefilename}\"", LegacyStorageFileName);
            }

            // A null result from Read leaves the list empty, so LegacyDeviceId returns an empty
            // string.
            if (legacyData != null)
            {
                // Swaps in the extended immutable list atomically.
                ImmutableInterlocked.Update(ref legacyProperties, list =>
                    list.Add(legacyData)
                );
            }
        }

        /// <summary>
        /// Returns the IotDeviceId of the first loaded entry, or an empty string when nothing was
        /// loaded.
        /// </summary>
        public string LegacyDeviceId
        {
            get
            {
                if (!legacyProperties.IsEmpty)
                {
                    return legacyProperties[0].IotDeviceId;
                }
                else return string.Empty;
            }
        }
    }
}
