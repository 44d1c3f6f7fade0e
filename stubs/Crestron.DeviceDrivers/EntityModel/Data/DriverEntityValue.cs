// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// Value types. The SDK's older and newer names stand side by side, so each synonym has the
    /// value of its plain name; 0 (the default) means "no type", as for an absent item type.
    /// </summary>
    public enum DriverEntityValueType
    {
        String = 1,
        StringType = String,
        Number = 2,
        NumberType = Number,
        Double = Number,
        Boolean = 3,
        BooleanType = Boolean,
        Bool = Boolean,
        Map = 4
    }

    /// <summary>A string, a boolean, a number (double) or a map of values.</summary>
    public readonly struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value)
        {
            _value = value;
        }

        public DriverEntityValue(bool value)
        {
            _value = value;
        }

        public DriverEntityValue(double value)
        {
            _value = value;
        }

        internal DriverEntityValue(IReadOnlyDictionary<string, DriverEntityValue> entries)
        {
            _value = entries;
        }

        /// <summary>The value when it holds a T; throws InvalidCastException otherwise.</summary>
        public T GetValue<T>()
        {
            if (_value is T typed)
            {
                return typed;
            }

            throw new InvalidCastException("The value is " + (_value == null ? "empty" : _value.GetType().Name)
                + ", not " + typeof(T).Name + ".");
        }

        /// <summary>The value as the given type: as it is when it already is one, else parsed from its text.</summary>
        internal object ConvertTo(Type type)
        {
            return type.IsInstanceOfType(_value)
                ? _value
                : Convert.ChangeType(ToString(), type, CultureInfo.InvariantCulture);
        }

        /// <summary>Strings as they are, booleans "true"/"false", numbers invariant, maps as JSON.</summary>
        public override string ToString()
        {
            return _value is string text ? text : ToJson();
        }

        private string ToJson()
        {
            switch (_value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
                case bool flag:
                    return flag ? "true" : "false";
                case double number:
                    return number.ToString("R", CultureInfo.InvariantCulture);
                default:
                    IReadOnlyDictionary<string, DriverEntityValue> entries = (IReadOnlyDictionary<string, DriverEntityValue>)_value;
                    return "{" + string.Join(", ", entries.Select(e => new DriverEntityValue(e.Key).ToJson() + ": " + e.Value.ToJson())) + "}";
            }
        }
    }
}
