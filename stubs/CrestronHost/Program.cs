// Stand-in for the platform that loads the driver: runs the Host on standard input and output.
using System;

namespace EvvoNia.Lutron.CrestronHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CrestronHost DATA_DIR");
                return 2;
            }

            using (Host host = new Host(args[0], Console.Out))
            {
                // Ends on quit or at the end of standard input.
                string line = Console.In.ReadLine();
                while (line != null && host.Execute(line))
                {
                    line = Console.In.ReadLine();
                }
            }

            return 0;
        }
    }
}
