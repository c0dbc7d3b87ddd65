/*
 * Builds an in-game song-queue window entirely from code and runs it as a single instance
 * reachable through Instance. Awake loads a font and builds a canvas with queue, help and settings
 * panels. Opening the window asks the host for the queue state. Each queue sync from AudioMaster
 * then rebuilds the song rows from AudioMaster.SongQueue and, once per opening, scrolls to the
 * playing song. Shuffle, hold-to-reset and drag reordering are applied directly on the Photon
 * master client and otherwise sent to the host through Netcode. Row colors mark selected, playing
 * and normal states, and every text created here is tracked so that a font found later can still
 * be applied.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace sPEAKer.Scripts;

public class QueueUI : MenuWindow
{
    [Header("State & Data")]
    private List<GameObject> _uiItems = new List<GameObject>();
    /// <summary>
    /// Every text created by CreateText or CreateSongItemUI is added here, so AttemptFontReload can
    /// swap the font on all of them. Entries whose objects were destroyed are pruned in
    /// PopulateQueue.
    /// </summary>
    private List<TextMeshProUGUI> _managedTextElements = new List<TextMeshProUGUI>();
    /// <summary>
    /// Set by OnOpen and cleared by the first OnQueueSynced after it, so the list jumps to the
    /// playing song once per opening, not on every sync.
    /// </summary>
    private bool _shouldScrollOnNextPopulation = false;

    /// <summary>
    /// Row backgrounds follow a precedence: selected beats playing, and playing beats normal. The
    /// selected color also tints the reset button's hold-progress fill.
    /// </summary>
    private readonly Color _normalItemColor = new Color(0.1f, 0.1f, 0.1f, 0.8f);
    private readonly Color _playingItemColor = new Color(0.2f, 0.6f, 0.2f, 0.9f);
    private readonly Color _selectedItemColor = new Color(0.35f, 0.35f, 0.5f, 0.9f);

    /// <summary>
    /// Written by SwitchScreen; the panels' active flags, not this field, decide what is shown.
    /// </summary>
    private QueueUIScreen _currentScreen = QueueUIScreen.Queue;

    [Header("UI Components")]
    public GameObject uiCanvas;

    /// <summary>
    /// The Content object inside the queue screen's scroll view. Song rows are parented here, and
    /// its child order is read back as the queue order after a drag.
    /// </summary>
    private RectTransform contentPanel;
    private Button shuffleButton;
    private Button closeButton;

    private Button resetButton;

    /// <summary>
    /// Hidden while the queue screen is shown and visible on any other screen, so it always leads
    /// back to the queue.
    /// </summary>
    private Button _backButton;
    private ScrollRect _scrollRect;
    private Image _resetProgressImage;
    private GameObject _resetProgressGO;

    [Header("Screen Panels")]
    private RectTransform _queuePanel;

    private RectTransform _helpPanel;
    private RectTransform _settingsPanel;

    /// <summary>
    /// At most one row is selected at a time. PopulateQueue restores the selection by song hash,
    /// because rebuilding destroys the old row objects.
    /// </summary>
    private SongQueueItem _currentlySelectedItem;
    /// <summary>
    /// Non-null only while a reset hold is in progress; the press-up handler uses it to tell
    /// whether there is anything to cancel.
    /// </summary>
    private Coroutine _resetPressCoroutine;

    [Header("Assets & Configuration")]
    private TMP_FontAsset _queueFont;

    private Texture2D _gradientTexture;
    private Sprite _gradientSprite;
    /// <summary>
    /// Caches one sprite per album-art texture, so rebuilding the queue does not create a new
    /// sprite for the same texture on every row and every rebuild.
    /// </summary>
    private readonly Dictionary<Texture2D, Sprite> _artSprites = new Dictionary<Texture2D, Sprite>();
    /// <summary>
    /// A 1x1 white sprite used as the base graphic for buttons and the reset fill, so their Image
    /// color alone sets what is drawn.
    /// </summary>
    private Sprite _whitePixelSprite;

    public static QueueUI Instance { get; private set; }
    public override bool openOnStart => false;
    public override bool selectOnOpen => true;
    public override bool closeOnPause => false;
    public override bool closeOnUICancel => false;
    public override bool blocksPlayerInput => true;
    public override bool showCursorWhileOpen => true;
    public override bool autoHideOnClose => true;
    /// <summary>
    /// The Close button on the queue screen gets focus when the window opens.
    /// </summary>
    public override Selectable objectToSelectOnOpen => closeButton;


    void Awake()
    {
        // Keeps the first instance. A later copy destroys its whole GameObject before building any
        // UI, so Instance always points to the first window.
        if (Instance == null)
        {
            Instance = this;
            // The font must be loaded before CreateUI, because CreateText only assigns a font that
            // already exists when each text is made.
            LoadFont();
            CreateUI();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void OnEnable()
    {
        // Subscribe to the song changed event to refresh the UI
        AudioMaster.OnSongChanged += HandleSongChanged;
        // Subscribe to the queue synced event to populate when ready
        AudioMaster.OnQueueSynced += OnQueueSynced;
    }

    void OnDisable()
    {
        // Unsubscribe to prevent memory leaks
        AudioMaster.OnSongChanged -= HandleSongChanged;
        AudioMaster.OnQueueSynced -= OnQueueSynced;
    }

    // Searches for an existing Daruma TMP_FontAsset first, then falls back to creating one from a Font.
    private void LoadFont()
    {
        // 1. First, search for an already loaded TMP_FontAsset.
        var allFontAssets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        // Takes the first loaded font asset whose name contains "Daruma". If nothing matches in
        // either loop, _queueFont keeps its previous value, which is null on the first call.
        foreach (var fontAsset in allFontAssets)
        {
            if (fontAsset.name.Contains("DarumaDropOne") || fontAsset.name.Contains("Daruma"))
            {
                _queueFont = fontAsset;
                Plugin.Log($"[UI] Found existing TMP_FontAsset: {fontAsset.name}");
                return; // Found it, we're done.
            }
        }

        // 2. If no TMP_FontAsset was found, search for a base Unity Font and generate an asset from it.
        var allFonts = Resources.FindObjectsOfTypeAll<Font>();
        foreach (var font in allFonts)
        {
            if (font.name.Contains("DarumaDropOne") || font.name.Contains("Daruma"))
            {
                _queueFont = TMP_FontAsset.CreateFontAsset(font);
                Plugin.Log($"[UI] Created TMP_FontAsset from Font: {font.name}");
                return; // Found it and created it, we're done.
            }
        }

        Plugin.Log("[UI] Daruma font not found", "warning");
    }

    /// <summary>
    /// Called from OnOpen whenever the font is still missing, because the font may not have been
    /// loaded yet when Awake ran. Texts already destroyed compare equal to null under Unity's
    /// rules, so they are skipped.
    /// </summary>
    public void AttemptFontReload()
    {
        Plugin.Log($"[QueueUI] Attempting font reload...");
        LoadFont();
        if (_queueFont != null)
        {
            foreach (TextMeshProUGUI text in _managedTextElements)
            {
                if (text != null)
                {
                    text.font = _queueFont;
                }
            }

            Plugin.Log($"[QueueUI] Successfully applied font to UI elements on reload.");
        }
    }

    private void CreateUI()
    {
        // The white pixel sprite is made before any button, because CreateButton and
        // SetupResetButton assign it.
        if (_whitePixelSprite == null)
        {
            Texture2D whiteTex = new Texture2D(1, 1);
            whiteTex.SetPixel(0, 0, Color.white);
            whiteTex.Apply();
            _whitePixelSprite = Sprite.Create(whiteTex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        }

        // The texture is only turned into a sprite lazily, the first time a row with album art is
        // built.
        _gradientTexture = CreateGradientTexture();

        uiCanvas = new GameObject("QueueCanvas");
        uiCanvas.transform.SetParent(transform);
        var canvas = uiCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The sorting order of 2000 draws this overlay canvas above overlay canvases with lower
        // orders.
        canvas.sortingOrder = 2000;
        uiCanvas.AddComponent<CanvasScaler>();
        uiCanvas.AddComponent<GraphicRaycaster>();

        // A fixed 500x600 panel centred on the screen. Every screen stretches to fill it.
        var background = new GameObject("BackgroundPanel");
        background.transform.SetParent(uiCanvas.transform, false);
        var bgRect = background.AddComponent<RectTransform>();
        bgRect.anchorMin = new Vector2(0.5f, 0.5f);
        bgRect.anchorMax = new Vector2(0.5f, 0.5f);
        bgRect.pivot = new Vector2(0.5f, 0.5f);
        bgRect.sizeDelta = new Vector2(500, 600);
        var bgImage = background.AddComponent<Image>();
        bgImage.color = new Color(0.1f, 0.1f, 0.15f, 0.95f);

        // The screens are created before the navigation buttons, so the buttons become later
        // siblings and are drawn on top of the panels.
        CreateQueueScreen(background.transform);
        CreateHelpScreen(background.transform);
        CreateSettingsScreen(background.transform);
        CreateNavigationButtons(background.transform);
        StartClosed();
    }

    private void CreateQueueScreen(Transform parent)
    {
        // The "sPEAKer" title also names the panel, so it becomes "sPEAKerPanel".
        var (panel, content, footer) = CreateScreenBase(parent, "sPEAKer");
        _queuePanel = panel;
        contentPanel = content;
        // The ScrollRect sits on the ScrollArea, two levels above Content, so it is found by
        // searching upward.
        _scrollRect = contentPanel.GetComponentInParent<ScrollRect>();

        shuffleButton = CreateButton("ShuffleButton", footer, "Shuffle");
        // The Reset button gets no click listener. It only acts through the press-and-hold
        // triggers wired in SetupResetButton.
        resetButton = CreateButton("ResetButton", footer, "Reset");
        closeButton = CreateButton("CloseButton", footer, "Close");

        shuffleButton.onClick.AddListener(OnShuffleClicked);
        closeButton.onClick.AddListener(Close);

        SetupResetButton(resetButton);
    }

    private void CreateHelpScreen(Transform parent)
    {
        var (panel, content, footer) = CreateScreenBase(parent, "Help");
        _helpPanel = panel;
        _helpPanel.gameObject.SetActive(false);

        var helpText =
            "";
               
        // The getting-started section is added only when at most one clip is loaded. The text is
        // built once, during Awake, so the clip count and the key names are those at that moment
        // and are not refreshed later.
        if(AudioMaster.LoadedAudioClips.Count <= 1)
        {
            helpText += @"<size=24>Getting Started</size>

sPEAKer doesn't include music out of the box. You need to add your own!

You can download mixtapes from Thunderstore (in the ""Mixtapes"" category), or drop your own music files into the ""pritara-sPEAKer Music"" folder inside your /plugins directory.

There's in-depth tutorials on how to do so over at sPEAKer's Thunderstore page. Check it out! 

";
        }
        
        helpText += $@"<size=24>Keyboard Controls</size>

[{Plugin.DroneToggleKey}] → Activate Drone Mode
[{Plugin.RecallCommandKey} + {Plugin.DroneToggleKey}] → Activate Drone Recall
[{Plugin.DanceKey}] → Dance Emote 
[{Plugin.QueueUIKey}] → Bring up this UI

Use Ctrl, Shift and Alt combined with your Secondary (right click) for extended playback controls.

<size=24>Queue Usage</size>

→ Use ""Shuffle"" to scramble your queue into a new random order.
→ Use ""Reset"" to put your queue back to its original state.
→ Click any song to select it, then click again to play immediately.
→ You can drag songs up and down to reorder them.
→ The currently playing song is highlighted in green.";

        // Rich text is enabled so the <size=24> tags render as larger headings instead of literal
        // text.
        var textElement = CreateText("HelpText", content, helpText, 20, TextAlignmentOptions.TopLeft);
        textElement.enableWordWrapping = true;
        textElement.richText = true;

        var helpCloseButton = CreateButton("HelpCloseButton", footer, "Close");
        helpCloseButton.onClick.AddListener(Close);
    }

    private void CreateSettingsScreen(Transform parent)
    {
        var (panel, content, footer) = CreateScreenBase(parent, "Settings");
        _settingsPanel = panel;
        _settingsPanel.gameObject.SetActive(false);

        var settingsText = CreateText("SettingsText", content, "Hello Settings!", 24, TextAlignmentOptions.TopLeft);
        settingsText.enableWordWrapping = true;

        var settingsCloseButton = CreateButton("SettingsCloseButton", footer, "Close");
        settingsCloseButton.onClick.AddListener(Close);
    }

    public void RequestManualResync()
    {
        // Only a non-host client asks for a resync; the master client already holds the queue
        // state.
        if (!PhotonNetwork.IsMasterClient)
        {
            Plugin.Log($"[QueueUI] User requested manual resync from host.");
            Netcode.Instance.RequestResyncFromHost();
        }
        else
        {
            Plugin.Log($"[QueueUI] Manual resync ignored - user is the host.");
        }
    }

    private void CreateNavigationButtons(Transform parent)
    {
        // The help button is anchored to the panel's top-left corner with a centred pivot.
        // Offsetting by half its 40x40 size plus 10 gives an anchored position of (30, -30), which
        // leaves a 10-pixel margin from both edges.
        var helpButton = CreateButton("HelpButton", parent, "?", 28);
        var helpButtonRect = helpButton.GetComponent<RectTransform>();
        helpButtonRect.anchorMin = new Vector2(0, 1);
        helpButtonRect.anchorMax = new Vector2(0, 1);
        helpButtonRect.pivot = new Vector2(0.5f, 0.5f);
        helpButtonRect.sizeDelta = new Vector2(40, 40);
        helpButtonRect.anchoredPosition = new Vector2(10 + helpButtonRect.sizeDelta.x * 0.5f,
            -10 - helpButtonRect.sizeDelta.y * 0.5f);
        helpButton.onClick.AddListener(() => SwitchScreen(QueueUIScreen.Help));

        // This is the mirror of the help button at the top-right corner. Its 60x40 size gives an
        // anchored position of (-40, -30), again leaving a 10-pixel margin.
        var backButton = CreateButton("BackButton", parent, "→", 32);
        _backButton = backButton;
        var backButtonRect = backButton.GetComponent<RectTransform>();
        backButtonRect.anchorMin = new Vector2(1, 1);
        backButtonRect.anchorMax = new Vector2(1, 1);
        backButtonRect.pivot = new Vector2(0.5f, 0.5f);
        backButtonRect.sizeDelta = new Vector2(60, 40);
        backButtonRect.anchoredPosition = new Vector2(-10 - backButtonRect.sizeDelta.x * 0.5f,
            -10 - backButtonRect.sizeDelta.y * 0.5f);
        backButton.onClick.AddListener(() => SwitchScreen(QueueUIScreen.Queue));
        backButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds the shared layout of a screen: a 50-pixel header with the title, a scroll area that
    /// takes the remaining height (at least 100), and a 60-pixel footer that lays its buttons out
    /// horizontally. It returns the panel, the scroll content to fill, and the footer for buttons.
    /// </summary>
    private (RectTransform panel, RectTransform content, RectTransform footer) CreateScreenBase(Transform parent,
        string title)
    {
        var panelGO = new GameObject(title + "Panel");
        panelGO.transform.SetParent(parent, false);
        var panelRect = panelGO.AddComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.offsetMin = Vector2.zero;
        panelRect.offsetMax = Vector2.zero;

        var panelLayout = panelRect.gameObject.AddComponent<VerticalLayoutGroup>();
        panelLayout.childControlHeight = true;
        panelLayout.childControlWidth = true;
        panelLayout.childForceExpandHeight = false;
        panelLayout.childForceExpandWidth = true;
        panelLayout.spacing = 5;

        var header = new GameObject("Header");
        header.transform.SetParent(panelRect, false);
        var headerLayout = header.AddComponent<LayoutElement>();
        headerLayout.preferredHeight = 50;
        var titleText = CreateText(title + "Title", header.transform, title, 28, TextAlignmentOptions.Center);
        var titleRect = titleText.GetComponent<RectTransform>();
        titleRect.anchorMin = Vector2.zero;
        titleRect.anchorMax = Vector2.one;
        titleRect.offsetMin = Vector2.zero;
        titleRect.offsetMax = Vector2.zero;

        var scroll = new GameObject("ScrollArea");
        scroll.transform.SetParent(panelRect, false);
        var scrollLayout = scroll.AddComponent<LayoutElement>();
        scrollLayout.flexibleHeight = 1;
        scrollLayout.minHeight = 100;
        var scrollRect = scroll.AddComponent<ScrollRect>();
        scrollRect.scrollSensitivity = 30;

        var viewport = new GameObject("Viewport");
        viewport.transform.SetParent(scroll.transform, false);
        var viewportRect = viewport.AddComponent<RectTransform>();
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        viewportRect.offsetMin = Vector2.zero;
        viewportRect.offsetMax = Vector2.zero;
        var viewportImage = viewport.AddComponent<Image>();
        viewportImage.color = new Color(0, 0, 0, 0.2f);
        // The mask clips rows that scroll outside the viewport. With showMaskGraphic off, the
        // viewport's translucent color is only used as the mask shape and is not drawn.
        var viewportMask = viewport.AddComponent<Mask>();
        viewportMask.showMaskGraphic = false;

        var contentGo = new GameObject("Content");
        contentGo.transform.SetParent(viewport.transform, false);
        var contentRect = contentGo.AddComponent<RectTransform>();
        // Content is anchored across the top with a top pivot. The size fitter below then grows it
        // downward to the children's preferred height, and that growth is what gives the
        // ScrollRect something to scroll.
        contentRect.anchorMin = new Vector2(0, 1);
        contentRect.anchorMax = new Vector2(1, 1);
        contentRect.pivot = new Vector2(0.5f, 1);
        contentRect.sizeDelta = new Vector2(0, 0);
        var contentLayout = contentGo.AddComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(10, 10, 5, 5);
        contentLayout.spacing = 5;
        contentLayout.childControlHeight = true;
        contentLayout.childControlWidth = true;
        contentLayout.childForceExpandHeight = false;
        contentLayout.childForceExpandWidth = true;
        var contentFitter = contentGo.AddComponent<ContentSizeFitter>();
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scrollRect.viewport = viewportRect;
        scrollRect.content = contentRect;

        var footer = new GameObject("Footer");
        footer.transform.SetParent(panelRect, false);
        var footerRect = footer.AddComponent<RectTransform>();
        var footerLayout = footer.AddComponent<LayoutElement>();
        footerLayout.preferredHeight = 60;
        var footerHGroup = footer.AddComponent<HorizontalLayoutGroup>();
        footerHGroup.padding = new RectOffset(10, 10, 5, 5);
        footerHGroup.spacing = 10;
        footerHGroup.childControlHeight = true;
        footerHGroup.childControlWidth = true;
        footerHGroup.childForceExpandHeight = false;
        footerHGroup.childForceExpandWidth = true;

        return (panelRect, contentRect, footerRect);
    }

    private Button CreateButton(string name, Transform parent, string buttonText, int fontSize = 20)
    {
        GameObject buttonGO = new GameObject(name);
        buttonGO.transform.SetParent(parent, false);

        // A preferred height of 50 lets the footer's horizontal layout size the button; width
        // comes from the footer's force-expand setting.
        var layoutElement = buttonGO.AddComponent<LayoutElement>();
        layoutElement.preferredHeight = 50;

        Image image = buttonGO.AddComponent<Image>();
        image.sprite = _whitePixelSprite;
        image.color = new Color(0.3f, 0.3f, 0.3f);

        Button button = buttonGO.AddComponent<Button>();

        // The label is stretched to fill the whole button, so centred text stays centred at any
        // button size.
        var textElement = CreateText("Text", buttonGO.transform, buttonText, fontSize, TextAlignmentOptions.Center);

        var textRect = textElement.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        // The Image is the button's target graphic, so the Button's color transitions tint this
        // image.
        button.targetGraphic = image;

        return button;
    }

    private TextMeshProUGUI CreateText(string name, Transform parent, string text, int fontSize,
        TextAlignmentOptions alignment)
    {
        GameObject textGO = new GameObject(name);
        textGO.transform.SetParent(parent, false);
        var textElement = textGO.AddComponent<TextMeshProUGUI>();
        textElement.text = text;
        textElement.fontSize = fontSize;
        textElement.color = Color.white;
        textElement.alignment = alignment;
        // If no font is loaded yet, the text keeps TMP's default font until AttemptFontReload
        // replaces it.
        if (_queueFont != null)
        {
            textElement.font = _queueFont;
        }

        _managedTextElements.Add(textElement);

        return textElement;
    }

    /// <summary>
    /// Builds a horizontal fill bar inside the Reset button that shows how long the button has been
    /// held. Pointer-down starts the hold coroutine and pointer-up cancels it, so a tap alone does
    /// nothing.
    /// </summary>
    private void SetupResetButton(Button button)
    {
        _resetProgressGO = new GameObject("ResetProgress");
        _resetProgressGO.transform.SetParent(button.transform, false);
        // As the first child, the fill is drawn above the button's own image but below the label
        // that CreateButton already added.
        _resetProgressGO.transform.SetAsFirstSibling();

        var progressRect = _resetProgressGO.AddComponent<RectTransform>();
        progressRect.anchorMin = Vector2.zero;
        progressRect.anchorMax = Vector2.one;
        progressRect.offsetMin = Vector2.zero;
        progressRect.offsetMax = Vector2.zero;

        _resetProgressImage = _resetProgressGO.AddComponent<Image>();
        _resetProgressImage.sprite = _whitePixelSprite;
        _resetProgressImage.color = _selectedItemColor;
        _resetProgressImage.type = Image.Type.Filled;
        _resetProgressImage.fillMethod = Image.FillMethod.Horizontal;
        _resetProgressImage.fillAmount = 0f;
        // Turning off raycasting keeps the fill from intercepting the pointer events that the
        // EventTrigger on the button listens for.
        _resetProgressImage.raycastTarget = false;

        _resetProgressGO.SetActive(false);

        EventTrigger trigger = button.gameObject.AddComponent<EventTrigger>();

        var pointerDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        pointerDown.callback.AddListener((data) => { OnResetPressDown(); });
        trigger.triggers.Add(pointerDown);

        var pointerUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
        pointerUp.callback.AddListener((data) => { OnResetPressUp(); });
        trigger.triggers.Add(pointerUp);
    }

    /// <summary>
    /// Makes a 128x1 alpha-only ramp from fully transparent at the left pixel to fully opaque at
    /// the right one. For example, x = 64 gives alpha 64/127 ≈ 0.50. It is used as a mask shape, so
    /// only the alpha matters.
    /// </summary>
    private Texture2D CreateGradientTexture()
    {
        int width = 128;
        int height = 1;
        Texture2D texture = new Texture2D(width, height, TextureFormat.Alpha8, false);
        texture.filterMode = FilterMode.Bilinear;

        Color[] colors = new Color[width];
        for (int x = 0; x < width; x++)
        {
            float alpha = (float)x / (width - 1);
            colors[x] = new Color(1, 1, 1, alpha);
        }

        texture.SetPixels(colors);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// The milestone is unlocked only on the opening toggle, never on closing.
    /// </summary>
    public void ToggleQueue()
    {
        if (isOpen) Close();
        else
        {
            Open();
            if (Plugin.MilestonesEnabled)
                MilestoneTracker.Instance.UnlockWindowlicker();
        }
    }

    // Called by SongItemDragHandler after a drop to update order
    public void HandleQueueReorder()
    {
        if(Plugin.MilestonesEnabled)
            MilestoneTracker.Instance.UnlockBornSlippy();
        // Reads the new order straight from the row order under contentPanel after the drop.
        // Children without a SongQueueItem are skipped, so only song rows contribute hashes.
        List<string> songHashes = new List<string>();
        for (int i = 0; i < contentPanel.childCount; i++)
        {
            var songItem = contentPanel.GetChild(i).GetComponent<SongQueueItem>();
            if (songItem != null)
            {
                songHashes.Add(songItem.SongHash);
            }
        }

        if (PhotonNetwork.IsMasterClient)
        {
            AudioMaster.Instance.Master_UpdateQueue(songHashes, true);
        }
        else
        {
            // PopulateQueue reads AudioMaster.SongQueue, not the dragged row order, so the rows
            // show whatever local queue exists until the host's reply arrives.
            Netcode.Instance.SendRequestUpdateQueue(songHashes.ToArray());
            // Immediately repopulate the UI to give feedback; the host remains the source of truth.
            PopulateQueue();
        }
    }

    /// <summary>
    /// Expects a non-null item. The previously selected row, if it is a different one, gets its
    /// color back from the current playback state: it turns green only if its hash is the current
    /// song's and playback is Playing. Choosing the already-selected row just re-applies the
    /// selected state.
    /// </summary>
    public void SetSelectedItem(SongQueueItem itemToSelect)
    {
        if (_currentlySelectedItem != null && _currentlySelectedItem != itemToSelect)
        {
            _currentlySelectedItem.SetSelected(false);
            // CurrentSongIndex is mapped to a hash with "" as the fallback, so an unknown index
            // matches no row.
            string currentSongHash =
                AudioMaster.IndexToSongHash.GetValueOrDefault(AudioMaster.CurrentSongIndex, "");
            bool wasPlaying = _currentlySelectedItem.SongHash == currentSongHash &&
                              AudioMaster.CurrentPlaybackState == PlaybackState.Playing;
            _currentlySelectedItem.GetComponent<Image>().color = wasPlaying ? _playingItemColor : _normalItemColor;
        }

        itemToSelect.SetSelected(true);
        itemToSelect.GetComponent<Image>().color = _selectedItemColor;
        _currentlySelectedItem = itemToSelect;
    }

    public void ClearSelection()
    {
        // The row is restored to the normal color without checking whether it is the playing song.
        if (_currentlySelectedItem != null)
        {
            _currentlySelectedItem.SetSelected(false);
            _currentlySelectedItem.GetComponent<Image>().color = _normalItemColor;
            _currentlySelectedItem = null;
        }
    }

    public override void OnOpen()
    {
        Plugin.Log($"[QueueUI] OnOpen called. Requesting queue state from host.");
        if (_queueFont == null)
        {
            AttemptFontReload();
        }

        // The scroll happens later, in OnQueueSynced, after the host's state has arrived and the
        // rows have been rebuilt.
        _shouldScrollOnNextPopulation = true;
        Netcode.Instance.SendRequestQueueState();
    }

    public override void OnClose()
    {
        Plugin.Log($"[QueueUI] OnClose called.");
        // Visibility is handled by the MenuWindow base class via autoHideOnClose
    }

    private void OnShuffleClicked()
    {
        if (Plugin.MilestonesEnabled)
            MilestoneTracker.Instance.UnlockGetLucky();
        // The host changes the queue itself and rebuilds the rows right away.
        if (PhotonNetwork.IsMasterClient)
        {
            AudioMaster.Instance.Master_ShuffleQueue(true);
            PopulateQueue(); // Repopulate UI for host
        }
        else
        {
            Netcode.Instance.SendRequestShuffleQueue();
            // Do not repopulate here; the host sends an event after it processes this request.
        }
    }

    private void OnResetPressDown()
    {
        // Any earlier hold still running is stopped first, so at most one hold timer exists at a
        // time.
        if (_resetPressCoroutine != null)
            StopCoroutine(_resetPressCoroutine);
        _resetPressCoroutine = StartCoroutine(HandleResetButtonPress());
    }

    private void OnResetPressUp()
    {
        // If the hold already finished, the coroutine has cleared this field, and releasing the
        // button then does nothing.
        if (_resetPressCoroutine != null)
        {
            StopCoroutine(_resetPressCoroutine);
            _resetPressCoroutine = null;
            _resetProgressGO.SetActive(false);
        }
    }

    /// <summary>
    /// Runs only after a completed 1.5-second hold. It sends the values of
    /// AudioMaster.IndexToSongHash, in the order that dictionary enumerates them, as the new queue
    /// order.
    /// </summary>
    private void OnResetClicked()
    {
        if (Plugin.MilestonesEnabled)
            MilestoneTracker.Instance.UnlockNoSurprises();

        if (PhotonNetwork.IsMasterClient)
        {
            // For the host, reset to the original, un-shuffled loaded order.
            List<string> originalOrder = AudioMaster.IndexToSongHash.Values.ToList();
            AudioMaster.Instance.Master_UpdateQueue(originalOrder, true);
            PopulateQueue();
        }
        else
        {
            // For clients, send the host the "original" order from their local index map.
            string[] originalOrder = AudioMaster.IndexToSongHash.Values.ToArray();
            Netcode.Instance.SendRequestUpdateQueue(originalOrder);
            // Do not repopulate here; wait for the host's confirmation.
        }
    }

    /// <summary>
    /// Subscribed in OnEnable. This is how the rows are refreshed after any sync, including the
    /// host's replies to client requests.
    /// </summary>
    private void OnQueueSynced()
    {
        PopulateQueue();

        if (_shouldScrollOnNextPopulation)
        {
            _shouldScrollOnNextPopulation = false;
            string currentlyPlayingHash =
                AudioMaster.IndexToSongHash.GetValueOrDefault(AudioMaster.CurrentSongIndex, "");
            if (!string.IsNullOrEmpty(currentlyPlayingHash))
            {
                // The target row is found by hash alone, regardless of the playback state, and the
                // scroll runs in a coroutine because the new rows have no layout positions yet.
                var playingItemGO = _uiItems.FirstOrDefault(go =>
                    go.GetComponent<SongQueueItem>()?.SongHash == currentlyPlayingHash);
                if (playingItemGO != null)
                {
                    StartCoroutine(ScrollToItem(playingItemGO.transform as RectTransform));
                }
            }
        }
    }

    /// <summary>
    /// Recolors the existing rows without rebuilding them. Because it only runs while the window is
    /// open, a closed window picks up the change on its next sync.
    /// </summary>
    private void HandleSongChanged(string newSongHash)
    {
        Plugin.Log($"[QueueUI] HandleSongChanged received event for new song hash: '{newSongHash}'. UI is open: {isOpen}");

        // Only refresh if the queue is actually visible
        if (!isOpen)
            return;

        // Update the colors of the items in the UI
        foreach (var itemGO in _uiItems)
        {
            var songItem = itemGO.GetComponent<SongQueueItem>();
            if (songItem == null) continue;

            // The playing state here comes from the event's hash match alone; CurrentPlaybackState
            // is not checked.
            bool isPlaying = songItem.SongHash == newSongHash;
            bool isSelected = songItem == _currentlySelectedItem;

            if (isSelected)
                songItem.GetComponent<Image>().color = _selectedItemColor;
            else if (isPlaying)
                songItem.GetComponent<Image>().color = _playingItemColor;
            else
                songItem.GetComponent<Image>().color = _normalItemColor;
        }
    }

    /// <summary>
    /// Exactly one panel is active after each call, since each flag compares against a different
    /// enum value.
    /// </summary>
    private void SwitchScreen(QueueUIScreen screen)
    {
        _queuePanel.gameObject.SetActive(screen == QueueUIScreen.Queue);
        _helpPanel.gameObject.SetActive(screen == QueueUIScreen.Help);
        _settingsPanel.gameObject.SetActive(screen == QueueUIScreen.Settings);
        _backButton.gameObject.SetActive(screen != QueueUIScreen.Queue);
        _currentScreen = screen;
    }

    /// <summary>
    /// Fills the bar in proportion to the time held, for example 0.75 s held gives 0.75 / 1.5 =
    /// 0.5. The reset fires only if the loop reaches 1.5 s before pointer-up stops the coroutine.
    /// </summary>
    private IEnumerator HandleResetButtonPress()
    {
        _resetProgressGO.SetActive(true);
        _resetProgressImage.fillAmount = 0f;
        float pressTime = 0f;

        while (pressTime < 1.5f)
        {
            pressTime += Time.deltaTime;
            _resetProgressImage.fillAmount = pressTime / 1.5f;
            yield return null;
        }

        _resetProgressGO.SetActive(false);
        OnResetClicked();
        // Clearing the handle marks the hold as finished, so a later pointer-up has nothing to
        // cancel.
        _resetPressCoroutine = null;
    }

    private void PopulateQueue()
    {
        Plugin.Log($"[QueueUI] PopulateQueue started.");
        // The selection is remembered by hash, because the row objects are about to be destroyed
        // and replaced.
        string selectedSongHash = _currentlySelectedItem?.SongHash;
        _currentlySelectedItem = null;

        // Destroy is deferred until the end of the frame, so the text components of these rows do
        // not yet compare equal to null. The pruning below therefore removes texts from the
        // rebuild before this one.
        foreach (var item in _uiItems) Destroy(item);
        _uiItems.Clear();
        // The texts of items destroyed by the last rebuild are gone now; they leave the font list.
        _managedTextElements.RemoveAll(text => text == null);

        // With a null or empty queue the window is left with no rows, and the selection stays
        // cleared.
        if (AudioMaster.SongQueue == null || AudioMaster.SongQueue.Count == 0)
        {
            Plugin.Log($"[QueueUI] SongQueue is empty. Nothing to display.", "warning");
            return;
        }

        Plugin.Log($"[QueueUI] Populating with {AudioMaster.SongQueue.Count} song(s).");
        string currentSongHash = AudioMaster.IndexToSongHash.GetValueOrDefault(AudioMaster.CurrentSongIndex, "");
        // The number counts only rows that are actually shown. For example, with queue [a, b, c]
        // where b has no index or a null clip, the rows read "1. a" and "2. c".
        int displayNumber = 1;

        // Iterates the synced order list (SongQueue) as the single source of truth for the UI.
        foreach (string songHash in AudioMaster.SongQueue)
        {
            // Hashes that have no local clip index are skipped, so a queue entry with no clip on
            // this machine produces no row.
            if (AudioMaster.SongHashToIndex.TryGetValue(songHash, out int originalIndex))
            {
                var clip = AudioMaster.LoadedAudioClips[originalIndex];
                if (clip == null) continue;

                bool isCurrentlyPlaying = songHash == currentSongHash &&
                                          AudioMaster.CurrentPlaybackState == PlaybackState.Playing;
                string displayText = $"{displayNumber}. {clip.name}";

                GameObject itemGO = CreateSongItemUI(songHash, displayText, isCurrentlyPlaying);
                itemGO.transform.SetParent(contentPanel, false);
                _uiItems.Add(itemGO);

                displayNumber++;
            }
        }

        // The previous selection comes back only if a row with the same hash exists in the new
        // list; otherwise nothing is selected.
        if (selectedSongHash != null)
        {
            var itemToReselect =
                _uiItems.Select(go => go.GetComponent<SongQueueItem>()).FirstOrDefault(item =>
                    item != null && item.SongHash == selectedSongHash);
            if (itemToReselect != null)
            {
                SetSelectedItem(itemToReselect);
            }
        }
    }

    /// <summary>
    /// Scrolls so the item sits about 100 pixels below the top of the viewport. For example, with
    /// content height 1000, viewport 400 and item y = -550: the scrollable height is 600, the
    /// adjusted position is 450, 450/600 = 0.75, and the vertical position is 1 - 0.75 = 0.25.
    /// </summary>
    private IEnumerator ScrollToItem(RectTransform item)
    {
        // It waits for the end of the frame and forces a canvas update, so the layout groups have
        // placed the new rows before their positions are read.
        yield return new WaitForEndOfFrame();

        Canvas.ForceUpdateCanvases();

        float contentHeight = contentPanel.rect.height;
        float viewportHeight = _scrollRect.viewport.rect.height;

        // When all rows fit inside the viewport there is nothing to scroll, which also avoids
        // dividing by a zero or negative scrollable height.
        if (contentHeight > viewportHeight)
        {
            float itemPosition = Mathf.Abs(item.anchoredPosition.y);
            float scrollableHeight = contentHeight - viewportHeight;
            
            float adjustedPosition = Mathf.Max(0f, itemPosition - 100f);
            
            float normalizedPosition = adjustedPosition / scrollableHeight;

            _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(1f - normalizedPosition);
        }
    }

    private GameObject CreateSongItemUI(string songHash, string displayText, bool isCurrentlyPlaying)
    {
        // Remove track numbers like "01_", "02_" etc from display text
        displayText = Regex.Replace(displayText, @"\d{2}_", "");

        GameObject itemGO = new GameObject("SongQueueItem");

        // Add RectTransform first, then Image component to ensure proper raycast setup
        itemGO.AddComponent<RectTransform>();
        var image = itemGO.AddComponent<Image>();
        image.color = isCurrentlyPlaying ? _playingItemColor : _normalItemColor;

        var layout = itemGO.AddComponent<LayoutElement>();
        layout.minHeight = 40;

        // --- Song Title ---
        GameObject titleGO = new GameObject("SongTitle");
        titleGO.transform.SetParent(itemGO.transform, false);
        var titleRect = titleGO.AddComponent<RectTransform>();
        titleRect.anchorMin = Vector2.zero;
        titleRect.anchorMax = Vector2.one;
        // The title is inset 15 pixels on the left and 85 on the right, which leaves room for the
        // "play now" label and the art. Long titles end in an ellipsis.
        titleRect.offsetMin = new Vector2(15, 0);
        titleRect.offsetMax = new Vector2(-85, 0);
        var titleText = titleGO.AddComponent<TextMeshProUGUI>();
        titleText.text = displayText;
        titleText.fontSize = 20;
        titleText.color = Color.white;
        titleText.alignment = TextAlignmentOptions.Left;
        titleText.font = _queueFont;
        titleText.overflowMode = TextOverflowModes.Ellipsis;
        _managedTextElements.Add(titleText);

        // --- "Play Now" Text ---
        GameObject playNowGO = new GameObject("PlayNowText");
        playNowGO.transform.SetParent(itemGO.transform, false);
        var playNowRect = playNowGO.AddComponent<RectTransform>();
        playNowRect.anchorMin = new Vector2(0, 0.5f);
        playNowRect.anchorMax = new Vector2(1, 0.5f);
        playNowRect.pivot = new Vector2(1, 0.5f);
        playNowRect.anchoredPosition = new Vector2(-85, 0);
        playNowRect.sizeDelta = new Vector2(150, 30);
        var playNowText = playNowGO.AddComponent<TextMeshProUGUI>();
        playNowText.text = "› play now";
        playNowText.fontSize = 16;
        playNowText.color = new Color(0.8f, 0.8f, 0.8f);
        playNowText.alignment = TextAlignmentOptions.Right;
        playNowText.font = _queueFont;
        // The label starts hidden. It is handed to SongQueueItem through playNowText below, and
        // that component is what shows it.
        playNowGO.SetActive(false);
        _managedTextElements.Add(playNowText);

        // --- Album Art ---
        Texture2D albumArtTexture = AudioMaster.Instance.GetIconForSongHash(songHash);
        if (albumArtTexture != null)
        {
            // The art sits in a 100-pixel-wide strip along the row's right edge, at full row
            // height. It is masked by the gradient, so it fades from invisible on the left to
            // fully shown on the right.
            GameObject maskRectGO = new GameObject("ArtMaskRect");
            maskRectGO.transform.SetParent(itemGO.transform, false);

            var maskRectTransform = maskRectGO.AddComponent<RectTransform>();
            maskRectTransform.anchorMin = new Vector2(1, 0);
            maskRectTransform.anchorMax = new Vector2(1, 1);
            maskRectTransform.pivot = new Vector2(1f, 0.5f);
            maskRectTransform.sizeDelta = new Vector2(100, 0);
            maskRectTransform.anchoredPosition = Vector2.zero;

            var gradientMask = maskRectGO.AddComponent<Image>();
            // One sprite for every item's mask, and one for each art texture, however often the
            // queue is rebuilt.
            if (_gradientSprite == null) _gradientSprite = Sprite.Create(_gradientTexture, new Rect(0, 0, _gradientTexture.width, _gradientTexture.height), Vector2.one * 0.5f);
            gradientMask.sprite = _gradientSprite;
            gradientMask.type = Image.Type.Sliced;

            var mask = maskRectGO.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            GameObject artGO = new GameObject("MixtapeArt");
            artGO.transform.SetParent(maskRectGO.transform, false);

            var artRect = artGO.AddComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.sizeDelta = new Vector2(20, 20);
            artRect.anchoredPosition = Vector2.zero;

            var artImage = artGO.AddComponent<Image>();
            // A texture reused across songs or rebuilds gets the same cached sprite instead of a
            // new one.
            if (!_artSprites.TryGetValue(albumArtTexture, out Sprite artSprite))
                _artSprites[albumArtTexture] = artSprite = Sprite.Create(albumArtTexture,
                    new Rect(0, 0, albumArtTexture.width, albumArtTexture.height), Vector2.one * 0.5f);
            artImage.sprite = artSprite;
            artImage.preserveAspect = true;
            // The 0.7 alpha dims the art so it stays behind the row's text visually.
            artImage.color = new Color(1f, 1f, 1f, 0.7f);
        }

        var songItem = itemGO.AddComponent<SongQueueItem>();
        songItem.SongHash = songHash;
        songItem.playNowText = playNowGO;

        // The drag handler calls HandleQueueReorder after a drop.
        itemGO.AddComponent<SongItemDragHandler>();

        return itemGO;
    }

    private enum QueueUIScreen
    {
        Queue,
        Help,
        Settings
    }
}
