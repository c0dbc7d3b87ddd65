/*
 * Serializable track record plus a wrapper holding an array of tracks. The constructor sets only
 * the URL and the queuing player, leaving hash and title empty and duration zero.
 */
using System;

namespace sPEAKer.Scripts {
    [Serializable]
    public class ytTrack {
        public string url;
        public string hash;
        public string title;
        public string queuedBy;
        public float duration;
        
        public ytTrack(string url, string playerName) {
            this.url = url;
            this.queuedBy = playerName;
            this.hash = "";
            this.title = "";
            this.duration = 0;
        }
    }

    [Serializable]
    public class ytQueueWrapper {
        public ytTrack[] tracks;
    }
}
