/*
 * Holds eleven shared sound-effect clips in static properties that only SetClip can assign,
 * choosing the property from a filename. The filename is lowercased and stripped of spaces, so
 * "Turn On" and "turnon" both fill TurnOn. Names that match no case are ignored, and a later call
 * with the same key replaces the earlier clip.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace sPEAKer.Scripts
{
    public static class SoundEffects
    {
        public static AudioClip Paired { get; private set; }
        public static AudioClip Pairing { get; private set; }
        public static AudioClip Party { get; private set; }
        public static AudioClip PartyOff { get; private set; }
        public static AudioClip TurnOn { get; private set; }
        public static AudioClip VolMax { get; private set; }
        public static AudioClip WhiteNoise { get; private set; }
        public static AudioClip Laser1 { get; private set; }
        public static AudioClip Laser2 { get; private set; }
        public static AudioClip Laser3 { get; private set; }
        public static AudioClip Respawn { get; private set; }

        /// <summary>
        /// A null filename throws at ToLower. A null clip is stored as given, which clears that
        /// property.
        /// </summary>
        public static void SetClip(string filename, AudioClip clip)
        {
            // Only spaces are removed, so a name that keeps an extension, such as "turnon.wav",
            // matches no case. ToLower follows the current culture.
            var key = filename.ToLower().Replace(" ", "");
            switch (key)
            {
                // The keys here differ from the property names: "connected" fills Paired and
                // "connecting" fills Pairing.
                case "connected":
                    Paired = clip;
                    break;
                case "connecting":
                    Pairing = clip;
                    break;
                case "party":
                    Party = clip;
                    break;
                case "partyoff":
                    PartyOff = clip;
                    break;
                case "turnon":
                    TurnOn = clip;
                    break;
                case "volmax":
                    VolMax = clip;
                    break;
                case "whitenoise":
                    WhiteNoise = clip;
                    break;
                case "laser1":
                    Laser1 = clip;
                    break;
                case "laser2":
                    Laser2 = clip;
                    break;
                case "laser3":
                    Laser3 = clip;
                    break;
                case "respawn":
                    Respawn = clip;
                    break;
            }
        }
    }
}
