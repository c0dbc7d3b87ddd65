/*
 * Keeps one wardrobe of loadouts in memory and persists it as indented JSON through
 * Newtonsoft.Json. Loading creates the config folder, and writes a default file when none exists.
 * The getters and the Wardrobe property first reload the wardrobe if it is still null. Saving
 * takes two steps: SaveWardrobe writes the whole wardrobe to the backup path, and only
 * SaveWardrobeToFile copies that backup over the main file and deletes it.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace PersonalWardrobe
{
    internal class WardrobeManager
    {
        /// <summary>
        /// Shared instance, set by the first constructor call or lazily by Instance.
        /// </summary>
        private static WardrobeManager _instance;
        private Wardrobe wardrobe;
        public const string DefaultLoadoutName = "Loadout Template";

        public static WardrobeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WardrobeManager();
                }
                return _instance;
            }
        }

        public WardrobeManager()
        {
            // A later constructor call returns here without loading, so that object's wardrobe
            // field stays null until EnsureWardrobe or LoadWardrobe runs on it.
            if (_instance != null) return;
            _instance = this;
            LoadWardrobe();
        }

        #region FilesManagement

        public void LoadWardrobe()
        {
            Directory.CreateDirectory(Plugin.configFolder); // Creates the config folder.

            if (!File.Exists(Plugin.loadoutsPath)) // Checks if the loadouts file exists.
            {
                Wardrobe defaultWardrobe = new Wardrobe();
                File.WriteAllText(Plugin.loadoutsPath, JsonConvert.SerializeObject(defaultWardrobe, Formatting.Indented)); // Writes the default wardrobe to the file.
                Plugin.Log.LogInfo("Created a default wardrobe file.");
            }

            var fileContent = File.ReadAllText(Plugin.loadoutsPath);
            this.wardrobe = JsonConvert.DeserializeObject<Wardrobe>(fileContent); // Reads the file.

            // A file holding the JSON literal null deserializes to null, and throwing here keeps
            // that from passing silently.
            if (this.wardrobe == null)
            {
                throw new FileLoadException("Deserialization returned null");
            }

            Plugin.Log.LogInfo($"Loaded wardrobe: v{this.wardrobe.Version}.");
        }

        public void EnsureWardrobe()
        {
            if (this.wardrobe == null)
            {
                LoadWardrobe();
            }
        }

        public void SaveWardrobe(Loadout loadout)
        {
            EnsureWardrobe();

            // A loadout matched by Loadout.Equals is replaced in place; otherwise the loadout is
            // appended.
            var index = this.wardrobe.Loadouts.FindIndex(other => Loadout.Equals(other, loadout));

            if (index == -1)
            {
                this.wardrobe.Loadouts.Add(loadout);
            }
            else
            {
                this.wardrobe.Loadouts[index] = loadout;
            }

            // Only the backup path is written, so the main file stays unchanged until
            // SaveWardrobeToFile runs.
            File.WriteAllText(Plugin.loadoutsBackupPath, JsonConvert.SerializeObject(this.wardrobe, Formatting.Indented));
            Plugin.Log.LogInfo("Wardrobe is saved.");
        }

        public static void SaveWardrobeToFile()
        {
            // Static and independent of the loaded wardrobe, so it copies whatever the last
            // SaveWardrobe wrote.
            if (!File.Exists(Plugin.loadoutsBackupPath))
            {
                return; // no backup == nothing to save
            }

            var backup = File.ReadAllText(Plugin.loadoutsBackupPath);

            File.WriteAllText(Plugin.loadoutsPath, backup);

            // Deleting the backup makes a repeated call a no-op until the next SaveWardrobe.
            File.Delete(Plugin.loadoutsBackupPath);
            Plugin.Log.LogInfo("Backup removed and main file is up to date.");
        }

        #endregion

        #region Getters

        public Loadout GetLoadout(string name)
        {
            EnsureWardrobe();

            var loadout = wardrobe.Loadouts.Find(x => Loadout.Equals(x, name));

            // The fallback carries the requested name but is not added to the list; it is stored
            // only if passed to SaveWardrobe.
            if (loadout == null)
            {
                Plugin.Log.LogWarning($"Unable to find \"{name}\" loadout. Returning default.");
                return new Loadout()
                {
                    Name = name,
                };
            }

            return loadout;
        }

        public Loadout GetLoadout(int index)
        {
            EnsureWardrobe();

            // With 3 loadouts the valid indices are 0 to 2, so index 3 or -1 yields a new,
            // unlisted loadout named DefaultLoadoutName.
            if (index < 0 || index >= this.wardrobe.Loadouts.Count)
            {
                Plugin.Log.LogWarning($"Index is out of bounds. Returning default.");
                return new Loadout()
                {
                    Name = DefaultLoadoutName,
                };
            }

            return wardrobe.Loadouts[index];
        }

        /// <summary>
        /// Returns the live object, so edits to its list change what the getters and SaveWardrobe
        /// see.
        /// </summary>
        public Wardrobe Wardrobe
        {
            get
            {
                EnsureWardrobe();
                return this.wardrobe;
            }
        }
        #endregion
    }
}
