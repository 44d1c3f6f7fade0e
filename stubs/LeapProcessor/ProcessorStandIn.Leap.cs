// Stand-in for the lighting processor device: its devices, zone states and LEAP answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvvoNia.Lutron.Core;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace EvvoNia.Lutron.LeapProcessor
{
    public sealed partial class ProcessorStandIn
    {
        private static readonly Regex ZoneCommandUrl = new Regex(@"^/zone/(\d+)/commandprocessor$");
        private static readonly Regex ButtonCommandUrl = new Regex(@"^/(button|virtualbutton)/(\d+)/commandprocessor$");
        private static readonly Regex ButtonEventUrl = new Regex(@"^/button/(\d+)/status/event$");

        private sealed class Zone
        {
            public string Id, Name, ControlType, Area;
            public int Level;
            public int? Kelvin;
        }

        /// <summary>A LEAP connection and what it subscribed to.</summary>
        private sealed class Client
        {
            public LeapConnection Connection;
            public bool Zones;
            public HashSet<string> Buttons = new HashSet<string>();
        }

        private Json _data;
        private readonly List<Zone> _zones = new List<Zone>();
        private readonly List<Client> _clients = new List<Client>();

        /// <summary>The zone's level (0..100), null for an unknown zone.</summary>
        public int? Level(string zoneId)
        {
            lock (_lock) return FindZone(zoneId)?.Level;
        }

        /// <summary>The zone's kelvin, null for an unknown or not tunable zone.</summary>
        public int? Kelvin(string zoneId)
        {
            lock (_lock) return FindZone(zoneId)?.Kelvin;
        }

        /// <summary>Sends a button event (Press, Release, Hold, LongHold) to that button's subscribers.</summary>
        public void PushButtonEvent(string buttonId, string eventType)
        {
            Json message = Event("/button/" + buttonId + "/status/event", "OneButtonStatusEvent", new Json
            {
                ["ButtonStatus"] = new Json
                {
                    ["Button"] = Href("button", buttonId),
                    ["ButtonEvent"] = new Json { ["EventType"] = eventType },
                },
            });
            List<Client> to;
            lock (_lock) to = _clients.Where(c => c.Buttons.Contains(buttonId)).ToList();
            foreach (Client c in to) Send(c.Connection, message);
        }

        private void LoadData(Json data)
        {
            _data = data;
            foreach (Json z in Items(data, "Zones"))
            {
                _zones.Add(new Zone
                {
                    Id = z.Str("Id"), Name = z.Str("Name"), ControlType = z.Str("ControlType"), Area = z.Str("Area"),
                    Kelvin = z.Str("ControlType") == "WhiteTune" ? 3000 : (int?)null,
                });
            }
        }

        private void AddClient(LeapConnection connection)
        {
            var client = new Client { Connection = connection };
            lock (_lock) _clients.Add(client);
            connection.Closed += reason =>
            {
                lock (_lock) _clients.Remove(client);
            };
            connection.MessageReceived += message => OnLeapMessage(client, message);
        }

        private void OnLeapMessage(Client client, LeapMessage message)
        {
            string url = message.Url ?? string.Empty;
            try
            {
                switch (message.CommuniqueType)
                {
                    case "ReadRequest":
                        (string type, Json body)? read;
                        lock (_lock) read = Read(url);
                        Send(client.Connection, read == null ? Answer(message, "404 NotFound")
                            : Answer(message, "200 OK", read.Value.type, read.Value.body));
                        return;
                    case "SubscribeRequest":
                        Subscribe(client, message, url);
                        return;
                    case "CreateRequest":
                        Create(client, message, url);
                        return;
                }
                Send(client.Connection, Answer(message, "404 NotFound"));
            }
            catch (Exception e)
            {
                _print("bad request " + url + ": " + e.Message);
                Send(client.Connection, Answer(message, "400 BadRequest"));
            }
        }

        /// <summary>The answer to a read, or null for an unknown url. Called under the lock.</summary>
        private (string type, Json body)? Read(string url)
        {
            // Only these exact urls get an answer here; any other read gets 404 NotFound,
            // including a read of a single zone, area or device, which the processor does answer.
            switch (url)
            {
                case "/server":
                    return ("MultipleServerDefinition", Body("Servers", new[]
                    {
                        new Json { ["href"] = "/server/1", ["ProtocolVersion"] = _data.Str("LeapVersion") },
                    }));
                case "/device?where=IsThisDevice:true":
                    return ("MultipleDeviceDefinition", Body("Devices", new[] { ThisDevice() }));
                case "/area":
                    return ("MultipleAreaDefinition", Body("Areas", Items(_data, "Areas").Select(a =>
                        new Json { ["href"] = "/area/" + a.Str("Id"), ["Name"] = a.Str("Name") })));
                case "/zone":
                    return ("MultipleZoneDefinition", Body("Zones", _zones.Select(z => new Json
                    {
                        ["href"] = "/zone/" + z.Id, ["Name"] = z.Name, ["ControlType"] = z.ControlType,
                        ["AssociatedArea"] = Href("area", z.Area),
                    })));
                case "/device":
                    return ("MultipleDeviceDefinition", Body("Devices", new[] { ThisDevice() }.Concat(
                        Items(_data, "Keypads").Select(k => new Json
                        {
                            ["href"] = "/device/" + k.Str("DeviceId"), ["Name"] = k.Str("Name"),
                            ["DeviceType"] = k.Str("DeviceType"),
                            ["ButtonGroups"] = new List<object> { Href("buttongroup", k.Str("ButtonGroup")) },
                            ["AssociatedArea"] = Href("area", k.Str("Area")),
                        }))));
                case "/button":
                    return ("MultipleButtonDefinition", Body("Buttons", Items(_data, "Keypads").SelectMany(k =>
                        Items(k, "Buttons").Select(b => new Json
                        {
                            ["href"] = "/button/" + b.Str("Id"), ["Name"] = b.Str("Name"),
                            ["ButtonNumber"] = b.Num("Number"),
                            ["Parent"] = Href("buttongroup", k.Str("ButtonGroup")),
                            ["Engraving"] = new Json { ["Text"] = b.Str("Name") },
                        }))));
                case "/virtualbutton":
                    return ("MultipleVirtualButtonDefinition", Body("VirtualButtons", Items(_data, "VirtualButtons")
                        .Select(v => new Json
                        {
                            ["href"] = "/virtualbutton/" + v.Str("Id"), ["Name"] = v.Str("Name"),
                            ["IsProgrammed"] = v["IsProgrammed"],
                        })));
                case "/zone/status":
                    return ("MultipleZoneStatus", Body("ZoneStatuses", _zones.Select(ZoneStatus)));
            }
            return null;
        }

        private void Subscribe(Client client, LeapMessage message, string url)
        {
            if (url == "/zone/status")
            {
                Json body;
                lock (_lock)
                {
                    client.Zones = true;
                    body = Body("ZoneStatuses", _zones.Select(ZoneStatus));
                }
                Send(client.Connection, Answer(message, "200 OK", "MultipleZoneStatus", body));
                return;
            }
            string buttonId = ButtonEventUrl.Match(url).Groups[1].Value;
            if (!IsButton("button", buttonId))
            {
                Send(client.Connection, Answer(message, "404 NotFound"));
                return;
            }
            lock (_lock) client.Buttons.Add(buttonId);
            Send(client.Connection, Answer(message, "200 OK"));
        }

        private void Create(Client client, LeapMessage message, string url)
        {
            Json command = message.Body.Obj("Command");
            string type = command.Str("CommandType");

            Match button = ButtonCommandUrl.Match(url);
            if (button.Success && IsButton(button.Groups[1].Value, button.Groups[2].Value))
            {
                if (type != "PressAndRelease") throw new ArgumentException("unknown command " + type);
                string id = button.Groups[2].Value;
                Command(button.Groups[1].Value + " " + id + " " + type);
                Send(client.Connection, Answer(message, "201 Created"));
                if (button.Groups[1].Value != "button") return;
                PushButtonEvent(id, "Press");
                PushButtonEvent(id, "Release");
                return;
            }

            Zone zone;
            lock (_lock) zone = FindZone(ZoneCommandUrl.Match(url).Groups[1].Value);
            if (zone == null)
            {
                Send(client.Connection, Answer(message, "404 NotFound"));
                return;
            }
            string line = "zone " + zone.Id + " " + type;
            Json status;
            lock (_lock)
            {
                switch (type)
                {
                    case "GoToDimmedLevel":
                        Json dimmed = command.Obj("DimmedLevelParameters");
                        // The level is set at once here, and the fade time only shows in the
                        // printed line; the processor fades the zone over that time.
                        zone.Level = Percent(dimmed.Num("Level"));
                        line += " " + zone.Level + Fade(dimmed);
                        break;
                    case "GoToLevel":
                        Json level = Items(command, "Parameter").First(p => p.Str("Type") == "Level");
                        zone.Level = Percent(level.Num("Value"));
                        line += " " + zone.Level;
                        break;
                    case "GoToWhiteTuningLevel":
                        if (zone.Kelvin == null) throw new ArgumentException("zone " + zone.Id + " is not tunable");
                        Json white = command.Obj("WhiteTuningLevelParameters");
                        zone.Kelvin = (int)Math.Round(white.Obj("WhiteTuningLevel").Num("Kelvin").Value);
                        line += " " + zone.Kelvin + Fade(white);
                        break;
                    // Raise and Lower jump straight to 100 and 0 here, and Stop changes nothing;
                    // on the processor, Raise and Lower move the level gradually until a Stop
                    // halts it.
                    case "Raise":
                        zone.Level = 100;
                        break;
                    case "Lower":
                        zone.Level = 0;
                        break;
                    case "Stop":
                        break;
                    default:
                        throw new ArgumentException("unknown command " + type);
                }
                status = Event("/zone/" + zone.Id + "/status", "OneZoneStatus", new Json { ["ZoneStatus"] = ZoneStatus(zone) });
            }
            Command(line);
            Send(client.Connection, Answer(message, "201 Created"));
            List<Client> to;
            lock (_lock) to = _clients.Where(c => c.Zones).ToList();
            foreach (Client c in to) Send(c.Connection, status);
        }

        // --- Message pieces --------------------------------------------------

        private Json ThisDevice()
        {
            return new Json
            {
                ["href"] = "/device/1", ["Name"] = _data.Str("Name"), ["ModelNumber"] = _data.Str("Model"),
                ["SerialNumber"] = _data.Str("Serial"), ["DeviceType"] = _data.Str("DeviceType"),
            };
        }

        private static Json ZoneStatus(Zone zone)
        {
            var status = new Json
            {
                ["href"] = "/zone/" + zone.Id + "/status", ["Zone"] = Href("zone", zone.Id), ["Level"] = zone.Level,
            };
            if (zone.ControlType == "Switched") status["SwitchedLevel"] = zone.Level > 0 ? "On" : "Off";
            if (zone.Kelvin != null)
            {
                status["ColorTuningStatus"] = new Json
                {
                    ["WhiteTuningLevel"] = new Json { ["Kelvin"] = zone.Kelvin.Value },
                };
            }
            return status;
        }

        private Zone FindZone(string id)
        {
            return _zones.FirstOrDefault(z => z.Id == id);
        }

        private bool IsButton(string kind, string id)
        {
            IEnumerable<Json> buttons = kind == "button"
                ? Items(_data, "Keypads").SelectMany(k => Items(k, "Buttons"))
                : Items(_data, "VirtualButtons");
            return buttons.Any(b => b.Str("Id") == id);
        }

        /// <summary>" fade HH:MM:SS" for a fade that is not zero, else nothing.</summary>
        private static string Fade(Json parameters)
        {
            string fade = parameters.Str("FadeTime");
            return fade == null || fade == "00:00:00" ? string.Empty : " fade " + fade;
        }

        private static int Percent(double? value)
        {
            return LeapProtocol.Clamp((int)Math.Round(value.Value), 0, 100);
        }

        private static IEnumerable<Json> Items(Json owner, string key)
        {
            return (owner.Arr(key) ?? new List<object>()).Cast<Json>();
        }

        private static Json Body(string key, IEnumerable<Json> items)
        {
            return new Json { [key] = items.Cast<object>().ToList() };
        }

        private static Json Href(string kind, string id)
        {
            return new Json { ["href"] = "/" + kind + "/" + id };
        }

        /// <summary>An answer to a request: the request's Url and ClientTag echoed.</summary>
        private static Json Answer(LeapMessage request, string status, string bodyType = null, Json body = null)
        {
            var header = new Json { ["StatusCode"] = status, ["Url"] = request.Url };
            if (bodyType != null) header["MessageBodyType"] = bodyType;
            if (request.ClientTag != null) header["ClientTag"] = request.ClientTag;
            string type = (request.CommuniqueType ?? "ReadRequest").Replace("Request", "Response");
            var message = new Json { ["CommuniqueType"] = type, ["Header"] = header };
            if (body != null) message["Body"] = body;
            return message;
        }

        /// <summary>A message the processor sends on its own: no ClientTag.</summary>
        private static Json Event(string url, string bodyType, Json body)
        {
            return new Json
            {
                ["CommuniqueType"] = "ReadResponse",
                ["Header"] = new Json { ["MessageBodyType"] = bodyType, ["StatusCode"] = "200 OK", ["Url"] = url },
                ["Body"] = body,
            };
        }

        /// <summary>
        /// Sends and waits for the write. A connection that is gone is skipped: the others still get
        /// their message.
        /// </summary>
        private static void Send(LeapConnection connection, Json message)
        {
            try { connection.SendAsync(message).Wait(5000); }
            catch (Exception) { }
        }
    }
}
