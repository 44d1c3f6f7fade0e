/*
 * Drives the driver's setup actions end to end through DriverRig. Each test builds a rig (host,
 * driver and a local processor on its own loopback address), sends config, do and factory lines to
 * the host, and then waits on published entity properties or on the rig's printed output. Paired()
 * and Discovered() bring a rig to a connected state, or a fully discovered one, before the test's
 * own steps. Each rig is disposed by using, which stops its host and processor and deletes its
 * data directory. The helpers at the end escape PEM text for a config line, count exact printed
 * lines and poll a condition for up to DriverRig.Wait.
 */
using System;
using System.Linq;
using System.Threading;
using EvvoNia.Lutron.Core;
using EvvoNia.Lutron.CrestronDriver;
using Xunit;

namespace EvvoNia.Lutron.Tests
{
    /// <summary>
    /// The setup jobs through the host: load, configure, language, pair, import, connection,
    /// forget pairing / clear discovery, restart, factory reset.
    /// </summary>
    public class SetupJobTests
    {
        /// <summary>
        /// Error text printed after "error: " when IpAddress is set blank; it is in English because
        /// the same test sets en_US first.
        /// </summary>
        private const string Blank = "The Lutron processor IP address is required.";

        [Fact]
        public void The_host_loads_the_driver_not_configured()
        {
            // No processor is started, so only what the driver publishes on load is checked,
            // before any configuration.
            using var rig = new DriverRig(startProcessor: false);
            // Before any Language setting the status comes out in Portuguese.
            Assert.Equal("Não configurado: informe o IP do processador", rig.Host.Value("$root", "connectionStatus"));
            // The root publishes its UI definition as one string property; only its labels key is
            // looked for.
            Assert.Contains("\"labels\"", rig.Host.Value("$root", "extension:uiDefinition"));
        }

        [Fact]
        public void Settings_are_taken_and_a_blank_ip_is_refused()
        {
            using var rig = new DriverRig(startProcessor: false);
            // ShadeTravelTime is given in seconds, so 20 becomes a 20 s TimeSpan on the
            // controller.
            rig.Run("config IpAddress=" + rig.Address + " Language=en_US ShadeTravelTime=20");
            Assert.Equal(TimeSpan.FromSeconds(20), rig.Driver.Controller.ShadeTravelTime);
            // With an address but no credentials the status moves to Not paired, and none of these
            // settings printed an error line.
            rig.Expect("$root", "connectionStatus", "Not paired");
            Assert.DoesNotContain("error:", rig.Printed);

            // An empty value after '=' clears the address. The setting is refused with the error
            // line, and the status goes back to not configured.
            rig.Run("config IpAddress=");
            Assert.Contains("error: " + Blank, rig.Printed);
            rig.Expect("$root", "connectionStatus", "Not configured: enter the processor IP address");
            // Pairing has no processor to go to.
            rig.Run("do $root pairProcessor");
            rig.Expect("$root", "pairingStatus", "Enter the processor IP address before pairing");
        }

        [Fact]
        public void A_language_change_republishes_status_labels_and_tiles()
        {
            // Discovered first, so there are children whose labels and tile text must follow the
            // language too.
            using var rig = new DriverRig().Discovered();
            rig.Run("config Language=pt_BR");
            rig.Expect("$root", "connectionStatus", "Conectado");
            rig.Expect("$root", "pairingStatus", "Pareado");
            rig.Expect("$root", "discoveredSummary", "4 luzes, 2 cortinas, 2 teclados, 2 cenas");
            rig.Expect("$root", "labelConnection", "Conexão");
            // Child entities carry their own label properties, and these are republished along
            // with the root's.
            rig.Expect("light_5", "labelLevel", "Nível");
            rig.Expect("light_5", "tileStatus", "Desligada");

            // Switching back shows the republishing works in both directions, not only away from
            // English.
            rig.Run("config Language=en_US");
            rig.Expect("$root", "connectionStatus", "Connected");
            rig.Expect("$root", "discoveredSummary", "4 lights, 2 shades, 2 keypads, 2 scenes");
            rig.Expect("$root", "labelConnection", "Connection");
            rig.Expect("light_5", "tileStatus", "Off");
        }

