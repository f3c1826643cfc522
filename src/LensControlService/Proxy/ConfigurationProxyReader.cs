/*
 * Reads proxy settings from the bound options, builds a WebProxy and installs it as the
 * process-wide default proxy for HttpClient, then logs which proxy each configured verification
 * URL would use. Detect drives the flow: when ParseConfiguration returns null because no server is
 * set, the existing default proxy stays as it is. Exceptions are logged, not rethrown. LogProxy
 * runs afterwards in every case and reports whatever default proxy is then in effect.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Proxy;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace LensControlService.Proxy
{
    /// <summary>
    /// Proxy reader from configuration
    /// </summary>
    public class ConfigurationProxyReader : IProxyDetector
    {
        private readonly ILogger<ConfigurationProxyReader> logger;
        private readonly ProxyOptions proxyOptions;

        /// <summary>
        /// Create instance <see cref="ConfigurationProxyReader"/>
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="proxyOptions"></param>
        public ConfigurationProxyReader(
              ILogger<ConfigurationProxyReader> logger
            , IOptions<ProxyOptions> proxyOptions
        )
        {
            this.logger = logger;
            this.proxyOptions = proxyOptions.Value;
        }

        /// <inheritdoc />
        public void Detect()
        {
            try
            {
                // An exception from parsing or from the WebProxy constructor skips the assignment
                // below, so the previous default proxy remains active.
                var proxy = ParseConfiguration();
                if (proxy is null)
                {
                    logger.LogInformation("Proxy configuration not provided");
                }
                else
                {
                    logger.LogInformation("Proxy configuration read");
                    HttpClient.DefaultProxy = proxy;
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Proxy configuration incorrect");
            }
            LogProxy();
        }

        private WebProxy? ParseConfiguration()
        {
            if (string.IsNullOrWhiteSpace(proxyOptions.ProxyServer))
            {
                return null;
            }

            var bypass = proxyOptions.BypassList;
            // The "<local>" token becomes WebProxy's bypass-on-local flag and is stripped out, so
            // it is not also turned into a host pattern.
            var useLocal = bypass.Contains("<local>", StringComparison.OrdinalIgnoreCase);

            if (useLocal == true)
            {
                bypass = bypass.Replace("<local>", string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            // Semicolon-separated entries become bypass regexes; for example, "*.corp.local"
            // becomes ".*\.corp\.local".
            var bypassList = string.IsNullOrWhiteSpace(bypass)
                ? null
                : bypass
                      .Split([";"], StringSplitOptions.RemoveEmptyEntries)
                      .Select(ConvertUriStringToRegex)
                      .ToArray();

            return new(proxyOptions.ProxyServer, useLocal, bypassList!);
        }

        private void LogProxy()
        {
            var proxies = HttpClient.DefaultProxy;

            // The lookups below only feed log entries, so they are skipped when Information
            // logging is off.
            if (logger.IsEnabled(LogLevel.Information) == false)
            {
                return;
            }

            var urls = proxyOptions.VerificationUrls;
            if (urls is null)
            {
                return;
            }

            // try retreive proxy for each url
            foreach (var url in urls)
            {
                var proxyUrl = proxies.GetProxy(new Uri(url ?? ""));
                // GetProxy returns the destination itself for bypassed hosts, so a result that
                // starts with the URL is reported as direct access.
                var proxyUrlResult = proxyUrl is null || proxyUrl.AbsoluteUri.StartsWith(url)
                    ? "direct access (no proxy)"
                    : $"'{proxyUrl}'";

                logger.LogInformation("Proxy to '{Url}': {ProxyUrl}"
                    , url
                    , proxyUrlResult
                );
            }
        }

        /// <summary>
        /// Escapes every regex metacharacter, then turns the escaped asterisk back into ".*", so
        /// "*" is the only wildcard.
        /// </summary>
        private static string ConvertUriStringToRegex(string uriString)
        {
            return Regex
                .Escape(uriString)
                .Replace("\\*", ".*");
        }
    }
}
