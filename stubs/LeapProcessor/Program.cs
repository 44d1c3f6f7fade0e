// Stand-in for the lighting processor device: starts it on ADDRESS with the devices of FILE.
using System;
using System.Threading;

namespace EvvoNia.Lutron.LeapProcessor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: LeapProcessor ADDRESS FILE   (e.g. 127.0.0.2 stubs/LeapProcessor/processor.json)");
                return 2;
            }
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            using (var processor = new ProcessorStandIn(args[0], args[1], Console.WriteLine))
            {
                processor.Start();
                // Runs until standard input closes or Ctrl+C.
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null) { }
                    done.Set();
                }) { IsBackground = true }.Start();
                done.Wait();
            }
            return 0;
        }
    }
}
