/*
 * Opens a TCP connection to a host and port and returns a stream over it, either wrapped in TLS
 * 1.2 with an optional client certificate or left plain. Both factories close the socket on any
 * failure and rethrow. Cancellation is tied to closing the socket only while the connect, and for
 * TLS the handshake, is awaited. The TLS path accepts the server's certificate only if it chains
 * to the PEM root given, and accepts any certificate when no root is given.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Lutron.Core
{
    public sealed class TlsLeapStreamFactory : ILeapStreamFactory
    {
        public async Task<System.IO.Stream> OpenAsync(string host, int port,
            X509Certificate2 clientCertificate, string rootPem, CancellationToken ct)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                // ConnectAsync here takes no token, so cancelling closes the socket, which makes
                // the pending connect fail; the registration is disposed right after, so a later
                // cancel cannot close a live connection.
                using (ct.Register(() => tcp.Close()))
                {
                    await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                }

                // A cancel that lands just as the connect completes leaves a connected socket, so
                // this check throws OperationCanceledException and the catch closes it.
                ct.ThrowIfCancellationRequested();
                SetKeepAlive(tcp.Client);

                // Once paired, the processor must show a certificate issued by the root it gave at
                // pairing; it is not issued for the address it is reached at, so only the issuer
                // is checked. Without a root (pairing, an imported pair) there is nothing to check.
                X509Certificate2 root = string.IsNullOrEmpty(rootPem) ? null : X509Certificate2.CreateFromPem(rootPem);
                var ssl = new SslStream(tcp.GetStream(), false,
                    (sender, certificate, chain, errors) => root == null || IssuedBy(root, certificate),
                    (sender, targetHost, localCertificates, remoteCertificate,
                        acceptableIssuers) => clientCertificate);

                // The certificate is also passed to the handshake directly; a null one is left
                // out, so none is offered.
                var clientCertificates = new X509CertificateCollection();
                if (clientCertificate != null)
                {
                    clientCertificates.Add(clientCertificate);
                }

                using (ct.Register(() => tcp.Close()))
                {
                    await ssl.AuthenticateAsClientAsync(host, clientCertificates,
                        SslProtocols.Tls12, checkCertificateRevocation: false).ConfigureAwait(false);
                }

                ct.ThrowIfCancellationRequested();
                return new OwnedStream(ssl, tcp);
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }

        /// <summary>
        /// Builds a chain for the presented certificate that trusts only the given root, with
        /// revocation off; true means the chain reached that root.
        /// </summary>
        static bool IssuedBy(X509Certificate2 root, X509Certificate certificate)
        {
            using (var chain = new X509Chain())
            using (var presented = new X509Certificate2(certificate))
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(root);
                return chain.Build(presented);
            }
        }

        static void SetKeepAlive(Socket socket)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch
            {
                // keep-alive is a connection-dying safety net; never fatal
            }
        }
    }

    public sealed class PlainLeapStreamFactory : ILeapStreamFactory
    {
        public async Task<System.IO.Stream> OpenAsync(string host, int port,
            X509Certificate2 clientCertificate, string rootPem, CancellationToken ct)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                using (ct.Register(() => tcp.Close()))
                {
                    await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                }

                return new OwnedStream(tcp.GetStream(), tcp);
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }
    }
}
