// Stand-in for the platform's driver SDK: only what the driver uses.
using System;

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Information,
        Warning,
        Error
    }

    /// <summary>The platform's log; the platform decides where the entries go.</summary>
    public sealed class DriverControllerLogger
    {
        private readonly Action<string, LogEntryLevel, string> _write;

        public DriverControllerLogger(Action<string, LogEntryLevel, string> write)
        {
            _write = write;
        }

        public void Log(string id, LogEntryLevel level, string message)
        {
            _write(id, level, message);
        }
    }
}
