using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Version;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Implements <see cref="IGraphQLClient" />
/// </summary>
public class GraphQlClientProxy : IGraphQLClient, IDisposable
{
    /// <summary>
    /// The single underlying client that every public member forwards to; its HttpClient carries
    /// the default headers added in the constructor.
    /// </summary>
    private readonly GraphQLHttpClient graphQLClient;
    private bool disposed;
    private const string DefaultPid = "Vanilla";
    private const string Unknown = "unknown";

    /// <summary>
    /// It create a graphql proxy object
    /// </summary>
    /// <param name="logger">logger Object</param>
    /// <param name="configuration">configuration Object</param>
    /// <param name="environmentProvider">environmentProvider Object</param>
    /// <param name="lcsVersionGetter">lcsVersionGetter Object</param>
    /// <param name="clientContextProvider">clientContextProvider object</param>
    public GraphQlClientProxy(
        ILogger<GraphQlClientProxy> logger,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider,
        ILensControlServiceVersion lcsVersionGetter,
        IClientContextProvider clientContextProvider)
    {
        // The key is built from the current lens, e.g. lens "Prod" reads
        // "Lens:Prod:GraphQlEndPoint". A missing key gives null and the Uri constructor throws, so
        // the proxy cannot be created without an endpoint.
        Uri graphqlEndpoint = new Uri(configuration["Lens:" + environmentProvider.Lens + ":GraphQlEndPoint"]);
        logger.LogInformation("Graphql endpoint {Graphqlendpoint}", graphqlEndpoint);
        this.graphQLClient = new GraphQLHttpClient(
            new GraphQLHttpClientOptions { EndPoint = graphqlEndpoint },
            new SystemTextJsonSerializer());

        // Both values are resolved first, so each header gets a fallback rather than an empty
        // value.
        string clientPid = GetClientPidOrDefault(clientContextProvider);
        string productInstallerVersion = GetProductInstallerVersionOrDefault(clientContextProvider, lcsVersionGetter);
        // These are added to the default headers of the underlying HttpClient, so every HTTP
        // request made by this client carries the Apollo client name and version.
        this.graphQLClient.HttpClient.DefaultRequestHeaders.Add("apollographql-client-name", clientPid);
        this.graphQLClient.HttpClient.DefaultRequestHeaders.Add("apollographql-client-version", productInstallerVersion);
    }

    /// <summary>
    /// Creates subscription stream.
    /// </summary>
    /// <param name="request">request</param>
    /// <typeparam name="TResponse">Response stream</typeparam>
    /// <returns>Subscription Stream</returns>
    public IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request)
        => graphQLClient.CreateSubscriptionStream<TResponse>(request);

    /// <summary>
    /// Creates subscription stream.
    /// </summary>
    /// <param name="request">request</param>
    /// <param name="exceptionHandler">exceptionHandler</param>
    /// <typeparam name="TResponse">Response stream</typeparam>
    /// <returns>Subscription Stream</returns>
    public IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request, Action<Exception> exceptionHandler)
        => graphQLClient.CreateSubscriptionStream<TResponse>(request, exceptionHandler);

    /// <summary>
    /// Send Mutation.
    /// </summary>
    /// <typeparam name="TResponse">Response</typeparam>
    /// <param name="request">Mutation request</param>
    /// <param name="cancellationToken">cancellationToken</param>
    /// <returns>Mutation response</returns>
    public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        => graphQLClient.SendMutationAsync<TResponse>(request, cancellationToken);

    /// <summary>
    /// Query response
    /// </summary>
    /// <param name="request">Query request</param>
    /// <param name="cancellationToken">cancellationToken</param>
    /// <typeparam name="TResponse">Response</typeparam>
    /// <returns>Request data</returns>
    public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        => graphQLClient.SendQueryAsync<TResponse>(request, cancellationToken);

    /// <summary>It return client pid. If client pid value is empty then it return vanilla as default
    /// </summary>
    /// <param name="clientContextProvider"></param>
    /// <returns>Client pid</returns>
    private string GetClientPidOrDefault(IClientContextProvider clientContextProvider)
    {
        // Null, empty and whitespace-only pids all fall back to DefaultPid.
        if (string.IsNullOrWhiteSpace(clientContextProvider.Pid))
        {
            return DefaultPid;
        }

        return clientContextProvider.Pid;
    }

    /// <summary>It return product installer version. If product version value is empty then it return unknown as default
    /// </summary>
    /// <param name="clientContextProvider">iclientcontextprovider type object</param>
    /// <param name="lcsVersion">Lcs version</param>
    /// <returns>Product version</returns>
    private string GetProductInstallerVersionOrDefault(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersion)
    {
        // Checked before the product version, so an invalid service version reports Unknown even
        // when a product version is present.
        if (!lcsVersion.IsVersionValid)
        {
            return Unknown;
        }

        if (string.IsNullOrWhiteSpace(clientContextProvider.ProductVersion))
        {
            return Unknown;
        }

        return clientContextProvider.ProductVersion;
    }

    #region IDispose

    /// <summary>
    /// Default implementation of Dispose pattern <see cref="IDisposable" />
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Default implementation of Dispose pattern <see cref="IDisposable" />
    /// </summary>
    /// <param name="disposing">Dispose</param>
    protected void Dispose(bool disposing)
    {
        // A second Dispose call returns here, so the wrapped client is disposed at most once.
        if (disposed)
        {
            return;
        }

        // The wrapped client is released only on the disposing path. The disposed flag is set
        // either way.
        if (disposing)
        {
            this.graphQLClient?.Dispose();
        }

        this.disposed = true;
    }
    #endregion
}
