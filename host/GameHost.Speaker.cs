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
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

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
            // The held item goes into the inventory's first free slot; the object in hand is gone (the game
            // destroys a held item when it is put away and makes a new one when it is taken out).
            AddCommand("pocket", (a, o) =>
            {
                Character me = Character.localCharacter ?? throw new InvalidOperationException("no local character in this scene");
                Item item = HeldItem();
                if (!me.player.AddItem(item.itemID, item.data, out ItemSlot slot)) throw new InvalidOperationException("no free slot");
                o.AppendLine($"{item.name} in slot {slot.itemSlotID}");
                Photon.Pun.PhotonNetwork.Destroy(item.gameObject);
                Engine.Frame();
            });
            // The mouse wheel turns N notches (negative: towards the player), one a frame.
            AddCommand("scroll", (a, o) =>
            {
                int n = int.Parse(a[1], CultureInfo.InvariantCulture);
                for (int i = 0; i < Math.Abs(n); i++) { Input.mouseScrollDelta = new Vector2(0f, Math.Sign(n)); Engine.Frame(); }
                Engine.Frame();
            });
            // The pause menu opens or closes (its AudioLevels rows refresh as it opens).
            AddCommand("menu", (a, o) =>
            {
                GameObject menu = GUIManager.instance?.pauseMenu ?? throw new InvalidOperationException("no pause menu in this scene");
                menu.SetActive(!menu.activeSelf);
                o.AppendLine($"pause menu {(menu.activeSelf ? "open" : "closed")}");
                Engine.Frame();
            });
            // The slider of the UI object NAME (or of the row showing the text NAME) is dragged to VALUE.
            AddCommand("slider", (a, o) =>
            {
                Transform t = UiObject(a[1]).transform;
                while (t != null && t.GetComponentInChildren<UnityEngine.UI.Slider>() == null) t = t.parent;
                var slider = t?.GetComponentInChildren<UnityEngine.UI.Slider>() ?? throw new InvalidOperationException($"no slider at {a[1]}");
                slider.value = F(a[2]);
                o.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.###}", PathOf(slider.transform), slider.value));
                Engine.Frame();
            });
            // A pointer click on the UI object NAME (or the one showing the text NAME), to its nearest handler.
            AddCommand("click", (a, o) =>
            {
                GameObject target = Handler<IPointerClickHandler>(UiObject(a[1]));
                ExecuteEvents.Execute(target, Pointer(target.transform.position), ExecuteEvents.pointerClickHandler);
                o.AppendLine($"clicked {PathOf(target.transform)}");
                Engine.Frame();
            });
            // The pointer is held down on the UI object NAME for SECONDS, then let go.
            AddCommand("press", (a, o) =>
            {
                GameObject target = Handler<IPointerDownHandler>(UiObject(a[1]));
                PointerEventData data = Pointer(target.transform.position);
                ExecuteEvents.Execute(target, data, ExecuteEvents.pointerDownHandler);
                Engine.Run(F(a[2]));
                ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
                o.AppendLine($"pressed {PathOf(target.transform)} for {a[2]}s");
                Engine.Frame();
            });
            // The row NAME is dragged, a frame a step, onto the row shown at INDEX (0 first; the row count: below
            // the last row) and let go there.
            AddCommand("drag", (a, o) =>
            {
                GameObject row = Handler<IBeginDragHandler>(UiObject(a[1]));
                Transform[] rows = row.transform.parent.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToArray();
                int index = int.Parse(a[2], CultureInfo.InvariantCulture);
                Vector3 from = row.transform.position;
                Vector3 to = index < rows.Length ? rows[index].position : rows[rows.Length - 1].position + Vector3.down * ((RectTransform)rows[rows.Length - 1]).rect.height;
                PointerEventData data = Pointer(from);
                ExecuteEvents.Execute(row, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
                Engine.Frame();
                for (int step = 1; step <= 5; step++)
                {
                    data.position = Vector3.Lerp(from, to, step / 5f);
                    ExecuteEvents.Execute(row, data, ExecuteEvents.dragHandler);
                    Engine.Frame();
                }
                data.dragging = false;
                ExecuteEvents.Execute(row, data, ExecuteEvents.endDragHandler);
                o.AppendLine($"dragged {PathOf(row.transform)} to {index}");
                Engine.Frame();
            });
            // The object NAME (else its clone NAME(Clone), else the first whose name starts with NAME) is destroyed,
            // as the game destroys an object without telling its scripts why.
            AddCommand("destroy", (a, o) =>
            {
                GameObject[] live = Engine.AllGameObjects().Where(g => g.activeInHierarchy).ToArray();
                GameObject go = live.FirstOrDefault(g => g.name == a[1]) ?? live.FirstOrDefault(g => g.name == a[1] + "(Clone)")
                    ?? live.FirstOrDefault(g => g.name.StartsWith(a[1], StringComparison.Ordinal))
                    ?? throw new InvalidOperationException($"no object {a[1]}");
                o.AppendLine($"destroyed {PathOf(go.transform)}");
                UnityEngine.Object.Destroy(go);
                Engine.Frame();
            });
        }

        private static Item HeldItem() =>
            UnityEngine.Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.itemState == ItemState.Held && i.holderCharacter == Character.localCharacter)
            ?? throw new InvalidOperationException("nothing in hand");

        /// <summary>The active object named NAME, else the one whose text is NAME, else whose text holds NAME.</summary>
        private static GameObject UiObject(string name)
        {
            GameObject[] live = Engine.AllGameObjects().Where(g => g.activeInHierarchy).ToArray();
            TMP_Text[] texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>();
            return live.FirstOrDefault(g => g.name == name) ?? texts.FirstOrDefault(t => t.text == name)?.gameObject
                ?? texts.FirstOrDefault(t => t.text.Contains(name))?.gameObject ?? throw new InvalidOperationException($"nothing named or showing \"{name}\"");
        }

        /// <summary>The object or its nearest parent that handles that pointer event, as the event system bubbles it.</summary>
        private static GameObject Handler<T>(GameObject go) where T : IEventSystemHandler
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                if (t.GetComponents<Component>().Any(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))) return t.gameObject;
            throw new InvalidOperationException($"{PathOf(go.transform)} takes no {typeof(T).Name}");
        }

        private static PointerEventData Pointer(Vector3 at) =>
            new PointerEventData(EventSystem.current) { position = at, pressPosition = at, button = PointerEventData.InputButton.Left };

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
                o.AppendLine($"speaker {controller.name}: at {controller.transform.position}, {(item != null ? item.itemState + (item.holderCharacter != null ? " by " + item.holderCharacter.characterName : "") : "no item")}, " +
                             $"turned on {Member(controller, "IsTurnedOn")}, prompts \"{item?.UIData.mainInteractPrompt}\" / \"{item?.UIData.secondaryInteractPrompt}\"");
                if (drone != null)
                    o.AppendLine($"speaker drone: floating {Member(drone, "IsFloating")}, mode {Member(drone, "CurrentBehaviourMode")}, " +
                                 $"following {(target != null ? target.characterName : "nobody")}{(target != null ? " at " + target.Center : "")}, recalled {Member(drone, "IsBeingRecalled")}, " +
                                 $"search indicator {(controller.transform.Find("SearchRadiusIndicator") is Transform ind ? (ind.gameObject.activeSelf ? "shown" : "hidden") : "none")}");
            }

            // The HUD: each of its texts, shown or hidden.
            foreach (Transform hud in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "sPEAKerUICanvas"))
                o.AppendLine("sPEAKer HUD: " + string.Join(", ", hud.Cast<Transform>().Select(t => $"{t.name} " +
                    (t.gameObject.activeSelf ? $"\"{t.GetComponent<TMP_Text>()?.text}\"" : "(hidden)"))));

            // The queue window while open: the screen shown and the rows in order (selected: "play now" shown;
            // playing: the row is green).
            Type queueType = SpeakerType("QueueUI");
            if (queueType != null && Member(null, "Instance", queueType) is MenuWindow window && window.isOpen)
            {
                Transform[] shown = UnityEngine.Object.FindObjectsOfType<Transform>();
                string screen = string.Join(", ", new[] { ("sPEAKerPanel", "the queue"), ("HelpPanel", "help"), ("SettingsPanel", "settings") }
                    .Where(p => shown.Any(t => t.name == p.Item1)).Select(p => p.Item2));
                o.AppendLine($"queue window: open, showing {screen}");
                Type rowType = SpeakerType("SongQueueItem");
                var rows = UnityEngine.Object.FindObjectsOfType(rowType).Cast<Component>().Where(r => r.transform.parent != null && r.transform.parent.name == "Content")
                    .OrderBy(r => r.transform.GetSiblingIndex()).ToArray();
                foreach (Component r in rows)
                {
                    var image = r.GetComponent<UnityEngine.UI.Image>();
                    bool selected = ((GameObject)Member(r, "playNowText")).activeSelf;
                    bool playing = image.color.g > 0.5f && image.color.r < 0.3f;
                    o.AppendLine($"  row {r.transform.GetSiblingIndex()}: \"{r.transform.Find("SongTitle").GetComponent<TMP_Text>().text}\"{(selected ? " (selected: play now)" : "")}{(playing ? " (playing)" : "")}{(r.transform.Find("ArtMaskRect") != null ? " (mixtape art)" : "")}");
                }
            }

            // The pause menu's volume rows while it is open.
            foreach (Peak.UI.AudioLevelSlider row in UnityEngine.Object.FindObjectsOfType<Peak.UI.AudioLevelSlider>())
                o.AppendLine(string.Format(CultureInfo.InvariantCulture, "pause menu row {0}: \"{1}\" {2} (slider {3:0.###})", row.name, row.playerName.text, row.percent.text, row.slider.value));

            Type visualizerType = SpeakerType("AudioVisualizer");
            foreach (Component v in UnityEngine.Object.FindObjectsOfType(visualizerType).Cast<Component>())
            {
                var source = (AudioSource)Member(v, "audioSource");
                o.AppendLine($"visualizer {Member(v, "type")} on {v.name} at {v.transform.position}: {Label(source)}{(source != null && source.isPlaying ? " (playing)" : "")}");
            }
        }
    }
}
