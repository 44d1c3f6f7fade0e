// Stand-in for the lighting processor device: starts it on ADDRESS with the devices of FILE.
// It keeps its root certificate in the temp folder between starts on the same ADDRESS, and takes
// keypad button events typed on its input as "BUTTON_ID EVENT".
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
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
            string rootFile = Path.Combine(Path.GetTempPath(), "LeapProcessor-" + args[0] + "-root.pfx");
            X509Certificate2 root = File.Exists(rootFile) ? X509CertificateLoader.LoadPkcs12FromFile(rootFile, null) : null;
            using (var processor = new ProcessorStandIn(args[0], args[1], Console.WriteLine, root))
            {
                if (root == null) File.WriteAllBytes(rootFile, processor.Root.Export(X509ContentType.Pfx));
                processor.Start();
                // Runs until standard input closes or Ctrl+C.
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length == 2) processor.PushButtonEvent(words[0], words[1]);
                        else Console.WriteLine("usage: BUTTON_ID EVENT   (e.g. 14 Press, 14 Hold, 14 Release)");
                    }
                    done.Set();
                }) { IsBackground = true }.Start();
                done.Wait();
            }
            return 0;
        }
    }
}
