/*
 * A wardrobe: a version string, "1.0.0" by default, and a loadout list that starts empty.
 */
using System.Collections.Generic;

namespace PersonalWardrobe
{
    public class Wardrobe
    {
        public string Version = "1.0.0";
        public List<Loadout> Loadouts = new List<Loadout>();
    }
}
