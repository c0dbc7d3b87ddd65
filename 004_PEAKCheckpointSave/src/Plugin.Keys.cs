/*
 * Stores Logger in Log when the plug-in is constructed, and turns a text into a DataEntryKey only
 * when it is an exact enum name.
 */
using System;

namespace PEAK_Checkpoint_Save
{
    public partial class Plugin
    {
        public Plugin()
        {
            Log = Logger;
        }

        private static bool TryGetKey(string name, out DataEntryKey key)
        {
            key = default;
            // Checking the name list first means Enum.Parse never throws here. It also rejects
            // numeric text such as "3" and names in the wrong case, both of which Enum.Parse would
            // accept or mishandle.
            if (Array.IndexOf(Enum.GetNames(typeof(DataEntryKey)), name) < 0) return false;
            key = (DataEntryKey)Enum.Parse(typeof(DataEntryKey), name);
            return true;
        }
    }
}
