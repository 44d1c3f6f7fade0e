// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the platform hands to a driver when it creates it.</summary>
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerLogger Logger { get; set; }
        public string DriverId { get; set; }
        /// <summary>The driver's data folder: its UI definition folders live here.</summary>
        public string DriverDataDirectoryPath { get; set; }
    }

    /// <summary>A running driver as the platform holds it; disposing it ends the driver.</summary>
    public abstract class DriverController : IDisposable
    {
        public abstract void Dispose();
    }
}
