/*
 * Checks a wardrobe manager that keeps loadouts in a JSON file under the config folder. Saves go
 * to a backup file first, and quitting moves the backup over the main file. Every test starts
 * through Start, which clears the manager's private static singleton so that it is built again, as
 * it would be in a new process. The written files are read back with Newtonsoft to check their
 * loadout counts.
 */
using System.IO;
using System.Reflection;
using Host;
using Newtonsoft.Json.Linq;
using PersonalWardrobe;
using Xunit;

public class WardrobeTests
{
    /// <summary>A new game process: the manager singleton of an earlier start is gone.</summary>
    private static GameHost Start(string gameDir = null)
    {
        // Without this reset, Instance would return the manager left by an earlier test, still
        // bound to that test's game directory.
        typeof(WardrobeManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return TestHost.Start(gameDir, "001_PersonalWardrobe");
    }

    private static string MainFile(GameHost host) => Path.Combine(host.GameDir, "BepInEx", "config", "PersonalWardrobe", "loadouts.json");

    [Fact]
    public void Start_CreatesTheDefaultFile_ThenLoadsTheFileThatIsThere()
    {
        var host = Start();
        Assert.True(host.Logged("Created a default wardrobe file."));
        Assert.True(host.Logged("Loaded wardrobe: v1.0.0."));
        Assert.Empty((JArray)JObject.Parse(File.ReadAllText(MainFile(host)))["Loadouts"]);
        host.Execute("quit");

        // The file is written by hand with version 2.5 and one loadout, so the next start must
        // load it instead of creating a default.
        File.WriteAllText(MainFile(host), "{\"Version\":\"2.5\",\"Loadouts\":[{\"Name\":\"Red\"}]}");
        host = Start(host.GameDir);
        Assert.False(host.Logged("Created a default wardrobe file."));
        Assert.True(host.Logged("Loaded wardrobe: v2.5."));
        Assert.Equal("Red", WardrobeManager.Instance.GetLoadout(0).Name);
    }

    [Fact]
    public void Save_ReplacesAnEqualLoadoutInPlace_AppendsANewOne_AndQuitMovesTheBackupOverTheMainFile()
    {
        var host = Start();
        var manager = WardrobeManager.Instance;
        var first = new Loadout { Name = "Climber" };
        manager.SaveWardrobe(first);
        manager.SaveWardrobe(new Loadout { Name = "Diver" });
        // This is a different object with an equal name, so it replaces index 0 rather than being
        // appended. The order stays Climber, Diver, and GetLoadout(0) returns this new object.
        var again = new Loadout { Name = "Climber" };
        manager.SaveWardrobe(again);

        Assert.Equal(new[] { "Climber", "Diver" }, manager.Wardrobe.Loadouts.ConvertAll(l => l.Name));
        Assert.Same(again, manager.GetLoadout(0));
        // After the saves, only the backup holds both loadouts, while the main file is still empty
        // until quit.
        string backup = Path.Combine(Path.GetDirectoryName(MainFile(host)), "loadouts.backup.json");
        Assert.Equal(2, ((JArray)JObject.Parse(File.ReadAllText(backup))["Loadouts"]).Count);
        Assert.Empty((JArray)JObject.Parse(File.ReadAllText(MainFile(host)))["Loadouts"]);

        // Quitting moves the backup over the main file and deletes the backup.
        host.Execute("quit");
        Assert.False(File.Exists(backup));
        Assert.Equal(2, ((JArray)JObject.Parse(File.ReadAllText(MainFile(host)))["Loadouts"]).Count);
        Assert.True(host.Logged("Backup removed and main file is up to date."));

        host.Log.Clear();
        // A direct save after the backup is gone must not log the backup-removal message, which
        // belongs to the quit path.
        WardrobeManager.SaveWardrobeToFile();
        Assert.False(host.Logged("Backup removed"));
    }

    [Fact]
    public void GetLoadout_FindsASavedName_AndFallsBackUnstoredForAnUnknownNameOrIndex()
    {
        var host = Start();
        var manager = WardrobeManager.Instance;
        var saved = new Loadout { Name = "Summit" };
        manager.SaveWardrobe(saved);
        Assert.Same(saved, manager.GetLoadout("Summit"));

        // An unknown name returns a new loadout carrying that name, and it is not stored.
        Loadout unknown = manager.GetLoadout("Nowhere");
        Assert.Equal("Nowhere", unknown.Name);
        Assert.True(host.Logged("Unable to find \"Nowhere\" loadout. Returning default."));
        // With one stored loadout, both 1 and -1 are out of range and return the default name.
        Assert.Equal(WardrobeManager.DefaultLoadoutName, manager.GetLoadout(1).Name);
        Assert.Equal(WardrobeManager.DefaultLoadoutName, manager.GetLoadout(-1).Name);
        Assert.True(host.Logged("Index is out of bounds. Returning default."));
        // None of the fallbacks was added to the list.
        Assert.Single(manager.Wardrobe.Loadouts);
    }

    [Fact]
    public void Load_OfAFileHoldingNull_Throws()
    {
        var host = Start();
        // The literal null parses to no wardrobe, which the load must reject with
        // FileLoadException.
        File.WriteAllText(MainFile(host), "null");
        Assert.Throws<FileLoadException>(() => WardrobeManager.Instance.LoadWardrobe());
    }
}
