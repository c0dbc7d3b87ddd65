/*
 * Serializable cache record holding a format version that defaults to CurrentVersion, an algorithm
 * version, and a map from string keys to entries, each written to JSON as "hash", "lastModified"
 * and "size".
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace sPEAKer.Scripts
{
    public class FileHashCache
    {
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, CacheEntry> Hashes { get; set; } = new Dictionary<string, CacheEntry>();

        public int AlgorithmVersion { get; set; }

        /// <summary>
        /// New instances start at this version, while a loaded cache keeps the version it was saved
        /// with.
        /// </summary>
        public const int CurrentVersion = 1;
    }

    public class CacheEntry
    {
        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("lastModified")]
        public DateTime LastModified { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }
    }
}
