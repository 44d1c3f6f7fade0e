// Stand-in for the lighting processor device: its TLS ports, certificates and pairing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Lutron.Core;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace EvvoNia.Lutron.LeapProcessor
{
    /// <summary>
    /// Stand-in for the lighting processor device. Listens on one loopback address at
    /// LeapProtocol.LeapPort (TLS, a client certificate issued by Root required) and
    /// LeapProtocol.PairingPort (TLS, no client certificate), answers the LEAP messages from its
    /// device data and keeps each zone's level and kelvin.
    /// </summary>
    public sealed partial class ProcessorStandIn : IDisposable
    {
        private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
        private const string ClientAuth = "1.3.6.1.5.5.7.3.2";

        private readonly Action<string> _print;
        private readonly X509Certificate2 _serverCertificate;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<TcpClient> _sockets = new List<TcpClient>();
        private readonly List<string> _commands = new List<string>();
        private readonly object _lock = new object();

        /// <summary>Reads the device data from a JSON file (see processor.json).</summary>
        public ProcessorStandIn(string address, string dataFile, Action<string> print, X509Certificate2 root = null)
            : this(address, (Json)MiniJson.Parse(File.ReadAllText(dataFile)), print, root)
        {
        }

        /// <summary>
        /// root: a root certificate with its private key from an earlier instance (its Root), so
        /// that client certificates issued before stay valid; null makes a new one.
        /// </summary>
        public ProcessorStandIn(string address, Json data, Action<string> print, X509Certificate2 root = null)
        {
            Address = address;
            _print = print ?? (line => { });
            Root = root ?? CreateRoot();
            _serverCertificate = CreateServerCertificate();
            LoadData(data);
        }

        public string Address { get; }

        /// <summary>The root certificate, with its private key, that signs the client certificates.</summary>
        public X509Certificate2 Root { get; }

        /// <summary>Every command line printed so far, oldest first.</summary>
        public IReadOnlyList<string> Commands
        {
            get { lock (_lock) return _commands.ToArray(); }
        }

        public void Start()
        {
            Listen(LeapProtocol.LeapPort, true);
            Listen(LeapProtocol.PairingPort, false);
            _print("processor stand-in on " + Address + ": LEAP port " + LeapProtocol.LeapPort +
                ", pairing port " + LeapProtocol.PairingPort);
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Dispose()
        {
            _cts.Cancel();
            List<TcpListener> listeners;
            List<TcpClient> sockets;
            lock (_lock)
            {
                listeners = new List<TcpListener>(_listeners);
                sockets = new List<TcpClient>(_sockets);
                _listeners.Clear();
                _sockets.Clear();
            }
            foreach (TcpListener listener in listeners) listener.Stop();
            foreach (TcpClient socket in sockets) socket.Close();
            _print("processor stand-in on " + Address + " stopped");
        }

        private void Command(string line)
        {
            lock (_lock) _commands.Add(line);
            _print(line);
        }

        private void Listen(int port, bool leap)
        {
            var listener = new TcpListener(IPAddress.Parse(Address), port);
            listener.Start();
            lock (_lock) _listeners.Add(listener);
            Task.Run(() => AcceptLoopAsync(listener, leap));
        }

        private async Task AcceptLoopAsync(TcpListener listener, bool leap)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
                catch (Exception) { return; } // stopped
                lock (_lock)
                {
                    if (_cts.IsCancellationRequested)
                    {
                        tcp.Close();
                        return;
                    }
                    _sockets.Add(tcp);
                }
                _ = ServeAsync(tcp, leap);
            }
        }

        private async Task ServeAsync(TcpClient tcp, bool leap)
        {
            string port = leap ? "LEAP" : "pairing";
            var ssl = new SslStream(tcp.GetStream(), false);
            try
            {
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _serverCertificate,
                    ClientCertificateRequired = leap,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        !leap || IssuedByRoot(certificate),
                }, _cts.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _print(port + " connection refused: " + e.Message);
                Drop(tcp);
                return;
            }

            _print(port + " connection from " + tcp.Client.RemoteEndPoint);
            var connection = new LeapConnection(ssl);
            connection.Closed += reason => Drop(tcp);
            if (leap)
            {
                AddClient(connection);
                connection.Start();
                return;
            }

            connection.MessageReceived += message => OnPairingMessage(connection, message);
            connection.Start();
            // The real processor waits for a person to press the pairing button on the device;
            // this stub presses it by itself two seconds after each pairing connection that is
            // still open.
            try { await Task.Delay(2000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (!connection.IsOpen) return;
            _print("pairing button pressed");
            Send(connection, Event("/status/permissions", "OneStatus", new Json
            {
                ["Status"] = new Json { ["Permissions"] = new List<object> { "Public", "PhysicalAccess" } },
            }));
        }

        private void Drop(TcpClient tcp)
        {
            lock (_lock) _sockets.Remove(tcp);
            tcp.Close();
        }

        private void OnPairingMessage(LeapConnection connection, LeapMessage message)
        {
            if (message.CommuniqueType != "CreateRequest" || message.Url != "/pair")
            {
                Send(connection, Answer(message, "404 NotFound"));
                return;
            }
            Json parameters = message.Body.Obj("Parameters");
            string certificate;
            try
            {
                CertificateRequest request = CertificateRequest.LoadSigningRequestPem(
                    parameters.Str("CSR"), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default,
                    RSASignaturePadding.Pkcs1);
                using (X509Certificate2 issued = Issue(request, ClientAuth))
                    certificate = issued.ExportCertificatePem();
            }
            catch (Exception e)
            {
                _print("pair refused: " + e.Message);
                Send(connection, Answer(message, "400 BadRequest"));
                return;
            }
            Command("pair " + parameters.Str("DisplayName"));
            Send(connection, Answer(message, "201 Created", "OneSigningResult", new Json
            {
                ["SigningResult"] = new Json
                {
                    ["Certificate"] = certificate,
                    ["RootCertificate"] = Root.ExportCertificatePem(),
                },
            }));
        }

        // --- Certificates ----------------------------------------------------

        private bool IssuedByRoot(X509Certificate certificate)
        {
            if (certificate == null) return false;
            using (var chain = new X509Chain())
            using (var presented = new X509Certificate2(certificate))
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(Root);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(presented);
            }
        }

        private static X509Certificate2 CreateRoot()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Processor Stand-in Root", key,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(10));
            }
        }

        private X509Certificate2 CreateServerCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + Address, key,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 issued = Issue(request, ServerAuth))
                using (X509Certificate2 withKey = issued.CopyWithPrivateKey(key))
                {
                    // SslStream wants a key it can use as a server's; a PFX round trip gives one.
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>An end-entity certificate signed by Root, for the given extended key usage.</summary>
        private X509Certificate2 Issue(CertificateRequest request, string usage)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid(usage) }, false));
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7F;
            return request.Create(Root, DateTimeOffset.UtcNow.AddDays(-1), Root.NotAfter, serial);
        }
    }
}
