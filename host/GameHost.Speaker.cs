// The host example's view of the speaker part (003_sPEAKerScripts): what `show` adds about it, the
// songs it loaded (with their lengths and mixtapes), its playback state and queue, the speaker
// item, the audio sources and the airport visualizers. The part is not referenced by the host: it
// is read by reflection once the loader has loaded it.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Host
{
    public sealed partial class GameHost
    {
        private static Type SpeakerType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("sPEAKer.Scripts." + name, false)).FirstOrDefault(t => t != null);

        private static object Member(object target, string name, Type type = null)
        {
            type = type ?? target.GetType();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            PropertyInfo p = type.GetProperty(name, all);
            return p != null ? p.GetValue(target) : type.GetField(name, all)?.GetValue(target);
        }

        private static string Minutes(float seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";

        partial void AddSpeakerCommands()
        {
            // Typed into the focused input field, as the keyboard's text of one frame.
            AddCommand("type", (a, o) => { Input.inputString = string.Join(" ", a.Skip(1)); Engine.Frame(); });
            // The local character takes the nearest item lying in the world in hand.
            AddCommand("pickup", (a, o) =>
            {
                Character me = Character.localCharacter ?? throw new InvalidOperationException("no local character in this scene");
                Item item = UnityEngine.Object.FindObjectsOfType<Item>().Where(i => i.itemState == ItemState.Ground)
                    .OrderBy(i => Vector3.Distance(i.transform.position, me.Center)).FirstOrDefault() ?? throw new InvalidOperationException("no item lies in the world");
                item.Interact(me);
                o.AppendLine($"{me.characterName} holds {item.name}");
                Engine.Frame();
            });
            // The use button of the item in hand is down for a frame, the modifiers held with it.
            AddCommand("use", (a, o) =>
            {
                Item item = UnityEngine.Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.itemState == ItemState.Held && i.holderCharacter == Character.localCharacter)
                    ?? throw new InvalidOperationException("nothing in hand");
                KeyCode[] mods = a.Skip(2).Select(m => m == "ctrl" ? KeyCode.LeftControl : m == "shift" ? KeyCode.LeftShift : KeyCode.LeftAlt).ToArray();
                foreach (KeyCode m in mods) Input.Hold(m);
                if (a[1] == "primary") item.isUsingPrimary = true; else item.isUsingSecondary = true;
                Engine.Frame();
                item.isUsingPrimary = item.isUsingSecondary = false;
                foreach (KeyCode m in mods) Input.Release(m);
                Engine.Frame();
            });
        }

        partial void ShowSpeaker(StringBuilder o)
        {
            Type audioMaster = SpeakerType("AudioMaster");
            if (audioMaster == null || !(Member(null, "LoadedAudioClips", audioMaster) is IList clips)) return;
            var hashes = (IDictionary)Member(null, "IndexToSongHash", audioMaster);
            MethodInfo mixtapeOf = audioMaster.GetMethod("GetMixtapeForSongIndex");
            o.AppendLine($"sPEAKer songs ({clips.Count}):");
            for (int i = 0; i < clips.Count; i++)
            {
                var clip = (AudioClip)clips[i];
                object mixtape = mixtapeOf.Invoke(null, new object[] { i });
                string tape = Member(mixtape, "Name") is string n && n != "" ? $", mixtape \"{n}\" by {Member(mixtape, "Author")}" : "";
                o.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}. {1} ({2}, {3:0.00}s, hash {4}{5})", i + 1, clip.name, Minutes(clip.length), clip.length, hashes[i], tape));
            }
            o.AppendLine($"sPEAKer playback: {Member(null, "CurrentPlaybackState", audioMaster)}, song index {Member(null, "CurrentSongIndex", audioMaster)}, " +
                         $"loop {Member(null, "CurrentLoopState", audioMaster)}, volume {Member(null, "NetworkVolume", audioMaster)} x local {Member(null, "LocalVolumeMultiplier", audioMaster)}, " +
                         $"YouTube mode {Member(null, "IsYouTubeMode", audioMaster)}");
            if (Member(null, "SongQueue", audioMaster) is IList queue)
                o.AppendLine($"sPEAKer queue: {string.Join(", ", queue.Cast<string>().Select(h => Enumerable.Range(0, clips.Count).Where(i => (string)hashes[i] == h).Select(i => ((AudioClip)clips[i]).name).FirstOrDefault() ?? h))}");
            string Label(AudioSource s) =>
                s == null ? "none" : s == (AudioSource)Member(null, "MixtapeAudioSource", audioMaster) ? "mixtape source" : s == (AudioSource)Member(null, "EffectsAudioSource", audioMaster) ? "effects source"
                : s == (AudioSource)Member(null, "YouTubeAudioSource", audioMaster) ? "YouTube source" : "source on " + s.name;
            foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                o.AppendLine(string.Format(CultureInfo.InvariantCulture, "audio {0}: clip {1}, time {2:0.00}s{3}, volume {4:0.###}",
                    Label(s), s.clip != null ? s.clip.name : "none", s.time, s.isPlaying ? ", playing" : "", s.volume));

            Type controllerType = SpeakerType("Controller");
            foreach (Component controller in UnityEngine.Object.FindObjectsOfType(controllerType).Cast<Component>())
            {
                var item = (Item)Member(controller, "item");
                object drone = Member(controller, "droneBehaviour");
                var target = drone != null ? Member(drone, "FollowTarget") as Character : null;
                o.AppendLine($"speaker {controller.name}: at {controller.transform.position}, {(item != null ? item.itemState.ToString() : "no item")}, " +
                             $"turned on {Member(controller, "IsTurnedOn")}, prompts \"{item?.UIData.mainInteractPrompt}\" / \"{item?.UIData.secondaryInteractPrompt}\"");
                if (drone != null)
                    o.AppendLine($"speaker drone: floating {Member(drone, "IsFloating")}, mode {Member(drone, "CurrentBehaviourMode")}, " +
                                 $"following {(target != null ? target.characterName : "nobody")}, recalled {Member(drone, "IsBeingRecalled")}");
            }

            Type visualizerType = SpeakerType("AudioVisualizer");
            foreach (Component v in UnityEngine.Object.FindObjectsOfType(visualizerType).Cast<Component>())
            {
                var source = (AudioSource)Member(v, "audioSource");
                o.AppendLine($"visualizer {Member(v, "type")} on {v.name} at {v.transform.position}: {Label(source)}{(source != null && source.isPlaying ? " (playing)" : "")}");
            }
        }
    }
}
