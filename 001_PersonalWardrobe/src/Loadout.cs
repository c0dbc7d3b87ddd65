/*
 * A named loadout; both static Equals overloads compare names only, and a null loadout counts as a
 * null name.
 */
namespace PersonalWardrobe
{
    public class Loadout
    {
        public string Name;

        public static bool Equals(Loadout a, Loadout b) => a?.Name == b?.Name;

        public static bool Equals(Loadout a, string name) => a?.Name == name;
    }
}
