// Stand-in for the platform that loads the driver: creates it, prints what it publishes and runs
// typed commands on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp.CrestronDataStore;
using EvvoNia.Lutron.CrestronDriver;

namespace EvvoNia.Lutron.CrestronHost
{
    /// <summary>
    /// The platform's part. Prints every property change as "ENTITY PROPERTY = VALUE" (ENTITY is
    /// "$root" or the child id; line breaks in a value are written as \n) and every raised event
    /// as "ENTITY EVENT = N", N being how many times it was raised (then its payload, if any); a
    /// definition change counts as the event "$definition". Lines come from any thread.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string DriverId = "lutron-1";
        public const string RootId = "$root";

        /// <summary>A word that starts a configuration item; other words carry on the value before (a PEM with spaces).</summary>
        private static readonly Regex ItemStart = new Regex("^([A-Za-z][A-Za-z0-9_]*)=(.*)$");
        /// <summary>The configuration the platform keeps for the driver and applies again at start.</summary>
        private const string ConfigurationFile = "configuration.txt";

        private readonly object _gate = new object();
        private readonly TextWriter _output;
        private readonly string _configurationPath;
        /// <summary>The last value of each "ENTITY PROPERTY": the text of a property, the count of an event.</summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>How many times each "ENTITY EVENT" was raised.</summary>
        private readonly Dictionary<string, int> _raised = new Dictionary<string, int>(StringComparer.Ordinal);
        private bool _disposed;

        /// <summary>Creates the driver on the data store under dataDirectory, then prints the root's properties.</summary>
        public Host(string dataDirectory, TextWriter output)
        {
            _output = output;
            Directory.CreateDirectory(dataDirectory);
            CrestronDataStoreStatic.DataDirectory = dataDirectory;
            DriverControllerCreationArgs args = new DriverControllerCreationArgs
            {
                DriverId = DriverId,
                Logger = new DriverControllerLogger((id, level, message) => WriteLine("log " + id + " " + level + ": " + message)),
                DriverDataDirectoryPath = Path.Combine(AppContext.BaseDirectory, "UiDefinition")
            };
            Controller = (DispatchingDeviceController)new LutronEntryPoint().CreateDriverControllerInstance(args);
            Controller.PropertyChanged += (entity, property, value) => Publish(entity, property, value.ToString());
            Controller.EventRaised += Raised;
            Controller.DefinitionChanged += entity => Raised(entity, "$definition", null);
            // The platform reads the properties of the root once it holds the driver, and of each child it adds.
            Controller.EntityAdded += PublishAll;
            PublishAll(RootId, Root);

            _configurationPath = Path.Combine(dataDirectory, ConfigurationFile);
            if (File.Exists(_configurationPath))
            {
                Configure(File.ReadAllLines(_configurationPath));
            }
        }

        public DispatchingDeviceController Controller { get; }
        /// <summary>The root entity (the LutronPlatformDriver).</summary>
        public ReflectedAttributeDriverEntity Root => Controller.Root.Entity;
        public IReadOnlyList<string> ChildIds => Controller.SubControllerIds.OrderBy(id => id, StringComparer.Ordinal).ToList();

        /// <summary>Runs one typed line; false after quit. An error prints one line starting "error:".</summary>
        public bool Execute(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            try
            {
                switch (words[0])
                {
                    case "config":
                        Configure(words.Skip(1).ToArray());
                        break;
                    case "factory":
                        File.Delete(_configurationPath);
                        Report(Controller.ConfigurationController.FactoryReset());
                        break;
                    case "do":
                        Do(words);
                        break;
                    case "get":
                        Get(words);
                        break;
                    case "list":
                        WriteLine(ChildIds.Count == 0 ? "(none)" : string.Join(" ", ChildIds));
                        break;
                    case "quit":
                        Dispose();
                        return false;
                    default:
                        Error("unknown command '" + words[0] + "' (config, factory, do, get, list, quit)");
                        break;
                }
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }

            return true;
        }

        /// <summary>The last value printed for ENTITY PROPERTY, or null.</summary>
        public string Value(string entity, string property)
        {
            lock (_gate)
            {
                return _values.TryGetValue(entity + " " + property, out string value) ? value : null;
            }
        }

        /// <summary>Waits until the last value of ENTITY PROPERTY matches; false at the timeout.</summary>
        public bool WaitFor(string entity, string property, Func<string, bool> match, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (_gate)
            {
                while (true)
                {
                    if (_values.TryGetValue(entity + " " + property, out string value) && match(value))
                    {
                        return true;
                    }

                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    Monitor.Wait(_gate, left);
                }
            }
        }

