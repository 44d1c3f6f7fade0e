/*
 * Runs a Lutron processor as a Crestron root entity whose zones, shades and button keypads become
 * linked child entities. Configuration values reach ApplyConfigurationItems, which on the first
 * Apply creates the LutronController, loads saved pairing and project data, and starts the
 * licence. After that, controller events drive the status properties and ReconcileChildren, which
 * keeps the child set, managed-device map and scene vocabulary in step with the project.
 * _children, _circadianZones and _disposed are guarded by _lock, and status text is computed under
 * _statusLock. Commands do nothing useful until an Apply has created the controller.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Lutron.Core;
using CrestronLogLevel = Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel;
using DriverArgs = Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs;

namespace EvvoNia.Lutron.CrestronDriver
{
    /// <summary>
    /// Lutron processor driver. Each zone, shade and keypad is its own linked entity
    /// (<see cref="LutronLightEntity"/>, <see cref="LutronShadeEntity"/>,
    /// <see cref="LutronKeypadEntity"/>) under the managed-device model.
    /// </summary>
    public sealed class LutronPlatformDriver : ReflectedAttributeDriverEntity
    {
        // YYYYMMDDNN.
        internal const string DriverVersion = "2026102605";
        /// <summary>
        /// Used as the key of the single product entry in the licence configuration built by
        /// ApplyLicense.
        /// </summary>
        internal const string LicenseDriverId = "202648";
        /// <summary>
        /// A destructive command runs only when it is repeated within this window. For example,
        /// "forget" at 0 s arms it, "forget" again at 7 s runs it, and a repeat at 12 s only
        /// re-arms it.
        /// </summary>
        static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Guards _children, _circadianZones and _disposed. These are read from controller events,
        /// the circadian timer and platform calls, which can be on different threads.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Held while ConnectionStatus is worked out and set, so a text worked out on another
        /// thread before a state change cannot replace the one set after it.
        /// </summary>
        readonly object _statusLock = new object();
        readonly DriverArgs _args;
        readonly DriverImplementationResources _resources;
        readonly DriverControllerLogger _logger;
        readonly string _driverLogId;

        /// <summary>
        /// Keyed by the prefixed ids from LightId, ShadeId and KeypadId, so a zone and a device
        /// with the same Lutron id never collide. Ordinal comparison keeps ids that differ only in
        /// case distinct.
        /// </summary>
        readonly Dictionary<string, LutronChildEntity> _children =
            new Dictionary<string, LutronChildEntity>(StringComparer.Ordinal);

        /// <summary>
        /// Stays null until the first Apply runs EnsureController, which is why every command
        /// checks it first.
        /// </summary>
        LutronController _controller;
        SettingsStore _settings;
        HashSet<string> _circadianZones;
        /// <summary>
        /// Fires every minute, with the first run one minute after the controller is created.
        /// </summary>
        Timer _circadianTimer;

        EvvoNiaLicense _license;
        /// <summary>
        /// Last licence validity seen. OnLicenseStatusChanged uses it to act only on a change from
        /// valid to invalid or back.
        /// </summary>
        bool _licenseWasValid;
        string _host;
        string _language;
        int _travelSeconds;
        string _licenseKey;
        string _importCert;
        string _importKey;
        bool _disposed;
        /// <summary>
        /// When true, the setters still store values but send no property-change notification.
        /// </summary>
        bool _suppressNotifications;

        string _connectionStatus;
        string _lastError;
        string _processorInfo;
        string _pairingStatus;
        string _discoveredSummary;
        string _licenseStatus;
        string _advancedStatus;
        string _selectedScene;
        bool _hasScenes;
        bool _isOnline;
        bool _isReady;
        string _scenesKey;
        /// <summary>
        /// Holds the single armed destructive action. Arming a different action replaces it, so
        /// "forget" then "clear" requires "clear" to be pressed again.
        /// </summary>
        string _pendingConfirm;
        DateTime _pendingConfirmAt;
        /// <summary>
        /// Null until the first ManagedDevices assignment, which happens at the end of
        /// ReconcileChildren.
        /// </summary>
        IDictionary<string, PlatformManagedDevice> _managedDevices;

        /// <summary>
        /// Passed into the controller at creation, so it must be replaced before the first Apply
        /// for the change to take effect.
        /// </summary>
        internal ILeapStreamFactory StreamFactory { get; set; } = new TlsLeapStreamFactory();

        /// <summary>
        /// When set, this replaces the default EvvoNiaLicense construction in ApplyLicense.
        /// </summary>
        internal Func<LicenseConfig, EvvoNiaLicense> LicenseFactory { get; set; }

        /// <summary>
        /// When null, EnsureController tries the Crestron data store and falls back to an in-memory
        /// store.
        /// </summary>
        internal ILicenseStore Store { get; set; }

        /// <summary>Tests replace this clock to read the schedule at a chosen instant.</summary>
        internal Func<DateTime> Clock { get; set; } = () => DateTime.Now;

        /// <summary>
        /// Calls Clock on every read, so each access can return a different instant.
        /// </summary>
        internal DateTime Now => Clock();

        /// <summary>Tests hook extra configuration onto the controller as it is created.</summary>
        internal Action<LutronController> ControllerSetup { get; set; }

        /// <summary>
        /// Builds the static definitions, the configuration controller and the initial status
        /// texts. Nothing connects until configuration is applied.
        /// </summary>
        public LutronPlatformDriver(DriverArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            _args = args;
            _resources = resources;
            _logger = args.Logger;
            _driverLogId = args.DriverId;

            UiDefinitionProperty uiDefinition;
            try
            {
                // A null result is turned into an exception so that a missing UI definition is
                // logged and then rethrown, which fails driver creation.
                uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(
                    args.DriverDataDirectoryPath, resources.InitLogger, CrestronLogLevel.Error)
                    ?? throw new InvalidOperationException(
                        $"UiDefinition not found at '{args.DriverDataDirectoryPath}'.");
            }
            catch (Exception ex)
            {
                LogError("UiDefinition load failed: " + ex.Message);
                throw;
            }
            // The extension UI property and commands resolve their targets through the base
            // class's GetCommand.
            AddProperty(this, "extension:uiDefinition", uiDefinition);
            AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // Labels get a getter for Strings rather than a fixed instance, so they use whichever
            // language is current when read.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Strings);

            // No scene until the processor has been read and confirms there is one.
            UpdateSceneDefinitions(new List<LutronVirtualButton>());

            // Factory and Apply actions from the platform are routed to ApplyConfigurationItems.
            var configurationArgs = DataDrivenConfigurationControllerArgs.FromResources(
                args, resources, ControllerId);
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                configurationArgs, ApplyConfigurationItems, null, null);

            // These initial texts are written straight to the fields, so no change notification is
            // sent during construction.
            _connectionStatus = Strings.NotConfigured;
            _pairingStatus = Strings.PairingNotPaired;
            _discoveredSummary = Strings.NothingDiscovered;

            _suppressNotifications = false;
        }

        internal DataDrivenConfigurationController ConfigurationController { get; }

        internal Strings Strings => Strings.For(_language);
        internal LutronController Controller => _controller;

        #region Settings

        /// <summary>
        /// Factory clears the host and stops the controller. Apply merges values, creates the
        /// controller and licence, refreshes the texts after a language change, requires an IP
        /// address, imports a certificate and reconfigures. Any other action is accepted with no
        /// errors.
        /// </summary>
        ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            switch (action)
            {
                case DataDrivenConfigurationController.ApplyConfigurationAction.Factory:
                    _host = string.Empty;
                    _controller?.Stop();
                    ConnectionStatus = Strings.NotConfigured;
                    return null;

                case DataDrivenConfigurationController.ApplyConfigurationAction.Apply:
                    // Captured before ApplyValues so that a language change can be detected
                    // afterwards.
                    var previousLanguage = _language;
                    ApplyValues(values);
                    // Creates the controller on the first Apply only. ApplyValues runs first so
                    // that the new travel time is used at creation.
                    EnsureController();
                    // Runs after EnsureController. Until a licence exists, IsLicensed is true, so
                    // CommandsAllowed passes.
                    ApplyLicense();
                    if (previousLanguage != _language)
                    {
                        RefreshPresentation();
                    }
                    // With no host, the controller still exists and is stopped, and the error is
                    // attached to the IpAddress field.
                    if (string.IsNullOrWhiteSpace(_host))
                    {
                        _controller.Stop();
                        ConnectionStatus = Strings.NotConfigured;
                        return new ConfigurationItemErrors(
                            new Dictionary<string, string>
                            {
                                ["IpAddress"] = "The Lutron processor IP address is required."
                            },
                            "The Lutron processor IP address is required.");
                    }
                    // The import step runs before Configure, so Configure reads Credentials only
                    // after any import has been handed to the controller.
                    ApplyImportedCertificate();
                    _controller.Configure(_host, _controller.Credentials, null);
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Only keys that are present and carry a value change a field; absent keys keep their
        /// previous value. A null IpAddress read keeps the old host, while a null licence key,
        /// certificate or private key becomes empty.
        /// </summary>
        void ApplyValues(IDictionary<string, DriverEntityValue?> values)
        {
            if (values.TryGetValue("IpAddress", out var ip) && ip.HasValue)
                _host = (ConfigValues.ReadString(ip.Value) ?? _host).Trim();

            if (values.TryGetValue("Language", out var language) && language.HasValue)
                _language = ConfigValues.ReadString(language.Value) ?? _language;

            // Clamped to the range 5 to 300 seconds. For example, 2 becomes 5, 600 becomes 300,
            // and ReadInt receives the current value as its second argument.
            if (values.TryGetValue("ShadeTravelTime", out var travel) && travel.HasValue)
                _travelSeconds = Math.Max(5, Math.Min(300, ConfigValues.ReadInt(travel.Value, _travelSeconds)));

            if (values.TryGetValue("LicenseKey", out var lic) && lic.HasValue)
                _licenseKey = (ConfigValues.ReadString(lic.Value) ?? string.Empty).Trim();

            if (values.TryGetValue("ClientCertificate", out var cert) && cert.HasValue)
                _importCert = (ConfigValues.ReadString(cert.Value) ?? string.Empty).Trim();

            if (values.TryGetValue("ClientPrivateKey", out var key) && key.HasValue)
                _importKey = (ConfigValues.ReadString(key.Value) ?? string.Empty).Trim();

            // Pushed only to an existing controller. On the first Apply, EnsureController sets the
            // travel time itself.
            if (_controller != null)
                _controller.ShadeTravelTime = TimeSpan.FromSeconds(_travelSeconds);
        }

        /// <summary>
        /// Requires both PEM texts. It skips a certificate whose fingerprint matches the stored
        /// one, so each Apply does not re-import it. On a key mismatch the fingerprint is not
        /// stored, so the import is tried again on the next Apply.
        /// </summary>
        void ApplyImportedCertificate()
        {
            if (string.IsNullOrEmpty(_importCert) || string.IsNullOrEmpty(_importKey))
                return;

            // Computed on the raw text but hashed after NormalizePem, and compared with the
            // fingerprint saved after the last successful import.
            var fingerprint = Fingerprint(_importCert);
            if (fingerprint == _settings.ImportedFingerprint)
                return;

            var cert = LeapCrypto.NormalizePem(_importCert);
            var key = LeapCrypto.NormalizePem(_importKey);
            if (!LeapCrypto.KeyMatchesCertificate(cert, key))
            {
                LastError = Strings.PairingFailed("certificate / private key mismatch");
                LogError("Certificado importado: a chave privada não corresponde ao certificado.");
                return;
            }

            _settings.ImportedFingerprint = fingerprint;
            LogInfo("Usando o certificado LEAP importado da configuração.");
            _controller.ImportCredentials(new LeapCredentials
            {
                CertificatePem = cert,
                PrivateKeyPem = key,
                Imported = true
            });
        }

        /// <summary>
        /// Returns the SHA-256 hash of the normalized PEM's UTF-8 bytes as 64 uppercase hex
        /// characters; BitConverter separates bytes with dashes, which are removed. A blank input
        /// returns an empty string.
        /// </summary>
        static string Fingerprint(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
                return string.Empty;

            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(LeapCrypto.NormalizePem(pem)))
                ).Replace("-", string.Empty);
        }

        /// <summary>
        /// Runs its body once. Later calls return at once because _controller is set.
        /// </summary>
        void EnsureController()
        {
            if (_controller != null)
                return;

            // An injected Store wins. Otherwise the Crestron data store is tried, and if it is
            // unavailable a memory store is used, so pairing and project data last only until
            // restart.
            var store = Store ?? CrestronDataStoreLicenseStore.TryCreate(LogInfo);
            if (store == null)
            {
                LogError("CrestronDataStore indisponível: pareamento e projeto ficam só na memória e se perdem ao reiniciar.");
                store = new MemoryLicenseStore();
            }
            // Settings are scoped to this driver instance's id.
            _settings = new SettingsStore(store, _args.DriverId, LogError);

            // CommandsAllowed is a delegate, so each check reads the licence state at that moment
            // rather than at creation.
            var controller = new LutronController(StreamFactory, LogInfo, null)
            {
                ShadeTravelTime = TimeSpan.FromSeconds(_travelSeconds),
                CommandsAllowed = () => IsLicensed
            };
            // Test configuration runs before the event handlers are attached.
            ControllerSetup?.Invoke(controller);
            controller.StateChanged += OnStateChanged;
            controller.ZoneChanged += OnZoneChanged;
            controller.ButtonEvent += OnButtonEvent;
            controller.ProjectChanged += OnProjectChanged;
            controller.CredentialsChanged += OnCredentialsChanged;
            controller.PairingProgress += OnPairingProgress;
            controller.ShadeMotionChanged += OnShadeMotionChanged;

            // Assigned before the zones and Load, so event handlers fired during Load find the
            // controller. _circadianZones is loaded before any child is created, because NewLight
            // reads it.
            _controller = controller;
            _circadianZones = _settings.LoadCircadianZones();
            _circadianTimer = new Timer(_ => RunCircadian(),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            var credentials = _settings.LoadCredentials();
            LogInfo(credentials.IsComplete ? "Pareamento carregado do processador." : "Nenhum pareamento salvo.");

            // A missing saved project becomes an empty one, so ReconcileChildren always has a
            // project to read.
            var project = _settings.LoadProject() ?? new LutronProject();
            controller.Load(credentials, project);

            PairingStatus = IdlePairingText();
            // Builds child entities from the loaded project straight away, without waiting for the
            // processor.
            ReconcileChildren(project);
        }

        #endregion

        #region Controller events

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Bool)]
        public bool OnlineIndicatorIsOnline
        {
            get => _isOnline;
            private set => SetAndNotify("onlineIndicator:isOnline", value, ref _isOnline);
        }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Bool)]
        public bool ReadyIndicatorIsReady
        {
            get => _isReady;
            private set => SetAndNotify("readyIndicator:isReady", value, ref _isReady);
        }

        /// <summary>
        /// Writers compute the text and assign it inside _statusLock.
        /// </summary>
        [EntityProperty(Id = "connectionStatus", FriendlyName = "Connection Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ConnectionStatus
        {
            get => _connectionStatus;
            private set => SetAndNotify("connectionStatus", value, ref _connectionStatus);
        }

        [EntityProperty(Id = "lastError", FriendlyName = "Last Error",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LastError
        {
            get => _lastError;
            private set => SetAndNotify("lastError", value, ref _lastError);
        }

        [EntityProperty(Id = "processorInfo", FriendlyName = "Processor",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ProcessorInfo
        {
            get => _processorInfo;
            private set => SetAndNotify("processorInfo", value, ref _processorInfo);
        }

        [EntityProperty(Id = "pairingStatus", FriendlyName = "Pairing Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string PairingStatus
        {
            get => _pairingStatus;
            private set => SetAndNotify("pairingStatus", value, ref _pairingStatus);
        }

        [EntityProperty(Id = "discoveredSummary", FriendlyName = "Devices",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscoveredSummary
        {
            get => _discoveredSummary;
            private set => SetAndNotify("discoveredSummary", value, ref _discoveredSummary);
        }

        [EntityProperty(Id = "licenseStatus", FriendlyName = "License Status",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LicenseStatus
        {
            get => _licenseStatus;
            private set => SetAndNotify("licenseStatus", value, ref _licenseStatus);
        }

        [EntityProperty(Id = "advancedStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AdvancedStatus
        {
            get => _advancedStatus;
            private set => SetAndNotify("advancedStatus", value, ref _advancedStatus);
        }

        [EntityProperty(Id = "hasScenes", Type = DriverEntityValueType.Bool)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasScenes
        {
            get => _hasScenes;
            private set => SetAndNotify("hasScenes", value, ref _hasScenes);
        }

        /// <summary>
        /// Set at the end of every ReconcileChildren call.
        /// </summary>
        [EntityProperty(Id = "platform:managedDevices",
            Type = DriverEntityValueType.Map,
            ItemTypeRef = "platform:ManagedDevice",
            FriendlyName = "Lutron Devices")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices
        {
            get => _managedDevices;
            // Unlike SetAndNotify there is no equality check, so every assignment sends the whole
            // map. A null value becomes an empty map.
            private set
            {
                _managedDevices = value ?? new Dictionary<string, PlatformManagedDevice>(StringComparer.Ordinal);
                if (!_suppressNotifications)
                    NotifyPropertyChanged("platform:managedDevices",
                        CreateValueForEntries(_managedDevices));
            }
        }

        internal string SelectedScene => _selectedScene;

        #endregion

        #region Extension UI commands

        /// <summary>
        /// Needs a controller and a host; otherwise it only updates the pairing text. PairAsync is
        /// not awaited, and progress arrives through OnPairingProgress.
        /// </summary>
        [EntityCommand(Id = "pairProcessor", FriendlyName = "Pair Processor")]
        public void PairProcessor()
        {
            if (_controller == null || string.IsNullOrWhiteSpace(_host))
            {
                PairingStatus = Strings.PairingNeedsIp;
                return;
            }
            _controller.PairAsync();
        }

        /// <summary>
        /// Does nothing while offline, without changing any status text.
        /// </summary>
        [EntityCommand(Id = "discoverDevices", FriendlyName = "Discover Devices")]
        [EntityCommandMetadata(Programmable = true)]
        public void DiscoverDevices()
        {
            if (_controller == null || !_controller.IsOnline)
                return;
            DiscoveredSummary = Strings.Discovering;
            _ = DiscoverAsync();
        }

        /// <summary>
        /// A false result replaces the "Discovering" text through PublishSummary. On a true result
        /// the text stays until something else, such as ReconcileChildren, publishes a summary.
        /// </summary>
        async System.Threading.Tasks.Task DiscoverAsync()
        {
            if (!await _controller.DiscoverAsync().ConfigureAwait(false))
                PublishSummary();
        }

        [EntityCommand(Id = "reconnect", FriendlyName = "Reconnect")]
        [EntityCommandMetadata(Programmable = true)]
        public void Reconnect()
        {
            // Without a controller and a host, a reconnect request is ignored.
            if (_controller == null || string.IsNullOrWhiteSpace(_host))
                return;
            _controller.Restart();
        }

        [EntityCommand(Id = "refreshAll", FriendlyName = "Refresh All")]
        [EntityCommandMetadata(Programmable = true)]
        public void RefreshAll() => _controller?.RefreshAllAsync();

        [EntityCommand(Id = "setSelectedScene", FriendlyName = "Select Scene")]
        public void SetSelectedScene(
            [EntityParameter(Id = "value", Type = DriverEntityValueType.String)] string value)
        {
            // Accepts any id without checking it against the scene list. Null becomes empty, which
            // PressSelectedScene treats as nothing selected.
            _selectedScene = value ?? string.Empty;
            NotifyString("selectedScene", _selectedScene);
        }

        [EntityCommand(Id = "pressSelectedScene", FriendlyName = "Run Selected Scene")]
        public void PressSelectedScene()
        {
            if (!string.IsNullOrEmpty(_selectedScene))
                _controller?.PressVirtualButton(_selectedScene);
        }

        [EntityCommand(Id = "checkLicense", FriendlyName = "Check License")]
        [EntityCommandMetadata(Programmable = true)]
        public void CheckLicense() => _license?.CheckNow();

        [EntityCommand(Id = "forgetPairing", FriendlyName = "Forget Pairing")]
        public void ForgetPairing()
        {
            // The first call only arms the action, and a second call within ConfirmWindow performs
            // it.
            if (!Confirm("forget"))
                return;
            // Records the currently configured certificate as already imported, so the next Apply
            // does not re-import it straight after the pairing is forgotten.
            _settings?.ImportedFingerprint = Fingerprint(_importCert);
            _controller?.ForgetPairing();
            AdvancedStatus = Strings.Done;
        }

        [EntityCommand(Id = "clearDiscovery", FriendlyName = "Clear Discovery")]
        public void ClearDiscovery()
        {
            if (!Confirm("clear"))
                return;
            _controller?.ClearDiscovery();
            AdvancedStatus = Strings.Done;
        }

        /// <summary>
        /// Compares against UtcNow rather than Clock, so tests that replace Clock do not affect
        /// this timing. The state is not locked.
        /// </summary>
        bool Confirm(string action)
        {
            var now = DateTime.UtcNow;
            if (_pendingConfirm == action && now - _pendingConfirmAt <= ConfirmWindow)
            {
                _pendingConfirm = null;
                return true;
            }
            _pendingConfirm = action;
            _pendingConfirmAt = now;
            AdvancedStatus = Strings.ConfirmAgain;
            return false;
        }

        #endregion

        #region Child entities

        /// <summary>
        /// Lutron virtual buttons are named scenes, so they replace the platform
        /// activity schema with a chooser and one command per scene. The vocabulary is
        /// rebuilt only when the scene set itself changes.
        /// </summary>
        void UpdateSceneDefinitions(List<LutronVirtualButton> scenes)
        {
            // Each virtual button becomes an id and label pair, with "Virtual Button " plus the id
            // as the label when the name is blank.
            var options = scenes.Select(v => new KeyValuePair<string, string>(
                v.Id, string.IsNullOrWhiteSpace(v.Name) ? "Virtual Button " + v.Id : v.Name)).ToList();
            // A signature of the scene set. Buttons 1 "Morning" and 2 unnamed give
            // "1=Morning|2=Virtual Button 2". An empty list gives an empty string, which differs
            // from the initial null, so the constructor call still builds the definitions.
            var key = string.Join("|", options.Select(o => o.Key + "=" + o.Value));
            if (key == _scenesKey)
                return;

            // Stays false on the first build, so the constructor raises no definition-changed
            // event.
            var changed = _scenesKey != null;
            _scenesKey = key;

            using (DefinitionLock.Enter())
            {
                AddProperty(this, "selectedScene", DynamicDefinitions.Selector(
                    "Scene", options, entity => ((LutronPlatformDriver)entity)._selectedScene));

                // The old command is removed before the new one is added, so its option list is
                // replaced rather than duplicated.
                RemoveCommand("pressVirtualButton");
                AddCommand(this, "pressVirtualButton", DynamicDefinitions.ChoiceCommand(
                    "pressVirtualButton", "Press Lutron Scene", "Scene", options,
                    id =>
                    {
                        if (!string.IsNullOrEmpty(id))
                            _controller?.PressVirtualButton(id);
                    }));
            }

            if (changed)
                RaiseDefinitionChangedEvent();

            // A selection that is no longer offered is reset to the first scene, or to empty when
            // there are none.
            if (!options.Any(o => o.Key == _selectedScene))
                SetSelectedScene(options.Count > 0 ? options[0].Key : string.Empty);

            HasScenes = options.Count > 0;
        }

        /// <summary>
        /// Refreshes connection, error and processor texts, then sets every child's online flag
        /// from a snapshot taken outside _lock.
        /// </summary>
        void OnStateChanged()
        {
            var controller = _controller;
            if (controller == null)
                return;

            var online = controller.IsOnline;
            lock (_statusLock) ConnectionStatus = StateText(controller);
            LastError = controller.LastError;
            // Empty when both serial and model are empty. The LEAP version is appended only when
            // known.
            ProcessorInfo = string.IsNullOrEmpty(controller.ProcessorSerial)
                && string.IsNullOrEmpty(controller.ProcessorModel)
                    ? string.Empty
                    : Strings.Processor(controller.ProcessorName, controller.ProcessorModel,
                          controller.ProcessorSerial)
                      + (string.IsNullOrEmpty(controller.LeapVersion) ? string.Empty
                          : " - " + Strings.LeapVersion(controller.LeapVersion));

            // Only sets the "Discovering" text here; the finished summary comes from
            // PublishSummary.
            if (controller.IsDiscovering)
                DiscoveredSummary = Strings.Discovering;

            foreach (var child in Snapshot())
                child.SetOnline(online);
        }

        /// <summary>
        /// Online while unlicensed shows the connected text with a commands-blocked suffix.
        /// Disconnected shows the retry countdown when RetrySeconds is positive. Any other state
        /// reads as not configured or disconnected, depending on whether a host is set.
        /// </summary>
        string StateText(LutronController c) => c.State switch
        {
            LeapState.NotConfigured => Strings.NotConfigured,
            LeapState.NotPaired => Strings.NotPaired,
            LeapState.Connecting => Strings.Connecting,
            LeapState.Online => IsLicensed ? Strings.Connected : Strings.Connected + " - " + Strings.CommandsBlocked,
            LeapState.Disconnected => c.RetrySeconds > 0
                ? Strings.RetryIn(c.RetrySeconds)
                : Strings.Disconnected,
            _ => string.IsNullOrWhiteSpace(_host) ? Strings.NotConfigured : Strings.Disconnected
        };

        void OnZoneChanged(ZoneState state)
        {
            // A zone can belong to a light or a shade entity, so both ids are tried. Unknown zones
            // are ignored.
            var child = Get(LightId(state.ZoneId)) ?? Get(ShadeId(state.ZoneId));
            switch (child)
            {
                case LutronLightEntity light:
                    light.ApplyState(state);
                    break;
                case LutronShadeEntity shade:
                    shade.ApplyState(state);
                    break;
            }
        }

        void OnShadeMotionChanged(string zoneId, ShadeMotion motion)
        {
            if (Get(ShadeId(zoneId)) is LutronShadeEntity shade)
                shade.ApplyMotion(motion);
        }

        void OnButtonEvent(string buttonId, string eventType)
        {
            // Item1 of the FindButton result is the owning keypad. Events for keypads without an
            // entity are dropped.
            var keypad = _controller.Project.FindButton(buttonId).Item1;
            if (keypad != null && Get(KeypadId(keypad.DeviceId)) is LutronKeypadEntity device)
                device.ApplyButtonEvent(buttonId, eventType);
        }

        /// <summary>
        /// The project is saved before reconciling, so the stored copy matches the children being
        /// built.
        /// </summary>
        void OnProjectChanged(LutronProject project)
        {
            _settings?.SaveProject(project);
            ReconcileChildren(project);
        }

        /// <summary>
        /// A failed verification is only logged; the credentials stay in use for this session.
        /// </summary>
        void OnCredentialsChanged(LeapCredentials credentials)
        {
            _settings?.SaveCredentials(credentials);
            if (_settings != null && !_settings.Verify(credentials))
                LogError("Pareamento NÃO ficou gravado no processador (CrestronDataStore); será perdido ao reiniciar.");
            PairingStatus = IdlePairingText();
        }

        void OnPairingProgress(PairingStep step, string detail)
        {
            // Any step not listed falls back to the idle text derived from the current
            // credentials.
            PairingStatus = step switch
            {
                PairingStep.GeneratingKey => Strings.PairingGeneratingKey,
                PairingStep.Connecting => Strings.PairingConnecting,
                PairingStep.PressButton => Strings.PairingPressButton,
                PairingStep.Requesting => Strings.PairingRequesting,
                PairingStep.Paired => Strings.PairingPaired,
                PairingStep.Timeout => Strings.PairingTimeout,
                PairingStep.Failed => Strings.PairingFailed(detail ?? string.Empty),
                _ => IdlePairingText()
            };
        }

        /// <summary>
        /// Imported credentials get their own text, which separates a configured certificate from
        /// one obtained through button pairing.
        /// </summary>
        string IdlePairingText()
        {
            var credentials = _controller?.Credentials;
            if (credentials == null || !credentials.IsComplete)
                return Strings.PairingNotPaired;
            return credentials.Imported ? Strings.PairingImported : Strings.PairingPaired;
        }

        /// <summary>
        /// A missing or empty project shows "nothing discovered"; otherwise the project formats its
        /// own counts in the current language.
        /// </summary>
        void PublishSummary()
        {
            var project = _controller?.Project;
            DiscoveredSummary = project == null || project.IsEmpty
                ? Strings.NothingDiscovered
                : project.Count(Strings);
        }

        /// <summary>
        /// Keeps one child entity per Lutron zone and button device, matched by the stable
        /// <see cref="LutronZone.Id"/>.
        /// </summary>
        void ReconcileChildren(LutronProject project)
        {
            // Decides the changes under _lock, then makes the platform calls, starts children and
            // sends notifications after releasing it.
            var additions = new List<ConfigurableDriverEntity>();
            var added = new List<LutronChildEntity>();
            var removed = new List<string>();
            var live = new List<LutronChildEntity>();
            var managed = new Dictionary<string, PlatformManagedDevice>(StringComparer.Ordinal);
            // With serial S, zone 12 gets the managed id "S-zone12". Without a serial it gets
            // "zone12".
            var serial = string.IsNullOrEmpty(project.ProcessorSerial) ? string.Empty : project.ProcessorSerial + "-";

            lock (_lock)
            {
                // After Dispose, no children are created or changed.
                if (_disposed)
                    return;

                var desired = new HashSet<string>(StringComparer.Ordinal);
                foreach (var zone in project.Zones)
                {
                    // Any zone kind other than Light is treated as a shade.
                    var isLight = zone.Kind == ZoneKind.Light;
                    var id = isLight ? LightId(zone.Id) : ShadeId(zone.Id);
                    desired.Add(id);

                    // An existing child is updated in place and kept, so its entity id stays the
                    // same across project changes.
                    if (_children.TryGetValue(id, out var existing))
                    {
                        switch (existing)
                        {
                            case LutronLightEntity light: light.ApplyZone(zone); break;
                            case LutronShadeEntity shade: shade.ApplyZone(zone); break;
                        }
                        live.Add(existing);
                    }
                    else
                    {
                        // A new child is registered in _children now but started only after
                        // UpdateSubControllers has added it.
                        LutronChildEntity child = isLight
                            ? NewLight(id, zone)
                            : new LutronShadeEntity(id, zone, this, _resources, _args.DriverDataDirectoryPath);
                        _children[id] = child;
                        additions.Add(new ConfigurableDriverEntity(id, child, null));
                        added.Add(child);
                    }

                    managed[id] = new PlatformManagedDevice(
                        isLight ? DeviceUxCategory.Lighting : DeviceUxCategory.Shade,
                        zone.Label, "Lutron", zone.ControlType ?? (isLight ? "Light" : "Shade"),
                        serial + "zone" + zone.Id);
                }

                // Keypads with no buttons get no entity, and one that loses its last button is
                // removed below.
                foreach (var keypad in project.Keypads.Where(k => k.Buttons.Count > 0))
                {
                    var id = KeypadId(keypad.DeviceId);
                    desired.Add(id);
                    if (_children.TryGetValue(id, out var existing))
                    {
                        ((LutronKeypadEntity)existing).ApplyKeypad(keypad);
                        live.Add(existing);
                    }
                    else
                    {
                        var child = new LutronKeypadEntity(id, keypad, this, _resources, _args.DriverDataDirectoryPath);
                        _children[id] = child;
                        additions.Add(new ConfigurableDriverEntity(id, child, null));
                        added.Add(child);
                    }

                    managed[id] = new PlatformManagedDevice(DeviceUxCategory.Other,
                        keypad.Label, "Lutron", "Keypad", serial + "device" + keypad.DeviceId);
                }

                // Iterates over a copy of the keys, because entries are removed inside the loop.
                foreach (var id in _children.Keys.ToList())
                {
                    if (desired.Contains(id))
                        continue;
                    removed.Add(id);
                    _children[id].Stop();
                    _children.Remove(id);
                }
            }

            // UpdateSubControllers is called only when the set changed, and is given null rather
            // than an empty list for the side that has no entries.
            if (additions.Count > 0 || removed.Count > 0)
            {
                LogInfo($"Dispositivos Lutron: +{additions.Count} -{removed.Count}");
                UpdateSubControllers(additions.Count == 0 ? null : additions,
                    removed.Count == 0 ? null : removed);

                foreach (var child in added)
                    child.Start();
            }

            // Only shades that already existed reload their links; new ones start fresh.
            foreach (var shade in live.OfType<LutronShadeEntity>())
                shade.ReloadLinks();

            ManagedDevices = managed;
            UpdateSceneDefinitions(project.VirtualButtons);
            PublishSummary();
        }

        /// <summary>
        /// Creates a light and turns circadian mode on for zones saved in the circadian set.
        /// </summary>
        LutronLightEntity NewLight(string id, LutronZone zone)
        {
            var light = new LutronLightEntity(id, zone, this, _resources, _args.DriverDataDirectoryPath);
            if (_circadianZones.Contains(zone.Id))
                light.EnableCircadian(true, false);
            return light;
        }

        /// <summary>
        /// Add or Remove returning false means the set already had that state, so nothing is saved
        /// or logged.
        /// </summary>
        internal void SaveCircadian(string zoneId, bool on)
        {
            lock (_lock)
            {
                if ((on ? _circadianZones.Add(zoneId) : _circadianZones.Remove(zoneId)) == false)
                    return;
                // Saved under the lock, so the set is not changed while it is copied and two
                // changes are saved in the order they were made.
                _settings?.SaveCircadianZones(_circadianZones.ToList());
            }
            LogInfo("Circadiano " + (on ? "ligado" : "desligado") + " na zona " + zoneId);
        }

        /// <summary>Runs the circadian step on every light.</summary>
        internal void RunCircadian()
        {
            foreach (var light in Snapshot().OfType<LutronLightEntity>())
            {
                try { light.ApplyCircadian(false); }
                catch (Exception ex) { LogError("Circadiano: " + ex.Message); }
            }
        }

        /// <summary>
        /// Re-runs the visible property labels, the processor summary, the license status
        /// and every child block when the processor language changes, so no blocks, fields
        /// or status lines keep the previous language until restart.
        /// </summary>
        void RefreshPresentation()
        {
            LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
            if (_controller != null)
            {
                // Recomputes the status, pairing and summary texts in the new language; this is
                // skipped before any controller exists.
                OnStateChanged();
                PairingStatus = IdlePairingText();
                PublishSummary();
            }
            if (_license != null)
                LicenseStatus = _license.Text;
            foreach (var child in Snapshot())
                child.Refresh();
        }

        /// <summary>
        /// Returns a copy made under _lock, so callers can enumerate it while children change.
        /// </summary>
        internal IReadOnlyDictionary<string, LutronChildEntity> Children
        {
            get
            {
                lock (_lock)
                    return new Dictionary<string, LutronChildEntity>(_children);
            }
        }

        /// <summary>
        /// Callers loop over this copy outside _lock, so child calls never run while the lock is
        /// held.
        /// </summary>
        List<LutronChildEntity> Snapshot()
        {
            lock (_lock)
                return _children.Values.ToList();
        }

        LutronChildEntity Get(string id)
        {
            lock (_lock)
                return _children.TryGetValue(id, out var c) ? c : null;
        }

        /// <summary>
        /// These prefixes keep light, shade and keypad ids in separate namespaces inside _children.
        /// </summary>
        internal static string LightId(string zoneId) => "light_" + zoneId;
        internal static string ShadeId(string zoneId) => "shade_" + zoneId;
        internal static string KeypadId(string deviceId) => "keypad_" + deviceId;

        #endregion

        #region License

        /// <summary>
        /// True while no licence object exists, so commands are allowed before the first
        /// ApplyLicense.
        /// </summary>
        internal bool IsLicensed => _license == null || _license.IsValid;

        /// <summary>
        /// The first call creates and starts the licence. Later calls only push the current
        /// language and key to it.
        /// </summary>
        void ApplyLicense()
        {
            if (_license != null)
            {
                _license.SetLocale(_language);
                _license.SetLicenseKey(_licenseKey);
                return;
            }

            var config = new LicenseConfig
            {
                DriverClass = "LUTRON_LEAP_CRESTRON",
                PersistKey = "LUTRON_LEAP",
                DriverVersion = DriverVersion,
                Locale = _language,
                Products = { [LicenseDriverId] = new LicenseProduct("LUTRON_LEAP", Array.Empty<string>()) }
            };

            var license = LicenseFactory != null
                ? LicenseFactory(config)
                : new EvvoNiaLicense(config, new CrestronLicenseHost(_args.DriverId, null, LogInfo), LogInfo);

            // Subscribed before Start, so any status raised during Start reaches
            // OnLicenseStatusChanged.
            license.StatusChanged += OnLicenseStatusChanged;
            _license = license;
            license.Start(_licenseKey);

            // Sets the baseline for transition checks, which keeps the first callback with the
            // same validity from logging or recomputing status.
            _licenseWasValid = license.IsValid;
            LicenseStatus = license.Text;
        }

        /// <summary>
        /// Always updates the licence text. Only a change in validity logs an error or recomputes
        /// the connection text.
        /// </summary>
        void OnLicenseStatusChanged(LicenseStatus status)
        {
            LicenseStatus = status.Text;

            var valid = status.IsValid;
            if (valid == _licenseWasValid)
                return;
            _licenseWasValid = valid;

            // Going invalid only blocks commands; it must not tear down the connection,
            // pairing or device discovery — those are local to the processor.
            if (!valid)
                LogError("Licença inválida, comandos bloqueados: " + status.StatusText);

            // Recomputes the connection text on the thread pool under _statusLock, because
            // StateText depends on IsLicensed. Each transition replaces LicenseTask.
            LicenseTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (!_disposed && _controller != null)
                    lock (_statusLock) ConnectionStatus = StateText(_controller);
            });
        }

        /// <summary>Awaitable for the licence callback chain, so tests need not poll.</summary>
        internal System.Threading.Tasks.Task LicenseTask { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

        internal void LogInfo(string message) =>
            _logger?.Log(_driverLogId, CrestronLogLevel.Information, message);

        internal void LogError(string message) =>
            _logger?.Log(_driverLogId, CrestronLogLevel.Error, message);

        #endregion

        #region Notifications

        void NotifyString(string propertyId, string value)
        {
            if (_suppressNotifications)
                return;
            NotifyPropertyChanged(propertyId, new DriverEntityValue(value ?? string.Empty));
        }

        /// <summary>
        /// Null is stored as empty, and an ordinal-equal value sends no notification.
        /// </summary>
        void SetAndNotify(string propertyId, string value, ref string field)
        {
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal))
                return;
            field = value;
            if (!_suppressNotifications)
                NotifyPropertyChanged(propertyId, new DriverEntityValue(value));
        }

        void SetAndNotify(string propertyId, bool value, ref bool field)
        {
            if (field == value)
                return;
            field = value;
            if (!_suppressNotifications)
                NotifyPropertyChanged(propertyId, new DriverEntityValue(value));
        }

        /// <summary>
        /// Setting _disposed under _lock makes a second call return at once and stops
        /// ReconcileChildren from adding children. Children are stopped and disposed outside the
        /// lock, then the timer, controller and licence are disposed.
        /// </summary>
        public override void Dispose()
        {
            List<LutronChildEntity> children;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                children = _children.Values.ToList();
            }

            foreach (var child in children)
            {
                child.Stop();
                child.Dispose();
            }

            _circadianTimer?.Dispose();
            _controller?.Dispose();
            _license?.Dispose();
            base.Dispose();
        }

        #endregion
    }
}
