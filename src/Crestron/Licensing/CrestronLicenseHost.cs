/*
 * Supplies the processor's identity for licensing: MAC, instance ID, firmware version, platform
 * label and project name. The Crestron values are read through reflection when the SimplSharp
 * types are loaded; otherwise it falls back to .NET network data or fixed defaults. The three
 * values that come from the host are each read lazily, once, on first property access, and are
 * never read again. Each reader catches its own exceptions, reports them through the optional log
 * callback and returns a fallback, so these properties do not throw.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Crestron.SimplSharp.CrestronEthernetHelper only exists on the processor, so it is reached
    /// through reflection, with the .NET network enumeration as a fallback for non-Crestron hosts.
    /// </summary>
    public sealed class CrestronLicenseHost : ILicenseHost
    {
        /// <summary>
        /// The default Lazy&lt;T&gt; mode runs each factory once, even when several threads ask at
        /// the same time. Because the readers swallow failures, a fallback result such as an empty
        /// MAC is kept for the life of the object.
        /// </summary>
        private readonly Lazy<string> _mac;
        private readonly Lazy<string> _systemVersion;
        private readonly Lazy<string> _systemType;

        public CrestronLicenseHost(string instanceId, string projectName = null, Action<string> log = null)
        {
            // A null instance ID becomes empty, so InstanceId is never null.
            InstanceId = instanceId ?? string.Empty;
            // A null, empty or whitespace-only project name falls back to the fixed default label.
            ProjectName = string.IsNullOrWhiteSpace(projectName) ? "Crestron Home" : projectName;
            _mac = new Lazy<string>(() => ReadMac(log));
            _systemVersion = new Lazy<string>(() => ReadSystemVersion(log));
            _systemType = new Lazy<string>(() => ReadSystemType(log));
        }

        public string Mac => _mac.Value;

        public string InstanceId { get; }

        // The firmware comes from CrestronEnvironment.OSVersion.Firmware.
        public string SystemVersion => _systemVersion.Value;

        // Crestron Home followed by the device platform.
        public string SystemType => _systemType.Value;

        public string ProjectName { get; }

        /// <summary>
        /// Keeps only hex digits and uppercases them. The result is accepted only when exactly 12
        /// digits remain and they are not all zero; otherwise the method returns empty. Example:
        /// "00-1a-2B-3c-4D-5e" gives "001A2B3C4D5E", while a 16-digit address or one with a missing
        /// octet gives empty.
        /// </summary>
        public static string NormalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(12);
            foreach (char c in mac)
            {
                if (Uri.IsHexDigit(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            string result = sb.ToString();
            return (result.Length == 12 && result != "000000000000") ? result : string.Empty;
        }

        private static string ReadMac(Action<string> log)
        {
            try
            {
                Type helper = HostReflection.FindType("Crestron.SimplSharp.CrestronEthernetHelper");
                Type adapterType = HostReflection.FindType("Crestron.SimplSharp.EthernetAdapterType");
                // The null-conditional call leaves param null when the helper type is missing, so
                // the three-way check below skips the Crestron path.
                Type param = helper?.GetNestedType("ETHERNET_PARAMETER_TO_GET");
                if (helper != null && adapterType != null && param != null)
                {
                    // The adapter ID lookup may be absent or may return null; the parameter call
                    // below then asks for adapter 0 as a short.
                    object lan = Enum.Parse(adapterType, "EthernetLANAdapter");
                    object adapterId = helper.GetMethod("GetAdapterdIdForSpecifiedAdapterType",
                            BindingFlags.Public | BindingFlags.Static)
                        ?.Invoke(null, new[] { lan });
                    object mac = Enum.Parse(param, "GET_MAC_ADDRESS");
                    var value = helper.GetMethod("GetEthernetParameter",
                            BindingFlags.Public | BindingFlags.Static)
                        ?.Invoke(null, new[] { mac, adapterId ?? (short)0 }) as string;
                    // A Crestron MAC that is unreadable or all zero is treated like a failure and
                    // drops through to the .NET enumeration below.
                    string normalized = NormalizeMac(value);
                    if (normalized.Length > 0)
                    {
                        return normalized;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("CrestronEthernetHelper MAC read failed: " + ex.Message);
            }

            // Non-Crestron host (desktop, CI): first operational physical interface.
            try
            {
                // Among interfaces that are up, are not loopback and have a valid MAC, the
                // ordinally smallest MAC is chosen, so the result does not depend on enumeration
                // order. When there is none, FirstOrDefault yields null and the method returns
                // empty.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => NormalizeMac(n.GetPhysicalAddress()?.ToString()))
                    .Where(m => m.Length > 0)
                    .OrderBy(m => m, StringComparer.Ordinal)
                    .FirstOrDefault() ?? string.Empty;
            }
            catch (Exception ex)
            {
                log?.Invoke("NetworkInterface MAC read failed: " + ex.Message);
                return string.Empty;
            }
        }

        private static string ReadSystemVersion(Action<string> log)
        {
            try
            {
                // The '+' form names the nested OSVersion type, which both Assembly.GetType and
                // Type.GetType understand.
                Type environment = HostReflection.FindType("Crestron.SimplSharp.CrestronEnvironment+OSVersion");
                object firmware = environment?
                    .GetProperty("Firmware", BindingFlags.Public | BindingFlags.Static)?
                    .GetValue(null, null);
                // A null or empty firmware string falls through to "NA".
                if (firmware != null && firmware.ToString().Length > 0)
                {
                    return firmware.ToString();
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("Firmware read failed: " + ex.Message);
            }
            return "NA";
        }

        private static string ReadSystemType(Action<string> log)
        {
            try
            {
                Type environment = HostReflection.FindType("Crestron.SimplSharp.CrestronEnvironment");
                object platform = environment?
                    .GetProperty("DevicePlatform", BindingFlags.Public | BindingFlags.Static)?
                    .GetValue(null, null);
                if (platform != null)
                {
                    // The platform value is appended through its ToString. A missing type or
                    // property yields the bare label instead.
                    return "Crestron Home " + platform;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("Platform read failed: " + ex.Message);
            }
            return "Crestron Home";
        }
    }
}
