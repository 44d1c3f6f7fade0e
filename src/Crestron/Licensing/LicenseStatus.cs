/*
 * Holds license state as properties that callers outside this assembly can only read and code
 * inside it sets, with a case-sensitive capability lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Central, UI-safe license state.
    /// </summary>
    public sealed class LicenseStatus
    {
        public bool IsValid { get; internal set; }
        public bool IsTrial { get; internal set; }
        public int TrialHoursLeft { get; internal set; }
        public bool IsGlobal { get; internal set; }

        /// <summary>
        /// These text properties start as empty strings rather than null.
        /// </summary>
        public string LicenseType { get; internal set; } = string.Empty;
        public string LicensedDriverId { get; internal set; } = string.Empty;
        public string ProductKey { get; internal set; } = string.Empty;
        public string LicenseTarget { get; internal set; } = string.Empty;
        public DateTime UpdatedAt { get; internal set; }
        /// <summary>
        /// Starts as an empty array, so HasCapability returns false before any capabilities are
        /// assigned.
        /// </summary>
        public IReadOnlyCollection<string> Capabilities { get; internal set; } = new string[0];

        public string Summary { get; internal set; } = string.Empty;
        public string Detail { get; internal set; } = string.Empty;
        public string Text { get; internal set; } = string.Empty;
        public string StatusText { get; internal set; } = string.Empty;

        public bool HasCapability(string name)
        {
            // Ordinal comparison is case-sensitive, so "Foo" does not match "foo".
            return Capabilities.Contains(name, StringComparer.Ordinal);
        }
    }
}
