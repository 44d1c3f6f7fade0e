/*
 * Holds the licensing settings: products keyed by instance ID, each with a product key and a set
 * of capability names, plus trial length, persistence key, locale and server script names.
 * Validate is the only check: it requires at least one product and a non-negative trial length.
 */
using System;
using System.Collections.Generic;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// One licensed product.
    /// </summary>
    public sealed class LicenseProduct
    {
        /// <summary>
        /// Duplicate capability names collapse into one set entry, and a null array gives an empty
        /// set.
        /// </summary>
        public LicenseProduct(string productKey, params string[] capabilities)
        {
            ProductKey = productKey ?? string.Empty;
            // Capability names are case-sensitive identifiers.
            Capabilities = new HashSet<string>(capabilities ?? new string[0], StringComparer.Ordinal);
        }

        public string ProductKey { get; }

        public ISet<string> Capabilities { get; }
    }

    /// <summary>Licensing setup.</summary>
    public sealed class LicenseConfig
    {
        /// <summary>The driver's class name.</summary>
        public string DriverClass { get; set; } = string.Empty;

        /// <summary>InstanceID -> product.</summary>
        public IDictionary<string, LicenseProduct> Products { get; set; } =
            new Dictionary<string, LicenseProduct>(StringComparer.Ordinal);

        /// <summary>
        /// Hours of trial before it runs out.
        /// </summary>
        public int TrialHoursDefault { get; set; } = 720;

        /// <summary>Persistence key.</summary>
        public string PersistKey { get; set; } = "LICENSE";

        public string DriverVersion { get; set; } = string.Empty;

        /// <summary>
        /// Holds one of the LicenseMessages locale constants; LicenseMessages.For looks only at
        /// whether the text starts with "en".
        /// </summary>
        public string Locale { get; set; } = LicenseMessages.Portuguese;

        /// <summary>Server.</summary>
        public string BaseUrl { get; set; } = "https://license-server.example:9443/service/";

        public string CheckScript { get; set; } = "ConsultaLicencaCrestron.php";

        public string ActivateScript { get; set; } = "AtivaLicencaCrestron.php";

        /// <summary>
        /// A trial of 0 hours passes; the default of 720 hours is 30 days.
        /// </summary>
        internal void Validate()
        {
            if (Products == null || Products.Count == 0)
            {
                throw new ArgumentException("LicenseConfig.Products needs at least one DRIVER_ID.");
            }
            if (TrialHoursDefault < 0)
            {
                throw new ArgumentException("LicenseConfig.TrialHoursDefault cannot be negative.");
            }
        }
    }
}
