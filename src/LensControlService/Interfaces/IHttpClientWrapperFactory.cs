/*
 * Declares creating an IHttpClient from a supplied HttpClientHandler.
 */
using System.Net.Http;

namespace LensControlService.Interfaces
{
	public interface IHttpClientWrapperFactory
	{
		IHttpClient CreateClient(HttpClientHandler clientHandler);
	}
}
