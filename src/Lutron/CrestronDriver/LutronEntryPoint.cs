/*
 * Creates the driver for the platform. Each call builds resources from the creation args and the
 * embedded manifest resource, constructs a LutronPlatformDriver, and hands it to a dispatching
 * device controller, wrapped as a configurable entity with its configuration controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.Lutron.CrestronDriver;

/// <summary>Driver entry point. The platform calls CreateDriverControllerInstance.</summary>
public sealed class LutronEntryPoint : DriverAssemblyEntryPoint
{
    internal const string ManifestResourceName =
        "EvvoNia.Lutron.CrestronDriver.ValsaNor.json";

    public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
    {
        DriverImplementationResources resources = DriverImplementationResources.FromCreationArgs(
            args, typeof(LutronEntryPoint), ManifestResourceName);
        LutronPlatformDriver device = new LutronPlatformDriver(args, resources);
        return new DispatchingDeviceController(
            new ConfigurableDriverEntity(device.ControllerId, device, device.ConfigurationController),
            args, null);
    }
}
