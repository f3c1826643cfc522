namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Only groups the nested types that mirror the GraphQL response; the outer class carries no data
/// of its own.
/// </summary>
public class ClientCredentialsFromTenantTokenModel
{
    public ClientCredentialsFromTenantTokenModel()
    {
    }

    public class ClientCredentialsFromTenantTokenModelRootObject
    {
        /// <summary>
        /// JSON wrapper: { "ClientCredentialsFromTenantToken": { ... } }
        /// </summary>
        public ClientCredentialsFromTenantToken? ClientCredentialsFromTenantToken { get; set; }
    }

    /// <summary>
    /// Secret is masked when this object is destructured into logs, so keep the attribute when the
    /// value moves to another type.
    /// </summary>
    public class ClientCredentialsFromTenantToken
    {
        /// <summary>
        /// The Id of the ClientCredentials
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// The Secret of the ClientCredentials
        /// </summary>
        [Destructurama.Attributed.LogMasked]
        public string? Secret { get; set; }
    }
}
