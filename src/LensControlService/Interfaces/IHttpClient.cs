/*
 * Declares a disposable HTTP client with cancellable request sending and stream download by URI.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IHttpClient : IDisposable
	{
		Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation);
		Task<Stream> GetStreamAsync(string uri, CancellationToken cancellation);
	}
}