        [Fact]
        public void Pairing_walks_every_step_then_connects()
        {
            using var rig = new DriverRig().Paired();
            // Paired() has already waited for Connected, so all pairing output is in Printed by
            // now.
            string printed = rig.Printed;
            int at = 0;
            // Each step must appear after the previous one: the search resumes at the last match's
            // index. If "Press the button" had printed before "Connecting to the processor",
            // IndexOf from Connecting's position would return -1 and the test would fail.
            foreach (string step in new[] { "Generating the key", "Connecting to the processor", "Press the button", "Requesting the certificate", "pairingStatus = Paired" })
            {
                at = printed.IndexOf(step, at, StringComparison.Ordinal);
                Assert.True(at >= 0, step);
            }
        }

        [Fact]
        public void An_imported_pair_connects_and_a_mismatched_one_changes_nothing()
        {
            using var rig = new DriverRig().Paired();
            LeapCredentials paired = rig.Driver.Controller.Credentials;
            rig.Run("do $root forgetPairing");
            // Pressed twice because forgetPairing needs a second press within 10 s before it acts.
            rig.Run("do $root forgetPairing");
            rig.Expect("$root", "pairingStatus", "Not paired");

            // A freshly generated key that cannot match the paired certificate.
            string wrongKey = LeapCrypto.WritePrivateKey(LeapCrypto.GenerateKey());
            // Certificate and key go in on one config line, with PEM line breaks escaped by
            // Escape.
            rig.Run("config ClientCertificate=" + Escape(paired.CertificatePem) + " ClientPrivateKey=" + Escape(wrongKey));
            rig.Expect("$root", "lastError", "Pairing failed: certificate / private key mismatch");
            // The mismatch leaves everything as forgetting left it: not paired, with incomplete
            // credentials.
            Assert.Equal("Not paired", rig.Host.Value("$root", "pairingStatus"));
            Assert.False(rig.Driver.Controller.Credentials.IsComplete);

            // The true pair is accepted without pressing the processor's button, and is marked as
            // imported.
            rig.Run("config ClientCertificate=" + Escape(paired.CertificatePem) + " ClientPrivateKey=" + Escape(paired.PrivateKeyPem));
            rig.Expect("$root", "pairingStatus", "Paired (imported certificate)");
            rig.Expect("$root", "connectionStatus", "Connected");
            Assert.True(rig.Driver.Controller.Credentials.Imported);
        }

        [Fact]
        public void The_connection_shows_the_processor_retries_and_reconnects()
        {
            using var rig = new DriverRig().Paired();
            // The processor's identity line, as built from what the processor reports about
            // itself.
            rig.Expect("$root", "processorInfo", "Stand-in Processor - SP-1000 - serial 90000001 - LEAP 03.247");

            // Stopping the processor drops the connection, and the status then counts down to the
            // next retry.
            rig.Processor.Dispose();
            rig.Expect("$root", "connectionStatus", v => v.StartsWith("Disconnected, retrying in ", StringComparison.Ordinal), "the retry countdown");
            // Same root as before, so the stored pairing is accepted again without pairing anew.
            rig.StartProcessor();
            rig.Expect("$root", "connectionStatus", "Connected");

            // The status text reads Connected both before and after, so exact Connected lines are
            // counted first; a higher count proves a fresh connection.
            int connected = Lines(rig, "$root connectionStatus = Connected");
            rig.Run("do $root reconnect");
            Assert.True(WaitUntil(() => Lines(rig, "$root connectionStatus = Connected") > connected), "connected again after reconnect");

            // Another processor at the address, with a root other than the pairing's, is refused.
            rig.Processor.Dispose();
            // newRoot: true gives the processor a new root, so the driver refuses its certificate.
            rig.StartProcessor(newRoot: true);
            rig.Expect("$root", "lastError", v => v.Contains("certificate"), "the processor's certificate refused");
        }

