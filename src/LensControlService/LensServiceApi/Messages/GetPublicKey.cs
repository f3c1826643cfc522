namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Get the public key from the client
	/// </summary>
	public record GetPublicKey : LensClientApiMessage
	{
	}
}
