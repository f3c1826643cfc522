namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public class ExchangePublicKeyModel
{
    public ExchangePublicKeyModel()
    {
    }

    /// <summary>
    /// Mirrors the JSON wrapper keyed "ExchangePublicKey"; it stays null when the response omits
    /// that field.
    /// </summary>
    public class ExchangePublicKeyModelRootObject
    {
        public ExchangePublicKey? ExchangePublicKey { get; set; }
    }

    /// <summary>
    /// Both key fields are nullable, so check Success and null before using them.
    /// </summary>
    public class ExchangePublicKey
    {
        /// <summary>
        /// Gets or sets a value indicating whether the operation was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the server public key used for encryption.
        /// </summary>
        public string? ServerPublicKey { get; set; }

        /// <summary>
        /// Gets or sets the initialization vector used for encryption.
        /// </summary>
        public string? ServerVector { get; set; }
    }
}
