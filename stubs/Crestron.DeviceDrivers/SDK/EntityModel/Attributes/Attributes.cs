// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>How the platform shows a managed device.</summary>
    public enum DeviceUxCategory
    {
        Lighting,
        Shade,
        Other
    }

    /// <summary>A class whose [EntityProperty] properties make up a data type (a map value).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>A property the platform reads; the id defaults to the property name with a lower-case first letter.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    /// <summary>A method the platform runs as a command; the id defaults to the method name with a lower-case first letter.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    /// <summary>A command parameter; the id defaults to the parameter name.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }
}
