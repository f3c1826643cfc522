/*
 * Private nested records that model a cloud component list as type and version pairs, each member
 * starting empty rather than null.
 */
using System.Collections.Immutable;

namespace LensControlService.Utilities;
public partial record FirmwareComponentsVersions {
    private record CloudComponentsJsonSchema {
        public ImmutableList<CloudComponentJsonSchema> Components { get; init; } = ImmutableList<CloudComponentJsonSchema>.Empty;
    }

    private record CloudComponentJsonSchema {
        public string Type { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
    }
}