        /// <summary>Disposes the driver (once).</summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            Controller.Dispose();
        }

        private void Configure(string[] words)
        {
            DataDrivenConfigurationController configuration = Controller.ConfigurationController;
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            string key = null;
            foreach (string word in words)
            {
                Match item = ItemStart.Match(word);
                // Only a known item starts a new value, so Base64 padding ("...==") carries on a PEM.
                if (item.Success && (key == null || configuration.Items.Any(i => i.Id == item.Groups[1].Value)))
                {
                    key = item.Groups[1].Value;
                    texts[key] = item.Groups[2].Value;
                }
                else if (key != null)
                {
                    texts[key] += " " + word;
                }
                else
                {
                    throw new FormatException("usage: config KEY=VALUE ...");
                }
            }

            if (texts.Count == 0)
            {
                throw new FormatException("usage: config KEY=VALUE ...");
            }

            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> text in texts)
            {
                // Number items go as numbers when the text is one.
                bool isNumber = configuration.Items.Any(i => i.Id == text.Key && i.Type == DriverEntityValueType.Number);
                values[text.Key] = isNumber && double.TryParse(text.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                    ? new DriverEntityValue(number)
                    : new DriverEntityValue(text.Value);
            }

            ConfigurationItemErrors errors = configuration.Apply(values);
            Report(errors);
            if (errors == null)
            {
                // Kept as typed, one item a line, over what was kept before.
                Dictionary<string, string> kept = File.Exists(_configurationPath)
                    ? File.ReadAllLines(_configurationPath).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal)
                    : new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> text in texts)
                {
                    kept[text.Key] = text.Value;
                }

                File.WriteAllLines(_configurationPath, kept.Select(k => k.Key + "=" + k.Value));
            }
        }

        private void Do(string[] words)
        {
            if (words.Length < 3)
            {
                throw new FormatException("usage: do ENTITY COMMAND [ARG ...]");
            }

            ReflectedAttributeDriverEntity entity = Find(words[1]);
            CommandInstance command = entity.GetCommand(words[2])
                ?? throw new KeyNotFoundException("unknown command '" + words[2] + "' on " + words[1]);
            string[] args = words.Skip(3).ToArray();
            if (args.Length > command.ParameterNames.Count)
            {
                throw new FormatException(words[2] + " takes " + command.ParameterNames.Count + " argument(s): "
                    + string.Join(" ", command.ParameterNames));
            }

            // Positional arguments are named in the command's parameter order; the command converts the text.
            Dictionary<string, DriverEntityValue> named = new Dictionary<string, DriverEntityValue>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                named[command.ParameterNames[i]] = new DriverEntityValue(args[i]);
            }

            entity.ExecuteCommand(words[2], named, result =>
            {
                if (result.IsError)
                {
                    Error(result.Message);
                }
            });
        }

        private void Get(string[] words)
        {
            if (words.Length != 3)
            {
                throw new FormatException("usage: get ENTITY PROPERTY");
            }

            DriverEntityValue? value = Find(words[1]).GetPropertyValue(words[2]);
            WriteLine(words[1] + " " + words[2] + " = " + Escape(value?.ToString() ?? string.Empty));
        }

        private ReflectedAttributeDriverEntity Find(string id)
        {
            return Controller.FindEntity(id) ?? throw new KeyNotFoundException("unknown entity '" + id + "'");
        }

        private void Report(ConfigurationItemErrors errors)
        {
            if (errors == null)
            {
                return;
            }

            string items = string.Join("; ", errors.ItemErrors.Select(e => e.Key + ": " + e.Value));
            Error(errors.Message + (items.Length == 0 ? string.Empty : " [" + items + "]"));
        }

        private void Raised(string entity, string eventId, IDictionary<string, DriverEntityValue> payload)
        {
            lock (_gate)
            {
                string key = entity + " " + eventId;
                int count = _raised.TryGetValue(key, out int before) ? before + 1 : 1;
                _raised[key] = count;
                Publish(entity, eventId, count.ToString(CultureInfo.InvariantCulture)
                    + (payload == null ? string.Empty : " " + string.Join(", ", payload.Select(p => p.Key + "=" + p.Value))));
            }
        }

        private void Publish(string entity, string property, string value)
        {
            lock (_gate)
            {
                _values[entity + " " + property] = value;
                _output.WriteLine(entity + " " + property + " = " + Escape(value));
                _output.Flush();
                Monitor.PulseAll(_gate);
            }
        }

        private void PublishAll(string entityId, ReflectedAttributeDriverEntity entity)
        {
            foreach (string id in entity.PropertyIds)
            {
                Publish(entityId, id, entity.GetPropertyValue(id)?.ToString() ?? string.Empty);
            }
        }

        private void Error(string message)
        {
            WriteLine("error: " + message);
        }

        private void WriteLine(string line)
        {
            lock (_gate)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        private static string Escape(string value)
        {
            return value.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
