using Xunit;

namespace EvvoNia.Lutron.Tests
{
    /// <summary>Jobs 1–6 of JOBS.md: load, configure, language, pair, import, connection.</summary>
    public class SetupJobTests
    {
        [Fact]
        public void Job01_the_host_loads_the_driver_not_configured()
        {
            using var rig = new DriverRig(startProcessor: false);
            Assert.Equal("Não configurado: informe o IP do processador", rig.Host.Value("$root", "connectionStatus"));
            Assert.Contains("\"labels\"", rig.Host.Value("$root", "extension:uiDefinition"));
        }

        [Fact]
        public void Job04_pairing_walks_every_step_then_connects()
        {
            using var rig = new DriverRig().Paired();
            string printed = rig.Printed;
            int at = 0;
            foreach (string step in new[] { "Generating the key", "Connecting to the processor", "Press the button", "Requesting the certificate", "pairingStatus = Paired" })
            {
                at = printed.IndexOf(step, at, System.StringComparison.Ordinal);
                Assert.True(at >= 0, step);
            }
        }
    }
}
