/*
 * Declares checking a file's Authenticode signature against a required publisher name.
 */
namespace LensControlService.Interfaces.Validation
{
	public interface ISignatureValidation
	{
		bool VerifyAuthenticodeSignature(string filePath, string requiredPublisherName);
	}
}
