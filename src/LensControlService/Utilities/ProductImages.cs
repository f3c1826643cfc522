/*
 * Records mirroring a JSON list of product images as edges, each holding a node. Each level
 * defaults to an empty list or a new node rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities
{
  public record ProductImages
  {
    [JsonPropertyName("edges")]
    public List<ProductImageEdge> Edges { get; init; } = new List<ProductImageEdge>();
  }

  public record ProductImageEdge
  {
    [JsonPropertyName("node")]
    public ProductImageNode Node { get; init; } = new ProductImageNode();
  }
}
