/*
 * Deserialized form of a pid folder's rules file. Version and SetId can be set from JSON but are
 * read only through VersionOrSetId.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog
{
	public record RulesJson
	{
		public string ReleaseDate { get; init; } = string.Empty;

		public string ReleaseNotes { get; init; } = string.Empty;

		public string Version { private get; init; } = string.Empty;

		[JsonPropertyName("setid")]
		public string SetId { private get; init; } = string.Empty;

		public string Type { get; init; } = string.Empty;

		public List<Component>? Components { get; init; }

		/// <summary>
		/// Prefers Version and falls back to SetId when Version is blank: Version "" with SetId "7"
		/// gives "7", while Version "2.1.0" wins over any SetId.
		/// </summary>
		public string VersionOrSetId => !string.IsNullOrWhiteSpace(Version) ? Version! : SetId!;
	}
}
