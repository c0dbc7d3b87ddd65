using UnityEngine;
using System;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Metadata model for mixtape.json
    /// </summary>
    [Serializable]
    public class MixtapeMetadata
    {
        /// <summary>
        /// Field names must match the keys in mixtape.json, since they are read by name.
        /// </summary>
        public string name;
        public string author;
    }

    /// <summary>
    /// Internal mixtape info structure for UI display
    /// </summary>
    public class MixtapeInfo
    {
        /// <summary>
        /// Display name of the mixtape
        /// </summary>
        public string Name;

        /// <summary>
        /// Author/creator of the mixtape  
        /// </summary>
        public string Author;

        /// <summary>
        /// Total duration string (e.g., "3:45")
        /// </summary>
        public string TotalLength;

        /// <summary>
        /// Index of first song in global playlist (inclusive)
        /// </summary>
        public int FirstSongIndex;

        /// <summary>
        /// Index of last song in global playlist (inclusive) 
        /// </summary>
        public int LastSongIndex;

        /// <summary>
        /// Icon texture of the mixtape
        /// </summary>
        public Texture2D IconTexture;

        /// <summary>
        /// Number of songs in this mixtape
        /// </summary>
        public int SongCount;

        /// <summary>
        /// File path for reference
        /// </summary>
        public string Path;

        /// <summary>
        /// Checks if a global song index belongs to this mixtape 
        /// </summary>
        public bool ContainsSongIndex(int index)
        {
            // Both ends are inclusive: with FirstSongIndex 4 and LastSongIndex 6, indexes 4, 5 and
            // 6 match.
            return index >= FirstSongIndex && index <= LastSongIndex;
        }
    }
}
