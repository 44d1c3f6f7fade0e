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
            X509Certificate2 clientCertificate, CancellationToken ct)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                using (ct.Register(() => tcp.Close()))
                {
                    await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                }

                ct.ThrowIfCancellationRequested();
                SetKeepAlive(tcp.Client);

                var ssl = new SslStream(tcp.GetStream(), false,
                    (sender, certificate, chain, errors) => true,
                    (sender, targetHost, localCertificates, remoteCertificate,
                        acceptableIssuers) => clientCertificate);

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
            X509Certificate2 clientCertificate, CancellationToken ct)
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
