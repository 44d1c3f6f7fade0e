using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// The LEAP client the driver drives: pairing, the connection and its reconnect loop,
    /// discovery into a LutronProject, zone/button commands, zone status and button events,
    /// and the local motion of shades that report no position.
    ///
    /// Events come from the LeapConnection reader thread, the reconnect loop or timers;
    /// commands may be called from any thread. One lock guards the state, and events are
    /// always raised outside it.
    ///
    /// Every background activity (the connect/retry loop, a pairing, a shade's travel timer)
    /// owns a CancellationTokenSource kept in a field. Replacing the field under the lock makes
    /// the old activity stale at once: it checks that its token is still the current one before
    /// changing any state, so a cancel that lands late can never overwrite newer state.
    /// </summary>
    public sealed class LutronController : IDisposable
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>How long pairing waits for the processor's button to be pressed.</summary>
        private static readonly TimeSpan PairingWait = TimeSpan.FromMinutes(3);
        /// <summary>The first wait after a lost connection; it doubles per failure up to the bound.</summary>
        private const int FirstRetrySeconds = 5;
        private const int MaxRetrySeconds = 30;
        private const string ThisDeviceUrl = "/device?where=IsThisDevice:true";
        private const string DisplayName = "EvvoNia Crestron";

        private readonly ILeapStreamFactory _streams;
        private readonly Action<string> _log;
        private readonly Action<string> _trace;
        private readonly object _lock = new object();
        private readonly Dictionary<string, ZoneState> _zones = new Dictionary<string, ZoneState>(StringComparer.Ordinal);
        private readonly Dictionary<string, ShadeMotion> _motions = new Dictionary<string, ShadeMotion>(StringComparer.Ordinal);
        private readonly Dictionary<string, CancellationTokenSource> _motionTimers =
            new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        /// <summary>Buttons whose events the current connection is subscribed to.</summary>
        private readonly HashSet<string> _subscribed = new HashSet<string>(StringComparer.Ordinal);

        private string _host = string.Empty;
        private LeapCredentials _credentials = new LeapCredentials();
        private LutronProject _project = new LutronProject();
        private LeapState _state = LeapState.NotConfigured;
        private int _retrySeconds;
        private string _lastError;
        private bool _discovering;
        private string _processorName, _processorModel, _processorSerial, _leapVersion;
        private TimeSpan _travelTime = TimeSpan.FromSeconds(20);
        /// <summary>The connection in use; set as soon as it is opened, so Stop can close it mid-connect.</summary>
        private LeapConnection _connection;
        /// <summary>The running connect/retry loop; null when none runs.</summary>
        private CancellationTokenSource _runCts;
        private CancellationTokenSource _pairCts;
        private bool _disposed;

        public LutronController(ILeapStreamFactory streams, Action<string> log, Action<string> trace)
        {
            _streams = streams;
            _log = log ?? (_ => { });
            _trace = trace;
        }

        public event Action StateChanged;
        public event Action<ZoneState> ZoneChanged;
        public event Action<string, string> ButtonEvent;
        public event Action<LutronProject> ProjectChanged;
        public event Action<LeapCredentials> CredentialsChanged;
        public event Action<PairingStep, string> PairingProgress;
        public event Action<string, ShadeMotion> ShadeMotionChanged;

        // --- State ----------------------------------------------------------

        public LeapState State { get { lock (_lock) return _state; } }
        public bool IsOnline => State == LeapState.Online;
        /// <summary>Seconds left before the next connection attempt; 0 when none is waiting.</summary>
        public int RetrySeconds { get { lock (_lock) return _retrySeconds; } }
        public string LastError { get { lock (_lock) return _lastError; } }
        public bool IsDiscovering { get { lock (_lock) return _discovering; } }
        public string ProcessorName { get { lock (_lock) return _processorName; } }
        public string ProcessorModel { get { lock (_lock) return _processorModel; } }
        public string ProcessorSerial { get { lock (_lock) return _processorSerial; } }
        public string LeapVersion { get { lock (_lock) return _leapVersion; } }
        public LeapCredentials Credentials { get { lock (_lock) return _credentials; } }
        public LutronProject Project { get { lock (_lock) return _project; } }

        /// <summary>How long a shade without position feedback takes to open or close.</summary>
        public TimeSpan ShadeTravelTime
        {
            get { lock (_lock) return _travelTime; }
            set { lock (_lock) _travelTime = value; }
        }

        /// <summary>Asked before every command; null means commands are allowed.</summary>
        public Func<bool> CommandsAllowed { get; set; }

        // --- Life -----------------------------------------------------------

        /// <summary>Takes the saved pairing and project without connecting.</summary>
        public void Load(LeapCredentials credentials, LutronProject project)
        {
            lock (_lock)
            {
                _credentials = credentials ?? new LeapCredentials();
                _project = project ?? new LutronProject();
            }
        }

        /// <summary>
        /// Sets the host (and the credentials and project when given) and connects when both a
        /// host and complete credentials are there. A loop already running for the same host and
        /// credentials is left alone, so applying unrelated settings does not drop the connection.
        /// </summary>
        public void Configure(string host, LeapCredentials credentials, LutronProject project)
        {
            bool unchanged;
            lock (_lock)
            {
                host = (host ?? string.Empty).Trim();
                unchanged = _runCts != null && host == _host && project == null
                    && (credentials == null || credentials == _credentials);
                _host = host;
                if (credentials != null) _credentials = credentials;
                if (project != null) _project = project;
            }
            if (!unchanged) Connect(true);
        }

        /// <summary>Disconnects and stays disconnected until Configure, Restart or a pairing.</summary>
        public void Stop() => Connect(false);

        /// <summary>Drops the connection (or the retry wait) and connects again now.</summary>
        public void Restart() => Connect(true);

        public void Dispose()
        {
            List<CancellationTokenSource> timers;
            CancellationTokenSource pairing;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                timers = _motionTimers.Values.ToList();
                _motionTimers.Clear();
                pairing = _pairCts;
                _pairCts = null;
            }
            foreach (CancellationTokenSource t in timers) t.Cancel();
            pairing?.Cancel();
            Connect(false);
        }

        /// <summary>
        /// Ends the running loop and its connection, then starts a new loop when asked and
        /// possible; otherwise the state says why there is none.
        /// </summary>
        private void Connect(bool start)
        {
            CancellationTokenSource old, run = null;
            LeapConnection connection;
            string host;
            LeapCredentials credentials;
            bool changed;
            lock (_lock)
            {
                (LeapState, int) before = (_state, _retrySeconds);
                old = _runCts;
                connection = _connection;
                _runCts = null;
                _connection = null;
                host = _host;
                credentials = _credentials;
                _retrySeconds = 0;
                if (start && !_disposed && host.Length > 0 && credentials.IsComplete)
                {
                    run = _runCts = new CancellationTokenSource();
                    _state = LeapState.Connecting;
                }
                else
                {
                    _state = IdleState();
                }
                changed = before != (_state, _retrySeconds);
            }
            old?.Cancel();
            connection?.Close("stopped");
            // Nothing is raised when the state stays as it was (say, not paired and configured again).
            if (changed) RaiseStateChanged();
            if (run != null)
            {
                CancellationToken ct = run.Token;
                Task.Run(() => RunAsync(host, credentials, ct));
            }
        }

        /// <summary>The state while no loop runs: what is missing, else plain Disconnected.</summary>
        private LeapState IdleState() => _host.Length == 0 ? LeapState.NotConfigured
            : !_credentials.IsComplete ? LeapState.NotPaired : LeapState.Disconnected;

        /// <summary>True while ct belongs to the loop that is current. Call under the lock.</summary>
        private bool IsCurrent(CancellationToken ct) => _runCts != null && _runCts.Token == ct;

        // --- Connection loop -------------------------------------------------

        /// <summary>
        /// Connects, stays until the connection ends, then counts the retry wait down once a
        /// second and tries again, until Stop, Restart or Dispose makes this loop stale.
        /// </summary>
        private async Task RunAsync(string host, LeapCredentials credentials, CancellationToken ct)
        {
            int wait = FirstRetrySeconds;
            while (true)
            {
                var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                string reason;
                try
                {
                    await OpenAsync(host, credentials, closed, ct).ConfigureAwait(false);
                    wait = FirstRetrySeconds;
                    reason = await closed.Task.ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    reason = e.Message;
                }

                LeapConnection lost;
                lock (_lock)
                {
                    if (!IsCurrent(ct)) return;
                    lost = _connection;
                    _connection = null;
                    _state = LeapState.Disconnected;
                    _lastError = reason;
                }
                lost?.Close(reason);
                _log("LEAP desconectado (" + reason + "); nova tentativa em " + wait + " s.");

                for (int s = wait; s > 0; s--)
                {
                    lock (_lock)
                    {
                        if (!IsCurrent(ct)) return;
                        _retrySeconds = s;
                    }
                    RaiseStateChanged();
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
                wait = Math.Min(wait * 2, MaxRetrySeconds);

                lock (_lock)
                {
                    if (!IsCurrent(ct)) return;
                    _retrySeconds = 0;
                    _state = LeapState.Connecting;
                }
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Opens the mutual-TLS connection, reads the processor, subscribes to zone status and
        /// to the project's buttons, then goes Online. The reason the connection ends goes to closed.
        /// </summary>
        private async Task OpenAsync(string host, LeapCredentials credentials,
            TaskCompletionSource<string> closed, CancellationToken ct)
        {
            X509Certificate2 certificate = LeapCrypto.CreateClientCertificate(
                credentials.CertificatePem, credentials.PrivateKeyPem, out string _);
            Stream stream = await OpenStreamAsync(host, LeapProtocol.LeapPort, certificate, credentials.RootPem, ct).ConfigureAwait(false);
            var connection = new LeapConnection(stream, _trace);
            connection.MessageReceived += OnMessage;
            connection.Closed += reason => closed.TrySetResult(reason);
            bool current;
            lock (_lock)
            {
                current = IsCurrent(ct);
                if (current)
                {
                    _connection = connection;
                    _subscribed.Clear();
                }
            }
            if (!current)
            {
                connection.Dispose();
                throw new OperationCanceledException();
            }
            connection.Start();

            string version = (await ReadAsync(connection, "/server", "Servers").ConfigureAwait(false))
                .FirstOrDefault().Str("ProtocolVersion");
            Dictionary<string, object> processor = (await ReadAsync(connection, ThisDeviceUrl, "Devices").ConfigureAwait(false))
                .FirstOrDefault();
            // The answer carries the current statuses, which OnMessage hands to ZoneChanged.
            await RequestAsync(connection, "SubscribeRequest", "/zone/status").ConfigureAwait(false);
            await SubscribeButtonsAsync(connection, Project).ConfigureAwait(false);

            string model = processor.Str("ModelNumber"), serial = processor.Str("SerialNumber");
            lock (_lock)
            {
                if (!IsCurrent(ct)) return;
                _leapVersion = version;
                _processorName = processor.Str("Name");
                _processorModel = model;
                _processorSerial = serial;
                _state = LeapState.Online;
                _retrySeconds = 0;
                _lastError = null;
            }
            _log("LEAP conectado a " + host + " (" + model + " " + serial + ", LEAP " + version + ").");
            RaiseStateChanged();
        }

        /// <summary>Opens a stream, bounded by the request timeout as well as by ct.</summary>
        private async Task<Stream> OpenStreamAsync(string host, int port, X509Certificate2 certificate, string rootPem, CancellationToken ct)
        {
            using (var open = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                open.CancelAfter(RequestTimeout);
                try
                {
                    return await _streams.OpenAsync(host, port, certificate, rootPem, open.Token).ConfigureAwait(false);
                }
                catch (Exception) when (open.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    throw new LeapException("connect timeout: " + host + ":" + port);
                }
            }
        }

        /// <summary>
        /// Subscribes to the events of the project's buttons not yet subscribed on this
        /// connection, one at a time. A refused button is logged and skipped; a lost
        /// connection ends the whole run.
        /// </summary>
        private async Task SubscribeButtonsAsync(LeapConnection connection, LutronProject project)
        {
            List<string> fresh;
            lock (_lock)
            {
                fresh = project.Keypads.SelectMany(k => k.Buttons).Select(b => b.Id)
                    .Where(id => id != null && _subscribed.Add(id)).ToList();
            }
            foreach (string id in fresh)
            {
                try
                {
                    await RequestAsync(connection, "SubscribeRequest", "/button/" + id + "/status/event").ConfigureAwait(false);
                }
                catch (LeapException e) when (connection.IsOpen)
                {
                    _log("Falha ao assinar eventos do botão " + id + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Every message of the LEAP connection, on its reader thread: zone statuses (events and
        /// the answers to reads and subscriptions alike) and button events.
        /// </summary>
        private void OnMessage(LeapMessage msg)
        {
            foreach (ZoneState zone in LeapProtocol.ParseZoneStatuses(msg))
            {
                lock (_lock) _zones[zone.ZoneId] = zone;
                Fire(() => ZoneChanged?.Invoke(zone));
            }

            // Only pushed events (no ClientTag) are presses; a subscription's answer only
            // reports the button's last state.
            if (msg.ClientTag != null) return;
            (string buttonId, string eventType)? press = LeapProtocol.ParseButtonEvent(msg);
            if (press == null) return;
            Fire(() => ButtonEvent?.Invoke(press.Value.buttonId, press.Value.eventType));
            RunLinks(press.Value.buttonId, press.Value.eventType);
        }

        private static async Task<LeapMessage> RequestAsync(LeapConnection connection, string type, string url, object body = null)
        {
            LeapMessage answer = await connection.RequestAsync(type, url, body, RequestTimeout).ConfigureAwait(false);
            if (!answer.IsOk)
                throw new LeapException(url + ": " + (answer.StatusCode.Length > 0 ? answer.StatusCode : "no status"));
            return answer;
        }

        /// <summary>Reads url and returns the objects of the answer's list under key.</summary>
        private static async Task<List<Dictionary<string, object>>> ReadAsync(LeapConnection connection, string url, string key)
        {
            LeapMessage answer = await RequestAsync(connection, "ReadRequest", url).ConfigureAwait(false);
            return (answer.Body.Arr(key) ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
        }

        // --- Pairing ----------------------------------------------------------

        /// <summary>
        /// Pairs with the processor on its pairing port: a new key and CSR, a wait for the
        /// processor's button, then the signed certificate becomes the credentials and the
        /// controller connects with them. Progress goes to PairingProgress; a new call replaces
        /// one still running.
        /// </summary>
        public async Task PairAsync()
        {
            string host;
            CancellationTokenSource old, cts;
            lock (_lock)
            {
                if (_disposed) return;
                host = _host;
                old = _pairCts;
                cts = _pairCts = host.Length > 0 ? new CancellationTokenSource() : null;
            }
            old?.Cancel();
            if (cts == null)
            {
                Progress(PairingStep.Failed, "no processor address");
                return;
            }

            CancellationToken ct = cts.Token;
            LeapConnection connection = null;
            try
            {
                Progress(PairingStep.GeneratingKey, null);
                RSAParameters key = await Task.Run(() => LeapCrypto.GenerateKey()).ConfigureAwait(false);
                string csr = LeapCrypto.CreateCsr(key, DisplayName);

                Progress(PairingStep.Connecting, null);
                Stream stream = await OpenStreamAsync(host, LeapProtocol.PairingPort, null, null, ct).ConfigureAwait(false);
                connection = new LeapConnection(stream, _trace);
                var pressed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                connection.MessageReceived += msg =>
                {
                    List<object> permissions = msg.Body.Obj("Status").Arr("Permissions");
                    if (permissions != null && permissions.Contains("PhysicalAccess")) pressed.TrySetResult(true);
                };
                connection.Closed += reason => pressed.TrySetException(new LeapException(reason));
                connection.Start();

                Progress(PairingStep.PressButton, null);
                Task wait = Task.Delay(PairingWait, ct);
                if (await Task.WhenAny(pressed.Task, wait).ConfigureAwait(false) == wait)
                {
                    ct.ThrowIfCancellationRequested();
                    _log("Pareamento: o botão do processador não foi pressionado a tempo.");
                    Progress(PairingStep.Timeout, null);
                    return;
                }
                await pressed.Task.ConfigureAwait(false);

                Progress(PairingStep.Requesting, null);
                var body = new Dictionary<string, object>
                {
                    ["CommandType"] = "CSR",
                    ["Parameters"] = new Dictionary<string, object>
                    {
                        ["CSR"] = csr,
                        ["DisplayName"] = DisplayName,
                        ["DeviceUID"] = "000000000000",
                        ["Role"] = "Admin",
                    },
                };
                LeapMessage answer = await RequestAsync(connection, "CreateRequest", "/pair", body).ConfigureAwait(false);
                Dictionary<string, object> signed = answer.Body.Obj("SigningResult");
                string certificate = signed.Str("Certificate");
                if (string.IsNullOrEmpty(certificate)) throw new LeapException("no certificate in the answer");

                var credentials = new LeapCredentials
                {
                    CertificatePem = certificate,
                    PrivateKeyPem = LeapCrypto.WritePrivateKey(key),
                    RootPem = signed.Str("RootCertificate"),
                };
                lock (_lock)
                {
                    if (_pairCts != cts) return;
                    _credentials = credentials;
                }
                _log("Pareamento concluído com " + host + ".");
                Fire(() => CredentialsChanged?.Invoke(credentials));
                Progress(PairingStep.Paired, null);
                Connect(true);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Replaced by a newer pairing or disposed: nothing to report.
            }
            catch (Exception e)
            {
                lock (_lock) _lastError = e.Message;
                _log("Pareamento falhou: " + e.Message);
                Progress(PairingStep.Failed, e.Message);
            }
            finally
            {
                connection?.Dispose();
                lock (_lock)
                {
                    if (_pairCts == cts) _pairCts = null;
                }
            }
        }

        /// <summary>Uses credentials made elsewhere (an imported certificate) and reconnects with them.</summary>
        public void ImportCredentials(LeapCredentials credentials)
        {
            bool hasHost;
            lock (_lock)
            {
                _credentials = credentials ?? new LeapCredentials();
                hasHost = _host.Length > 0;
            }
            Fire(() => CredentialsChanged?.Invoke(credentials));
            if (hasHost) Connect(true);
        }

        /// <summary>Drops the pairing and disconnects; the state then says what is missing.</summary>
        public void ForgetPairing()
        {
            var empty = new LeapCredentials();
            lock (_lock) _credentials = empty;
            _log("Pareamento LEAP apagado.");
            Fire(() => CredentialsChanged?.Invoke(empty));
            Connect(false);
        }

        private void Progress(PairingStep step, string detail) => Fire(() => PairingProgress?.Invoke(step, detail));

        // --- Discovery --------------------------------------------------------

        /// <summary>
        /// Reads zones, keypads with their buttons and the programmed virtual buttons into a new
        /// project, keeping the shade links whose zone remains. False when offline, already
        /// discovering, or a read fails (LastError says why).
        /// </summary>
        public async Task<bool> DiscoverAsync()
        {
            LeapConnection connection;
            bool started = false;
            lock (_lock)
            {
                connection = _state == LeapState.Online ? _connection : null;
                if (connection == null) _lastError = "not online";
                else if (_discovering) _lastError = "discovery already running";
                else started = _discovering = true;
            }
            RaiseStateChanged();
            if (!started) return false;

            try
            {
                _log("Descobrindo dispositivos LEAP...");
                string serial = (await ReadAsync(connection, ThisDeviceUrl, "Devices").ConfigureAwait(false))
                    .FirstOrDefault().Str("SerialNumber");

                // Areas only add their name to labels; a processor without them still discovers.
                var areas = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    foreach (Dictionary<string, object> area in await ReadAsync(connection, "/area", "Areas").ConfigureAwait(false))
                        if (area.Str("href") != null) areas[area.Str("href")] = area.Str("Name");
                }
                catch (LeapException e) when (connection.IsOpen)
                {
                    _log("Áreas não lidas (" + e.Message + "); rótulos sem área.");
                }

                var project = new LutronProject { ProcessorSerial = serial };
                foreach (Dictionary<string, object> zone in await ReadAsync(connection, "/zone", "Zones").ConfigureAwait(false))
                {
                    string id = LeapProtocol.IdFromHref(zone);
                    string controlType = zone.Str("ControlType");
                    (ZoneKind kind, LightType type)? kind = LeapProtocol.Classify(controlType);
                    if (id == null || kind == null) continue;
                    project.Zones.Add(new LutronZone
                    {
                        Id = id,
                        Label = Label(areas, zone),
                        Kind = kind.Value.kind,
                        LightType = kind.Value.type,
                        ControlType = controlType,
                        IsPositional = kind.Value.kind == ZoneKind.Shade && !controlType.Contains("OpenClose"),
                    });
                }

                // Keypads are the devices with button groups; a button belongs to the keypad
                // owning its parent group.
                var groups = new Dictionary<string, LutronKeypad>(StringComparer.Ordinal);
                foreach (Dictionary<string, object> device in await ReadAsync(connection, "/device", "Devices").ConfigureAwait(false))
                {
                    List<object> buttonGroups = device.Arr("ButtonGroups");
                    string id = LeapProtocol.IdFromHref(device);
                    if (id == null || buttonGroups == null || buttonGroups.Count == 0) continue;
                    var keypad = new LutronKeypad { DeviceId = id, Label = Label(areas, device) };
                    project.Keypads.Add(keypad);
                    foreach (Dictionary<string, object> group in buttonGroups.OfType<Dictionary<string, object>>())
                        if (group.Str("href") != null) groups[group.Str("href")] = keypad;
                }
                foreach (Dictionary<string, object> button in await ReadAsync(connection, "/button", "Buttons").ConfigureAwait(false))
                {
                    string id = LeapProtocol.IdFromHref(button);
                    if (id == null || !groups.TryGetValue(button.Obj("Parent").Str("href") ?? string.Empty, out LutronKeypad keypad))
                        continue;
                    string engraving = button.Obj("Engraving").Str("Text");
                    keypad.Buttons.Add(new LutronButton
                    {
                        Id = id,
                        Name = string.IsNullOrEmpty(engraving) ? button.Str("Name") : engraving,
                        Number = (int)(button.Num("ButtonNumber") ?? 0),
                    });
                }
                foreach (LutronKeypad keypad in project.Keypads)
                    keypad.Buttons = keypad.Buttons.OrderBy(b => b.Number).ToList();

                foreach (Dictionary<string, object> virtualButton in await ReadAsync(connection, "/virtualbutton", "VirtualButtons").ConfigureAwait(false))
                {
                    string id = LeapProtocol.IdFromHref(virtualButton);
                    if (id != null && virtualButton.TryGetValue("IsProgrammed", out object programmed) && programmed is true)
                        project.VirtualButtons.Add(new LutronVirtualButton { Id = id, Name = virtualButton.Str("Name") });
                }

                var zoneIds = new HashSet<string>(project.Zones.Select(z => z.Id), StringComparer.Ordinal);
                lock (_lock)
                {
                    project.Links = _project.Links.Where(l => zoneIds.Contains(l.ZoneId)).ToList();
                    _project = project;
                }
                _log("Descoberta: " + project.Zones.Count + " zonas, " + project.Keypads.Count + " keypads, "
                    + project.VirtualButtons.Count + " cenas.");
                Fire(() => ProjectChanged?.Invoke(project));
                await SubscribeButtonsAsync(connection, project).ConfigureAwait(false);
                await RequestAsync(connection, "ReadRequest", "/zone/status").ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                lock (_lock) _lastError = e.Message;
                _log("Descoberta falhou: " + e.Message);
                return false;
            }
            finally
            {
                lock (_lock) _discovering = false;
                RaiseStateChanged();
            }
        }

        /// <summary>The object's Name, after its area's name when it has one.</summary>
        private static string Label(Dictionary<string, string> areas, Dictionary<string, object> item)
        {
            string name = item.Str("Name") ?? string.Empty;
            string href = item.Obj("AssociatedArea").Str("href");
            return href != null && areas.TryGetValue(href, out string area) && !string.IsNullOrEmpty(area)
                ? area + " " + name
                : name;
        }

        /// <summary>Forgets everything discovery found, links included.</summary>
        public void ClearDiscovery()
        {
            var empty = new LutronProject();
            lock (_lock) _project = empty;
            _log("Descoberta apagada.");
            Fire(() => ProjectChanged?.Invoke(empty));
        }

        /// <summary>Reads every zone status again; each one reaches ZoneChanged through OnMessage.</summary>
        public async Task RefreshAllAsync()
        {
            LeapConnection connection = OnlineConnection("RefreshAll");
            if (connection == null) return;
            try
            {
                await RequestAsync(connection, "ReadRequest", "/zone/status").ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Fail("RefreshAll", e);
            }
        }

        // --- Commands ---------------------------------------------------------

        public void SetLightLevel(string zoneId, double level, double fade)
        {
            LutronZone zone = FindZone(zoneId);
            if (zone == null) return;
            object body = zone.LightType == LightType.Relay
                ? LeapProtocol.GoToLevel(level > 0 ? 100 : 0)
                : LeapProtocol.GoToDimmedLevel(Round(level), fade);
            SendZone(zoneId, "SetLightLevel", body);
        }

        public void SetColorTemperature(string zoneId, int kelvin, double fade) =>
            SendZone(zoneId, "SetColorTemperature", LeapProtocol.GoToWhiteTuningLevel(kelvin, fade));

        public void Raise(string zoneId) => SendZone(zoneId, "Raise", LeapProtocol.SimpleCommand("Raise"));

        public void Lower(string zoneId) => SendZone(zoneId, "Lower", LeapProtocol.SimpleCommand("Lower"));

        public void StopZone(string zoneId) => SendZone(zoneId, "StopZone", LeapProtocol.SimpleCommand("Stop"));

        public void OpenShade(string zoneId) =>
            MoveShade(zoneId, "OpenShade", 100, "Raise", ShadeMotion.Opening, ShadeMotion.Opened);

        public void CloseShade(string zoneId) =>
            MoveShade(zoneId, "CloseShade", 0, "Lower", ShadeMotion.Closing, ShadeMotion.Closed);

        public void StopShade(string zoneId)
        {
            LutronZone zone = FindZone(zoneId);
            if (zone == null || !SendZone(zoneId, "StopShade", LeapProtocol.SimpleCommand("Stop"))) return;
            if (!zone.IsPositional) SetMotion(zoneId, ShadeMotion.Stopped, null);
        }

        public void SetShadePosition(string zoneId, double position) =>
            SendZone(zoneId, "SetShadePosition", LeapProtocol.GoToLevel(Round(position)));

        /// <summary>Replaces the zone's keypad links in the project (no processor command).</summary>
        public void SetShadeLinks(string zoneId, List<ButtonLink> links)
        {
            if (!Allowed("SetShadeLinks " + zoneId)) return;
            LutronProject project;
            lock (_lock)
            {
                project = _project;
                project.Links = project.Links.Where(l => l.ZoneId != zoneId)
                    .Concat(links ?? new List<ButtonLink>()).ToList();
            }
            Fire(() => ProjectChanged?.Invoke(project));
        }

        public void PressButton(string buttonId) => Press("button", buttonId);

        public void PressVirtualButton(string id) => Press("virtualbutton", id);

        private void Press(string kind, string id) =>
            Send(kind + " " + id, "/" + kind + "/" + id + "/commandprocessor", LeapProtocol.SimpleCommand("PressAndRelease"));

        /// <summary>
        /// Positional shades go to a level; the others get Raise/Lower and move locally for
        /// ShadeTravelTime.
        /// </summary>
        private void MoveShade(string zoneId, string what, int level, string simple, ShadeMotion moving, ShadeMotion end)
        {
            LutronZone zone = FindZone(zoneId);
            if (zone == null) return;
            if (zone.IsPositional)
            {
                SendZone(zoneId, what, LeapProtocol.GoToLevel(level));
            }
            else if (SendZone(zoneId, what, LeapProtocol.SimpleCommand(simple)))
            {
                SetMotion(zoneId, moving, end);
            }
        }

        private bool SendZone(string zoneId, string what, object body)
        {
            return Send(what + " zona " + zoneId, "/zone/" + zoneId + "/commandprocessor", body);
        }

        /// <summary>
        /// Sends a command without waiting for its answer; false when it was refused (commands
        /// not allowed, or offline). A failed answer goes to the log and LastError.
        /// </summary>
        private bool Send(string what, string url, object body)
        {
            if (!Allowed(what)) return false;
            LeapConnection connection = OnlineConnection(what);
            if (connection == null) return false;
            _ = SendAsync(connection, what, url, body);
            return true;
        }

        private async Task SendAsync(LeapConnection connection, string what, string url, object body)
        {
            try
            {
                await RequestAsync(connection, "CreateRequest", url, body).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Fail(what, e);
            }
        }

        private bool Allowed(string what)
        {
            Func<bool> allowed = CommandsAllowed;
            if (allowed == null || allowed()) return true;
            _log("Comando recusado, comandos bloqueados: " + what);
            return false;
        }

        /// <summary>The connection when Online; otherwise logs the refusal and returns null.</summary>
        private LeapConnection OnlineConnection(string what)
        {
            LeapConnection connection;
            lock (_lock) connection = _state == LeapState.Online ? _connection : null;
            if (connection == null) _log("Comando ignorado, processador offline: " + what);
            return connection;
        }

        private LutronZone FindZone(string zoneId)
        {
            LutronZone zone = Project.Zones.FirstOrDefault(z => z.Id == zoneId);
            if (zone == null) _log("Zona desconhecida: " + zoneId);
            return zone;
        }

        private void Fail(string what, Exception e)
        {
            lock (_lock) _lastError = what + ": " + e.Message;
            _log("Falha em " + what + ": " + e.Message);
            RaiseStateChanged();
        }

        private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

        // --- Reads and shade motion --------------------------------------------

        /// <summary>The last status seen for a zone; null before any.</summary>
        public ZoneState LastZoneState(string zoneId)
        {
            lock (_lock) return zoneId != null && _zones.TryGetValue(zoneId, out ZoneState state) ? state : null;
        }

        /// <summary>The local motion of a shade without position feedback.</summary>
        public ShadeMotion Motion(string zoneId)
        {
            lock (_lock) return zoneId != null && _motions.TryGetValue(zoneId, out ShadeMotion motion) ? motion : ShadeMotion.Unknown;
        }

        /// <summary>
        /// Sets a shade's motion now and, when end is given, after ShadeTravelTime. One timer
        /// per zone: a new motion replaces (cancels) a pending end.
        /// </summary>
        private void SetMotion(string zoneId, ShadeMotion motion, ShadeMotion? end)
        {
            CancellationTokenSource old, timer = end != null ? new CancellationTokenSource() : null;
            TimeSpan travel;
            lock (_lock)
            {
                if (_disposed) return;
                _motionTimers.TryGetValue(zoneId, out old);
                if (timer != null) _motionTimers[zoneId] = timer;
                else _motionTimers.Remove(zoneId);
                _motions[zoneId] = motion;
                travel = _travelTime;
            }
            old?.Cancel();
            Fire(() => ShadeMotionChanged?.Invoke(zoneId, motion));
            if (timer != null) _ = EndMotionAsync(zoneId, end.Value, travel, timer);
        }

        private async Task EndMotionAsync(string zoneId, ShadeMotion end, TimeSpan travel, CancellationTokenSource timer)
        {
            try { await Task.Delay(travel, timer.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (_lock)
            {
                if (!_motionTimers.TryGetValue(zoneId, out CancellationTokenSource current) || current != timer) return;
                _motionTimers.Remove(zoneId);
                _motions[zoneId] = end;
            }
            Fire(() => ShadeMotionChanged?.Invoke(zoneId, end));
        }

        // --- Links ---------------------------------------------------------------

        /// <summary>
        /// Runs the links of a pressed keypad button on their shades, through the same command
        /// methods (so the same refusals apply).
        /// </summary>
        private void RunLinks(string buttonId, string eventType)
        {
            List<ButtonLink> links;
            lock (_lock) links = _project.Links.Where(l => l.ButtonId == buttonId).ToList();
            bool press = eventType == "Press";
            bool release = eventType == "Release";
            foreach (ButtonLink link in links)
            {
                switch (link.Function)
                {
                    case LinkFunction.Toggle:
                        if (!press) break;
                        if (IsOpenOrOpening(link.ZoneId)) CloseShade(link.ZoneId);
                        else OpenShade(link.ZoneId);
                        break;
                    case LinkFunction.Open:
                        if (press) OpenShade(link.ZoneId);
                        break;
                    case LinkFunction.Close:
                        if (press) CloseShade(link.ZoneId);
                        break;
                    case LinkFunction.Stop:
                        if (press) StopShade(link.ZoneId);
                        break;
                    case LinkFunction.OpenWhileHeld:
                        if (press) OpenShade(link.ZoneId);
                        else if (release) StopShade(link.ZoneId);
                        break;
                    case LinkFunction.CloseWhileHeld:
                        if (press) CloseShade(link.ZoneId);
                        else if (release) StopShade(link.ZoneId);
                        break;
                }
            }
        }

        /// <summary>
        /// What a toggle closes: a positional shade above level 0, or a shade opened or
        /// opening. Anything else (closed, closing, stopped, unknown) is opened.
        /// </summary>
        private bool IsOpenOrOpening(string zoneId)
        {
            LutronZone zone = Project.Zones.FirstOrDefault(z => z.Id == zoneId);
            if (zone != null && zone.IsPositional) return LastZoneState(zoneId)?.Level > 0;
            ShadeMotion motion = Motion(zoneId);
            return motion == ShadeMotion.Opened || motion == ShadeMotion.Opening;
        }

        // --- Events ----------------------------------------------------------------

        private void RaiseStateChanged() => Fire(() => StateChanged?.Invoke());

        /// <summary>
        /// Raises an event unless disposed; a throwing handler is logged so it cannot stop the
        /// loop or reader that raised it.
        /// </summary>
        private void Fire(Action raise)
        {
            lock (_lock)
            {
                if (_disposed) return;
            }
            try { raise(); }
            catch (Exception e) { _log("Erro num tratador de evento LEAP: " + e.Message); }
        }
    }
}
