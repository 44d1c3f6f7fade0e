// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>An entity with its id and its configuration controller (null when it has none).</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string id, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configurationController)
        {
            Id = id;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string Id { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>
    /// The driver as the platform holds it: the root entity and its children by id, with every
    /// property change, raised event and definition change of any of them passed on with the
    /// entity's id.
    /// </summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        /// <summary>The children listened to, by id.</summary>
        private readonly Dictionary<string, ReflectedAttributeDriverEntity> _attached =
            new Dictionary<string, ReflectedAttributeDriverEntity>(StringComparer.Ordinal);

        /// <param name="subControllers">Children to add to the root at once; null for none.</param>
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args,
            IEnumerable<ConfigurableDriverEntity> subControllers)
        {
            Root = root;
            DriverId = args.DriverId;
            Attach(root.Entity);
            root.Entity.SubControllersChanged += OnSubControllersChanged;
            OnSubControllersChanged(root.Entity, new List<ConfigurableDriverEntity>(root.Entity.SubControllers.Values),
                new List<string>());

            if (subControllers != null)
            {
                root.Entity.UpdateSubControllers(subControllers, null);
            }
        }

        /// <summary>Entity id, property id, value.</summary>
        public event Action<string, string, DriverEntityValue> PropertyChanged;
        /// <summary>Entity id, event id, payload (may be null).</summary>
        public event Action<string, string, IDictionary<string, DriverEntityValue>> EventRaised;
        /// <summary>Entity id.</summary>
        public event Action<string> DefinitionChanged;
        /// <summary>A child that was added, for the platform to read its properties.</summary>
        public event Action<string, ReflectedAttributeDriverEntity> EntityAdded;

        public string DriverId { get; }
        public ConfigurableDriverEntity Root { get; }
        public DataDrivenConfigurationController ConfigurationController => Root.ConfigurationController;
        public IEnumerable<string> SubControllerIds => Root.Entity.SubControllers.Keys;

        /// <summary>The root for its own id, else the child with that id; null when there is none.</summary>
        public ReflectedAttributeDriverEntity FindEntity(string id)
        {
            if (id == Root.Id)
            {
                return Root.Entity;
            }

            return Root.Entity.SubControllers.TryGetValue(id, out ConfigurableDriverEntity child) ? child.Entity : null;
        }

        public override void Dispose()
        {
            Root.Entity.Dispose();
        }

        private void Attach(ReflectedAttributeDriverEntity entity)
        {
            entity.PropertyChanged += OnPropertyChanged;
            entity.EventRaised += OnEventRaised;
            entity.DefinitionChanged += OnDefinitionChanged;
        }

        private void Detach(ReflectedAttributeDriverEntity entity)
        {
            entity.PropertyChanged -= OnPropertyChanged;
            entity.EventRaised -= OnEventRaised;
            entity.DefinitionChanged -= OnDefinitionChanged;
        }

        private void OnSubControllersChanged(ReflectedAttributeDriverEntity root,
            IReadOnlyList<ConfigurableDriverEntity> added, IReadOnlyList<string> removed)
        {
            lock (_attached)
            {
                // The removed children are gone from the root already, so they are found among the
                // ones attached before; a child added again under its id replaces the old one.
                foreach (string id in removed)
                {
                    if (_attached.Remove(id, out ReflectedAttributeDriverEntity entity))
                    {
                        Detach(entity);
                    }
                }

                foreach (ConfigurableDriverEntity child in added)
                {
                    if (_attached.Remove(child.Id, out ReflectedAttributeDriverEntity old))
                    {
                        Detach(old);
                    }

                    _attached[child.Id] = child.Entity;
                    Attach(child.Entity);
                }
            }

            foreach (ConfigurableDriverEntity child in added)
            {
                EntityAdded?.Invoke(child.Id, child.Entity);
            }
        }

        private void OnPropertyChanged(ReflectedAttributeDriverEntity entity, string propertyId, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(entity.ControllerId, propertyId, value);
        }

        private void OnEventRaised(ReflectedAttributeDriverEntity entity, string eventId,
            IDictionary<string, DriverEntityValue> payload)
        {
            EventRaised?.Invoke(entity.ControllerId, eventId, payload);
        }

        private void OnDefinitionChanged(ReflectedAttributeDriverEntity entity)
        {
            DefinitionChanged?.Invoke(entity.ControllerId);
        }
    }
}
