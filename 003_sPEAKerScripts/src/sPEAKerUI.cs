using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// The speaker's HUD, built in code on first use: a toast in the upper middle, the loading
    /// indicator, and under the stamina bar the mixtape author and the song's time. It survives
    /// scene loads. Show and hide calls come from OnGUI several times a frame, so they only touch
    /// an element when its text or visibility actually changes.
    /// </summary>
    public class sPEAKerUI : MonoBehaviour
    {
        private const float ToastDuration = 3f;
        private const float LoadingCompleteDuration = 3f;

        private static sPEAKerUI _instance;
        public static sPEAKerUI Instance
        {
            get
            {
                // AddComponent runs Awake at once, so a new instance is built before it is returned.
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<sPEAKerUI>();
                    if (_instance == null)
                    {
                        Plugin.Log("[sPEAKerUI] Creating new sPEAKer UI instance", "info");
                        _instance = new GameObject("sPEAKerUI").AddComponent<sPEAKerUI>();
                    }
                }
                return _instance;
            }
        }

        private Canvas _canvas;
        private TextMeshProUGUI _toastText;
        private TextMeshProUGUI _loadingText;
        private TextMeshProUGUI _authorText;
        private TextMeshProUGUI _durationText;
        private TMP_FontAsset _font;

        private float _toastHideAt;
        // Below zero while loading runs: the indicator stays until ShowLoadingComplete sets a time.
        private float _loadingHideAt = -1f;
        private float _durationLength;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);

            LoadFont();
            var canvasGO = new GameObject("sPEAKerUICanvas");
            canvasGO.transform.SetParent(transform);
            _canvas = canvasGO.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Just under the queue and YouTube overlays (2000), above the game's own HUD.
            _canvas.sortingOrder = 1900;
            canvasGO.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

            _toastText = CreateText("Toast", new Vector2(0.5f, 0.8f), 28, TextAlignmentOptions.Center);
            _loadingText = CreateText("Loading", new Vector2(0.85f, 0.08f), 18, TextAlignmentOptions.Right);
            // The stamina bar runs along the bottom left; author and time sit just above it.
            _authorText = CreateText("AuthorInfo", new Vector2(0.15f, 0.14f), 16, TextAlignmentOptions.Left);
            _durationText = CreateText("Duration", new Vector2(0.15f, 0.11f), 16, TextAlignmentOptions.Left);
            Plugin.Log("[sPEAKerUI] sPEAKer UI initialized", "info");
        }

        private TextMeshProUGUI CreateText(string name, Vector2 anchor, float fontSize, TextAlignmentOptions alignment)
        {
            var textGO = new GameObject(name);
            textGO.transform.SetParent(_canvas.transform, false);
            var text = textGO.AddComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = Color.white;
            if (_font != null) text.font = _font;

            var rect = text.rectTransform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(600f, 40f);
            // Every element starts hidden and is shown by its Show call.
            textGO.SetActive(false);
            return text;
        }

        private void LoadFont()
        {
            foreach (var fontAsset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (fontAsset.name.Contains("Daruma"))
                {
                    _font = fontAsset;
                    return;
                }
            }
            foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font.name.Contains("Daruma"))
                {
                    _font = TMP_FontAsset.CreateFontAsset(font);
                    return;
                }
            }
        }

        public void AttemptFontReload()
        {
            Plugin.Log("[sPEAKerUI] Attempting font reload...", "info");
            LoadFont();
            if (_font == null)
            {
                Plugin.Log("[sPEAKerUI] Daruma font not found", "warning");
                return;
            }
            _toastText.font = _font;
            _loadingText.font = _font;
            _authorText.font = _font;
            _durationText.font = _font;
        }

        public void ShowToast(string message)
        {
            SetText(_toastText, message);
            _toastHideAt = Time.time + ToastDuration;
            Plugin.Log($"[sPEAKerUI] Toast: {message}", "info");
        }

        public void ShowLoading(string message)
        {
            if (!Plugin.StartupLoadingIndicator) return;
            _loadingHideAt = -1f;
            SetText(_loadingText, message);
            Plugin.Log($"[sPEAKerUI] Loading: {message}", "info");
        }

        public void UpdateLoadingPhase(string phase)
        {
            if (!Plugin.StartupLoadingIndicator) return;
            SetText(_loadingText, phase);
            Plugin.Log($"[sPEAKerUI] Loading phase: {phase}", "info");
        }

        public void ShowLoadingComplete()
        {
            if (!Plugin.StartupLoadingIndicator) return;
            SetText(_loadingText, $"sPEAKer ready: {AudioMaster.LoadedAudioClips.Count} songs");
            _loadingHideAt = Time.time + LoadingCompleteDuration;
            Plugin.Log($"[sPEAKerUI] {_loadingText.text}", "info");
        }

        public void ShowAuthorInfo(string author, bool isYouTube)
        {
            if (!Plugin.DisplayAuthorInfo) return;
            // A radio track names who queued it; a mixtape names its author in the game's language.
            SetText(_authorText, isYouTube ? $"Queued by {author}" : $"{LocalizedText.GetText("MIXTAPE_BY")} {author}");
        }

        public void HideAuthorInfo()
        {
            if (_authorText.gameObject.activeSelf) _authorText.gameObject.SetActive(false);
        }

        public void ShowDuration(float seconds)
        {
            if (!Plugin.ShowTrackDuration) return;
            _durationLength = seconds;
            SetText(_durationText, FormatTime(CurrentTime()) + " / " + FormatTime(_durationLength));
        }

        public void HideDuration()
        {
            if (_durationText.gameObject.activeSelf) _durationText.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (_toastText.gameObject.activeSelf && Time.time >= _toastHideAt) _toastText.gameObject.SetActive(false);
            if (_loadingHideAt >= 0f && Time.time >= _loadingHideAt)
            {
                _loadingHideAt = -1f;
                _loadingText.gameObject.SetActive(false);
            }
            // The current time moves on while the song plays, so the shown time follows the source.
            if (_durationText.gameObject.activeSelf)
                SetText(_durationText, FormatTime(CurrentTime()) + " / " + FormatTime(_durationLength));
        }

        private static float CurrentTime()
        {
            AudioSource source = AudioMaster.ActiveSource;
            return source != null && source.clip != null ? source.time : 0f;
        }

        private static void SetText(TextMeshProUGUI element, string text)
        {
            if (element.text != text) element.text = text;
            if (!element.gameObject.activeSelf) element.gameObject.SetActive(true);
        }

        private static string FormatTime(float seconds)
        {
            int total = Mathf.FloorToInt(seconds);
            return $"{total / 60}:{total % 60:00}";
        }
    }
}
