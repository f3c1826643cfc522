// Stand-in for the GraphQL.Client and GraphQL.Client.Serializer.SystemTextJson packages (not served here):
// only the members the Lens Control Service calls. A request is POSTed as {"query","variables","operationName"}
// to the endpoint of the options, through the request's own ToHttpRequestMessage, and {"data","errors"} is read back.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public string Query { get; set; } = string.Empty;

        public object? Variables { get; set; }

        public string? OperationName { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; } = string.Empty;
    }

    public class GraphQLResponse<T>
    {
        public T Data { get; set; } = default!;

        public GraphQLError[]? Errors { get; set; }
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient
    {
        Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

        Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

        IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request);

        IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request, Action<Exception> exceptionHandler);
    }

    public interface IGraphQLJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);

        Task<GraphQLResponse<TResponse>> DeserializeFromUtf8StreamAsync<TResponse>(Stream stream, CancellationToken cancellationToken);
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    public interface IGraphQLWebsocketJsonSerializer : IGraphQLJsonSerializer
    {
    }
}

namespace GraphQL.Client.Serializer.SystemTextJson
{
    public class SystemTextJsonSerializer : IGraphQLJsonSerializer
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public string SerializeToString(GraphQLRequest request) =>
            JsonSerializer.Serialize(new { query = request.Query, variables = request.Variables, operationName = request.OperationName }, Options);

        public async Task<GraphQLResponse<TResponse>> DeserializeFromUtf8StreamAsync<TResponse>(Stream stream, CancellationToken cancellationToken) =>
            await JsonSerializer.DeserializeAsync<GraphQLResponse<TResponse>>(stream, Options, cancellationToken) ?? new GraphQLResponse<TResponse>();
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri? EndPoint { get; set; }
    }

    public class GraphQLHttpRequest : GraphQLRequest
    {
        public GraphQLHttpRequest()
        {
        }

        public GraphQLHttpRequest(GraphQLRequest other)
        {
            Query = other.Query;
            Variables = other.Variables;
            OperationName = other.OperationName;
        }

        public virtual HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer) =>
            new(HttpMethod.Post, options.EndPoint)
            {
                Content = new StringContent(serializer.SerializeToString(this), Encoding.UTF8, "application/json")
            };
    }

    public class GraphQLHttpRequestException : Exception
    {
        public GraphQLHttpRequestException(HttpStatusCode statusCode, HttpResponseHeaders responseHeaders, string? content)
            : base($"The HTTP request failed with status code {statusCode}")
        {
            StatusCode = statusCode;
            ResponseHeaders = responseHeaders;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; }

        public HttpResponseHeaders ResponseHeaders { get; }

        public string? Content { get; }
    }

    public class GraphQLHttpClient : IGraphQLClient, IDisposable
    {
        private readonly IGraphQLJsonSerializer serializer;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
        {
            Options = options;
            this.serializer = serializer;
            HttpClient = new HttpClient();
        }

        public GraphQLHttpClientOptions Options { get; }

        public HttpClient HttpClient { get; }

        public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(request, cancellationToken);

        public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<TResponse>(request, cancellationToken);

        /// <summary>
        /// Subscriptions always throw NotSupportedException in this stub, while the real
        /// GraphQLHttpClient opens a WebSocket stream for them.
        /// </summary>
        public IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request) =>
            throw new NotSupportedException("Subscriptions are not part of this stand-in");

        /// <summary>
        /// As with the overload above, this throws NotSupportedException instead of opening a
        /// WebSocket subscription, and the exception handler is never used.
        /// </summary>
        public IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request, Action<Exception> exceptionHandler) =>
            throw new NotSupportedException("Subscriptions are not part of this stand-in");

        public void Dispose() => HttpClient.Dispose();

        private async Task<GraphQLResponse<TResponse>> SendAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            GraphQLHttpRequest httpRequest = request as GraphQLHttpRequest ?? new GraphQLHttpRequest(request);
            using HttpRequestMessage message = httpRequest.ToHttpRequestMessage(Options, serializer);
            using HttpResponseMessage response = await HttpClient.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string content = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new GraphQLHttpRequestException(response.StatusCode, response.Headers, content);
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await serializer.DeserializeFromUtf8StreamAsync<TResponse>(stream, cancellationToken);
        }
    }
}
