/*
 * Request sent to MTR as JSON; the constructor starts with an empty Id and Request and a new
 * Parameters object.
 */
namespace LensControlService.Mtr;

public record MessageToMtr
{
	public string Id { get; init; }
	public string Request { get; init; }
	public Parameters Parameters { get; init; }

	public MessageToMtr()
	{
		Id = string.Empty;
		Request = string.Empty;
		Parameters = new Parameters();
	}
}
