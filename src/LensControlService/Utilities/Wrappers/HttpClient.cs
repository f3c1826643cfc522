/*
 * Wraps System.Net.Http.HttpClient behind IHttpClient and builds a User-Agent header once, at
 * construction. The header is built from the client context, the service version and a device id
 * read from the key-value database. Each input falls back to a fixed default, so a blank product
 * id, an invalid version or a failed database read still yields a header. SendAsync refuses URIs
 * with embedded credentials, and plain HTTP to anything but loopback. It rewraps transport
 * failures so the message names only scheme and host. HttpClientWrapperFactory builds instances
 * from shared dependencies with a caller-supplied handler.
 */
using System.Net.Http.Headers;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities.Wrappers;

public class HttpClient : IHttpClient
{
    private readonly System.Net.Http.HttpClient client;
    /// <summary>
    /// First product token of the User-Agent.
    /// </summary>
    private const string ServiceName = "LCS";
    private const string Unknown = "unknown";
    private const string DefaultPid = "Vanilla";

    /// <summary>
    /// Returns a new list of the parsed User-Agent entries; changing it does not change the
    /// client's headers.
    /// </summary>
    public List<ProductInfoHeaderValue> UserAgentHeaders()
    {
        return this.client.DefaultRequestHeaders.UserAgent.ToList();
    }

    public HttpClient(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase, System.Net.Http.HttpClientHandler? clientHandler = null)
    {
        // clientHandler is used so that HttpClient could be mocked
        this.client = clientHandler != null ? new System.Net.Http.HttpClient(clientHandler) : new System.Net.Http.HttpClient();
        string pid = this.GetClientPidOrDefault(clientContextProvider);
        string lcsVersion = this.GetVersionOrDefault(lcsVersionGetter);
        // Also depends on version validity: an invalid service version forces this to "unknown".
        string productInstallerVersion = this.GetProductInstallerVersionOrDefault(clientContextProvider, lcsVersionGetter);

        string deviceId;
        try
        {
            // A blank stored value or any exception from the read both give "unknown".
            var storedDeviceId = keyDatabase.Read("DeviceId");
            deviceId = string.IsNullOrWhiteSpace(storedDeviceId) ? Unknown : storedDeviceId;
        }
        catch
        {
            deviceId = Unknown;
        }

        try
        {
            // Example: version "1.2.3", no pid, product version "4.5" and no device id give
            // "LCS/1.2.3 Vanilla/4.5 (unknown)". ParseAdd throws FormatException for text it can't
            // parse as a User-Agent, which sends control to the fallback.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(this.GetAppUserAgent(lcsVersion, pid, productInstallerVersion, deviceId));
        }
        catch
        {
            // The fallback keeps only the service token, e.g. "LCS/1.2.3", or "LCS/unknown" when
            // the version is invalid.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LCS/" + lcsVersion);
        }
    }

    // Simplified constructor for cases where HttpClient isn't explicitly supplied. Doesn't require a client handler.
    public HttpClient(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase)
        : this(clientContextProvider, lcsVersionGetter, keyDatabase, null)
    {
    }

    private string GetClientPidOrDefault(IClientContextProvider clientContextProvider)
    {
        // Null, empty or whitespace pid becomes "Vanilla".
        return string.IsNullOrWhiteSpace(clientContextProvider.Pid) ? DefaultPid : clientContextProvider.Pid;
    }

    private string GetVersionOrDefault(ILensControlServiceVersion version)
    {
        var v = version.Version;
        // Only Version is checked by IsVersionValid; an invalid version yields "unknown" whatever
        // text it holds.
        return version.IsVersionValid ? v : Unknown;
    }

    private string GetProductInstallerVersionOrDefault(IClientContextProvider clientContextProvider, ILensControlServiceVersion version)
    {
        // ProductVersion is ignored entirely when the service version is invalid.
        if (!version.IsVersionValid)
        {
            return Unknown;
        }

        return string.IsNullOrWhiteSpace(clientContextProvider.ProductVersion) ? Unknown : clientContextProvider.ProductVersion;
    }

    private string GetAppUserAgent(string lcsVersion, string pid, string productInstallerVersion, string deviceId)
    {
        return $"{ServiceName}/{lcsVersion} {pid}/{productInstallerVersion} ({deviceId})";
    }

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Validate RequestUri is not null
        if (request.RequestUri == null)
        {
            throw new ArgumentException("HttpRequestMessage must have a RequestUri.", nameof(request));
        }

        // Require HTTPS for the real backend to avoid leaking credentials or sensitive data
        // in cleartext. Plain HTTP is only allowed for localhost (e.g. local development/testing).
        if (!string.IsNullOrEmpty(request.RequestUri.UserInfo))
        {
            throw new InvalidOperationException(
                "User info (credentials) in request URI is not allowed to prevent sensitive data exposure (CWE-201).");
        }

        if (request.RequestUri.Scheme == Uri.UriSchemeHttp && !IsLocalhost(request.RequestUri.Host))
        {
            throw new InvalidOperationException(
                "Attempted to send HTTP request to non-localhost host '" + request.RequestUri.Host + "'. " +
                "HTTPS is required for external requests to prevent sensitive data exposure (CWE-201).");
        }

        try
        {
            // The original exception stays as the inner exception, so callers still see its type
            // and message.
            return await this.client.SendAsync(request, cancellation);
        }
        catch (Exception ex)
        {
            // Security: Never include request details (headers, body, credentials) in exception messages
            // This prevents CWE-201 (Exposure of Sensitive Information)
            var targetHost = request.RequestUri?.Host ?? Unknown;
            // RequestUri was checked as non-null above, so the fallbacks here would only apply if
            // the request were changed during the send.
            var targetScheme = request.RequestUri?.Scheme ?? Unknown;
            throw new InvalidOperationException(
                $"HTTP request to {targetScheme}://{targetHost} failed. " +
                "See inner exception for details. " +
                "Note: Request details omitted to prevent sensitive data exposure (CWE-201).", ex);
        }
    }

    private static bool IsLocalhost(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host.Equals("::1", StringComparison.Ordinal)
            || host.Equals("[::1]", StringComparison.Ordinal);
    }

    public async Task<Stream> GetStreamAsync(string uri, CancellationToken cancellation)
    {
        // Goes straight to the inner client; the URI checks in SendAsync do not run for this path.
        return await this.client.GetStreamAsync(uri, cancellation);
    }

    /// <summary>
    /// The disposed flag makes repeat calls no-ops. The inner client is disposed only on the
    /// explicit path, where disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                this.client.Dispose();
            }

            this.disposed = true;
        }
    }

    private bool disposed = false;

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Factory for creating IHttpClient instances with optional custom HttpClientHandler
/// </summary>
public class HttpClientWrapperFactory : IHttpClientWrapperFactory
{
    /// <summary>
    /// Kept to build every client the factory creates; each one reads the device id and version
    /// again at its own construction.
    /// </summary>
    private ILensControlServiceVersion lcsVersionGetter;
    private IClientContextProvider clientContextProvider;
    private IKeyValueDatabase keyDatabase;

    public HttpClientWrapperFactory(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase)
    {
        this.clientContextProvider = clientContextProvider;
        this.lcsVersionGetter = lcsVersionGetter;
        this.keyDatabase = keyDatabase;
    }

    /// <summary>
    /// Each call creates a new inner client with its own User-Agent, built on the given handler.
    /// </summary>
    public IHttpClient CreateClient(System.Net.Http.HttpClientHandler clientHandler)
    {
        return new HttpClient(this.clientContextProvider, this.lcsVersionGetter, this.keyDatabase, clientHandler);
    }
}
