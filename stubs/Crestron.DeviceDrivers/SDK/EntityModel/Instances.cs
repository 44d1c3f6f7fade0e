// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A property added to an entity. typeLookup is the platform's type lookup (null here).</summary>
    public abstract class PropertyInstance
    {
        public abstract DriverEntityValue? GetValue(object instance, object typeLookup);
    }

    /// <summary>A property whose value comes from a delegate.</summary>
    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        private readonly Func<object, object, DriverEntityValue?> _getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata,
            Func<object, object, DriverEntityValue?> getter)
        {
            Definition = definition;
            Metadata = metadata;
            _getter = getter;
        }

        public DriverEntityPropertyDefinition Definition { get; }
        public DriverEntityPropertyMetadata Metadata { get; }

        public override DriverEntityValue? GetValue(object instance, object typeLookup)
        {
            return _getter(instance, typeLookup);
        }
    }

    /// <summary>
    /// A command. Its arguments are named; ParameterNames gives their order, so a caller with
    /// plain positional arguments can name them. The callback gets the result.
    /// </summary>
    public abstract class CommandInstance
    {
        public abstract IReadOnlyList<string> ParameterNames { get; }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback);
    }

    public delegate void DriverEntityCommandHandler(string commandId, object instance,
        IDictionary<string, DriverEntityValue> args, object typeLookup, Action<DriverEntityCommandResult> callback);

    /// <summary>A command run by a delegate.</summary>
    public sealed class DelegateCommandInstance : CommandInstance
    {
        private readonly DriverEntityCommandHandler _handler;
        private readonly string[] _parameterNames;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition,
            DriverEntityCommandMetadata metadata, DriverEntityCommandHandler handler, string[] parameterNames)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
            _handler = handler;
            _parameterNames = parameterNames;
        }

        public string Id { get; }
        public DriverEntityCommandDefinition Definition { get; }
        public DriverEntityCommandMetadata Metadata { get; }
        public override IReadOnlyList<string> ParameterNames => _parameterNames;

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback)
        {
            _handler(Id, instance, args, null, callback);
        }
    }

    /// <summary>An [EntityCommand] method; each argument is converted to its parameter's type.</summary>
    internal sealed class MethodCommandInstance : CommandInstance
    {
        private readonly MethodInfo _method;
        private readonly string[] _parameterNames;

        public MethodCommandInstance(MethodInfo method)
        {
            _method = method;
            _parameterNames = method.GetParameters()
                .Select(p => p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name)
                .ToArray();
        }

        public override IReadOnlyList<string> ParameterNames => _parameterNames;

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback)
        {
            ParameterInfo[] parameters = _method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (args == null || !args.TryGetValue(_parameterNames[i], out DriverEntityValue value))
                {
                    throw new ArgumentException("Missing argument '" + _parameterNames[i] + "'.");
                }

                values[i] = value.ConvertTo(parameters[i].ParameterType);
            }

            _method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, values, CultureInfo.InvariantCulture);
            callback(new DriverEntityCommandResult(false, null));
        }
    }

    /// <summary>
    /// "extension:doCommand": runs the command named by the "commandId" argument with the other
    /// arguments.
    /// </summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        private static readonly string[] Names = { "commandId" };
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override IReadOnlyList<string> ParameterNames => Names;

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback)
        {
            string commandId = args.TryGetValue("commandId", out DriverEntityValue id) ? id.ToString() : null;
            ForwardedCommand.Run(_getCommand, _logger, instance, commandId,
                args.Where(a => a.Key != "commandId").ToDictionary(a => a.Key, a => a.Value), callback);
        }
    }

    /// <summary>
    /// "extension:setPropertyValue": sets the property named by "propertyId" to "value" through its
    /// setter command, "set" + the property id with an upper-case first letter (isOn: setIsOn).
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : CommandInstance
    {
        private static readonly string[] Names = { "propertyId", "value" };
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override IReadOnlyList<string> ParameterNames => Names;

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback)
        {
            string propertyId = args.TryGetValue("propertyId", out DriverEntityValue id) ? id.ToString() : string.Empty;
            string commandId = propertyId.Length == 0 ? null
                : "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1);
            Dictionary<string, DriverEntityValue> forwarded = new Dictionary<string, DriverEntityValue>();
            if (args.TryGetValue("value", out DriverEntityValue value))
            {
                forwarded["value"] = value;
            }

            ForwardedCommand.Run(_getCommand, _logger, instance, commandId, forwarded, callback);
        }
    }

    internal static class ForwardedCommand
    {
        public static void Run(Func<string, CommandInstance> getCommand, DriverLogger logger, object instance,
            string commandId, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> callback)
        {
            CommandInstance command = commandId == null ? null : getCommand(commandId);
            if (command == null)
            {
                string message = "Unknown command '" + commandId + "'.";
                logger.Log(LogEntryLevel.Error, message);
                callback(new DriverEntityCommandResult(true, message));
                return;
            }

            command.Execute(instance, args, callback);
        }
    }

    /// <summary>An event the driver raises itself; once added to an entity, a raise goes to the entity's listeners.</summary>
    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition,
            DriverEntityEventMetadata metadata)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; }
        public DriverEntityEventDefinition Definition { get; }
        public DriverEntityEventMetadata Metadata { get; }

        /// <summary>Set by the entity the event is added to; null when it belongs to none.</summary>
        internal Action<IDictionary<string, DriverEntityValue>> Raised { get; set; }

        public void RaiseEvent(IDictionary<string, DriverEntityValue> payload)
        {
            Raised?.Invoke(payload);
        }
    }
}
