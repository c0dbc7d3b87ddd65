// Stand-in for the game's UI as the speaker uses it: MenuWindow (a window that opens and closes,
// showing and hiding itself), GUIManager with the pause menu, the pause menu's AudioLevels with a
// slider row per other player (AudioLevelSlider, KickButton), the localization table
// (LocalizedText) and the input scheme in use (InputHandler).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.UI;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MenuWindow : MonoBehaviour
{
    public static readonly List<MenuWindow> AllActiveWindows = new List<MenuWindow>();

    public bool isOpen { get; private set; }
    public virtual bool openOnStart => true;
    public virtual bool selectOnOpen => false;
    public virtual bool closeOnPause => true;
    public virtual bool closeOnUICancel => true;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;
    public virtual bool autoHideOnClose => true;
    public virtual Selectable objectToSelectOnOpen => null;

    /// <summary>The window is shown, counts among the open windows and selects its first object.</summary>
    public void Open()
    {
        if (isOpen) return;
        isOpen = true;
        Show();
        if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
        if (selectOnOpen && objectToSelectOnOpen != null) objectToSelectOnOpen.Select();
        OnOpen();
    }

    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        AllActiveWindows.Remove(this);
        OnClose();
        if (autoHideOnClose) Hide();
    }

    /// <summary>Starts closed and hidden (for a window that does not open on start).</summary>
    public void StartClosed()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        Hide();
    }

    public void Show() => gameObject.SetActive(true);
    public void Hide() => gameObject.SetActive(false);

    public virtual void OnOpen() => Debug.Log($"{name} opened");
    public virtual void OnClose() => Debug.Log($"{name} closed");
}

public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GameObject pauseMenu;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The pause menu's volume rows: one slider a player, the rest hidden.</summary>
public partial class AudioLevels : MonoBehaviour
{
    public static Dictionary<string, float> PlayerAudioLevels = new Dictionary<string, float>();
    public List<AudioLevelSlider> sliders = new List<AudioLevelSlider>();

    /// <summary>A level not set yet is 0.5 (shown as 100%).</summary>
    public static float GetPlayerLevel(string id) => PlayerAudioLevels.TryGetValue(id, out float v) ? v : 0.5f;
    public static void SetPlayerLevel(string id, float level) => PlayerAudioLevels[id] = Mathf.Clamp01(level);

    private void OnEnable() => UpdateSliders();

    /// <summary>Each other player of the room gets a row; unused rows are hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSliders()
    {
        Photon.Realtime.Player[] others = PhotonNetwork.PlayerList.Where(p => !p.IsLocal).ToArray();
        for (int i = 0; i < sliders.Count; i++)
        {
            AudioLevelSlider row = sliders[i];
            bool used = i < others.Length;
            row.gameObject.SetActive(used);
            if (!used) continue;
            row.player = others[i];
            row.playerName.text = others[i].NickName;
            float level = GetPlayerLevel(others[i].UserId);
            row.slider.SetValueWithoutNotify(level);
            row.percent.text = Mathf.RoundToInt(level * 200f) + "%";
        }
    }
}

namespace Peak.UI
{
    public partial class AudioLevelSlider : MonoBehaviour
    {
        public Photon.Realtime.Player player;
        public TextMeshProUGUI playerName;
        public TextMeshProUGUI percent;
        public Slider slider;
        public Image bar;
        public Image icon;
        public Gradient barGradient = new Gradient();
        public GameObject crown;
        public Sprite mutedAudioSprite;
        public Sprite[] audioSprites = new Sprite[3];
    }

    /// <summary>Kicks the row's player from the room (the host's button).</summary>
    public partial class KickButton : MonoBehaviour
    {
        public AudioLevelSlider slider;
    }
}

/// <summary>The game's text in each of its 13 languages, by key; English (0) is in use here.</summary>
public static partial class LocalizedText
{
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();
    public static int CurrentLanguage = 0;

    /// <summary>The key's text in the current language (the first entry when it has only one); the key itself when unknown.</summary>
    public static string GetText(string id, bool printDebug = true)
    {
        if (!mainTable.TryGetValue(id.ToUpperInvariant(), out List<string> texts) || texts.Count == 0)
        {
            if (printDebug) Debug.LogWarning($"Localized text not found: {id}");
            return id;
        }
        return texts[Math.Min(CurrentLanguage, texts.Count - 1)];
    }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme { KeyboardMouse, Gamepad }

    public static partial class InputHandler
    {
        /// <summary>Not a game API: the host plays with keyboard and mouse unless told otherwise.</summary>
        public static InputScheme CurrentScheme = InputScheme.KeyboardMouse;
        public static InputScheme GetCurrentUsedInputScheme() => CurrentScheme;
    }
}
