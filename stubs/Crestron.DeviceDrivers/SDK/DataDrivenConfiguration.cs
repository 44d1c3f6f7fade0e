// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>One configuration item of the manifest.</summary>
    public sealed class DataDrivenConfigurationItem
    {
        public DataDrivenConfigurationItem(string id, DriverEntityValueType type, DriverEntityValue? defaultValue)
        {
            Id = id;
            Type = type;
            DefaultValue = defaultValue;
        }

        public string Id { get; }
        public DriverEntityValueType Type { get; }
        public DriverEntityValue? DefaultValue { get; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId, IReadOnlyList<DataDrivenConfigurationItem> items)
        {
            ControllerId = controllerId;
            Items = items;
        }

        public string ControllerId { get; }
        public IReadOnlyList<DataDrivenConfigurationItem> Items { get; }

        /// <summary>
        /// Reads the manifest's "configurationItems": each has an "id", a "type" (a
        /// DriverEntityValueType name) and may have a "default".
        /// </summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            using (JsonDocument manifest = JsonDocument.Parse(resources.ManifestJson))
            {
                if (!manifest.RootElement.TryGetProperty("configurationItems", out JsonElement items))
                {
                    throw new InvalidOperationException("The manifest of driver '" + args.DriverId + "' has no configurationItems.");
                }

                List<DataDrivenConfigurationItem> list = items.EnumerateArray()
                    .Select(item => new DataDrivenConfigurationItem(item.GetProperty("id").GetString(),
                        Enum.Parse<DriverEntityValueType>(item.GetProperty("type").GetString()), ReadDefault(item)))
                    .ToList();
                return new DataDrivenConfigurationControllerArgs(controllerId, list);
            }
        }

        private static DriverEntityValue? ReadDefault(JsonElement item)
        {
            if (!item.TryGetProperty("default", out JsonElement value))
            {
                return null;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return new DriverEntityValue(value.GetString());
                case JsonValueKind.Number:
                    return new DriverEntityValue(value.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new DriverEntityValue(value.GetBoolean());
                default:
                    return null;
            }
        }
    }

    /// <summary>Errors of an apply, by item id, plus one message for all.</summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors;
            Message = message;
        }

        public IDictionary<string, string> ItemErrors { get; }
        public string Message { get; }
    }

    /// <summary>
    /// The configuration of one controller, as the manifest's items describe it. It keeps the
    /// current value of each item (the manifest default at first) and hands the whole set to the
    /// driver on every apply.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Factory,
            Apply
        }

        private Dictionary<string, DriverEntityValue?> _values;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            ControllerId = args.ControllerId;
            Items = args.Items;
            _values = Defaults();
        }

        public string ControllerId { get; }
        public IReadOnlyList<DataDrivenConfigurationItem> Items { get; }

        /// <summary>Takes the given values into the current ones and applies them all; an unknown item is refused.</summary>
        public ConfigurationItemErrors Apply(IDictionary<string, DriverEntityValue?> values)
        {
            Dictionary<string, string> unknown = values.Keys
                .Where(id => Items.All(item => item.Id != id))
                .ToDictionary(id => id, id => "Unknown configuration item '" + id + "'.");
            if (unknown.Count > 0)
            {
                return new ConfigurationItemErrors(unknown, string.Join(" ", unknown.Values));
            }

            foreach (KeyValuePair<string, DriverEntityValue?> value in values)
            {
                _values[value.Key] = value.Value;
            }

            // One-step configuration: there is no step id.
            return ApplyItems(ApplyConfigurationAction.Apply, null, new Dictionary<string, DriverEntityValue?>(_values));
        }

        /// <summary>Puts every item back to its default and hands the defaults over with the factory action.</summary>
        public ConfigurationItemErrors FactoryReset()
        {
            _values = Defaults();
            return ApplyItems(ApplyConfigurationAction.Factory, null, new Dictionary<string, DriverEntityValue?>(_values));
        }

        protected abstract ConfigurationItemErrors ApplyItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        private Dictionary<string, DriverEntityValue?> Defaults()
        {
            return Items.ToDictionary(item => item.Id, item => item.DefaultValue, StringComparer.Ordinal);
        }
    }

    /// <summary>A configuration controller whose apply is a delegate.</summary>
    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;
        private readonly Func<string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _validate;
        private readonly Action<ApplyConfigurationAction> _applied;

        /// <param name="validate">Runs before an Apply (not a factory reset); its errors stop it. May be null.</param>
        /// <param name="applied">Told of each apply that ended without errors. May be null.</param>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Func<string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> validate,
            Action<ApplyConfigurationAction> applied)
            : base(args)
        {
            _apply = apply;
            _validate = validate;
            _applied = applied;
        }

        protected override ConfigurationItemErrors ApplyItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            ConfigurationItemErrors errors = action == ApplyConfigurationAction.Apply ? _validate?.Invoke(stepId, values) : null;
            if (errors != null)
            {
                return errors;
            }

            errors = _apply(action, stepId, values);
            if (errors == null)
            {
                _applied?.Invoke(action);
            }

            return errors;
        }
    }
}
