/*
 * Paged list of releases; Edges and PageInfo have no initializers, so both start null.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record SoftwareReleases
{
    public List<Edge> Edges { get; init; }
    public PageInformation PageInfo { get; init; }
}
