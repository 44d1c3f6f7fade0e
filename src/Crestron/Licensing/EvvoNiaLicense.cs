/*
 * Keeps one driver's license state: it loads that state from a key-value store and decides between
 * a paid license, an hourly counted trial and off, then publishes a status line. Start or a key
 * change calls CheckLicense, which bumps a sequence number and runs the HTTP check (and, if
 * needed, an activation) on the thread pool through RunCheckAsync. The answer is taken back under
 * _gate and routed to LicenseOn, HandleRevoked or HandleUnknown, which set fields, call SaveState
 * and then UpdateStatus. Three named scheduler timers drive the trial tick, the daily check-in and
 * the one-shot retry. Start must run before any check is made, and after Dispose late answers are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Online license check, trial, re-validation, capabilities and the status
    /// text a driver shows on its main page.
    /// </summary>
    public sealed class EvvoNiaLicense : IDisposable
    {
        /// <summary>Version of this licensing code deployed on the Crestron side.</summary>
        public const string LibVersion = "crestron-1.0";

        /// <summary>
        /// A definitive "not licensed" server answer only switches the license
        /// off after this many consecutive confirmations.
        /// </summary>
        public const int RevokeConfirmations = 2;

        /// <summary>Longest store key the old key layout may still use.</summary>
        public const int MaxStoreKeyLength = 32;

        /// <summary>Confirmation delay of a revoked key; failed checks are tried again after 5, 60 and then every 360 minutes.</summary>
        public static readonly TimeSpan RevokeRecheck = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Indexed as RetryMinutes[_retryStep - 1] by ScheduleRetry, so the last entry repeats once
        /// the ladder is used up.
        /// </summary>
        public static readonly int[] RetryMinutes = { 5, 60, 360 };

        /// <summary>Interval of the daily license check-in.</summary>
        public static readonly TimeSpan CheckinInterval = TimeSpan.FromHours(24);

        /// <summary>One trial hour is counted per tick.</summary>
        public static readonly TimeSpan TrialTick = TimeSpan.FromHours(1);

        /// <summary>
        /// Timer names passed to the scheduler; Start, Stop and IsRunning address timers only by
        /// these strings, and Dispose stops exactly these three on a scheduler it does not own.
        /// </summary>
        internal const string TrialTimer = "LicenseTrialTimer";
        internal const string CheckinTimer = "LicenseCheckinTimer";
        internal const string RetryTimer = "LicenseRetryTimer";

        // Store key names. The trial keys are shared between all drivers of one
        // product (they are stored without the instance id), the license keys
        // are per device.
        private static readonly string[] InstanceNames =
        {
            "Enabled", "ActivationMAC", "ValidatedKey",
            "LicenseType", "LicensedDriverID", "LicenseTarget", "IsGlobal",
            "ActiveProductKey", "Capabilities"
        };
        /// <summary>
        /// Written through TrialKey, which leaves out the instance id. A LicenseOn or LicenseOff on
        /// any instance therefore saves TrialEnabled=false and TrialHours=0 for the whole product,
        /// and instances that load later see no trial.
        /// </summary>
        private static readonly string[] TrialNames = { "TrialEnabled", "TrialHours" };

        /// <summary>
        /// Guards every state field below; public members, timer callbacks and the transport
        /// continuations all take it before reading or writing state.
        /// </summary>
        private readonly object _gate = new object();
        private readonly LicenseConfig _config;
        private readonly ILicenseHost _host;
        private readonly ILicenseStore _store;
        private readonly ILicenseTransport _transport;
        private readonly ILicenseScheduler _scheduler;
        private readonly Action<string> _log;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// True when this object created the transport or scheduler itself, so Dispose disposes
        /// only those and merely stops its own timers on a shared scheduler.
        /// </summary>
        private readonly bool _ownsTransport;
        private readonly bool _ownsScheduler;

        /// <summary>
        /// Not readonly because SetLocale swaps the message set at run time.
        /// </summary>
        private LicenseMessages _msg;

        // ---- state ---------------------------------------------------------
        private bool _enabled;
        /// <summary>
        /// MAC recorded at the last successful check; MacMismatch compares the host MAC against it.
        /// </summary>
        private string _activationMac;
        private bool _trialEnabled;
        private int _trialHours;
        private string _validatedKey;
        private string _licenseType;
        private string _licensedDriverId;
        private string _licenseTarget;
        private bool _isGlobal;
        private string _activeProductKey;
        /// <summary>
        /// Uses ordinal comparison, so capability names are matched case-sensitively.
        /// </summary>
        private HashSet<string> _capabilities = new HashSet<string>(StringComparer.Ordinal);
        private string _statusText = string.Empty;
        private string _summary = string.Empty;
        private string _detail = string.Empty;
        private DateTime _updatedAt;
        /// <summary>
        /// While true, BuildSummary shows the checking headline instead of the stored state; every
        /// outcome path clears it before UpdateStatus.
        /// </summary>
        private bool _checking;
        /// <summary>
        /// Count of consecutive revoked answers for a validated key; reset by LicenseOn, LicenseOff
        /// and SetLicenseKey.
        /// </summary>
        private int _revokeStrikes;
        /// <summary>
        /// Position in RetryMinutes: 0 means no ladder step has been taken yet, and it is capped at
        /// RetryMinutes.Length.
        /// </summary>
        private int _retryStep;
        /// <summary>
        /// Incremented for each started check; a continuation whose captured value no longer
        /// matches has been superseded and discards its answer.
        /// </summary>
        private int _checkSeq;
        /// <summary>
        /// Cleaned key currently in force; empty means trial mode.
        /// </summary>
        private string _key = string.Empty;
        private bool _started;
        private bool _disposed;

        // ---- outside world -------------------------------------------------
        public Task LastCheck { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Fires on every status change - from the scheduler's callbacks or
        /// from a transport continuation. The driver marshals to its own UI thread.
        /// </summary>
        public event Action<LicenseStatus> StatusChanged;

        /// <summary>
        /// A null store falls back to the platform data store when TryCreate yields one, otherwise
        /// to an in-memory store, and the result is always wrapped in SafeLicenseStore. LoadState
        /// runs last because the store key names depend on _config.PersistKey and _host.InstanceId.
        /// </summary>
        public EvvoNiaLicense(
            LicenseConfig config,
            ILicenseHost host,
            Action<string> log = null,
            ILicenseStore store = null,
            ILicenseTransport transport = null,
            ILicenseScheduler scheduler = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Called before anything reads the configuration, so an invalid config fails
            // construction.
            _config.Validate();
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _log = log ?? (_ => { });
            _msg = LicenseMessages.For(config.Locale);

            var rawStore = store ??
                (ILicenseStore)CrestronDataStoreLicenseStore.TryCreate(_log) ??
                new MemoryLicenseStore();
            _store = new SafeLicenseStore(rawStore, _log);
            _ownsTransport = transport == null;
            _transport = transport ?? new HttpLicenseTransport();
            _ownsScheduler = scheduler == null;
            _scheduler = scheduler ?? new ThreadingLicenseScheduler(_log);
            LoadState();
        }

        /// <summary>True while the license is in force (paid or temporary trial).</summary>
        public bool IsValid
        {
            // Also true during a running trial, because CheckTrial sets _enabled.
            get { lock (_gate) return _enabled; }
        }

        public bool HasCapability(string name)
        {
            // An off license reports no capability even if a stale set is still held.
            lock (_gate) return _enabled && _capabilities.Contains(name);
        }

        /// <summary>Full status line: "dd/MM/yy HH:mm:ss : Summary - Detail".</summary>
        public string StatusText
        {
            get { lock (_gate) return _statusText; }
        }

        /// <summary>The colored headline (License: ...).</summary>
        public string Summary
        {
            get { lock (_gate) return _summary; }
        }

        /// <summary>The grey line below the headline.</summary>
        public string Text
        {
            // Same text as StatusText without the timestamp prefix.
            get { lock (_gate) return Compose(_summary, _detail); }
        }

        public LicenseStatus Status
        {
            // Builds a fresh snapshot under the lock, so the caller never sees a half-updated
            // state.
            get { lock (_gate) return BuildStatus(); }
        }

        // ---- module contract: lifecycle + customer-facing status -----------

        /// <summary>License key forwarded from the driver's key property.</summary>
        public void Start(string licenseKey)
        {
            lock (_gate)
            {
                // A second Start is ignored; a later key change must go through SetLicenseKey.
                if (_disposed || _started) return;
                _started = true;

                // Cleaned again here because Start is also public; CleanKey on an already cleaned
                // key returns it unchanged.
                _key = CleanKey(licenseKey);

                // daily check-in
                _scheduler.Start(CheckinTimer, CheckinInterval, true, OnCheckinTimer);
                // With a key, the check-in timer stays on and an online check runs; without one,
                // only the trial timer and CheckTrial run.
                if (_key.Length > 0)
                {
                    // A license already enabled from the store keeps showing its stored headline
                    // while the first check runs; only an off license shows the checking headline.
                    _checking = !_enabled;
                    UpdateStatus(_msg.Checking);
                    // A trial loaded from the store keeps counting down until the server answer
                    // decides.
                    if (_trialEnabled) EnsureTrialTimer();
                    CheckLicense(_key);
                    return;
                }

                EnsureTrialTimer();
                CheckTrial();
            }
        }

        /// <summary>Property changed: new license key.</summary>
        public void SetLicenseKey(string licenseKey)
        {
            // Cleaned before taking the lock so the comparison below uses the same form as _key.
            var key = CleanKey(licenseKey);

            lock (_gate)
            {
                if (_disposed) return;

                // Monitor locks are re-entrant, so calling Start while _gate is held here does not
                // block.
                if (!_started)
                {
                    Start(key);
                    return;
                }

                // Re-entering the key that produced the active paid license is a no-op; any other
                // key, or the same key while unvalidated, forces a fresh check.
                if (key == _key && IsKeyValidated(key)) return;

                _key = key;
                // A new key starts its revoke count and retry ladder from zero.
                _revokeStrikes = 0;
                CancelRetry();
                CheckLicense(key);
            }
        }

        /// <summary>
        /// Driver language changed: the status line is rebuilt in the new
        /// language.
        /// </summary>
        public void SetLocale(string locale)
        {
            lock (_gate)
            {
                // The message set is swapped even before Start so that the first status already
                // uses the new locale.
                _msg = LicenseMessages.For(locale);
                if (!_started || _disposed) return;
                UpdateStatus(_detail); // re-translates Summary via _msg
            }
        }

        /// <summary>Re-check the license as soon as possible.</summary>
        public void CheckNow()
        {
            lock (_gate)
            {
                if (_disposed || !_started) return;
                // With no key only the trial is re-evaluated; nothing is sent to the server.
                if (_key.Length == 0) { CheckTrial(); return; }
                CheckLicense(_key);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // The flag is set under the lock so every callback and continuation that checks it
                // afterwards returns early.
                if (_disposed) return;
                _disposed = true;
            }
            // Cancelling outside the lock lets in-flight transport calls end without waiting for
            // _gate.
            _cts.Cancel();

            if (_ownsScheduler) _scheduler.Dispose();
            else
            {
                _scheduler.Stop(TrialTimer);
                _scheduler.Stop(CheckinTimer);
                _scheduler.Stop(RetryTimer);
            }
            if (_ownsTransport && _transport is IDisposable owned) owned.Dispose();
        }

        // ---- timers --------------------------------------------------------

        private void OnTrialTimer()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // The trial was ended elsewhere (paid license or off), so the hourly timer stops
                // itself.
                if (!_trialEnabled)
                {
                    _scheduler.Stop(TrialTimer);
                    return;
                }

                // Hours never go below zero; at zero CheckTrial switches the license off.
                if (_trialHours > 0)
                {
                    _trialHours--;
                    SaveState();
                }

                // Example: with 1 hour left this tick saves 0 and CheckTrial calls LicenseOff with
                // the trial-expired reason.
                CheckTrial();
            }
        }

        private void OnCheckinTimer()
        {
            lock (_gate)
            {
                // The check-in timer keeps running after LicenseOff, so a key that was switched
                // off is still re-checked every 24 hours as long as it is set.
                if (_disposed || _key.Length == 0) return;
                _log("Checking license (24 h check-in)");
                CheckLicense(_key);
            }
        }

        private void OnRetryTimer()
        {
            lock (_gate)
            {
                if (_disposed || _key.Length == 0) return;
                _log("Checking license (retry)");
                CheckLicense(_key);
            }
        }

        private void EnsureTrialTimer()
        {
            // Guarded by IsRunning so repeated calls from Start, CheckLicense and HandleUnknown do
            // not start the trial tick twice.
            if (!_scheduler.IsRunning(TrialTimer)) _scheduler.Start(TrialTimer, TrialTick, true, OnTrialTimer);
        }

        /// <summary>
        /// Schedules the retry ladder. Without explicit minutes the next ladder
        /// step is used, the step then advances; once the ladder is finished the
        /// license is checked again every 360 minutes. With explicit minutes (the
        /// 60 minute revalidation) the step does not advance.
        /// </summary>
        private int ScheduleRetry(int? minutes = null)
        {
            if (minutes == null)
            {
                // Worked example: with step 0 the first call uses 5 minutes, the second 60, the
                // third 360, and every later call stays at step 3 and uses 360 again.
                _retryStep = Math.Min(_retryStep + 1, RetryMinutes.Length);
                minutes = RetryMinutes[_retryStep - 1];
            }
            // One-shot timer (repeat false); OnRetryTimer runs a single check, which schedules the
            // next retry only if it fails again.
            _scheduler.Start(RetryTimer, TimeSpan.FromMinutes(minutes.Value), false, OnRetryTimer);
            return minutes.Value;
        }

        private void CancelRetry()
        {
            _scheduler.Stop(RetryTimer);
            // Resetting the step means the next failure starts the ladder again at 5 minutes.
            _retryStep = 0;
        }

        // ---- store ---------------------------------------------------------

        /// <summary>Product scoped key, shared by all instances.</summary>
        private string TrialKey(string name) => "ZDL" + ShortHash(_config.PersistKey) + "_" + name;

        /// <summary>Instance scoped key.</summary>
        private string InstanceKey(string name) => "ZDL" + ShortHash(_config.PersistKey + "|" + _host.InstanceId) + "_" + name;

        /// <summary>
        /// Old layouts put the raw PersistKey and instance id in the key name, so they can exceed
        /// MaxStoreKeyLength; ReadWithFallback skips those.
        /// </summary>
        private string OldTrialKey(string name) => "ZDHLIC_" + _config.PersistKey + "_" + name;

        private string OldInstanceKey(string name) => "ZDHLIC_" + _config.PersistKey + "_" + _host.InstanceId + "_" + name;

        /// <summary>
        /// Lists only the new-layout keys, in InstanceNames then TrialNames order.
        /// </summary>
        internal IEnumerable<string> StoreKeys()
        {
            foreach (var name in InstanceNames) yield return InstanceKey(name);
            foreach (var name in TrialNames) yield return TrialKey(name);
        }

        /// <summary>
        /// Takes the first 4 bytes of the SHA-1 digest as 8 lowercase hex characters, so new keys
        /// are "ZDL" + 8 characters + "_" + name; the longest name here has 16 characters, which
        /// gives 28 characters, within MaxStoreKeyLength.
        /// </summary>
        private static string ShortHash(string text)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)), 0, 4)
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private string GetInstance(string name)
        {
            return ReadWithFallback(InstanceKey(name), OldInstanceKey(name));
        }

        /// <summary>Trial values are shared by all instances of one product.</summary>
        private string GetTrial(string name)
        {
            return ReadWithFallback(TrialKey(name), OldTrialKey(name));
        }

        /// <summary>
        /// Falls back to the old key layout while nothing is stored under the
        /// new key and the old key still fits the store's key length.
        /// </summary>
        private string ReadWithFallback(string key, string oldKey)
        {
            var value = _store.Get(key);
            // A stored value under the new key wins, even an empty string; SaveState writes only
            // new keys, so after the first save the old layout is never read again.
            if (value != null || oldKey.Length > MaxStoreKeyLength) return value;
            return _store.Get(oldKey);
        }

        private void LoadState()
        {
            // Only the exact string "true" enables, so a missing key means off.
            _enabled = GetInstance("Enabled") == "true";
            _activationMac = NullIfEmpty(GetInstance("ActivationMAC"));
            // Only an explicit "false" disables the trial; a missing value leaves it on, so a
            // fresh product starts with a trial.
            _trialEnabled = GetTrial("TrialEnabled") != "false"; // default: on
            // A missing or unparsable value falls back to the configured default hour count.
            _trialHours = int.TryParse(GetTrial("TrialHours"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
                ? h : _config.TrialHoursDefault;
            _validatedKey = NullIfEmpty(GetInstance("ValidatedKey"));
            _licenseType = NullIfEmpty(GetInstance("LicenseType"));
            _licensedDriverId = NullIfEmpty(GetInstance("LicensedDriverID"));
            _licenseTarget = NullIfEmpty(GetInstance("LicenseTarget"));
            _isGlobal = GetInstance("IsGlobal") == "true";
            _activeProductKey = NullIfEmpty(GetInstance("ActiveProductKey"));
            // SaveState writes the set as a sorted comma list; RemoveEmptyEntries turns the stored
            // empty string of an empty set back into an empty set.
            _capabilities = new HashSet<string>(
                (GetInstance("Capabilities") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);

            // a running trial always grants every capability
            if (_enabled && _licenseType == "TRIAL") _capabilities = AllCapabilities();
        }

        private void SaveState()
        {
            // Null fields are stored as empty strings; LoadState maps them back to null with
            // NullIfEmpty.
            _store.Set(InstanceKey("Enabled"), _enabled ? "true" : "false");
            _store.Set(InstanceKey("ActivationMAC"), _activationMac ?? string.Empty);
            _store.Set(TrialKey("TrialEnabled"), _trialEnabled ? "true" : "false");
            _store.Set(TrialKey("TrialHours"), _trialHours.ToString(CultureInfo.InvariantCulture));
            _store.Set(InstanceKey("ValidatedKey"), _validatedKey ?? string.Empty);
            _store.Set(InstanceKey("LicenseType"), _licenseType ?? string.Empty);
            _store.Set(InstanceKey("LicensedDriverID"), _licensedDriverId ?? string.Empty);
            _store.Set(InstanceKey("LicenseTarget"), _licenseTarget ?? string.Empty);
            _store.Set(InstanceKey("IsGlobal"), _isGlobal ? "true" : "false");
            _store.Set(InstanceKey("ActiveProductKey"), _activeProductKey ?? string.Empty);
            // Sorted ordinally so the same set always produces the same stored string.
            _store.Set(InstanceKey("Capabilities"),
                string.Join(",", _capabilities.OrderBy(c => c, StringComparer.Ordinal)));
        }

        // ---- status --------------------------------------------------------

        private void UpdateStatus(string detail)
        {
            // Every caller holds _gate, so Notify below invokes subscribers while the lock is
            // held.
            _detail = detail ?? string.Empty;
            _summary = BuildSummary();
            _updatedAt = DateTime.Now;
            // Local time in a fixed invariant format, for example "05/03/24 14:07:09 : Summary -
            // Detail".
            _statusText = _updatedAt.ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture) +
                " : " + Compose(_summary, _detail);
            _log("License: " + _statusText);
            Notify();
        }

        private static string Compose(string summary, string detail)
        {
            // An empty detail drops the separator, leaving just the headline.
            return string.IsNullOrEmpty(detail) ? summary : summary + " - " + detail;
        }

        /// <summary>Headline of the current state.</summary>
        private string BuildSummary()
        {
            if (_checking) return _msg.SumChecking;
            if (!_enabled) return _msg.SumOff;
            if (_licenseType == "TRIAL")
            {
                // Worked example: 30 hours gives ceil(1.25) = 2 and shows days; 24 hours gives 1
                // and shows "24" with the hours text, so the last day is counted in hours.
                var days = (int)Math.Ceiling(_trialHours / 24d);
                return _msg.SumTrial + (days <= 1
                    ? _trialHours.ToString(CultureInfo.InvariantCulture) + _msg.HoursRemaining
                    : days.ToString(CultureInfo.InvariantCulture) + _msg.DaysRemaining);
            }
            return _msg.SumActive;
        }

        /// <summary>Human readable short form of an answer: transport problems first.</summary>
        private string ShortReason(LicenseAnswer answer)
        {
            // A malformed answer is described by its transport problem code; an unrecognised code
            // falls to the internal error text.
            if (!answer.WellFormed)
            {
                switch (answer.Problem)
                {
                    case "network":
                        return _msg.NoConnection;
                    case "http":
                        // Appends the numeric HTTP status, for example the HTTP error text
                        // followed by 503.
                        return _msg.HttpError + answer.HttpStatus.ToString(CultureInfo.InvariantCulture);
                    case "empty":
                    case "invalid":
                        return _msg.BadAnswer;
                    case "incomplete":
                        return _msg.IncompleteAnswer;
                    default:
                        return _msg.InternalError;
                }
            }
            return ShortServerText(answer.LicenseStatus);
        }

        internal static string ShortServerText(string text)
        {
            text = (text ?? string.Empty).Trim();
            // "Error:" is tested before "Error", and "Error" before "Erro", so the longer prefix
            // is removed whole and no stray "r" or ":" is left; only the first matching prefix is
            // stripped.
            foreach (var prefix in new[] { "Error:", "Erro:", "Error", "Erro" })
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).TrimStart(' ', ':', '-');
                    break;
                }
            }
            // Keeps only the first clause. For example "Error: Key expired, contact support!"
            // becomes "Key expired". A separator at position 0 is not cut, because that would
            // leave nothing.
            var cut = text.IndexOfAny(new[] { ',', '!' });
            if (cut > 0) text = text.Substring(0, cut);
            return text.Trim().TrimEnd('.');
        }

        private void Notify()
        {
            // Copies the delegate once, so a subscriber removed concurrently cannot make the
            // invocation see null.
            var handler = StatusChanged;
            if (handler == null) return;
            try
            {
                handler(BuildStatus());
            }
            catch (Exception ex)
            {
                _log("License StatusChanged handler failed: " + ex);
            }
        }

        private LicenseStatus BuildStatus()
        {
            return new LicenseStatus
            {
                IsValid = _enabled,
                IsTrial = _enabled && _licenseType == "TRIAL",
                Summary = _summary,
                Detail = _detail,
                Text = Compose(_summary, _detail),
                UpdatedAt = _updatedAt,
                TrialHoursLeft = _trialEnabled ? _trialHours : 0,
                LicenseType = _licenseType ?? string.Empty,
                LicensedDriverId = _licensedDriverId ?? string.Empty,
                ProductKey = _activeProductKey ?? string.Empty,
                LicenseTarget = _licenseTarget ?? string.Empty,
                IsGlobal = _isGlobal,
                Capabilities = _enabled ? _capabilities.ToArray() : new string[0],
                StatusText = _statusText
            };
        }

        private HashSet<string> AllCapabilities()
        {
            var all = new HashSet<string>(StringComparer.Ordinal);
            // The union over every configured product is what trial and GLOBAL licenses grant.
            foreach (var product in _config.Products.Values)
                all.UnionWith(product.Capabilities);
            return all;
        }

        private void ResetLicenseState()
        {
            _licenseType = null;
            _licensedDriverId = null;
            _licenseTarget = null;
            _isGlobal = false;
            _activeProductKey = null;
            // A new empty set rather than a cleared one, so any array already handed out by
            // BuildStatus is unaffected.
            _capabilities = new HashSet<string>(StringComparer.Ordinal);
        }

        private bool MacMismatch()
        {
            var mac = _host.Mac;
            // Counts as a mismatch only when both MACs are known and differ; an empty host MAC or
            // a never recorded activation MAC never switches the license off.
            return !string.IsNullOrEmpty(mac) && !string.IsNullOrEmpty(_activationMac) && mac != _activationMac;
        }

        private bool HasActiveLicense()
        {
            // A running trial keeps _trialEnabled true, so this is true only for a paid or global
            // license set by LicenseOn.
            return _enabled && !_trialEnabled;
        }

        private bool IsKeyValidated(string licenseKey)
        {
            // True only when the key equals the one LicenseOn last accepted while that paid
            // license is still active.
            return HasActiveLicense() && !string.IsNullOrEmpty(_validatedKey) && _validatedKey == licenseKey;
        }

        private static string CleanKey(string key)
        {
            // Removes every space, then trims other leading and trailing whitespace; for example "
            // AB CD\t" becomes "ABCD".
            return (key ?? string.Empty).Replace(" ", string.Empty).Trim();
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        internal static string AcceptedDriverIds(LicenseConfig config)
        {
            // Ordinal sort, so the server receives the same list whatever the dictionary's
            // internal order.
            return string.Join(",", config.Products.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <summary>LibVersion digits only (e.g. "crestron-1.2" -> "12").</summary>
        internal static string VersionDigits(string version)
        {
            // Used for the query's version parameter with the configured driver version.
            return new string((version ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// The code proving the MAC on activation: MD5 of a fixed prefix, the MAC
        /// and the driver id as uppercase hex. INSTANCE licenses also bind the
        /// unique instance id.
        /// </summary>
        internal string BuildLicenseCode(LicenseAnswer answer)
        {
            var driverId = answer.LicensedDriverId;
            // A missing or "*" driver id falls back to the first configured product key in ordinal
            // order; First() requires at least one configured product.
            if (string.IsNullOrEmpty(driverId) || driverId == "*")
                driverId = _config.Products.Keys.OrderBy(k => k, StringComparer.Ordinal).First();

            var seed = "BrivoTo-Crestron|" + _host.Mac + "|" + driverId +
                (answer.LicenseType == "INSTANCE" ? "|" + _host.InstanceId : "");
            using (var md5 = MD5.Create())
            {
                // 16 MD5 bytes as 32 uppercase hex characters.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(seed))
                    .Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// URL encoding of the UTF-8 bytes: unreserved characters are not
        /// escaped, everything else becomes its uppercase hex escape.
        /// </summary>
        internal static string UrlEncode(string value)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(value ?? string.Empty))
            {
                // A byte of 0x80 or above becomes a char outside the accepted ranges, so each byte
                // of a multi-byte character is escaped on its own, for example "é" becomes
                // "%C3%A9" and a space becomes "%20".
                char ch = (char)b;
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '-' || ch == '_' || ch == '.' || ch == '~')
                {
                    sb.Append(ch);
                    continue;
                }
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the license query URL with its parameter names, order and the
        /// empty driver_id slot.
        /// </summary>
        internal string BuildQueryUrl(string script, string licenseKey, string licenseCode)
        {
            var instance = _host.InstanceId;
            // The names and their order form the server's expected query; driver_id is always sent
            // empty, and the instance id goes into three parameters, once with the "INSTANCE:"
            // prefix.
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("chave", licenseKey),
                new KeyValuePair<string, string>("driver_id", string.Empty),
                new KeyValuePair<string, string>("version", VersionDigits(_config.DriverVersion)),
                new KeyValuePair<string, string>("mac", _host.Mac),
                new KeyValuePair<string, string>("director", _host.SystemVersion),
                new KeyValuePair<string, string>("sistema", _host.SystemType),
                new KeyValuePair<string, string>("projeto", _host.ProjectName),
                new KeyValuePair<string, string>("chaveoff", licenseCode ?? string.Empty),
                new KeyValuePair<string, string>("device_id", instance),
                new KeyValuePair<string, string>("license_target", "INSTANCE:" + instance),
                new KeyValuePair<string, string>("device_identity", instance),
                new KeyValuePair<string, string>("driver_class", _config.DriverClass),
                new KeyValuePair<string, string>("accepted_driver_ids", AcceptedDriverIds(_config)),
                new KeyValuePair<string, string>("lib", LibVersion),
            };
            // BaseUrl and script are joined with no separator, so any "/" must already be part of
            // one of them.
            return _config.BaseUrl + script + "?" +
                string.Join("&", parameters.Select(kv => kv.Key + "=" + UrlEncode(kv.Value)));
        }

        // ---- the decided state ---------------------------------------------

        private void CheckTrial()
        {
            // Any remaining hour switches on a TRIAL license with every capability; _checking is
            // cleared before UpdateStatus so the headline shows the remaining trial time.
            if (_trialHours > 0)
            {
                _isGlobal = false;
                _enabled = true;
                _licenseType = "TRIAL";
                _licenseTarget = "TRIAL";
                _licensedDriverId = "TRIAL";
                _activeProductKey = "TRIAL";
                _capabilities = AllCapabilities();
                SaveState();
                _checking = false;
                UpdateStatus(string.Empty);
                return;
            }

            // At zero hours LicenseOff also disables the trial and saves that into the
            // product-wide trial keys.
            LicenseOff(_msg.TrialExpired);
        }

        private void LicenseOff(string reason)
        {
            // Stops the trial tick and any pending retry but leaves the daily check-in running.
            _scheduler.Stop(TrialTimer);
            CancelRetry();
            _revokeStrikes = 0;
            _enabled = false;
            _trialEnabled = false;
            _trialHours = 0;
            _validatedKey = null;
            ResetLicenseState();
            SaveState();
            // The state is saved before the status is published, so a subscriber reading the store
            // sees the new values.
            _checking = false;
            UpdateStatus(reason);
        }

        private void LicenseOn(string update)
        {
            // A paid license ends the trial: its timer stops and TrialEnabled=false with zero
            // hours is saved for the whole product.
            _scheduler.Stop(TrialTimer);
            _scheduler.Start(CheckinTimer, CheckinInterval, true, OnCheckinTimer);
            CancelRetry();
            _revokeStrikes = 0;
            _enabled = true;
            _trialEnabled = false;
            _trialHours = 0;
            // Keeps the previously recorded MAC when the host currently reports none.
            _activationMac = NullIfEmpty(_host.Mac) ?? _activationMac;
            // _key rather than the checked key is stored; a newer key would have raised _checkSeq,
            // so a stale answer never reaches this point.
            _validatedKey = _key;
            SaveState();
            _checking = false;
            UpdateStatus(update);
        }

        /// <summary>
        /// Takes over license type, target and capabilities of a valid answer.
        /// False when the licensed driver is not one of this driver's products.
        /// </summary>
        private bool ApplyLicenseResult(LicenseAnswer answer)
        {
            // Either the type or the flag makes the license global, whatever driver id the answer
            // names.
            if (answer.LicenseType == "GLOBAL" || answer.IsGlobal)
            {
                _licenseType = "GLOBAL";
                _licensedDriverId = "*";
                _licenseTarget = string.IsNullOrEmpty(answer.LicenseTarget) ? "GLOBAL" : answer.LicenseTarget;
                _isGlobal = true;
                _activeProductKey = "GLOBAL";
                _capabilities = AllCapabilities();
                SaveState();
                return true;
            }

            // A driver id that is not a configured product returns false without touching state;
            // RunCheckAsync then treats the answer as incomplete.
            if (!_config.Products.TryGetValue(answer.LicensedDriverId ?? string.Empty, out var product))
                return false;

            _licenseType = answer.LicenseType;
            _licensedDriverId = answer.LicensedDriverId;
            _licenseTarget = answer.LicenseTarget;
            _isGlobal = false;
            // Without a configured product key the licensed driver id stands in as the active
            // product key.
            _activeProductKey = string.IsNullOrEmpty(product.ProductKey) ? answer.LicensedDriverId : product.ProductKey;
            _capabilities = new HashSet<string>(product.Capabilities, StringComparer.Ordinal);
            SaveState();
            return true;
        }

        private void CheckLicense(string licenseKey)
        {
            // An empty key means trial mode: the license fields are cleared, then the trial either
            // continues or the license goes off.
            if (licenseKey.Length == 0)
            {
                ResetLicenseState();
                if (_trialEnabled)
                {
                    EnsureTrialTimer();
                    CheckTrial();
                }
                else
                {
                    LicenseOff(_msg.InvalidLicense);
                }
                return;
            }

            // Example: a check with seq 1 is running and SetLicenseKey starts seq 2; when the
            // first answer returns, 1 != 2 and it is dropped.
            var seq = ++_checkSeq;
            var token = _cts.Token;
            // The HTTP work runs on the thread pool, so _gate is not held across network waits;
            // LastCheck lets callers await the latest check.
            LastCheck = Task.Run(() => RunCheckAsync(licenseKey, seq, token));
        }

        /// <summary>
        /// The check / activation exchange: a valid answer switches the license
        /// on, a revoked or unknown answer goes to its handler, any other answer
        /// is followed by the activation call with the driver code.
        /// </summary>
        private async Task RunCheckAsync(string licenseKey, int seq, CancellationToken token)
        {
            var checkAnswer = await RequestAsync(_config.CheckScript, licenseKey, string.Empty, token).ConfigureAwait(false);
            string licenseCode;
            lock (_gate)
            {
                // Re-checked after each await, because Dispose or a newer check may have happened
                // while the lock was free.
                if (_disposed || seq != _checkSeq) return;
                switch (checkAnswer.Verdict)
                {
                    case LicenseVerdict.Ok:
                        if (ApplyLicenseResult(checkAnswer))
                        {
                            LicenseOn(checkAnswer.Update);
                            return;
                        }
                        // A well-formed OK answer for a product this driver lacks is rewritten
                        // into a malformed "incomplete" one, so HandleUnknown keeps an active
                        // license and schedules a retry instead of switching off.
                        checkAnswer.LicenseStatus = "Incomplete answer from license server.";
                        checkAnswer.Problem = "incomplete";
                        checkAnswer.WellFormed = false;
                        HandleUnknown(licenseKey, checkAnswer);
                        return;
                    case LicenseVerdict.Revoked:
                        HandleRevoked(licenseKey, checkAnswer);
                        return;
                    case LicenseVerdict.Unknown:
                        HandleUnknown(licenseKey, checkAnswer);
                        return;
                    default:
                        // Any verdict other than these three leads to the activation call, which
                        // carries the code built from the MAC and driver id.
                        licenseCode = BuildLicenseCode(checkAnswer);
                        break;
                }
            }

            var activateAnswer = await RequestAsync(_config.ActivateScript, licenseKey, licenseCode, token).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed || seq != _checkSeq) return;
                // An OK activation whose driver is not a configured product falls through to
                // HandleUnknown with the answer unchanged.
                if (activateAnswer.Verdict == LicenseVerdict.Ok && ApplyLicenseResult(activateAnswer))
                {
                    LicenseOn(activateAnswer.Update);
                    return;
                }
                if (activateAnswer.Verdict == LicenseVerdict.Revoked)
                {
                    HandleRevoked(licenseKey, activateAnswer);
                    return;
                }
                HandleUnknown(licenseKey, activateAnswer);
            }
        }

        private async Task<LicenseAnswer> RequestAsync(string script, string licenseKey, string licenseCode, CancellationToken token)
        {
            string url;
            // A failure while building the URL is returned as an "internal" answer, which
            // ShortReason maps to the internal error text.
            try { url = BuildQueryUrl(script, licenseKey, licenseCode); }
            catch (Exception ex)
            {
                _log("License URL failed: " + ex);
                return LicenseAnswer.Unknown("Error checking online license. Internal error.", "internal", 0);
            }

            try
            {
                var response = await _transport.GetAsync(url, token).ConfigureAwait(false);
                _log(script + " HTTP " + (response?.StatusCode.ToString() ?? string.Empty) + (response?.Error != null ? " " + response.Error : string.Empty) +
                     " " + (response?.Body ?? string.Empty));
                // Answer parsing is inside the try, so a throwing Parse is reported like a network
                // failure.
                return LicenseAnswer.Parse(response);
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation from Dispose, become a malformed "network"
                // answer; the method never throws to RunCheckAsync.
                return LicenseAnswer.Unknown("Error checking online license. " + ex.Message, "network", 0);
            }
        }

        // ---- the protocol branches -----------------------------------------

        private void HandleUnknown(string licenseKey, LicenseAnswer answer)
        {
            var shortReason = ShortReason(answer);
            // Cleared first, because every branch below ends in UpdateStatus and must not show the
            // checking headline.
            _checking = false;

            if (HasActiveLicense())
            {
                // only a current key that has been validated once gets the mercy of
                // a mere offline; an unknown new key is off immediately
                if (IsKeyValidated(licenseKey) || !answer.WellFormed)
                {
                    // the license was activated on another MAC: off, too,
                    // nothing would ever revalidate
                    if (MacMismatch()) { LicenseOff(_msg.MACError); return; }

                    // Example: the first failure shows the next try in 5 minutes, the second in
                    // 60, and later ones every 360 until a check succeeds.
                    var minutes = ScheduleRetry();
                    UpdateStatus(_msg.CheckFailed + shortReason + _msg.NextTry +
                        minutes.ToString(CultureInfo.InvariantCulture) + _msg.Minutes);
                    return;
                }

                // Falls back to the generic invalid text when the server text shortens to nothing.
                LicenseOff(shortReason.Length > 0 ? shortReason : _msg.InvalidLicense);
                return;
            }

            // trial takes priority on an unknown answer
            if (_trialEnabled)
            {
                // The trial keeps counting; if it has run out, CheckTrial switches off and the
                // extra note below is skipped because _enabled is then false.
                EnsureTrialTimer();
                CheckTrial();
                if (_enabled && shortReason.Length > 0) UpdateStatus(_msg.NotValidated + shortReason);
            }
            else
            {
                // No trial: the license stays as it was and only the detail text changes.
                UpdateStatus(shortReason.Length > 0 ? shortReason : _msg.InvalidLicense);
            }

            // keep checking after a malformed answer
            if (!answer.WellFormed)
                ScheduleRetry();
        }

        private void HandleRevoked(string licenseKey, LicenseAnswer answer)
        {
            // The server text is shortened the same way as for unknown answers.
            var reason = ShortServerText(answer.LicenseStatus);
            if (reason.Length == 0) reason = _msg.InvalidLicense;

            // Only the key that produced the active paid license gets the confirmation grace; a
            // new key, or any key during a trial, goes straight to LicenseOff, which also ends the
            // trial.
            if (IsKeyValidated(licenseKey))
            {
                _revokeStrikes++;
                if (_revokeStrikes < RevokeConfirmations)
                {
                    // Example: the first revoked answer sets strikes to 1 and rechecks in 60
                    // minutes without advancing the retry ladder; a second consecutive revoked
                    // answer reaches 2 and switches the license off.
                    var minutes = ScheduleRetry((int)RevokeRecheck.TotalMinutes);
                    UpdateStatus(_msg.ServerSaid + reason + _msg.Confirming +
                        minutes.ToString(CultureInfo.InvariantCulture) + _msg.Minutes);
                    return;
                }
            }

            LicenseOff(reason);
        }
    }
}
