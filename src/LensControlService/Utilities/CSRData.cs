/*
 * Holds the subject fields of a certificate signing request and joins them into one
 * distinguished-name string; each field defaults to empty, so all six parts always appear.
 */
namespace LensControlService.Utilities
{
    public record CSRData
    {
        public string CommonName { get; init; } = string.Empty;
        public string Country { get; init; } = string.Empty;
        public string Locality { get; init; } = string.Empty;
        public string Organization { get; init; } = string.Empty;
        public string State { get; init; } = string.Empty;
        public string Unit { get; init; } = string.Empty;
        /// <summary>
        /// The order is fixed as CN, OU, O, L, S, C; CommonName "a" and Country "US" with the rest
        /// empty give "CN=a,OU=,O=,L=,S=,C=US".
        /// </summary>
        public string CompleteSubjectName
        {
            get
            {
                return string.Concat(new[]
                {
                    "CN=", CommonName,
                    ",OU=", Unit,
                    ",O=", Organization,
                    ",L=", Locality,
                    ",S=", State,
                    ",C=", Country
                });
            }
        }
    }
}
