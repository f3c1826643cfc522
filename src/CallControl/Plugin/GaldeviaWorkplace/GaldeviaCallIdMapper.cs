using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    /// <summary>
    /// Maps between internal call IDs and Galdevia call IDs to avoid collisions
    /// </summary>
    internal class GaldeviaCallIdMapper
    {
        /// <summary>
        /// Internal IDs are new GUIDs, so they never reuse a Galdevia ID, even when one Galdevia ID
        /// is mapped again after being removed.
        /// </summary>
        private readonly ILogger logger;

        // Bidirectional mapping: Internal ID <-> Galdevia ID
        private readonly ConcurrentDictionary<string, string> internalToGaldevia = new();
        private readonly ConcurrentDictionary<string, string> galdeviaToInternal = new();
        private readonly object lockObj = new();

        public GaldeviaCallIdMapper(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates or retrieves an internal call ID for the given Galdevia call ID.
        /// Ensures one-to-one mapping between Galdevia call IDs and internal call IDs.
        /// </summary>
        public (string InternalCallId, bool IsNew) TranslateAndInsert(string galdeviaCallId)
        {
            // Check if this Galdevia call ID already has an internal ID
            if (galdeviaToInternal.TryGetValue(galdeviaCallId, out var existingInternalId))
            {
                // This path does not take the lock. A Galdevia ID that is already known always
                // returns the same internal ID with IsNew false.
                logger.LogDebug("Galdevia call ID {GaldeviaCallId} already mapped to internal ID {InternalCallId}.",
                    galdeviaCallId, existingInternalId);
                return (existingInternalId, false);
            }

            // Create new mapping
            lock (lockObj)
            {
                // Generate new internal ID (using GUID to ensure uniqueness)
                var newInternalId = Guid.NewGuid().ToString();

                // Store bidirectional mapping
                internalToGaldevia[newInternalId] = galdeviaCallId;
                // Both directions are written together so that each side resolves back to the
                // other, keeping the mapping one-to-one.
                galdeviaToInternal[galdeviaCallId] = newInternalId;

                logger.LogInformation("Mapped new call: Internal ID {InternalCallId} <-> Galdevia ID {GaldeviaCallId}",
                    newInternalId, galdeviaCallId);

                // IsNew is true only when this call created the mapping, which lets the caller
                // treat it as the first sighting of the call.
                return (newInternalId, true);
            }
        }

        /// <summary>
        /// Gets the Galdevia call ID for a given internal call ID.
        /// </summary>
        public string? GetGaldeviaCallId(string internalCallId)
        {
            if (internalToGaldevia.TryGetValue(internalCallId, out var galdeviaId))
            {
                return galdeviaId;
            }

            // An unknown ID gives null rather than an exception, so callers must check before
            // using the result. The same holds for GetInternalCallId.
            logger.LogWarning("No Galdevia call ID found for internal ID {InternalCallId}.", internalCallId);
            return null;
        }

        /// <summary>
        /// Gets the internal call ID for a given Galdevia call ID.
        /// </summary>
        public string? GetInternalCallId(string galdeviaCallId)
        {
            if (galdeviaToInternal.TryGetValue(galdeviaCallId, out var internalId))
            {
                return internalId;
            }

            logger.LogWarning("No internal call ID found for Galdevia ID {GaldeviaCallId}.", galdeviaCallId);
            return null;
        }

        /// <summary>
        /// Removes a call mapping by internal call ID (e.g., when call ends).
        /// </summary>
        public bool RemoveByInternalCallId(string internalCallId)
        {
            if (internalToGaldevia.TryRemove(internalCallId, out var galdeviaId))
            {
                // The reverse entry is removed only after the forward entry was found. The method
                // still returns true if the reverse entry was already gone.
                galdeviaToInternal.TryRemove(galdeviaId, out _);
                logger.LogInformation("Removed call mapping: Internal ID {InternalCallId} <-> Galdevia ID {GaldeviaCallId}",
                    internalCallId, galdeviaId);
                return true;
            }
            // An unknown or already removed ID returns false, so ending the same call twice is
            // harmless.
            return false;
        }

        /// <summary>
        /// Removes a call mapping by Galdevia call ID.
        /// </summary>
        public bool RemoveByGaldeviaCallId(string galdeviaCallId)
        {
            if (galdeviaToInternal.TryRemove(galdeviaCallId, out var internalId))
            {
                internalToGaldevia.TryRemove(internalId, out _);
                logger.LogInformation("Removed call mapping: Internal ID {InternalCallId} <-> Galdevia ID {GaldeviaCallId}",
                    internalId, galdeviaCallId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all mappings (typically on shutdown).
        /// </summary>
        public void Clear()
        {
            // Clear and TranslateAndInsert share the lock, so a clear cannot fall between the two
            // writes of a single insert.
            lock (lockObj)
            {
                internalToGaldevia.Clear();
                galdeviaToInternal.Clear();
                logger.LogInformation("Cleared all call ID mappings.");
            }
        }
    }
}
