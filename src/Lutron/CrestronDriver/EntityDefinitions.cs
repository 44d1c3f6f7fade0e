/*
 * Builds the entity-model pieces the driver attaches at run time. It makes read-only string
 * properties that mirror every label in Strings, and tolerant readers that turn incoming
 * DriverEntityValue configuration or command arguments into strings and ints. It also provides
 * factories for selector, number, text and flag properties, plain and single-choice commands, and
 * manually raised events. The property factories wrap a getter delegate that is called on each
 * read, so no value is cached here. LabelProperties pairs Register, done once, with NotifyAll,
 * which pushes the current label texts after they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Lutron.Core;

namespace EvvoNia.Lutron.CrestronDriver;

/// <summary>Mirrors every Strings.Label into a read-only notifiable property.</summary>
internal static class LabelProperties
{
    public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
    {
        DriverEntityPropertyMetadata meta = new DriverEntityPropertyMetadata(isWritable: false,
            isNotifiable: true, configurationProperty: false);
        foreach (string labelId in Strings.LabelIds)
        {
            // Each property's delegate captures its own id, so it reads back the label it was
            // registered under.
            string id = labelId;
            PropertyInstance property = new DelegatePropertyInstance(
                DriverEntityPropertyDefinition.Create(DriverEntityValueType.String), meta,
                (instance, typeLookup) => new DriverEntityValue(strings().Label(id)));
            addProperty(id, property);
        }
    }

    /// <summary>
    /// Walks the same ids as Register, so every registered label property gets a change
    /// notification; call it after the label texts change.
    /// </summary>
    public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
    {
        foreach (string labelId in Strings.LabelIds)
        {
            notify(labelId, new DriverEntityValue(strings.Label(labelId)));
        }
    }
}

internal static class ConfigValues
{
    /// <summary>
    /// Tries a string reading first; if that throws, it falls back to a number formatted with the
    /// invariant culture, so 1.5 becomes "1.5" on any locale. Returns null when neither reading
    /// works.
    /// </summary>
    public static string ReadString(DriverEntityValue value)
    {
        try
        {
            return value.GetValue<string>();
        }
        catch
        {
        }

        try
        {
            double d = value.GetValue<double>();
            return Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries, in order, an integer, a double rounded to the nearest int, and a string parsed as an
    /// invariant-culture integer. fallback is returned when the string does not parse or every
    /// reading throws. Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4, and " 7 "
    /// parses as 7 because NumberStyles.Integer allows surrounding spaces.
    /// </summary>
    public static int ReadInt(DriverEntityValue value, int fallback)
    {
        try
        {
            return (int)value.GetValue<long>();
        }
        catch
        {
        }

        try
        {
            return (int)Math.Round(value.GetValue<double>());
        }
        catch
        {
        }

        try
        {
            return int.TryParse(value.GetValue<string>(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int number)
                ? number : fallback;
        }
        catch
        {
            return fallback;
        }
    }
}

/// <summary>Factories for ad-hoc properties, commands and events.</summary>
internal static class DynamicDefinitions
{
    /// <summary>
    /// Shared by every property these factories build: read-only to the platform, notifiable, and
    /// not a configuration property.
    /// </summary>
    public static readonly DriverEntityPropertyMetadata UiMetadata =
        new DriverEntityPropertyMetadata(isWritable: false, isNotifiable: true, configurationProperty: false);

    /// <summary>
    /// Each option's key is the stored value and its value is the display text, used for both
    /// localized strings; a null from getter is reported as an empty string.
    /// </summary>
    public static PropertyInstance Selector(string name,
        IEnumerable<KeyValuePair<string, string>> options, Func<object, string> getter)
    {
        DriverEntityAvailableValue[] available = options
            .Select(o => new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value)))
            .ToArray();
        return new DelegatePropertyInstance(
            DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, default(DriverEntityValueType), null,
                new DriverEntityLocalizedString(name, null), null, null, available, null, null, null),
            UiMetadata,
            (instance, typeLookup) => new DriverEntityValue(getter(instance) ?? string.Empty));
    }

    public static PropertyInstance Number(string name, double min, double max, double step,
        string units, Func<object, double> getter)
    {
        return new DelegatePropertyInstance(
            DriverEntityPropertyDefinition.Create(DriverEntityValueType.Number, default(DriverEntityValueType), null,
                new DriverEntityLocalizedString(name, null),
                new DriverEntityValueRange(min, max, step), units, null, null, null, null),
            UiMetadata,
            (instance, typeLookup) => new DriverEntityValue(getter(instance)));
    }

    public static PropertyInstance Text(Func<object, string> getter)
    {
        return new DelegatePropertyInstance(
            DriverEntityPropertyDefinition.Create(DriverEntityValueType.String),
            UiMetadata,
            (instance, typeLookup) => new DriverEntityValue(getter(instance) ?? string.Empty));
    }

    public static PropertyInstance Flag(Func<object, bool> getter)
    {
        return new DelegatePropertyInstance(
            DriverEntityPropertyDefinition.Create(DriverEntityValueType.Boolean),
            UiMetadata,
            (instance, typeLookup) => new DriverEntityValue(getter(instance)));
    }

    /// <summary>
    /// The command takes no parameters. action runs synchronously and the callback is completed
    /// only after it returns, so an exception from action propagates before any result is reported.
    /// </summary>
    public static CommandInstance Command(string id, string friendlyName, bool programmable,
        Action action)
    {
        DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
            new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
            new DriverEntityLocalizedString(friendlyName, null));
        return new DelegateCommandInstance(id, definition,
            new DriverEntityCommandMetadata(programmable, false),
            (commandId, instance, args, typeLookup, callback) =>
            {
                action();
                callback(new DriverEntityCommandResult(false, null));
            }, new string[0]);
    }

    /// <summary>
    /// Exposes one parameter, keyed "value", whose allowed values come from options (key stored,
    /// value shown). Unlike Command, this one is always programmable.
    /// </summary>
    public static CommandInstance ChoiceCommand(string id, string friendlyName, string parameterName,
        IEnumerable<KeyValuePair<string, string>> options, Action<string> action)
    {
        DriverEntityAvailableValue[] available = options
            .Select(o => new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value)))
            .ToArray();
        DriverEntityTypeDefinition typeDefinition = new DriverEntityTypeDefinition(
            DriverEntityValueType.String, default(DriverEntityValueType), null, null, null, available, null);
        DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
            new Dictionary<string, DriverEntityParameterDefinition>
            {
                ["value"] = new DriverEntityParameterDefinition(
                    new DriverEntityLocalizedString(parameterName, null), null, typeDefinition,
                    null, null, null, null, false, false, null)
            }, null, null, new DriverEntityLocalizedString(friendlyName, null));
        return new DelegateCommandInstance(id, definition,
            new DriverEntityCommandMetadata(true, false),
            (commandId, instance, args, typeLookup, callback) =>
            {
                // A missing args dictionary, a missing "value" entry or an unreadable value all
                // reach action as null, so action must handle null.
                string value = null;
                if (args != null && args.TryGetValue("value", out DriverEntityValue entityValue))
                {
                    value = ConfigValues.ReadString(entityValue);
                }

                action(value);
                callback(new DriverEntityCommandResult(false, null));
            }, new[] { "value" });
    }

    /// <summary>
    /// The event carries no payload properties; the returned instance is not raised here and must
    /// be raised by its owner.
    /// </summary>
    public static ManuallyRaisedEventInstance Event(string id, string friendlyName)
    {
        DriverEntityEventDefinition definition = new DriverEntityEventDefinition(
            new Dictionary<string, DriverEntityPropertyDefinition>(),
            new DriverEntityLocalizedString(friendlyName, null));
        return new ManuallyRaisedEventInstance(id, definition,
            new DriverEntityEventMetadata(true, null));
    }
}
