// Starts the host example: `dotnet run --project host -- [--game DIR] [--parts A,B] [--room]`, then reads
// typed commands, one a line, from standard input (see README.md).
using System;
using System.Linq;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string gameDir = "game";
            string[] parts = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game") gameDir = args[++i];
                else if (args[i] == "--parts") parts = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries);
            }
            var host = new GameHost(gameDir, parts) { Echo = true, HostRoom = args.Contains("--room") };
            host.Start();
            string line;
            while (!host.Quit && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.Write(host.Execute(line));
            }
            if (!host.Quit) host.Execute("quit");
            return 0;
        }
    }
}
