// Stand-in for the platform's driver SDK: only what the driver uses.
// Descriptions of properties, commands and events, as the platform's UI reads them.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string translationKey)
        {
            Text = text;
            TranslationKey = translationKey;
        }

        public string Text { get; }
        public string TranslationKey { get; }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double minimum, double maximum, double step)
        {
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public double Step { get; }
    }

    public sealed class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }
        public DriverEntityLocalizedString Label { get; }
    }

    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, string typeRef,
            DriverEntityValueRange range, string units, IReadOnlyList<DriverEntityAvailableValue> availableValues,
            string itemTypeRef)
        {
            Type = type;
            ItemType = itemType;
            TypeRef = typeRef;
            Range = range;
            Units = units;
            AvailableValues = availableValues;
            ItemTypeRef = itemTypeRef;
        }

        public DriverEntityValueType Type { get; }
        public DriverEntityValueType ItemType { get; }
        public string TypeRef { get; }
        public DriverEntityValueRange Range { get; }
        public string Units { get; }
        public IReadOnlyList<DriverEntityAvailableValue> AvailableValues { get; }
        public string ItemTypeRef { get; }
    }

    public sealed class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition(DriverEntityTypeDefinition type, DriverEntityLocalizedString friendlyName,
            DriverEntityLocalizedString description, DriverEntityValue? defaultValue)
        {
            Type = type;
            FriendlyName = friendlyName;
            Description = description;
            DefaultValue = defaultValue;
        }

        public DriverEntityTypeDefinition Type { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
        public DriverEntityLocalizedString Description { get; }
        public DriverEntityValue? DefaultValue { get; }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type,
            DriverEntityValueType itemType = default, string typeRef = null,
            DriverEntityLocalizedString friendlyName = null, DriverEntityValueRange range = null, string units = null,
            IReadOnlyList<DriverEntityAvailableValue> availableValues = null, string itemTypeRef = null,
            DriverEntityLocalizedString description = null, DriverEntityValue? defaultValue = null)
        {
            return new DriverEntityPropertyDefinition(
                new DriverEntityTypeDefinition(type, itemType, typeRef, range, units, availableValues, itemTypeRef),
                friendlyName, description, defaultValue);
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isWritable, bool isNotifiable, bool configurationProperty)
        {
            IsWritable = isWritable;
            IsNotifiable = isNotifiable;
            ConfigurationProperty = configurationProperty;
        }

        public bool IsWritable { get; }
        public bool IsNotifiable { get; }
        public bool ConfigurationProperty { get; }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName,
            DriverEntityLocalizedString description, DriverEntityTypeDefinition type, DriverEntityValue? defaultValue,
            DriverEntityValueRange range, string units, IReadOnlyList<DriverEntityAvailableValue> availableValues,
            bool isOptional, bool isArray, string typeRef)
        {
            FriendlyName = friendlyName;
            Description = description;
            Type = type;
            DefaultValue = defaultValue;
            Range = range;
            Units = units;
            AvailableValues = availableValues;
            IsOptional = isOptional;
            IsArray = isArray;
            TypeRef = typeRef;
        }

        public DriverEntityLocalizedString FriendlyName { get; }
        public DriverEntityLocalizedString Description { get; }
        public DriverEntityTypeDefinition Type { get; }
        public DriverEntityValue? DefaultValue { get; }
        public DriverEntityValueRange Range { get; }
        public string Units { get; }
        public IReadOnlyList<DriverEntityAvailableValue> AvailableValues { get; }
        public bool IsOptional { get; }
        public bool IsArray { get; }
        public string TypeRef { get; }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityTypeDefinition returnType, DriverEntityLocalizedString description,
            DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters;
            ReturnType = returnType;
            Description = description;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
        public DriverEntityTypeDefinition ReturnType { get; }
        public DriverEntityLocalizedString Description { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool isProgrammable, bool isHidden)
        {
            IsProgrammable = isProgrammable;
            IsHidden = isHidden;
        }

        public bool IsProgrammable { get; }
        public bool IsHidden { get; }
    }

    /// <summary>What a command hands to its callback when it is done.</summary>
    public sealed class DriverEntityCommandResult
    {
        public DriverEntityCommandResult(bool isError, string message)
        {
            IsError = isError;
            Message = message;
        }

        public bool IsError { get; }
        public string Message { get; }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> payload,
            DriverEntityLocalizedString friendlyName)
        {
            Payload = payload;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityPropertyDefinition> Payload { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool isProgrammable, string category)
        {
            IsProgrammable = isProgrammable;
            Category = category;
        }

        public bool IsProgrammable { get; }
        public string Category { get; }
    }
}
