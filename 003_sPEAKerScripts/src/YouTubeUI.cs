/*
 * Shows a single overlay where the player pastes a YouTube link, and hands a checked link to a
 * callback the caller supplies. Show stores the callback, clears the field and fades a canvas
 * group in. Each edit trims the text and sets a coloured status line. Enter checks the text again,
 * invokes the callback and starts a fade-out that ends by hiding the panel. Instance finds or
 * creates the one component, and Awake removes duplicates and builds the canvas, font and panel
 * once. The visible and fading flags, shared by Show, Hide, TryPlayURL and Update, block double
 * submits and drive refocusing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Linq;

namespace sPEAKer.Scripts
{
    public class YouTubeUI : MonoBehaviour
    {
        /// <summary>
        /// Guards InitializeUI so the canvas hierarchy is built at most once per component;
        /// AttemptFontReload also changes elements only after this is true.
        /// </summary>
        private bool _isInitialized = false;
        private bool _isVisible = false;
        /// <summary>
        /// Set by Hide and cleared only when FadeOut finishes; while true, Hide starts no second
        /// coroutine and TryPlayURL ignores submits.
        /// </summary>
        private bool _isFadingOut = false;
        /// <summary>
        /// Holds the trimmed field text written by OnURLChanged; TryPlayURL checks and sends this
        /// value rather than reading the field.
        /// </summary>
        private string _currentInput = "";
        /// <summary>
        /// Hosts are compared exactly after lowercasing, so a subdomain not listed here, such as
        /// m.youtube.com, is rejected.
        /// </summary>
        private readonly string[] _validDomains = { "youtube.com", "www.youtube.com", "youtu.be", "www.youtu.be", "music.youtube.com" };

        // UI Constants
        private const float PanelWidth = 300f;
        private const float PanelHeight = 20f;
        private const float InputFontSize = 12f;
        private const float StatusFontSize = 8f;
        private const float HintFontSize = 8f;
        /// <summary>
        /// Fade durations are in seconds of scaled time, because both fades advance by
        /// Time.deltaTime.
        /// </summary>
        private const float FadeInDuration = 0.3f;
        private const float FadeOutDuration = 0.2f;
        private const float StatusHeightRatio = 1f;
        
        private static readonly Color PlaceholderColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        private static readonly Color HintColor = new Color(0.7f, 0.7f, 0.7f, 1f);

        // Daruma Font
        private Font _font;
        /// <summary>
        /// Created on the first AttemptFontReload that finds a font, then reused by every later
        /// reload.
        /// </summary>
        private TMP_FontAsset _reloadedFont;

        private static readonly Color Background = new Color(0f, 0f, 0f, 0.7f);
        /// <summary>
        /// TextMeshPro reads a margin as left, top, right, bottom, so text is inset 10 units at the
        /// sides and 5 at the top and bottom.
        /// </summary>
        private static readonly Vector4 TextMargin = new Vector4(10f, 5f, 10f, 5f);

        private static YouTubeUI _instance;
        /// <summary>
        /// Resolves lazily: the cached field first, then any YouTubeUI in the scene, and otherwise
        /// a new GameObject. AddComponent runs Awake at once, which builds the UI and registers the
        /// instance.
        /// </summary>
        public static YouTubeUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<YouTubeUI>();
                    if (_instance == null)
                    {
                        Plugin.Log("[YouTubeUI] Creating new YouTube UI instance", "info");
                        var go = new GameObject("YouTubeUI");
                        _instance = go.AddComponent<YouTubeUI>();
                    }
                }
                return _instance;
            }
        }

        private Canvas _canvas;
        private GameObject _uiPanel;
        private TMP_InputField _urlInputField;
        private TextMeshProUGUI _statusText;
        private TextMeshProUGUI _closeHintText;
        private CanvasGroup _canvasGroup;
        private Action<string> _onUrlSubmitted;

        /// <summary>
        /// The first instance wins: a later copy destroys its whole GameObject before building any
        /// UI, and the kept one survives scene loads.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            _instance = this;
            DontDestroyOnLoad(gameObject);
            
            InitializeUI();
        }

        /// <summary>
        /// The canvas and canvas group come first. The font loads before the panel because the
        /// Create helpers read _font, and SetVisible needs _uiPanel to exist.
        /// </summary>
        private void InitializeUI()
        {
            if (_isInitialized) return;

            // Create Canvas
            var canvasGO = new GameObject("YouTubeUICanvas");
            canvasGO.transform.SetParent(transform);
            _canvas = canvasGO.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases that use lower
            // orders.
            _canvas.sortingOrder = 2000;

            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

            _canvasGroup = canvasGO.AddComponent<CanvasGroup>();
            // Alpha starts at zero so that FadeIn ramps up from fully transparent.
            _canvasGroup.alpha = 0f;

            // Load Daruma Font
            LoadFont();

            // Create main UI panel
            CreateUIPanel();
            
            SetVisible(false);

            Plugin.Log("[YouTubeUI] YouTube UI initialized successfully", "info");
            _isInitialized = true;
        }

        /// <summary>
        /// Scans every loaded Font and takes the first whose name contains "Daruma", a test that
        /// also covers "DarumaDropOne". If nothing matches, _font keeps its previous value, so a
        /// font found earlier is not cleared.
        /// </summary>
        private void LoadFont()
        {
            // Try to find DarumaDropOne in loaded fonts
            var fonts = Resources.FindObjectsOfTypeAll<Font>();
            foreach (var f in fonts)
            {
                if (f != null && (f.name.Contains("DarumaDropOne") || f.name.Contains("Daruma")))
                {
                    _font = f;
                    Plugin.Log($"[YouTubeUI] Using font: {f.name}", "info");
                    break;
                }
            }

            if (_font == null)
            {
                 Plugin.Log("[YouTubeUI] Daruma font not found during initial load", "warning");
            }
        }

        /// <summary>
        /// Covers fonts that load after Awake. Nothing is changed unless a font is found and the UI
        /// is built; otherwise only the log lines run.
        /// </summary>
        public void AttemptFontReload()
        {
            Plugin.Log("[YouTubeUI] Attempting font reload...", "info");
            LoadFont();
            
            if (_font != null && _isInitialized)
            {
                // One TMP font asset, made at the first reload, serves every element on every reload.
                if (_reloadedFont == null) _reloadedFont = TMP_FontAsset.CreateFontAsset(_font);
                if (_urlInputField?.textComponent != null) _urlInputField.textComponent.font = _reloadedFont;
                
                // Cast placeholder to TextMeshProUGUI to set font
                if (_urlInputField?.placeholder is TextMeshProUGUI ph) ph.font = _reloadedFont;
                
                if (_statusText != null) _statusText.font = _reloadedFont;
                if (_closeHintText != null) _closeHintText.font = _reloadedFont;
                
                Plugin.Log("[YouTubeUI] Successfully applied font to UI elements on reload.", "info");
            }
        }

        /// <summary>
        /// The panel is centred on screen at 300 by 20 reference units. The children are added as
        /// input, then status, then hint, and later siblings draw over earlier ones.
        /// </summary>
        private void CreateUIPanel()
        {
            _uiPanel = new GameObject("YouTubePanel");
            _uiPanel.transform.SetParent(_canvas?.transform);

            var panelRect = _uiPanel.AddComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);

            // Create input field
            CreateInputField();

            // Create status text
            CreateStatusText();

            // Create close hint text
            CreateCloseHintText();
        }

        private void CreateInputField()
        {
            var inputGO = new GameObject("URLInput");
            inputGO.transform.SetParent(_uiPanel.transform);

            var backgroundImg = inputGO.AddComponent<Image>();
            backgroundImg.color = Background;

            // Create Standard TextMeshPro Input Field
            _urlInputField = inputGO.AddComponent<TMP_InputField>();
            // Both helpers parent their objects to _urlInputField.transform, so they can only run
            // after the input field component has been added.
            _urlInputField.textComponent = CreateInputText();
            _urlInputField.placeholder = CreatePlaceholderText();
            _urlInputField.characterLimit = 100;
            
            // Assign standard properties
            _urlInputField.onValueChanged.AddListener(OnURLChanged);
            // The submitted string is ignored; TryPlayURL uses _currentInput, which onValueChanged
            // has already trimmed.
            _urlInputField.onSubmit.AddListener((s) => TryPlayURL());

            var inputRect = inputGO.GetComponent<RectTransform>();
            // With both anchors on the panel's top edge, the field stretches across the panel's
            // width and is centred vertically on that top edge.
            inputRect.anchorMin = new Vector2(0f, 1f);
            inputRect.anchorMax = new Vector2(1f, 1f);
            inputRect.pivot = new Vector2(0.5f, 0.5f);
            inputRect.anchoredPosition = Vector2.zero; // Center
        }

        private TextMeshProUGUI CreateInputText()
        {
            var textGO = new GameObject("Text");
            textGO.transform.SetParent(_urlInputField.transform);
            
            var text = textGO.AddComponent<TextMeshProUGUI>();
            text.text = "";
            // Each text element gets its own font asset built from _font; when no font was found,
            // TextMeshPro's default font stays in use.
            if (_font != null) text.font = TMP_FontAsset.CreateFontAsset(_font);
            text.fontSize = InputFontSize;
            text.color = Color.white;
            text.margin = TextMargin;
            text.alignment = TextAlignmentOptions.Left;
            
            var rect = textGO.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f); // Explicitly Center
            rect.anchoredPosition = Vector2.zero; // Positioned at center
            rect.sizeDelta = Vector2.zero; // Fill the parent
            
            return text;
        }

        private TextMeshProUGUI CreatePlaceholderText()
        {
            var placeholderGO = new GameObject("Placeholder");
            placeholderGO.transform.SetParent(_urlInputField.transform);

            var placeholder = placeholderGO.AddComponent<TextMeshProUGUI>();
            placeholder.text = "Paste URL + ENTER...";
            if (_font != null) placeholder.font = TMP_FontAsset.CreateFontAsset(_font);
            placeholder.fontSize = InputFontSize;
            placeholder.color = PlaceholderColor;
            placeholder.margin = TextMargin;
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.alignment = TextAlignmentOptions.Left;

            var rect = placeholderGO.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f); // Explicitly Center
            rect.anchoredPosition = Vector2.zero; // Positioned at center
            rect.sizeDelta = Vector2.zero; // Fill the parent

            return placeholder;
        }

        private void CreateStatusText()
        {
            var statusGO = new GameObject("Status");
            statusGO.transform.SetParent(_uiPanel.transform);

            _statusText = statusGO.AddComponent<TextMeshProUGUI>();
            _statusText.text = "";
            if (_font != null) _statusText.font = TMP_FontAsset.CreateFontAsset(_font);
            _statusText.fontSize = StatusFontSize;
            _statusText.alignment = TextAlignmentOptions.Center;
            _statusText.color = Color.yellow;

            var rect = statusGO.GetComponent<RectTransform>();
            // Anchors from 0 to 1 on both axes make the status text cover the panel's whole rect.
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f); // Explicitly Center
            rect.anchoredPosition = Vector2.zero; // Positioned at center
        }

        private void CreateCloseHintText()
        {
            var hintGO = new GameObject("CloseHint");
            hintGO.transform.SetParent(_uiPanel.transform);

            _closeHintText = hintGO.AddComponent<TextMeshProUGUI>();
            _closeHintText.text = "SPACE to close";
            if (_font != null) _closeHintText.font = TMP_FontAsset.CreateFontAsset(_font);
            _closeHintText.fontSize = HintFontSize;
            _closeHintText.alignment = TextAlignmentOptions.Center;
            _closeHintText.color = HintColor;

            var rect = hintGO.GetComponent<RectTransform>();
            // Vertical anchors from -1 to 0 place a band one panel-height tall directly below the
            // panel; with PanelHeight 20, it spans the 20 units under the bottom edge.
            rect.anchorMin = new Vector2(0f, -1f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f); // Explicitly Center
            rect.anchoredPosition = Vector2.zero; // Positioned at center
        }

        /// <summary>
        /// Ignored while visible, and that includes the fade-out, so a call made then keeps the old
        /// callback and does not reopen the overlay.
        /// </summary>
        public void Show(Action<string> onUrlSubmitted)
        {
            if (!_isVisible)
            {
                _onUrlSubmitted = onUrlSubmitted;
                SetVisible(true);
                _urlInputField.text = "";
                _currentInput = "";
                _statusText.text = "";
                StartCoroutine(FadeIn());
            }
        }

        /// <summary>
        /// Acts at most once per visible period; the panel stays active and visible until FadeOut
        /// completes.
        /// </summary>
        public void Hide()
        {
            if (_isVisible && !_isFadingOut)
            {
                _isFadingOut = true;
                StartCoroutine(FadeOut());
            }
        }

        public bool IsVisible()
        {
            return _isVisible;
        }

        private void OnURLChanged(string url)
        {
            // YouTube URLs never contain spaces
            _currentInput = url.Trim();
            
            if (string.IsNullOrWhiteSpace(_currentInput))
            {
                _statusText.text = "";
                _statusText.color = Color.yellow;
            }
            else if (IsValidYouTubeURL(_currentInput))
            {
                _statusText.text = "Valid URL - Press ENTER to play";
                _statusText.color = Color.green;
            }
            else
            {
                _statusText.text = "Invalid YouTube URL";
                _statusText.color = Color.red;
            }
        }

        /// <summary>
        /// Invalid input keeps the overlay open and shows a red prompt. Valid input invokes the
        /// callback before Hide, so the callback runs while the overlay is still shown.
        /// </summary>
        private void TryPlayURL()
        {
            // A submit while the overlay fades out has already been sent.
            if (_isFadingOut) return;
            if (IsValidYouTubeURL(_currentInput))
            {
                Plugin.Log($"[YouTubeUI] Submitting URL: {_currentInput}", "info");
                _onUrlSubmitted?.Invoke(_currentInput);
                Hide();
            }
            else
            {
                _statusText.text = "Please enter a valid YouTube URL first";
                _statusText.color = Color.red;
            }
        }

        private bool IsValidYouTubeURL(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // The text must parse as an absolute URI; anything else is rejected before the host is
            // checked.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;

            var host = uri.Host.ToLowerInvariant();
            
            foreach (var domain in _validDomains)
            {
                if (host == domain)
                {
                    if (host.Contains("youtu.be"))
                    {
                        return uri.AbsolutePath.Length > 1;
                    }
                    else if (host.Contains("youtube.com"))
                    {
                        // Parses the query into name/value pairs; a key that is missing or empty
                        // gives null or empty and fails the check.
                        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                        if (!string.IsNullOrEmpty(query["v"]))
                            return true;
                        // Also allow playlist URLs
                        if (uri.AbsolutePath.Contains("/playlist") && !string.IsNullOrEmpty(query["list"]))
                            return true;
                        // A youtube.com host with neither a video id nor a playlist path and list
                        // id is rejected.
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Alpha rises linearly with elapsed time; at about 60 frames per second, 0.3 seconds takes
        /// roughly 18 frames. Afterwards alpha is pinned to 1 and the field takes focus so typing
        /// goes straight into it.
        /// </summary>
        private IEnumerator FadeIn()
        {
            float elapsed = 0f;
            while (elapsed < FadeInDuration)
            {
                elapsed += Time.deltaTime;
                _canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / FadeInDuration);
                yield return null;
            }
            _canvasGroup.alpha = 1f;

            _urlInputField.Select();
            _urlInputField.ActivateInputField();
        }

        /// <summary>
        /// The fading flag is cleared before SetVisible(false), so a Show call made on the next
        /// frame is accepted again.
        /// </summary>
        private IEnumerator FadeOut()
        {
            float elapsed = 0f;
            while (elapsed < FadeOutDuration)
            {
                elapsed += Time.deltaTime;
                _canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / FadeOutDuration);
                yield return null;
            }
            _canvasGroup.alpha = 0f;
            _isFadingOut = false;
            SetVisible(false);
        }

        /// <summary>
        /// Toggles only the panel object and the flag; the canvas stays active, and alpha is
        /// handled by the fades.
        /// </summary>
        private void SetVisible(bool visible)
        {
            _isVisible = visible;
            _uiPanel.SetActive(visible);
        }

        /// <summary>
        /// This runs every frame while _isVisible is true, including during the fade-out, because
        /// the flag only drops when FadeOut ends.
        /// </summary>
        private void Update()
        {
            // Ensure the input field maintains focus when visible
            if (_isVisible && _urlInputField != null && !_urlInputField.isFocused)
            {
                _urlInputField.Select();
                _urlInputField.ActivateInputField();
            }
        }

        /// <summary>
        /// The static reference is cleared only if it points here, so a duplicate destroyed in
        /// Awake leaves the kept instance registered.
        /// </summary>
        private void OnDestroy()
        {
            Plugin.Log("[YouTubeUI] YouTube UI instance being destroyed", "info");
            
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
