/*
 * Holds PEM text for a client certificate, its key and a root; complete needs certificate and key,
 * root optional.
 */
namespace EvvoNia.Lutron.Core
{
    public sealed class LeapCredentials
    {
        public string CertificatePem { get; set; }
        public string PrivateKeyPem { get; set; }
        public string RootPem { get; set; }
        public bool Imported { get; set; }

        public bool IsComplete =>
            !string.IsNullOrEmpty(CertificatePem) && !string.IsNullOrEmpty(PrivateKeyPem);
    }
}
