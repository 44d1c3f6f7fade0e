using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.Lutron.Core
{
    public enum ZoneKind { Light, Shade }

    public enum LightType { Dimmer, Cct, Relay }

    public enum LeapState { NotConfigured, NotPaired, Connecting, Online, Disconnected }

    public enum PairingStep { GeneratingKey, Connecting, PressButton, Requesting, Paired, Timeout, Failed }

    /// <summary>Unknown is the default: nothing has moved the shade since start.</summary>
    public enum ShadeMotion { Unknown, Opening, Opened, Closing, Closed, Stopped }

    public enum LinkFunction { Toggle, Open, Close, Stop, OpenWhileHeld, CloseWhileHeld }

    /// <summary>A keypad button that moves a shade.</summary>
    public sealed class ButtonLink
    {
        public string ButtonId { get; set; }
        public string ZoneId { get; set; }
        public LinkFunction Function { get; set; }
    }

    public sealed class LutronZone
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public ZoneKind Kind { get; set; }
        public LightType LightType { get; set; }
        public string ControlType { get; set; }
        public bool IsPositional { get; set; }
    }

    public sealed class LutronButton
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public sealed class LutronKeypad
    {
        public string DeviceId { get; set; }
        public string Label { get; set; }
        public List<LutronButton> Buttons { get; set; } = new List<LutronButton>();
    }

    public sealed class LutronVirtualButton
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// What discovery found on the processor, plus the shade links the user set. Saved as JSON
    /// so a restart rebuilds the children without a new discovery.
    /// </summary>
    public sealed class LutronProject
    {
        public List<LutronZone> Zones { get; set; } = new List<LutronZone>();
        public List<LutronKeypad> Keypads { get; set; } = new List<LutronKeypad>();
        public List<LutronVirtualButton> VirtualButtons { get; set; } = new List<LutronVirtualButton>();
        public List<ButtonLink> Links { get; set; } = new List<ButtonLink>();
        public string ProcessorSerial { get; set; }

        public bool IsEmpty => Zones.Count == 0 && Keypads.Count == 0 && VirtualButtons.Count == 0;

        /// <summary>The devices summary, e.g. "3 lights, 2 shades, 2 keypads, 2 scenes".</summary>
        public string Count(Strings strings)
        {
            return strings.Devices(Zones.Count(z => z.Kind == ZoneKind.Light), Zones.Count(z => z.Kind == ZoneKind.Shade),
                Keypads.Count(k => k.Buttons.Count > 0), VirtualButtons.Count);
        }

        /// <summary>The keypad holding a button and the button itself; (null, null) when no keypad has it.</summary>
        public (LutronKeypad, LutronButton) FindButton(string buttonId)
        {
            foreach (LutronKeypad keypad in Keypads)
            {
                LutronButton button = keypad.Buttons.FirstOrDefault(b => b.Id == buttonId);
                if (button != null) return (keypad, button);
            }
            return (null, null);
        }

        public string ToJson()
        {
            return MiniJson.Serialize(new Dictionary<string, object>
            {
                ["ProcessorSerial"] = ProcessorSerial,
                ["Zones"] = Zones.Select(z => new Dictionary<string, object>
                {
                    ["Id"] = z.Id, ["Label"] = z.Label, ["Kind"] = z.Kind, ["LightType"] = z.LightType,
                    ["ControlType"] = z.ControlType, ["IsPositional"] = z.IsPositional,
                }),
                ["Keypads"] = Keypads.Select(k => new Dictionary<string, object>
                {
                    ["DeviceId"] = k.DeviceId, ["Label"] = k.Label,
                    ["Buttons"] = k.Buttons.Select(b => new Dictionary<string, object>
                    {
                        ["Id"] = b.Id, ["Name"] = b.Name, ["Number"] = b.Number,
                    }),
                }),
                ["VirtualButtons"] = VirtualButtons.Select(v => new Dictionary<string, object>
                {
                    ["Id"] = v.Id, ["Name"] = v.Name,
                }),
                ["Links"] = Links.Select(l => new Dictionary<string, object>
                {
                    ["ButtonId"] = l.ButtonId, ["ZoneId"] = l.ZoneId, ["Function"] = l.Function,
                }),
            });
        }

        /// <summary>Null for null, blank or unreadable text.</summary>
        public static LutronProject FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var root = MiniJson.Parse(json) as Dictionary<string, object>;
                if (root == null) return null;
                return new LutronProject
                {
                    ProcessorSerial = root.Str("ProcessorSerial"),
                    Zones = Items(root, "Zones", z => new LutronZone
                    {
                        Id = z.Str("Id"), Label = z.Str("Label"),
                        Kind = Enum.Parse<ZoneKind>(z.Str("Kind")), LightType = Enum.Parse<LightType>(z.Str("LightType")),
                        ControlType = z.Str("ControlType"), IsPositional = z.TryGetValue("IsPositional", out object p) && p is true,
                    }),
                    Keypads = Items(root, "Keypads", k => new LutronKeypad
                    {
                        DeviceId = k.Str("DeviceId"), Label = k.Str("Label"),
                        Buttons = Items(k, "Buttons", b => new LutronButton
                        {
                            Id = b.Str("Id"), Name = b.Str("Name"), Number = (int)(b.Num("Number") ?? 0),
                        }),
                    }),
                    VirtualButtons = Items(root, "VirtualButtons", v => new LutronVirtualButton { Id = v.Str("Id"), Name = v.Str("Name") }),
                    Links = Items(root, "Links", l => new ButtonLink
                    {
                        ButtonId = l.Str("ButtonId"), ZoneId = l.Str("ZoneId"), Function = Enum.Parse<LinkFunction>(l.Str("Function")),
                    }),
                };
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                return null;
            }
        }

        private static List<T> Items<T>(Dictionary<string, object> parent, string key, Func<Dictionary<string, object>, T> read)
        {
            return (parent.Arr(key) ?? new List<object>()).OfType<Dictionary<string, object>>().Select(read).ToList();
        }
    }
}
