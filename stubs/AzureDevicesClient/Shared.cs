// Stand-in for Microsoft.Azure.Devices.Shared (not served here): the symmetric key security provider, the twin
// property collection, and the shared access signatures the provisioning service and the IoT hub take.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Azure.Devices.Shared
{
    public abstract class SecurityProvider : IDisposable
    {
        public abstract string GetRegistrationID();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }

    public class SecurityProviderSymmetricKey : SecurityProvider
    {
        private readonly string registrationId;
        private readonly string primaryKey;
        private readonly string secondaryKey;

        public SecurityProviderSymmetricKey(string registrationId, string primaryKey, string secondaryKey)
        {
            this.registrationId = registrationId;
            this.primaryKey = primaryKey;
            this.secondaryKey = secondaryKey;
        }

        public override string GetRegistrationID() => registrationId;

        public string GetPrimaryKey() => primaryKey;

        public string GetSecondaryKey() => secondaryKey;

        protected override void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Twin properties, kept as a JSON object.</summary>
    public class TwinCollection
    {
        private readonly JsonObject properties = new();

        public object? this[string propertyName]
        {
            get => properties[propertyName];
            set => properties[propertyName] = JsonSerializer.SerializeToNode(value);
        }

        public string ToJson() => properties.ToJsonString();
    }

    /// <summary>Shared access signature: HMAC-SHA256 of the URL-encoded resource and the expiry, keyed with the base64 key.</summary>
    public static class SharedAccessSignature
    {
        public static string Build(string resource, string base64Key, string? keyName = null, TimeSpan? lifetime = null)
        {
            string audience = WebUtility.UrlEncode(resource);
            long expiry = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromHours(1)).ToUnixTimeSeconds();
            using HMACSHA256 hmac = new(Convert.FromBase64String(base64Key));
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(audience + "\n" + expiry)));
            string token = $"SharedAccessSignature sr={audience}&sig={WebUtility.UrlEncode(signature)}&se={expiry}";
            return keyName is null ? token : token + "&skn=" + keyName;
        }

        /// <summary>The base URI of a host name: plain HTTP for a loopback host (the local cloud stand-in), HTTPS otherwise.</summary>
        public static Uri BaseUri(string host)
        {
            string name = host.Split(':')[0];
            bool loopback = name == "localhost" || (IPAddress.TryParse(name, out IPAddress? address) && IPAddress.IsLoopback(address));
            return new Uri((loopback ? "http://" : "https://") + host.TrimEnd('/') + "/");
        }
    }
}
