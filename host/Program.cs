// Starts the host example: `dotnet run --project host -- [--game DIR] [--parts A,B]`, then reads
// typed commands, one a line, from standard input (see README.md).
using System;
using System.Linq;

namespace Host
{
    public static partial class Program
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
            var host = new GameHost(gameDir, parts) { Echo = true };
            Configure(host, args);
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

        static partial void Configure(GameHost host, string[] args);
    }
}
