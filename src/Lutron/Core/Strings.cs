/*
 * Holds the driver's user-facing texts in two fixed instances, Pt and En, built once by object
 * initializers, and For hands callers one of them by language code. Fixed texts are read straight
 * from public properties. Texts with numbers or names are built by methods that fill the
 * instance's private format strings and lookup tables with the invariant culture, so digits never
 * pick up a local separator. Device counts, button events, shade motions, link functions and UI
 * labels each come from their own table, and an unknown key there either falls back to the key or
 * throws, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// Driver texts in Portuguese (Brazil) and English: status lines, tiles, option names and the
    /// labels the UI definitions show.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// Ids of the labels the UI definitions show; each is registered as a read-only property
        /// on the root and on every child, and Label(id) gives its text.
        /// </summary>
        public static readonly IReadOnlyList<string> LabelIds = new[]
        {
            "labelConnection", "labelProcessor", "labelLastError", "labelPairing", "labelPair",
            "labelDevices", "labelDiscover", "labelReconnect", "labelRefreshAll", "labelScene",
            "labelRunScene", "labelLicense", "labelCheckLicense", "labelAdvanced",
            "labelForgetPairing", "labelClearDiscovery",
            "labelLevel", "labelColorTemperature", "labelCircadian", "labelTurnOn", "labelTurnOff",
            "labelPosition", "labelOpen", "labelClose", "labelStop", "labelMovement", "labelLinks",
            "labelLinkButton", "labelLinkFunction",
            "labelButtons"
        };

        /// <summary>
        /// True only on the Pt instance, so callers can tell which table they hold without
        /// comparing texts.
        /// </summary>
        public bool IsPortuguese { get; private set; }

        public string NotConfigured { get; private set; }

        public string NotPaired { get; private set; }

        public string Connecting { get; private set; }

        public string Connected { get; private set; }

        public string CommandsBlocked { get; private set; }

        public string Disconnected { get; private set; }

        /// <summary>
        /// Holds the same text as NotPaired in both tables, but it is a separate member, so the
        /// pairing status can be reworded without changing the connection status.
        /// </summary>
        public string PairingNotPaired { get; private set; }

        public string PairingNeedsIp { get; private set; }

        public string PairingGeneratingKey { get; private set; }

        public string PairingConnecting { get; private set; }

        public string PairingPressButton { get; private set; }

        public string PairingRequesting { get; private set; }

        public string PairingPaired { get; private set; }

        public string PairingImported { get; private set; }

        public string PairingTimeout { get; private set; }

        public string NothingDiscovered { get; private set; }

        public string Discovering { get; private set; }

        public string Done { get; private set; }

        /// <summary>
        /// The 10 s in both texts is fixed wording and no value of this class feeds it, so a change
        /// to the confirm window must be made by hand in both tables.
        /// </summary>
        public string ConfirmAgain { get; private set; }

        public string On { get; private set; }

        public string Off { get; private set; }

        /// <summary>
        /// English reads "Open" here while Portuguese reads "Aberta", the same words as the Opened
        /// entry of the Motions tables.
        /// </summary>
        public string Opened { get; private set; }

        public string Closed { get; private set; }

        public string NoLink { get; private set; }

        // Composite format strings, filled with the invariant culture by the methods below.
        private string RetryInFormat { get; set; }

        /// <summary>
        /// Only Processor uses this; {0} receives the serial already trimmed.
        /// </summary>
        private string SerialFormat { get; set; }

        /// <summary>
        /// Identical in both tables; it is kept per instance only so that every formatted text is
        /// read the same way.
        /// </summary>
        private string LeapVersionFormat { get; set; }

        /// <summary>
        /// A plain text, not a format string; PairingFailed appends ": detail" to it.
        /// </summary>
        private string PairingFailedText { get; set; }

        /// <summary>
        /// {0} receives the whole Kelvin text, so 2700 gives "Circadian: 2700K now".
        /// </summary>
        private string CircadianNowFormat { get; set; }

        /// <summary>Singular and plural nouns of the devices summary, as {light, lights, ...}.</summary>
        private string[] DeviceNouns { get; set; }

        /// <summary>
        /// Keyed by the event type names with ordinal comparison, so the match is case-sensitive:
        /// "press" is not found and is shown as it came. Hold and LongHold map to the same text.
        /// </summary>
        private Dictionary<string, string> ButtonEvents { get; set; }

        /// <summary>
        /// Motion uses the indexer, so any ShadeMotion value without an entry here throws
        /// KeyNotFoundException; a new enum member needs an entry in both tables.
        /// </summary>
        private Dictionary<ShadeMotion, string> Motions { get; set; }

        /// <summary>
        /// Function reads this with the indexer too, so a LinkFunction value left out of either
        /// table throws KeyNotFoundException.
        /// </summary>
        private Dictionary<LinkFunction, string> Functions { get; set; }

        /// <summary>
        /// Ordinal comparison: ids must match LabelIds exactly, case included.
        /// </summary>
        private Dictionary<string, string> Labels { get; set; }

        /// <summary>
        /// English when the language, trimmed and lower-cased, starts with "en" ("en_US", " EN-gb");
        /// Portuguese otherwise, null and empty included.
        /// </summary>
        public static Strings For(string language)
        {
            // The null coalescing turns null into empty, which does not start with "en" and so
            // gets Portuguese. ToLowerInvariant keeps the result from depending on the machine
            // culture. Any text starting with "en", such as "english", picks English.
            string normalized = (language ?? string.Empty).Trim().ToLowerInvariant();
            // Both instances are shared by all callers; their setters are private, so the texts
            // cannot be changed after construction.
            return normalized.StartsWith("en") ? En : Pt;
        }

        /// <summary>"Disconnected - retrying in 5 s".</summary>
        public string RetryIn(int seconds)
        {
            // Traced with 5 in the English table: "Disconnected, retrying in 5 s".
            return string.Format(CultureInfo.InvariantCulture, RetryInFormat, seconds);
        }

        /// <summary>
        /// Name, model and serial joined by " - ", leaving out the empty ones: "Main - RR-SEL-REP2 -
        /// serial 1234".
        /// </summary>
        public string Processor(string name, string model, string serial)
        {
            // Each part is added only when it has non-space text, so no empty segment and no
            // doubled " - " can appear.
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(name))
                parts.Add(name.Trim());
            if (!string.IsNullOrWhiteSpace(model))
                parts.Add(model.Trim());
            if (!string.IsNullOrWhiteSpace(serial))
                parts.Add(string.Format(CultureInfo.InvariantCulture, SerialFormat, serial.Trim()));
            // Example: name " Main ", model null, serial "1234" gives "Main - serial 1234"; all
            // three blank give an empty string.
            return string.Join(" - ", parts);
        }

        public string LeapVersion(string version)
        {
            // The version goes in unchanged; string.Format shows a null argument as empty, so null
            // gives "LEAP ".
            return string.Format(CultureInfo.InvariantCulture, LeapVersionFormat, version);
        }

        /// <summary>"Pairing failed: detail", or just "Pairing failed" when there is no detail.</summary>
        public string PairingFailed(string detail)
        {
            // A detail that is whitespace only counts as none. Any other detail is appended
            // untrimmed, so its own spacing shows.
            return string.IsNullOrWhiteSpace(detail) ? PairingFailedText : PairingFailedText + ": " + detail;
        }

        /// <summary>Rounded to a whole number: 40 gives "40%", 33.4 gives "33%".</summary>
        public string Percent(double value)
        {
            // No clamping: 120.6 gives "121%". The "0" format drops every decimal place.
            return value.ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        public string Kelvin(int kelvin)
        {
            // Invariant default formatting adds no group separator: 6500 gives "6500K", never
            // "6,500K".
            return kelvin.ToString(CultureInfo.InvariantCulture) + "K";
        }

        public string CircadianNow(int kelvin)
        {
            return string.Format(CultureInfo.InvariantCulture, CircadianNowFormat, Kelvin(kelvin));
        }

        /// <summary>The text of a LEAP button event type; an unknown type is shown as it came.</summary>
        public string ButtonEvent(string eventType)
        {
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; a null event type therefore returns null.
            return eventType != null && ButtonEvents.TryGetValue(eventType, out string text) ? text : eventType;
        }

        public string Motion(ShadeMotion motion)
        {
            // Unlike ButtonEvent and Label, there is no fallback here: a missing key throws.
            return Motions[motion];
        }

        public string Function(LinkFunction function)
        {
            return Functions[function];
        }

        /// <summary>The text of a label id; an unknown id gives the id itself.</summary>
        public string Label(string id)
        {
            // The null guard has the same reason as in ButtonEvent; a null id returns null.
            return id != null && Labels.TryGetValue(id, out string text) ? text : id;
        }

        /// <summary>"3 lights, 1 shade, 2 keypads, 0 scenes".</summary>
        public string Devices(int lights, int shades, int keypads, int scenes)
        {
            // The numbers 0, 2, 4 and 6 are the singular slots of the light, shade, keypad and
            // scene pairs in DeviceNouns, so reordering that array changes these offsets.
            return string.Join(", ", Count(lights, 0), Count(shades, 2), Count(keypads, 4), Count(scenes, 6));
        }

        private string Count(int count, int noun)
        {
            // Only a count of exactly 1 takes the singular at noun; 0, negatives and larger counts
            // take noun + 1. Traced: Count(1, 2) gives "1 shade" and Count(0, 6) gives "0 scenes".
            // Both tables follow this rule even though Portuguese uses the same grammar.
            return count.ToString(CultureInfo.InvariantCulture) + " " + DeviceNouns[count == 1 ? noun : noun + 1];
        }

        /// <summary>
        /// Every member must be set in both tables, and every id of LabelIds must be in both label
        /// tables, because one left out stays null (or shows the bare id).
        /// </summary>
        private static readonly Strings Pt = new Strings
        {
            IsPortuguese = true,
            NotConfigured = "Não configurado: informe o IP do processador",
            NotPaired = "Não pareado",
            Connecting = "Conectando...",
            Connected = "Conectado",
            CommandsBlocked = "comandos bloqueados (licença)",
            Disconnected = "Desconectado",
            PairingNotPaired = "Não pareado",
            PairingNeedsIp = "Informe o IP do processador antes de parear",
            PairingGeneratingKey = "Gerando a chave...",
            PairingConnecting = "Conectando ao processador...",
            PairingPressButton = "Pressione o botão do processador",
            PairingRequesting = "Solicitando o certificado...",
            PairingPaired = "Pareado",
            PairingImported = "Pareado (certificado importado)",
            PairingTimeout = "Tempo esgotado: o botão do processador não foi pressionado",
            NothingDiscovered = "Nenhum dispositivo descoberto",
            Discovering = "Descobrindo dispositivos...",
            Done = "Concluído",
            ConfirmAgain = "Pressione de novo em até 10 s para confirmar",
            On = "Ligada",
            Off = "Desligada",
            Opened = "Aberta",
            Closed = "Fechada",
            NoLink = "(sem ligação)",
            RetryInFormat = "Desconectado, nova tentativa em {0} s",
            SerialFormat = "série {0}",
            LeapVersionFormat = "LEAP {0}",
            PairingFailedText = "Falha no pareamento",
            CircadianNowFormat = "Circadiano: {0} agora",
            DeviceNouns = new[] { "luz", "luzes", "cortina", "cortinas", "teclado", "teclados", "cena", "cenas" },
            ButtonEvents = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Press"] = "Pressionado",
                ["Release"] = "Solto",
                ["Hold"] = "Segurado",
                ["LongHold"] = "Segurado",
            },
            Motions = new Dictionary<ShadeMotion, string>
            {
                [ShadeMotion.Unknown] = "Desconhecido",
                [ShadeMotion.Opening] = "Abrindo",
                [ShadeMotion.Opened] = "Aberta",
                [ShadeMotion.Closing] = "Fechando",
                [ShadeMotion.Closed] = "Fechada",
                [ShadeMotion.Stopped] = "Parada",
            },
            Functions = new Dictionary<LinkFunction, string>
            {
                [LinkFunction.Toggle] = "Alternar",
                [LinkFunction.Open] = "Abrir",
                [LinkFunction.Close] = "Fechar",
                [LinkFunction.Stop] = "Parar",
                [LinkFunction.OpenWhileHeld] = "Abrir enquanto pressionado",
                [LinkFunction.CloseWhileHeld] = "Fechar enquanto pressionado",
            },
            Labels = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["labelConnection"] = "Conexão",
                ["labelProcessor"] = "Processador",
                ["labelLastError"] = "Último erro",
                ["labelPairing"] = "Pareamento",
                ["labelPair"] = "Parear",
                ["labelDevices"] = "Dispositivos",
                ["labelDiscover"] = "Descobrir dispositivos",
                ["labelReconnect"] = "Reconectar",
                ["labelRefreshAll"] = "Atualizar tudo",
                ["labelScene"] = "Cena",
                ["labelRunScene"] = "Executar cena",
                ["labelLicense"] = "Licença",
                ["labelCheckLicense"] = "Verificar licença",
                ["labelAdvanced"] = "Avançado",
                ["labelForgetPairing"] = "Esquecer pareamento",
                ["labelClearDiscovery"] = "Limpar descoberta",
                ["labelLevel"] = "Nível",
                ["labelColorTemperature"] = "Temperatura de cor",
                ["labelCircadian"] = "Circadiano",
                ["labelTurnOn"] = "Ligar",
                ["labelTurnOff"] = "Desligar",
                ["labelPosition"] = "Posição",
                ["labelOpen"] = "Abrir",
                ["labelClose"] = "Fechar",
                ["labelStop"] = "Parar",
                ["labelMovement"] = "Movimento",
                ["labelLinks"] = "Botões de teclado",
                ["labelLinkButton"] = "Botão",
                ["labelLinkFunction"] = "Função",
                ["labelButtons"] = "Botões",
            },
        };

        /// <summary>
        /// Must list the same members and keys as Pt. Static initializers run in the order they are
        /// written, so LabelIds, Pt and then En are all set before For can be called.
        /// </summary>
        private static readonly Strings En = new Strings
        {
            IsPortuguese = false,
            NotConfigured = "Not configured: enter the processor IP address",
            NotPaired = "Not paired",
            Connecting = "Connecting...",
            Connected = "Connected",
            CommandsBlocked = "commands blocked (license)",
            Disconnected = "Disconnected",
            PairingNotPaired = "Not paired",
            PairingNeedsIp = "Enter the processor IP address before pairing",
            PairingGeneratingKey = "Generating the key...",
            PairingConnecting = "Connecting to the processor...",
            PairingPressButton = "Press the button on the processor",
            PairingRequesting = "Requesting the certificate...",
            PairingPaired = "Paired",
            PairingImported = "Paired (imported certificate)",
            PairingTimeout = "Timed out: the processor button was not pressed",
            NothingDiscovered = "No devices discovered",
            Discovering = "Discovering devices...",
            Done = "Done",
            ConfirmAgain = "Press again within 10 s to confirm",
            On = "On",
            Off = "Off",
            Opened = "Open",
            Closed = "Closed",
            NoLink = "(no link)",
            RetryInFormat = "Disconnected, retrying in {0} s",
            SerialFormat = "serial {0}",
            LeapVersionFormat = "LEAP {0}",
            PairingFailedText = "Pairing failed",
            CircadianNowFormat = "Circadian: {0} now",
            DeviceNouns = new[] { "light", "lights", "shade", "shades", "keypad", "keypads", "scene", "scenes" },
            ButtonEvents = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Press"] = "Pressed",
                ["Release"] = "Released",
                ["Hold"] = "Held",
                ["LongHold"] = "Held",
            },
            Motions = new Dictionary<ShadeMotion, string>
            {
                [ShadeMotion.Unknown] = "Unknown",
                [ShadeMotion.Opening] = "Opening",
                [ShadeMotion.Opened] = "Open",
                [ShadeMotion.Closing] = "Closing",
                [ShadeMotion.Closed] = "Closed",
                [ShadeMotion.Stopped] = "Stopped",
            },
            Functions = new Dictionary<LinkFunction, string>
            {
                [LinkFunction.Toggle] = "Toggle",
                [LinkFunction.Open] = "Open",
                [LinkFunction.Close] = "Close",
                [LinkFunction.Stop] = "Stop",
                [LinkFunction.OpenWhileHeld] = "Open while held",
                [LinkFunction.CloseWhileHeld] = "Close while held",
            },
            Labels = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["labelConnection"] = "Connection",
                ["labelProcessor"] = "Processor",
                ["labelLastError"] = "Last error",
                ["labelPairing"] = "Pairing",
                ["labelPair"] = "Pair",
                ["labelDevices"] = "Devices",
                ["labelDiscover"] = "Discover devices",
                ["labelReconnect"] = "Reconnect",
                ["labelRefreshAll"] = "Refresh all",
                ["labelScene"] = "Scene",
                ["labelRunScene"] = "Run scene",
                ["labelLicense"] = "License",
                ["labelCheckLicense"] = "Check license",
                ["labelAdvanced"] = "Advanced",
                ["labelForgetPairing"] = "Forget pairing",
                ["labelClearDiscovery"] = "Clear discovery",
                ["labelLevel"] = "Level",
                ["labelColorTemperature"] = "Color temperature",
                ["labelCircadian"] = "Circadian",
                ["labelTurnOn"] = "Turn on",
                ["labelTurnOff"] = "Turn off",
                ["labelPosition"] = "Position",
                ["labelOpen"] = "Open",
                ["labelClose"] = "Close",
                ["labelStop"] = "Stop",
                ["labelMovement"] = "Movement",
                ["labelLinks"] = "Keypad links",
                ["labelLinkButton"] = "Button",
                ["labelLinkFunction"] = "Function",
                ["labelButtons"] = "Buttons",
            },
        };
    }
}
