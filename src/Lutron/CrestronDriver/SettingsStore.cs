/*
 * Stores the LEAP credentials, the set of circadian zones and the project JSON in a key-value
 * store. Every key starts with a prefix taken from the instance id. Each value is encoded as
 * UTF-8, then Base64, then split into 1000-character parts, with a count key beside them. Read and
 * write failures are logged and swallowed, so Get returns null and Set leaves the store as far as
 * it got.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using EvvoNia.Crestron.Licensing;
using EvvoNia.Lutron.Core;

namespace EvvoNia.Lutron.CrestronDriver
{
    /// <summary>
    /// Persistência em chaves ≤32 chars, prefixadas por um hash curto do id da instância.
    /// Valores longos (como o certificado) vão em Base64 divididos em várias partes.
    /// </summary>
    internal sealed class SettingsStore
    {
        /// <summary>
        /// Every key must fit this length. For example, "ZL" plus 8 hex characters plus
        /// "_importfp_n" is 21 characters.
        /// </summary>
        public const int MaxKeyLength = 32;
        /// <summary>
        /// For example, a 2500-character Base64 value is stored as parts of 1000, 1000 and 500.
        /// </summary>
        private const int PartSize = 1000;

        private readonly ILicenseStore _store;
        private readonly string _prefix;
        private readonly Action<string> _log;

        public SettingsStore(ILicenseStore store, string instanceId, Action<string> log)
        {
            _store = store;
            // ShortHash gives 8 hex characters, so the prefix is always 11 characters long. Two
            // instance ids share a prefix only if their hashes match in the first 4 bytes.
            _prefix = "ZL" + ShortHash(instanceId) + "_"; // ≤32 com folga p/ "_n"/"_i"
            _log = log;
        }

        // -------- credenciais LEAP --------

        public LeapCredentials LoadCredentials()
        {
            // A field that is missing reads as null. Imported is true only when the stored text is
            // exactly "1".
            return new LeapCredentials
            {
                CertificatePem = Get("cert"),
                PrivateKeyPem = Get("key"),
                RootPem = Get("root"),
                Imported = Get("imported") == "1"
            };
        }

        public void SaveCredentials(LeapCredentials c)
        {
            // A null argument clears all four values. A false Imported is stored as empty, which
            // reads back as null and therefore as false.
            Set("cert", c == null ? null : c.CertificatePem);
            Set("key", c == null ? null : c.PrivateKeyPem);
            Set("root", c == null ? null : c.RootPem);
            Set("imported", c == null || !c.Imported ? string.Empty : "1");
        }

        public string ImportedFingerprint
        {
            get { return Get("importfp") ?? string.Empty; }
            set { Set("importfp", value); } // vazio apaga
        }

        public HashSet<string> LoadCircadianZones()
        {
            // For example, "3,12" gives {"3", "12"}. An absent or empty value gives an empty set,
            // because empty entries are dropped.
            return new HashSet<string>((Get("circadian") ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        public void SaveCircadianZones(IEnumerable<string> zones)
        {
            // Sorting with ordinal order makes the same set always give the same text, for example
            // "12,3".
            Set("circadian", string.Join(",", zones.OrderBy(z => z, StringComparer.Ordinal)));
        }

        // -------- projeto --------

        public LutronProject LoadProject()
        {
            // Passes null to FromJson when no project has been stored.
            return LutronProject.FromJson(Get("project"));
        }

        public void SaveProject(LutronProject project)
        {
            Set("project", project == null ? null : project.ToJson());
        }

        // -------- camada dividida em partes --------
        //
        // Cada valor é gravado em Base64 em N partes (PartSize chars) sob as chaves
        // "{name}_0".."{name}_{N-1}"; {name}_n guarda N. Valor nulo ou vazio grava N = 0.

        private string Get(string name)
        {
            try
            {
                string n = _store.Get(_prefix + name + "_n");
                int parts;
                // A count that is missing, not numeric, zero or negative means there is no value.
                if (string.IsNullOrEmpty(n) || !int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out parts) || parts <= 0)
                    return null;

                var sb = new StringBuilder();
                for (int i = 0; i < parts; i++)
                {
                    string p = _store.Get(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture));
                    if (p == null) return null; // parte ausente: valor incompleto
                    sb.Append(p);
                }
                // Text that is not valid Base64 throws here and ends in the catch block, which
                // logs it and returns null.
                byte[] bytes = Convert.FromBase64String(sb.ToString());
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                _log?.Invoke("Leitura de '" + name + "' falhou: " + ex.Message);
                return null;
            }
        }

        private void Set(string name, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    // Clearing a value writes only the count. Any old parts stay in the store but
                    // are never read, because Get reads only as many parts as the count says.
                    _store.Set(_prefix + name + "_n", "0");
                    return;
                }
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                // Ceiling division: for example, 1001 characters need 2 parts.
                int parts = (b64.Length + PartSize - 1) / PartSize;
                for (int i = 0; i < parts; i++)
                    _store.Set(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture), b64.Substring(i * PartSize, Math.Min(PartSize, b64.Length - i * PartSize)));
                // The count is written after all the parts, so Get can only see the new count once
                // every new part is in place.
                _store.Set(_prefix + name + "_n", parts.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                _log?.Invoke("Gravacao de '" + name + "' falhou: " + ex.Message);
            }
        }

        private static string ShortHash(string id)
        {
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // A null id is hashed as the empty string.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(id ?? string.Empty));
                return BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>Após gravar certificado, o chamador faz round-trip e compara — se não voltar
        /// igual, a gravação não foi completa.</summary>
        public bool Verify(LeapCredentials c)
        {
            // A null argument counts as verified. Only the certificate and the key are compared,
            // and a null on either side equals the empty string.
            if (c == null) return true;
            return (Get("cert") ?? string.Empty) == (c.CertificatePem ?? string.Empty)
                && (Get("key") ?? string.Empty) == (c.PrivateKeyPem ?? string.Empty);
        }
    }
}
