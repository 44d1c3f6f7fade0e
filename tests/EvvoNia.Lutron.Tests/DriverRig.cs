using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EvvoNia.Lutron.Core;
using EvvoNia.Lutron.CrestronDriver;
using EvvoNia.Lutron.CrestronHost;
using EvvoNia.Lutron.LeapProcessor;
using Xunit;

// The host's data store is one static file, and the machine has two cores: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoNia.Lutron.Tests
{
    /// <summary>
    /// The driver as the start joins it (host stand-in → LutronEntryPoint → LutronPlatformDriver →
    /// LutronController) against the processor stand-in on this rig's own 127.0.0.N address.
    /// </summary>
    internal sealed class DriverRig : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private static int _lastAddress = 20;

        private readonly StringWriter _text = new StringWriter();
        private readonly TextWriter _output;

        public DriverRig(bool startProcessor = true, Action<LutronPlatformDriver> setup = null)
        {
            _output = TextWriter.Synchronized(_text);
            Address = "127.0.0." + Interlocked.Increment(ref _lastAddress);
            DataDir = Path.Combine(Path.GetTempPath(), "evvonia-test-" + Guid.NewGuid().ToString("N"));
            if (startProcessor) StartProcessor();
            StartHost(setup);
        }

        public string Address { get; }
        public string DataDir { get; }
        public ProcessorStandIn Processor { get; private set; }
        public Host Host { get; private set; }
        public LutronPlatformDriver Driver => (LutronPlatformDriver)Host.Root;
        public string Printed { get { lock (_output) return _text.ToString(); } }

        public void StartHost(Action<LutronPlatformDriver> setup = null)
        {
            Host = new Host(DataDir, _output);
            setup?.Invoke(Driver);
        }

        /// <summary>Starts (or starts again, with the same root unless newRoot) the processor; edit changes its device data first.</summary>
        public void StartProcessor(Action<Dictionary<string, object>> edit = null, bool newRoot = false)
        {
            var data = (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "processor.json")));
            edit?.Invoke(data);
            Processor = new ProcessorStandIn(Address, data, null, newRoot ? null : Processor?.Root);
            Processor.Start();
        }

        public void Run(string line) => Assert.True(Host.Execute(line), line);

        public void Expect(string entity, string property, string value) => Expect(entity, property, v => v == value, value);

        public void Expect(string entity, string property, Func<string, bool> match, string what = "a match")
        {
            Assert.True(Host.WaitFor(entity, property, match, Wait),
                entity + " " + property + " is '" + Host.Value(entity, property) + "', expected " + what);
        }

        /// <summary>Waits for the processor to print a command line.</summary>
        public void ExpectCommand(string line)
        {
            DateTime end = DateTime.UtcNow + Wait;
            while (!Processor.Commands.Contains(line) && DateTime.UtcNow < end) Thread.Sleep(50);
            Assert.Contains(line, Processor.Commands);
        }

        /// <summary>Configured in English, paired by the processor's button and connected.</summary>
        public DriverRig Paired()
        {
            Run("config IpAddress=" + Address + " Language=en_US ShadeTravelTime=5");
            Run("do $root pairProcessor");
            Expect("$root", "connectionStatus", "Connected");
            return this;
        }

        /// <summary>Paired, every device of processor.json has its child, and discovery is over.</summary>
        public DriverRig Discovered()
        {
            Paired();
            Run("do $root discoverDevices");
            Expect("$root", "discoveredSummary", "4 lights, 2 shades, 2 keypads, 2 scenes");
            // The summary shows before discovery has subscribed to the new keypad buttons.
            DateTime end = DateTime.UtcNow + Wait;
            while (Driver.Controller.IsDiscovering && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.False(Driver.Controller.IsDiscovering);
            return this;
        }

        public void Dispose()
        {
            Host?.Dispose();
            Processor?.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
