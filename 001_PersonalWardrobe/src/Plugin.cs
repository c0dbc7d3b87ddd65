/*
 * Starts the wardrobe mod. Awake stores the logger and builds the loadout paths under the BepInEx
 * config folder, for example <config>/PersonalWardrobe/loadouts.json plus a backup file. These
 * statics are set before the WardrobeManager is constructed. On quit, the wardrobe is written to
 * file.
 */
using BepInEx;
using BepInEx.Logging;
using System.IO;

namespace PersonalWardrobe
{
    [BepInPlugin("PersonalWardrobe", "Personal Wardrobe", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static string configFolder;
        internal static string loadoutsPath;
        internal static string loadoutsBackupPath;

        private void Awake()
        {
            Log = Logger;
            configFolder = Path.Combine(Paths.ConfigPath, "PersonalWardrobe");
            loadoutsPath = Path.Combine(configFolder, "loadouts.json");
            loadoutsBackupPath = Path.Combine(configFolder, "loadouts.backup.json");
            new WardrobeManager();
        }

        private void OnApplicationQuit()
        {
            WardrobeManager.SaveWardrobeToFile();
        }
    }
}
