// The example host: boots a host-mode session with the plug-in and feeds it the commands read from standard input.
using System;

namespace TrollCompanion.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var session = new Session(args.Length > 0 ? args[0] : "run") { RealTime = true };
            session.Start();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                session.Run(line);
                if (line.Trim() == "quit") return 0;
            }
            session.Stop();
            return 0;
        }
    }
}
