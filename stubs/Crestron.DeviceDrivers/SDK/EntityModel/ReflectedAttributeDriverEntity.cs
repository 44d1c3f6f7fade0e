// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// An entity: the properties, commands and events added to it, plus its [EntityProperty]
    /// properties and [EntityCommand] methods. Changes, raised events, definition changes and
    /// sub-controller changes go to whoever listens (the platform).
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, (object Instance, PropertyInstance Property)> _properties =
            new Dictionary<string, (object Instance, PropertyInstance Property)>(StringComparer.Ordinal);
        private readonly Dictionary<string, (object Instance, CommandInstance Command)> _commands =
            new Dictionary<string, (object Instance, CommandInstance Command)>(StringComparer.Ordinal);
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events =
            new Dictionary<string, ManuallyRaisedEventInstance>(StringComparer.Ordinal);
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers =
            new Dictionary<string, ConfigurableDriverEntity>(StringComparer.Ordinal);
        private readonly Dictionary<string, PropertyInfo> _reflectedProperties;
        private readonly Dictionary<string, CommandInstance> _reflectedCommands;

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            DefinitionLock = new EntityDefinitionLock(_gate);
            _reflectedProperties = EntityProperties(GetType());
            _reflectedCommands = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<EntityCommandAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<EntityCommandAttribute>().Id ?? LowerFirst(m.Name),
                    m => (CommandInstance)new MethodCommandInstance(m), StringComparer.Ordinal);
        }

        public string ControllerId { get; }

        /// <summary>Held while the driver replaces definitions, so nobody reads half of them.</summary>
        public EntityDefinitionLock DefinitionLock { get; }

        public event Action<ReflectedAttributeDriverEntity, string, DriverEntityValue> PropertyChanged;
        public event Action<ReflectedAttributeDriverEntity, string, IDictionary<string, DriverEntityValue>> EventRaised;
        public event Action<ReflectedAttributeDriverEntity> DefinitionChanged;
        /// <summary>Sender, the sub-controllers added, the ids removed.</summary>
        public event Action<ReflectedAttributeDriverEntity, IReadOnlyList<ConfigurableDriverEntity>, IReadOnlyList<string>> SubControllersChanged;

        /// <summary>The ids of every property, added or reflected.</summary>
        public IReadOnlyList<string> PropertyIds
        {
            get
            {
                lock (_gate)
                {
                    return _properties.Keys.Union(_reflectedProperties.Keys).ToList();
                }
            }
        }

        public IReadOnlyDictionary<string, ConfigurableDriverEntity> SubControllers
        {
            get
            {
                lock (_gate)
                {
                    return new Dictionary<string, ConfigurableDriverEntity>(_subControllers);
                }
            }
        }

        /// <summary>The current value of a property; throws KeyNotFoundException for an unknown id.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            (object Instance, PropertyInstance Property) added;
            PropertyInfo reflected = null;
            lock (_gate)
            {
                if (!_properties.TryGetValue(id, out added) && !_reflectedProperties.TryGetValue(id, out reflected))
                {
                    throw new KeyNotFoundException("Unknown property '" + id + "' on " + ControllerId + ".");
                }
            }

            return added.Property != null ? added.Property.GetValue(added.Instance, null) : ToValue(reflected.GetValue(this));
        }

        /// <summary>An added command, else an [EntityCommand] method; null when there is none.</summary>
        public CommandInstance GetCommand(string id)
        {
            lock (_gate)
            {
                if (_commands.TryGetValue(id, out (object Instance, CommandInstance Command) added))
                {
                    return added.Command;
                }

                return _reflectedCommands.TryGetValue(id, out CommandInstance reflected) ? reflected : null;
            }
        }

        /// <summary>Runs a command on the instance it was added with; throws KeyNotFoundException for an unknown id.</summary>
        public void ExecuteCommand(string id, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> callback)
        {
            object instance = this;
            CommandInstance command;
            lock (_gate)
            {
                if (_commands.TryGetValue(id, out (object Instance, CommandInstance Command) added))
                {
                    instance = added.Instance;
                    command = added.Command;
                }
                else if (!_reflectedCommands.TryGetValue(id, out command))
                {
                    throw new KeyNotFoundException("Unknown command '" + id + "' on " + ControllerId + ".");
                }
            }

            command.Execute(instance, args, callback);
        }

        /// <summary>Adds the property, or replaces the one with the same id.</summary>
        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_gate)
            {
                _properties[id] = (instance, property);
            }
        }

        /// <summary>Adds the command, or replaces the one with the same id.</summary>
        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_gate)
            {
                _commands[id] = (instance, command);
            }
        }

        protected void RemoveCommand(string id)
        {
            lock (_gate)
            {
                _commands.Remove(id);
            }
        }

        protected void AddEvent(object instance, string id, ManuallyRaisedEventInstance eventInstance)
        {
            lock (_gate)
            {
                eventInstance.Raised = payload => EventRaised?.Invoke(this, id, payload);
                _events[id] = eventInstance;
            }
        }

        protected void RemoveEvent(string id)
        {
            lock (_gate)
            {
                if (_events.Remove(id, out ManuallyRaisedEventInstance eventInstance))
                {
                    eventInstance.Raised = null;
                }
            }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(this, id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(this);
        }

        /// <summary>Adds and removes child entities; null stands for none.</summary>
        protected internal void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            List<ConfigurableDriverEntity> addedList = added?.ToList() ?? new List<ConfigurableDriverEntity>();
            List<string> removedList = removed?.ToList() ?? new List<string>();
            lock (_gate)
            {
                foreach (ConfigurableDriverEntity child in addedList)
                {
                    _subControllers[child.Id] = child;
                }

                foreach (string id in removedList)
                {
                    _subControllers.Remove(id);
                }
            }

            SubControllersChanged?.Invoke(this, addedList, removedList);
        }

        /// <summary>A map value of the entries: each object as the map of its [EntityProperty] properties.</summary>
        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new DriverEntityValue(entries.ToDictionary(e => e.Key, e => ToValue(e.Value) ?? default(DriverEntityValue)));
        }

        /// <summary>A disposed entity tells nobody anything more.</summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
            EventRaised = null;
            DefinitionChanged = null;
            SubControllersChanged = null;
        }

        private static DriverEntityValue? ToValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return new DriverEntityValue(text);
                case bool flag:
                    return new DriverEntityValue(flag);
                case Enum name:
                    return new DriverEntityValue(name.ToString());
                case IDictionary map:
                    Dictionary<string, DriverEntityValue> entries = new Dictionary<string, DriverEntityValue>();
                    foreach (DictionaryEntry entry in map)
                    {
                        entries[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = ToValue(entry.Value) ?? default(DriverEntityValue);
                    }

                    return new DriverEntityValue(entries);
                case IConvertible number when number.GetTypeCode() >= TypeCode.SByte && number.GetTypeCode() <= TypeCode.Decimal:
                    return new DriverEntityValue(number.ToDouble(CultureInfo.InvariantCulture));
            }

            if (value.GetType().GetCustomAttribute<EntityDataTypeAttribute>() == null)
            {
                throw new NotSupportedException("No entity value for " + value.GetType().Name + ".");
            }

            return new DriverEntityValue(EntityProperties(value.GetType()).ToDictionary(
                p => p.Key, p => ToValue(p.Value.GetValue(value)) ?? default(DriverEntityValue)));
        }

        private static Dictionary<string, PropertyInfo> EntityProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<EntityPropertyAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<EntityPropertyAttribute>().Id ?? LowerFirst(p.Name),
                    StringComparer.Ordinal);
        }

        private static string LowerFirst(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }

    /// <summary>DefinitionLock.Enter() holds the entity's definitions until the returned object is disposed.</summary>
    public sealed class EntityDefinitionLock
    {
        private readonly object _gate;

        internal EntityDefinitionLock(object gate)
        {
            _gate = gate;
        }

        public IDisposable Enter()
        {
            Monitor.Enter(_gate);
            return new Release(_gate);
        }

        private sealed class Release : IDisposable
        {
            private readonly object _gate;

            public Release(object gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                Monitor.Exit(_gate);
            }
        }
    }
}
