/*
 * A plain, settable host whose defaults match CrestronLicenseHost's fallbacks when nothing can be
 * read: empty MAC and instance ID, "NA" version and the "Crestron Home" label.
 */
namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Deterministic host for tests and non-Crestron hosts.
    /// </summary>
    public sealed class FixedLicenseHost : ILicenseHost
    {
        public string Mac { get; set; } = string.Empty;

        public string InstanceId { get; set; } = string.Empty;

        public string SystemVersion { get; set; } = "NA";

        public string SystemType { get; set; } = "Crestron Home";

        public string ProjectName { get; set; } = "Crestron Home";
    }
}
