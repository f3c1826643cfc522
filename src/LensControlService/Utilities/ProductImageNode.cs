/*
 * Records describing a product image: its URL and a list of key/value tags, with every property
 * defaulting to empty.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities
{
    public record ProductImageNode
    {
        public string Url { get; init; } = string.Empty;
        public List<Tag> Tags { get; init; } = [];
    }

    public record Tag
    {
        public string Key { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
    }
}
