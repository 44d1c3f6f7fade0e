// Stand-in for the platform's driver SDK: only what the driver uses.
using System;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The class the platform creates from a driver assembly.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>The platform log bound to one driver id.</summary>
    public sealed class DriverLogger
    {
        private readonly DriverControllerLogger _logger;
        private readonly string _driverId;

        internal DriverLogger(DriverControllerLogger logger, string driverId)
        {
            _logger = logger;
            _driverId = driverId;
        }

        internal void Log(LogEntryLevel level, string message)
        {
            _logger?.Log(_driverId, level, message);
        }
    }

    /// <summary>The driver's manifest and its loggers.</summary>
    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(string manifestJson, DriverLogger logger)
        {
            ManifestJson = manifestJson;
            Logger = logger;
            InitLogger = logger;
        }

        /// <summary>The text of the manifest resource.</summary>
        public string ManifestJson { get; }
        public DriverLogger Logger { get; }
        /// <summary>The logger for loading the driver (the same log here).</summary>
        public DriverLogger InitLogger { get; }

        /// <summary>Reads the named manifest resource from the driver type's assembly; throws when it is not there.</summary>
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args,
            Type driverType, string manifestResourceName)
        {
            using (Stream stream = driverType.Assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Manifest resource '" + manifestResourceName + "' not found in "
                        + driverType.Assembly.GetName().Name + ".");
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return new DriverImplementationResources(reader.ReadToEnd(), new DriverLogger(args.Logger, args.DriverId));
                }
            }
        }
    }

    /// <summary>The "extension:uiDefinition" property: the text of a UI definition folder's definition file.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        /// <summary>The file every UI definition folder holds.</summary>
        public const string DefinitionFileName = "definition.json";

        private readonly string _definition;

        private UiDefinitionProperty(string definition)
        {
            _definition = definition;
        }

        /// <summary>Null (logged at the given level) when the folder is missing.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string path, DriverLogger logger,
            LogEntryLevel level = LogEntryLevel.Warning)
        {
            if (!Directory.Exists(path))
            {
                logger.Log(level, "UI definition folder not found: " + path);
                return null;
            }

            return new UiDefinitionProperty(File.ReadAllText(Path.Combine(path, DefinitionFileName)));
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup)
        {
            return new DriverEntityValue(_definition);
        }
    }
}
