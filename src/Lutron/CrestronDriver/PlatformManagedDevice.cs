/*
 * Plain data type, registered under the id "platform:ManagedDevice", that describes a device by UX
 * category, name, manufacturer, model and serial number.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.Lutron.CrestronDriver;

/// <summary>Top-level managed device surfaced by the platform.</summary>
[EntityDataType(Id = "platform:ManagedDevice")]
public sealed class PlatformManagedDevice
{
    /// <summary>
    /// Values are set only here; the private setters stop code outside the class from changing an
    /// instance after construction.
    /// </summary>
    public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer,
        string model, string serialNumber)
    {
        UxCategory = uxCategory;
        Name = name;
        Manufacturer = manufacturer;
        Model = model;
        SerialNumber = serialNumber;
    }

    [EntityProperty] public DeviceUxCategory UxCategory { get; private set; }
    [EntityProperty] public string Name { get; private set; }
    [EntityProperty] public string Manufacturer { get; private set; }
    [EntityProperty] public string Model { get; private set; }
    [EntityProperty] public string SerialNumber { get; private set; }
}
