/*
 * Paging state for a list result; EndCursor starts null and HasNextPage starts false.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record PageInformation
{
    public string EndCursor { get; init; }
    public bool HasNextPage { get; init; }
}
