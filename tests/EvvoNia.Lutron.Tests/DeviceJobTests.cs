/*
 * Drives the driver end to end through a DriverRig: each test builds its own rig with a host and a
 * processor, runs host lines such as "do light_5 setLevel 40", and checks the command lines the
 * processor recorded or the values the host shows. Sends snapshots the processor's command count
 * before acting and polls only newer lines, so a command seen earlier in a test cannot satisfy a
 * later check. The licence test swaps in a transport that always fails and a scheduler whose
 * timers run only when fired by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Crestron.Licensing;
using EvvoNia.Lutron.Core;
using Xunit;

namespace EvvoNia.Lutron.Tests
{
    /// <summary>The device jobs through the host: discovery, lights, circadian, shades, links, keypads, scenes, refresh, licence.</summary>
    public class DeviceJobTests
    {
        [Fact]
        public void Discovery_makes_a_child_per_device_and_drops_one_that_is_gone()
        {
            using var rig = new DriverRig().Discovered();
            // The expected list is in ordinal order, which is why shade_10 sorts before shade_9.
            Assert.Equal(new[] { "keypad_12", "keypad_20", "light_5", "light_6", "light_7", "light_8", "shade_10", "shade_9" }, rig.Host.ChildIds);
            string managed = rig.Host.Value("$root", "platform:managedDevices");
            foreach (string id in rig.Host.ChildIds) Assert.Contains("\"" + id + "\": {", managed);
            Assert.Contains("\"light_6\": {\"uxCategory\": \"Lighting\", \"name\": \"Living Room Sconces\"", managed);
            // The scene choices are the processor's virtual buttons 100 and 101, each shown as id
            // and name.
            Assert.Equal("100 Evening, 101 All Off", Scenes(rig));

            rig.Processor.Dispose();
            // The processor is started again with zone 6 removed from its data, so the driver must
            // reconnect before a rediscovery can see the shorter list.
            rig.StartProcessor(data => data.Arr("Zones").RemoveAll(z => ((Dictionary<string, object>)z).Str("Id") == "6"));
            rig.Run("do $root reconnect");
            rig.Expect("$root", "connectionStatus", "Connected");
            rig.Run("do $root discoverDevices");
            // After rediscovery there are 7 children, not 8: light_6 leaves the children and
            // managedDevices, while the host still answers for its readiness as false.
            rig.Expect("$root", "discoveredSummary", "3 lights, 2 shades, 2 keypads, 2 scenes");
            Assert.DoesNotContain("light_6", rig.Host.ChildIds);
            Assert.Equal(7, rig.Host.ChildIds.Count);
            Assert.DoesNotContain("\"light_6\"", rig.Host.Value("$root", "platform:managedDevices"));
            Assert.Equal("false", rig.Host.Value("light_6", "readyIndicator:isReady"));
        }

        [Fact]
        public void Light_commands_reach_the_processor_and_its_status_comes_back()
        {
            using var rig = new DriverRig().Discovered();
            // A slider burst sends only its last value.
            int before = rig.Processor.Commands.Count;
            rig.Run("do light_5 setLevel 10");
            rig.Run("do light_5 setLevel 20");
            Sends(rig, "do light_5 setLevel 40", "zone 5 GoToDimmedLevel 40 fade 00:00:01");
            // Only the last of the three values reaches the processor: the lines from before
            // onward must be exactly the one 40 command, with no 10 or 20.
            Assert.Equal(new[] { "zone 5 GoToDimmedLevel 40 fade 00:00:01" }, rig.Processor.Commands.Skip(before));

            // Raise and lower show nothing of their own: what shows is the processor's status.
            Sends(rig, "do light_5 raise", "zone 5 Raise");
            // The expected 100 and 0 are the levels the processor reports after Raise and Lower,
            // and they in turn drive isOn and the tile text.
            rig.Expect("light_5", "level", "100");
            rig.Expect("light_5", "isOn", "true");
            rig.Expect("light_5", "tileStatus", "100%");
            Sends(rig, "do light_5 lower", "zone 5 Lower");
            rig.Expect("light_5", "level", "0");
            rig.Expect("light_5", "isOn", "false");
            rig.Expect("light_5", "tileStatus", "Off");
            Sends(rig, "do light_5 stopRamp", "zone 5 Stop");
            // Toggled from the confirmed off state; on goes back to the last level above zero.
            Sends(rig, "do light_5 toggle", "zone 5 GoToDimmedLevel 100 fade 00:00:01");
            // setLevelWithFade takes seconds, so 3 becomes 00:00:03, while plain level commands
            // use a one-second fade.
            Sends(rig, "do light_5 setLevelWithFade 60 3", "zone 5 GoToDimmedLevel 60 fade 00:00:03");
            Sends(rig, "do light_5 turnOff", "zone 5 GoToDimmedLevel 0 fade 00:00:01");
            // Worked case: the confirmed levels went 100 (raise), 0 (lower), 100 (toggle), 60,
            // then 0, so turnOn restores 60.
            Sends(rig, "do light_5 turnOn", "zone 5 GoToDimmedLevel 60 fade 00:00:01");

            // light_8 is driven with GoToLevel and carries no fade in its command line.
            Sends(rig, "do light_8 turnOn", "zone 8 GoToLevel 100");
            Sends(rig, "do light_7 setColorTemperature 3500", "zone 7 GoToWhiteTuningLevel 3500 fade 00:00:01");
            Sends(rig, "do light_7 colorTemperature2700", "zone 7 GoToWhiteTuningLevel 2700 fade 00:00:01");
            // The processor keeps each zone's kelvin, so the 2700 preset must be stored on zone 7,
            // not only sent.
            Assert.Equal(2700, rig.Processor.Kelvin("7"));
        }

        [Fact]
        public void Circadian_sends_the_kelvin_of_now_and_a_manual_kelvin_turns_it_off()
        {
            using var rig = new DriverRig().Discovered();
            DateTime now = new DateTime(2026, 3, 2, 8, 30, 0);
            // A fixed clock makes Circadian.Kelvin give the same value the driver will compute, so
            // the expected command can be built in advance.
            rig.Driver.Clock = () => now;
            int kelvin = Circadian.Kelvin(now);
            // Guards that the manual 3000 K below differs from the circadian value at this time.
            Assert.NotEqual(3000, kelvin);

            Sends(rig, "do light_7 turnOn", "zone 7 GoToDimmedLevel 100 fade 00:00:01");
            Sends(rig, "do light_7 circadianOn", "zone 7 GoToWhiteTuningLevel " + kelvin + " fade 00:00:01");
            rig.Expect("light_7", "circadian", "true");
            rig.Expect("light_7", "circadianLabel", "Circadian: " + kelvin + "K now");

            Sends(rig, "do light_7 setColorTemperature 3000", "zone 7 GoToWhiteTuningLevel 3000 fade 00:00:01");
            rig.Expect("light_7", "circadian", "false");
            rig.Expect("light_7", "circadianLabel", "");
        }

        [Fact]
        public void Shades_move_by_level_or_by_travel_time()
        {
            using var rig = new DriverRig().Discovered();
            Sends(rig, "do shade_9 open", "zone 9 GoToLevel 100");
            Sends(rig, "do shade_9 close", "zone 9 GoToLevel 0");
            Sends(rig, "do shade_9 setPosition 30", "zone 9 GoToLevel 30");
            // A position of 30 already counts as open.
            rig.Expect("shade_9", "position", "30");
            rig.Expect("shade_9", "isOpen", "true");

            var watch = Stopwatch.StartNew();
            // shade_10 is moved without levels: opening sends Raise, and its label goes Opening,
            // then Open once the travel time has run.
            Sends(rig, "do shade_10 setIsOpen true", "zone 10 Raise");
            rig.Expect("shade_10", "motionLabel", "Opening");
            rig.Expect("shade_10", "motionLabel", "Open");
            // The rig's ShadeTravelTime is 5 s.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(4.5), "opened after " + watch.Elapsed);
            rig.Expect("shade_10", "isOpen", "true");

            Sends(rig, "do shade_10 close", "zone 10 Lower");
            rig.Expect("shade_10", "motionLabel", "Closing");
            // Stop sends Stop and leaves the label at Stopped rather than Open or Closed.
            Sends(rig, "do shade_10 stop", "zone 10 Stop");
            rig.Expect("shade_10", "motionLabel", "Stopped");
        }

        [Fact]
        public void A_keypad_button_moves_its_linked_shade_and_links_survive_rediscovery()
        {
            using var rig = new DriverRig().Discovered();
            // Link 1 ties keypad button 14 to shade_10; with Open a single press sends Raise,
            // since this shade moves by Raise and Lower.
            rig.Run("do shade_10 setLink1Button 14");
            rig.Run("do shade_10 setLink1Function Open");
            Sends(rig, () => rig.Processor.PushButtonEvent("14", "Press"), "zone 10 Raise");

            rig.Run("do shade_10 setLink1Function CloseWhileHeld");
            // With CloseWhileHeld the press starts Lower and the release sends Stop, so the shade
            // moves only while the button is down.
            Sends(rig, () => rig.Processor.PushButtonEvent("14", "Press"), "zone 10 Lower");
            Sends(rig, () => rig.Processor.PushButtonEvent("14", "Release"), "zone 10 Stop");

            // Rediscovery rebuilds the children, yet the link button and function must stay set
            // and act on the next press.
            rig.Run("do $root discoverDevices");
            rig.Expect("$root", "discoveredSummary", "4 lights, 2 shades, 2 keypads, 2 scenes");
            Assert.Equal("14", rig.Host.Value("shade_10", "link1Button"));
            Assert.Equal("CloseWhileHeld", rig.Host.Value("shade_10", "link1Function"));
            Sends(rig, () => rig.Processor.PushButtonEvent("14", "Press"), "zone 10 Lower");
        }

        [Fact]
        public void Keypad_press_reaches_the_processor_and_button_events_are_raised()
        {
            using var rig = new DriverRig().Discovered();
            // Button 1 of keypad_12 is button 14 on the processor; one press sends PressAndRelease
            // and the host counts one press, one release and one click.
            Sends(rig, "do keypad_12 pressButton1", "button 14 PressAndRelease");
            rig.Expect("keypad_12", "button1Press", "1");
            rig.Expect("keypad_12", "button1Release", "1");
            rig.Expect("keypad_12", "button1Click", "1");
            rig.Expect("keypad_12", "btn1Status", "Released");

            // Held past the hold delay: Hold, then a release that is no click.
            rig.Processor.PushButtonEvent("14", "Press");
            rig.Expect("keypad_12", "button1Hold", "1");
            rig.Expect("keypad_12", "btn1Status", "Held");
            rig.Processor.PushButtonEvent("14", "Release");
            rig.Expect("keypad_12", "button1Release", "2");
            // The wait gives a late click time to show; the click count must still be 1, from the
            // first press only.
            Thread.Sleep(600);
            Assert.Equal("1", rig.Host.Value("keypad_12", "button1Click"));
        }

        [Fact]
        public void Scenes_press_the_processor_virtual_buttons()
        {
            using var rig = new DriverRig().Discovered();
            rig.Run("do $root setSelectedScene 101");
            rig.Expect("$root", "selectedScene", "101");
            // pressSelectedScene presses the scene chosen by setSelectedScene, while
            // pressVirtualButton takes its id directly.
            Sends(rig, "do $root pressSelectedScene", "virtualbutton 101 PressAndRelease");
            Sends(rig, "do $root pressVirtualButton 100", "virtualbutton 100 PressAndRelease");
        }

        [Fact]
        public void Refresh_all_reads_every_zone_state_again()
        {
            var read = new List<string>();
            // The hook records the id of each zone the controller reports as changed; the list is
            // locked on every use because the hook and the test may run on different threads.
            using var rig = new DriverRig(setup: d => d.ControllerSetup = c => c.ZoneChanged += z => { lock (read) read.Add(z.ZoneId); });
            rig.Paired();
            // Every status of the connection's subscription arrived before it went online.
            lock (read) read.Clear();

            rig.Run("do $root refreshAll");
            // Six zones, the four lights and two shades, in the ordinal order Read returns, so
            // "10" comes first.
            string[] zones = { "10", "5", "6", "7", "8", "9" };
            DateTime end = DateTime.UtcNow + DriverRig.Wait;
            while (Read(read).Length < zones.Length && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.Equal(zones, Read(read));
        }

        [Fact]
        public void Licence_trial_refused_key_and_commands_blocked_when_off()
        {
            // With a transport that always fails and timers fired by hand, the key can never
            // validate and the trial ends only when the test fires its timer.
            var transport = new RefusingTransport();
            var scheduler = new ManualScheduler();
            EvvoNiaLicense license = null;
            using var rig = new DriverRig(setup: d => d.LicenseFactory = cfg =>
            {
                cfg.TrialHoursDefault = 1;
                return license = new EvvoNiaLicense(cfg, new FixedLicenseHost { InstanceId = "test-1", Mac = "00:10:7F:00:00:01" },
                    null, new MemoryLicenseStore(), transport, scheduler);
            });
            rig.Discovered();
            rig.Expect("$root", "licenseStatus", "Trial: 1 h");

            rig.Run("config LicenseKey=K");
            // With the server unreachable the key is reported as not validated and the trial stays
            // in force.
            rig.Expect("$root", "licenseStatus", "Trial: 1 h - key not validated: no connection to the server");
            rig.Run("do $root checkLicense");
            Assert.True(license.LastCheck.Wait(DriverRig.Wait));
            // Exactly two attempts on the transport are expected once LastCheck has completed.
            Assert.Equal(2, transport.Calls);
            rig.Expect("$root", "licenseStatus", "Trial: 1 h - key not validated: no connection to the server");
            // Still on trial: commands go through.
            Sends(rig, "do light_5 turnOn", "zone 5 GoToDimmedLevel 100 fade 00:00:01");

            // The last trial hour runs out.
            scheduler.Fire(EvvoNiaLicense.TrialTimer);
            rig.Expect("$root", "licenseStatus", "Inactive - trial period ended");
            rig.Expect("$root", "connectionStatus", "Connected - commands blocked (license)");

            // With commands blocked, each of the three commands is printed as refused, and after a
            // 600 ms wait no new line has reached the processor; light_5 keeps the on state from
            // the earlier turnOn.
            int before = rig.Processor.Commands.Count;
            rig.Run("do light_5 turnOff");
            rig.Run("do shade_9 open");
            rig.Run("do keypad_12 pressButton1");
            string printed = rig.Printed;
            Assert.Contains("light_5: comando ignorado (licença)", printed);
            Assert.Contains("shade_9: comando ignorado (licença)", printed);
            Assert.Contains("Comando recusado, comandos bloqueados: button 14", printed);
            Thread.Sleep(600);
            Assert.Equal(before, rig.Processor.Commands.Count);
            Assert.Equal("true", rig.Host.Value("light_5", "isOn"));
        }

        /// <summary>Runs the line and waits for the processor to get the command after it.</summary>
        private static void Sends(DriverRig rig, string line, string command) => Sends(rig, () => rig.Run(line), command);

        private static void Sends(DriverRig rig, Action act, string command)
        {
            int from = rig.Processor.Commands.Count;
            act();
            DateTime end = DateTime.UtcNow + DriverRig.Wait;
            while (!rig.Processor.Commands.Skip(from).Contains(command) && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.Contains(command, rig.Processor.Commands.Skip(from));
        }

        /// <summary>The scene choices of the root's pressVirtualButton command: "ID Name, ...".</summary>
        private static string Scenes(DriverRig rig)
        {
            var command = (DelegateCommandInstance)rig.Driver.GetCommand("pressVirtualButton");
            // Reads the choices of the command definition's value parameter and joins each as its
            // value and label text, as in "100 Evening, 101 All Off".
            return string.Join(", ", command.Definition.Parameters["value"].Type.AvailableValues.Select(v => v.Value + " " + v.Label.Text));
        }

        private static string[] Read(List<string> read)
        {
            // Distinct and ordinal sorting make the result independent of repeated reports and of
            // arrival order.
            lock (read) return read.Distinct().OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }

        /// <summary>A licence server that cannot be reached.</summary>
        private sealed class RefusingTransport : ILicenseTransport
        {
            private int _calls;

            /// <summary>
            /// Read with Volatile because GetAsync may increment the count from another thread.
            /// </summary>
            public int Calls => Volatile.Read(ref _calls);

            public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref _calls);
                // Each call is counted and answered at once with status 0, no body and an error
                // text, which the licence shows as no connection to the server.
                return Task.FromResult(new LicenseHttpResponse(0, null, "connection refused"));
            }
        }

        /// <summary>Timers that run only when the test fires them.</summary>
        private sealed class ManualScheduler : ILicenseScheduler
        {
            /// <summary>
            /// Timers are keyed by name; the interval is not kept, because a timer only runs
            /// through Fire.
            /// </summary>
            private readonly Dictionary<string, (bool Repeat, Action Callback)> _timers = new Dictionary<string, (bool, Action)>();

            /// <summary>
            /// The real clock; only the firing of timers is under the test's control.
            /// </summary>
            public DateTime UtcNow => DateTime.UtcNow;

            public void Start(string name, TimeSpan interval, bool repeat, Action callback)
            {
                // Starting a name again replaces its timer.
                lock (_timers) _timers[name] = (repeat, callback);
            }

            public void Stop(string name)
            {
                lock (_timers) _timers.Remove(name);
            }

            public bool IsRunning(string name)
            {
                lock (_timers) return _timers.ContainsKey(name);
            }

            /// <summary>
            /// A name that is not registered throws from the dictionary lookup. A one-shot timer is
            /// removed before its callback runs, so IsRunning is already false inside it, and the
            /// callback runs after the lock is left so the lock is not held while licence code
            /// runs.
            /// </summary>
            public void Fire(string name)
            {
                (bool Repeat, Action Callback) timer;
                lock (_timers)
                {
                    timer = _timers[name];
                    if (!timer.Repeat) _timers.Remove(name);
                }
                timer.Callback();
            }

            public void Dispose()
            {
                lock (_timers) _timers.Clear();
            }
        }
    }
}
