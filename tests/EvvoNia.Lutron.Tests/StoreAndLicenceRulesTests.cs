/*
 * Checks two parts of the driver without the host. The first is how licence HTTP answers turn into
 * verdicts and problems. The second is how SettingsStore keeps credentials and circadian zones in
 * an ILicenseStore key-value store. The store is an in-memory dictionary, so a second
 * SettingsStore over the same dictionary shows what a restart would read. Keys can also be removed
 * from it to damage a saved value.
 */
using System.Collections.Generic;
using System.Linq;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Lutron.Core;
using EvvoNia.Lutron.CrestronDriver;
using Xunit;

namespace EvvoNia.Lutron.Tests
{
    public class StoreAndLicenceRulesTests
    {
        /// <summary>
        /// LicenseStatusID is read whether it arrives as an integer, a numeric string or a
        /// whole-valued float. 9 has no verdict of its own, so it comes out Unknown while the
        /// answer still counts as well formed.
        /// </summary>
        [Theory]
        [InlineData("{\"LicenseStatusID\":1}", LicenseVerdict.Ok)]
        [InlineData("{\"LicenseStatusID\":\"6\"}", LicenseVerdict.Pending)]
        [InlineData("{\"LicenseStatusID\":3.0}", LicenseVerdict.Revoked)]
        [InlineData("{\"LicenseStatusID\":9}", LicenseVerdict.Unknown)]
        public void Licence_answers_map_status_ids_to_verdicts(string body, LicenseVerdict verdict)
        {
            LicenseAnswer answer = LicenseAnswer.Parse(new LicenseHttpResponse(200, body));
            Assert.True(answer.WellFormed);
            Assert.Equal(verdict, answer.Verdict);
        }

        [Fact]
        public void Failed_licence_answers_stay_unknown_with_their_problem()
        {
            // Problem names the kind of failure: "http" for a non-200 status, "network" for status
            // 0 with an error text.
            Assert.Equal("http", LicenseAnswer.Parse(new LicenseHttpResponse(500, "{}")).Problem);
            Assert.Equal("network", LicenseAnswer.Parse(new LicenseHttpResponse(0, null, "refused")).Problem);
            // 1.5 is not a whole id, so unlike 3.0 above, the answer is invalid and not well
            // formed.
            LicenseAnswer invalid = LicenseAnswer.Parse(new LicenseHttpResponse(200, "{\"LicenseStatusID\":1.5}"));
            Assert.Equal(("invalid", LicenseVerdict.Unknown, false), (invalid.Problem, invalid.Verdict, invalid.WellFormed));
        }

        [Fact]
        public void Settings_store_splits_long_values_and_drops_incomplete_ones()
        {
            var raw = new DictionaryStore();
            var settings = new SettingsStore(raw, "driver-1", null);
            // A 2500-character certificate is long enough that it is stored in several parts.
            var credentials = new LeapCredentials { CertificatePem = new string('c', 2500), PrivateKeyPem = "key", Imported = true };
            settings.SaveCredentials(credentials);
            // Zones are given out of order; loading returns them as a set.
            settings.SaveCircadianZones(new[] { "7", "11", "3" });

            // A new store over the same dictionary can only read what was saved.
            var again = new SettingsStore(raw, "driver-1", null);
            LeapCredentials loaded = again.LoadCredentials();
            Assert.Equal((credentials.CertificatePem, "key", true), (loaded.CertificatePem, loaded.PrivateKeyPem, loaded.Imported));
            Assert.True(again.Verify(credentials));
            Assert.Equal(new HashSet<string> { "3", "7", "11" }, again.LoadCircadianZones());
            // Keys are scoped by the driver id, so driver-2 sees no zones.
            Assert.Empty(new SettingsStore(raw, "driver-2", null).LoadCircadianZones());

            // 2500 characters become 3336 of Base64, so 4 parts; without one the value is unreadable.
            Assert.Contains(raw.Values, kv => kv.Key.EndsWith("_cert_n") && kv.Value == "4");
            // Removing one part leaves the stored count at 4 with a gap.
            raw.Values.Remove(raw.Values.Keys.Single(k => k.EndsWith("_cert_2")));
            // With a part missing, the whole certificate loads as null, and Verify against the
            // original fails.
            Assert.Null(again.LoadCredentials().CertificatePem);
            Assert.False(again.Verify(credentials));
        }

        private sealed class DictionaryStore : ILicenseStore
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            /// <summary>
            /// Get returns null for a key never set.
            /// </summary>
            public string Get(string key) => Values.TryGetValue(key, out string v) ? v : null;
            public void Set(string key, string value) => Values[key] = value;
        }
    }
}
