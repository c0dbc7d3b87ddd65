// Starts the host example in a fresh game folder, as `dotnet run --project host` does.
using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestHost
{
    public static string NewGameDir() => Path.Combine(Path.GetTempPath(), "plugins-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Starts the given parts (folder names) in the game folder, a new one if none is given.</summary>
    public static GameHost Start(string gameDir, params string[] parts) => new GameHost(gameDir ?? NewGameDir(), parts).Start();
}
