using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.ConfigurationOptions
{
    /// <summary>
    /// Configuration options for cloud network availability checks.
    /// </summary>
    public class CloudNetworkAvailabilityOptions
    {
        /// <summary>
        /// Configuration section name in appsettings.json
        /// </summary>
        public const string Section = "Lens:CloudNetwork";

        /// <summary>
        /// Gets or sets the timeout in seconds for each individual endpoint request.
        /// </summary>
        public double PerRequestTimeoutSeconds { get; set; } = 5.0;

        /// <summary>
        /// Gets or sets additional diagnostic endpoints to check for network connectivity.
        /// These endpoints only support HTTPS (Port 443) / TCP protocol
        /// </summary>
        public IEnumerable<string> AdditionalDiagnosticEndpoints { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the cloud diagnostic on collection timeout in seconds. Need to have this higher than the longest timeout in individual requests
        /// (so you can get all individual results when the whole process times out)
        /// </summary>
        public double CloudDiagnosticOnCollectionTimeoutSeconds { get; set; } = 15.0;

        /// <summary>
        /// Per-attempt timeout in milliseconds for DNS resolution.
        /// </summary>
        public int DiagnosticResolutionTimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Per-attempt timeout in milliseconds for a HTTP request.
        /// </summary>
        public int DiagnosticRequestTimeoutMs { get; set; } = 10000;

        /// <summary>
        /// Threshold in milliseconds above which a successful request is classified
        /// as SUCCESS_SLOW_RESOLUTION (distinct from the timeout, to catch transient slowness).
        /// </summary>
        public int SlowResolutionThresholdMs { get; set; } = 250;

        /// <summary>
        /// Threshold in milliseconds above which a successful request is classified
        /// as SUCCESS_SLOW_REQUEST (distinct from the timeout, to catch transient slowness).
        /// </summary>
        public int SlowRequestThresholdMs { get; set; } = 1500;
    }
}
