/*
 * Adds an Authorization header to GraphQL HTTP requests: the base class builds the message, then
 * Authentication is applied on top.
 */
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using System.Net.Http.Headers;

namespace LensControlService.CloudConnectivity.GraphQl
{
	internal class GraphQLHttpRequestWithAuthSupport : GraphQLHttpRequest
	{
		public AuthenticationHeaderValue? Authentication { get; set; }

		public override HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
		{
			var httpRequestMessage = base.ToHttpRequestMessage(options, serializer);
			// Assigning null leaves the request without an Authorization header.
			httpRequestMessage.Headers.Authorization = Authentication;

			return httpRequestMessage;
		}
	}
}