        [Fact]
        public void Forget_pairing_and_clear_discovery_need_a_second_press()
        {
            using var rig = new DriverRig().Discovered();
            rig.Run("do $root forgetPairing");
            // The first press only arms the action and asks for confirmation.
            rig.Expect("$root", "advancedStatus", "Press again within 10 s to confirm");
            // The other action in between restarts the count for both.
            rig.Run("do $root clearDiscovery");
            // Because clearDiscovery came in between, this press counts as a first one again, so
            // neither action has run.
            rig.Run("do $root forgetPairing");
            Assert.Equal("Paired", rig.Host.Value("$root", "pairingStatus"));
            Assert.Equal("4 lights, 2 shades, 2 keypads, 2 scenes", rig.Host.Value("$root", "discoveredSummary"));

            // Two presses in a row now carry it out.
            rig.Run("do $root forgetPairing");
            rig.Expect("$root", "pairingStatus", "Not paired");
            rig.Expect("$root", "connectionStatus", "Not paired");
            rig.Expect("$root", "advancedStatus", "Done");

            rig.Run("do $root clearDiscovery");
            // The first clearDiscovery press leaves the children in place.
            Assert.NotEmpty(rig.Host.ChildIds);
            rig.Run("do $root clearDiscovery");
            rig.Expect("$root", "discoveredSummary", "No devices discovered");
            Assert.Empty(rig.Host.ChildIds);
        }

        [Fact]
        public void A_restart_brings_back_pairing_children_and_circadian()
        {
            using var rig = new DriverRig().Discovered();
            // light_7's circadian flag is the state that must survive the restart.
            rig.Run("do light_7 circadianOn");
            rig.Expect("light_7", "circadian", "true");
            // Execute returns false for quit, ending this host; the next host starts on the same
            // DataDir.
            Assert.False(rig.Host.Execute("quit"));

            rig.StartHost();
            rig.Expect("$root", "connectionStatus", "Connected");
            // Exactly one pair command reached the processor, so the restarted host reconnected
            // with stored credentials instead of pairing again.
            Assert.Single(rig.Processor.Commands, c => c.StartsWith("pair ", StringComparison.Ordinal));
            // The expected order is by string, not number: keypad_12 before keypad_20, and
            // shade_10 before shade_9.
            Assert.Equal(new[] { "keypad_12", "keypad_20", "light_5", "light_6", "light_7", "light_8", "shade_10", "shade_9" }, rig.Host.ChildIds);
            Assert.True(((LutronLightEntity)rig.Driver.Children["light_7"]).Circadian);
        }

        [Fact]
        public void Factory_reset_stops_the_controller_not_configured()
        {
            using var rig = new DriverRig().Paired();
            // factory clears the configuration, so the driver returns to not configured.
            rig.Run("factory");
            rig.Expect("$root", "connectionStatus", "Not configured: enter the processor IP address");
            // Stopped: no connection and no retry under way, and it stays so.
            Thread.Sleep(600);
            Assert.False(rig.Driver.Controller.IsOnline);
            // A RetrySeconds of 0 shows no reconnect countdown is running.
            Assert.Equal(0, rig.Driver.Controller.RetrySeconds);
            Assert.Equal("Not configured: enter the processor IP address", rig.Host.Value("$root", "connectionStatus"));
        }

        /// <summary>A PEM on one config word run: its line breaks as the two characters \n.</summary>
        private static string Escape(string pem) => pem.Replace("\n", "\\n");

        /// <summary>
        /// Counts printed lines equal to line, ignoring a trailing carriage return so that \r\n
        /// line ends still match.
        /// </summary>
        private static int Lines(DriverRig rig, string line) =>
            rig.Printed.Split('\n').Count(l => l.TrimEnd('\r') == line);

        private static bool WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms until DriverRig.Wait (15 s) runs out.
            DateTime end = DateTime.UtcNow + DriverRig.Wait;
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(50);
            // The condition is checked once more after the loop, so one met right at the deadline
            // still passes.
            return condition();
        }
    }
}
