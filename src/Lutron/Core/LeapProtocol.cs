/*
 * Turns LEAP messages into plain values and builds the dictionaries for outgoing commands. Parsing
 * goes from a LeapMessage to ZoneState records or a button event. Zone and button ids come from
 * the trailing number of each href, through IdFromHref. The command builders nest their parameters
 * under a "Command" object through Command, clamping levels and Kelvin and formatting fade times
 * as they go. Every member is static and no state is kept.
 */
using System;
using System.Collections.Generic;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// A null Level or Kelvin means the status did not report that value; for Level it also covers
    /// a reported negative value.
    /// </summary>
    public sealed class ZoneState
    {
        public string ZoneId { get; set; }
        public double? Level { get; set; }
        public int? Kelvin { get; set; }
    }

    /// <summary>
    /// LEAP ports, response parsing, and command builders.
    /// </summary>
    public static class LeapProtocol
    {
        public const int LeapPort = 8081;   // TLS, mutual
        public const int PairingPort = 8083; // TLS, no client certificate

        /// <summary>
        /// The id is the digits of the last path segment, with an optional "/status" after them.
        /// "/zone/12" and "/zone/12/status" both give "12", while "/area" or an empty href give
        /// null.
        /// </summary>
        public static string IdFromHref(string href)
        {
            if (string.IsNullOrEmpty(href)) return null;
            System.Text.RegularExpressions.Match m = TrailingId.Match(href);
            return m.Success ? m.Groups[1].Value : null;
        }

        public static string IdFromHref(Dictionary<string, object> obj)
        {
            return IdFromHref(obj.Str("href"));
        }

        /// <summary>
        /// LEAP fade times are "HH:MM:SS"; the fade is rounded to whole seconds.
        /// </summary>
        public static string FormatFade(double seconds)
        {
            // Negative fades become zero and halves round up, so 2.5 gives 3 and 3725.4 gives
            // 3725, formatted as "01:02:05". Hours are not wrapped, so 360000 seconds gives
            // "100:00:00".
            int total = (int)Math.Round(Math.Max(0, seconds), MidpointRounding.AwayFromZero);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}", total / 3600, (total / 60) % 60, total % 60);
        }

        /// <summary>Map a Zone.ControlType to ZoneKind/LightType. Null for anything unrecognised.</summary>
        public static (ZoneKind kind, LightType type)? Classify(string controlType)
        {
            // Exact names are checked first and the substring tests only after them. The substring
            // tests are case-sensitive, so "RollerShade" is a shade but "shade" is not.
            string t = controlType ?? string.Empty;
            switch (t)
            {
                case "Dimmed":
                case "SpectrumTune":
                case "ColorTune":
                    return (ZoneKind.Light, LightType.Dimmer);
                case "WhiteTune":
                    return (ZoneKind.Light, LightType.Cct);
                case "Switched":
                case "CCO":
                case "Receptacle":
                    return (ZoneKind.Light, LightType.Relay);
            }
            if (t.Contains("Shade") || t.Contains("Tilt") || t.Contains("Drape") || t.Contains("Blind") || t.Contains("OpenClose"))
                return (ZoneKind.Shade, LightType.Dimmer);
            return null;
        }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is read until the result is enumerated. Body
        /// types other than the two status types give no items, and so does any entry that
        /// ParseZoneStatus rejects.
        /// </summary>
        public static IEnumerable<ZoneState> ParseZoneStatuses(LeapMessage msg)
        {
            Dictionary<string, object> body = msg?.Body;
            if (body == null) yield break;
            if (msg.MessageBodyType == "OneZoneStatus")
            {
                ZoneState one = ParseZoneStatus(body.Obj("ZoneStatus"));
                if (one != null) yield return one;
            }
            else if (msg.MessageBodyType == "MultipleZoneStatus")
            {
                foreach (object o in body.Arr("ZoneStatuses") ?? new List<object>())
                {
                    ZoneState z = ParseZoneStatus(o as Dictionary<string, object>);
                    if (z != null) yield return z;
                }
            }
        }

        public static ZoneState ParseZoneStatus(Dictionary<string, object> zs)
        {
            if (zs == null) return null;
            // The id comes from the nested Zone href when there is one, otherwise from the status
            // object's own href such as "/zone/5/status". With neither, the entry is dropped.
            string id = IdFromHref(zs.Obj("Zone")) ?? IdFromHref(zs);
            if (id == null) return null;

            double? level = zs.Num("Level");
            if (level == null)
            {
                string switched = zs.Str("SwitchedLevel");
                // Switched zones report SwitchedLevel in place of Level: "On" becomes 100 and any
                // other value becomes 0.
                if (switched != null) level = switched == "On" ? 100.0 : 0.0;
            }
            // A negative level is treated as unknown. A null level stays null, because the
            // comparison is false for it.
            if (level < 0) level = null;

            Dictionary<string, object> white = zs.Obj("ColorTuningStatus").Obj("WhiteTuningLevel");
            double? kelvin = white.Num("Kelvin");

            // Math.Round's default to-even rule applies to Kelvin, so 2700.5 gives 2700 and 2701.5
            // gives 2702.
            return new ZoneState
            {
                ZoneId = id,
                Level = level,
                Kelvin = kelvin != null ? (int?)Math.Round(kelvin.Value) : null,
            };
        }

        public static (string buttonId, string eventType)? ParseButtonEvent(LeapMessage msg)
        {
            if (msg?.MessageBodyType != "OneButtonStatusEvent") return null;
            Dictionary<string, object> bs = msg.Body.Obj("ButtonStatus");
            string id = IdFromHref(bs.Obj("Button"));
            string ev = bs.Obj("ButtonEvent").Str("EventType");
            return id != null && ev != null ? (id, ev) : null;
        }

        // --- Command builders ---------------------------------------------

        public static Dictionary<string, object> Command(string commandType, string key = null, object parameters = null)
        {
            // When key is null, parameters are ignored and only CommandType is sent. SimpleCommand
            // builds its parameterless commands this way.
            var command = new Dictionary<string, object> { ["CommandType"] = commandType };
            if (key != null) command[key] = parameters;
            return new Dictionary<string, object> { ["Command"] = command };
        }

        public static Dictionary<string, object> GoToDimmedLevel(int level, double fadeSeconds)
        {
            // The level is clamped to 0..100, so 150 is sent as 100.
            return Command("GoToDimmedLevel", "DimmedLevelParameters", new Dictionary<string, object>
            {
                ["Level"] = Clamp(level, 0, 100),
                ["FadeTime"] = FormatFade(fadeSeconds),
            });
        }

        /// <summary>
        /// Unlike GoToDimmedLevel, this form sends the level as a one-item Type/Value list and
        /// carries no fade time.
        /// </summary>
        public static Dictionary<string, object> GoToLevel(int level)
        {
            return Command("GoToLevel", "Parameter", new List<object>
            {
                new Dictionary<string, object> { ["Type"] = "Level", ["Value"] = Clamp(level, 0, 100) },
            });
        }

        public static Dictionary<string, object> GoToWhiteTuningLevel(int kelvin, double fadeSeconds)
        {
            // Kelvin is clamped to 1400..10000, so 12000 is sent as 10000.
            return Command("GoToWhiteTuningLevel", "WhiteTuningLevelParameters", new Dictionary<string, object>
            {
                ["WhiteTuningLevel"] = new Dictionary<string, object> { ["Kelvin"] = Clamp(kelvin, 1400, 10000) },
                ["FadeTime"] = FormatFade(fadeSeconds),
            });
        }

        public static Dictionary<string, object> SimpleCommand(string type)
        {
            return Command(type);
        }

        public static Dictionary<string, object> LedState(bool on)
        {
            // Returns a bare LEDStatus body that is not wrapped in a Command object.
            return new Dictionary<string, object>
            {
                ["LEDStatus"] = new Dictionary<string, object> { ["State"] = on ? "On" : "Off" },
            };
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static readonly System.Text.RegularExpressions.Regex TrailingId =
            new System.Text.RegularExpressions.Regex(@"/(\d+)(/status)?$");
    }
}
