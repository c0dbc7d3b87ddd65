/*
 * Shows a small round indicator in the bottom-right corner of a Canvas found in the scene,
 * reporting how many clients are ready for synchronised playback. One persistent instance is
 * reached through Instance, which creates it on demand, and Awake removes any duplicates. Callers
 * report progress through UpdateSyncState. It builds the UI on first use, hides it for counts of
 * one or fewer, and otherwise sets a radial fill and an icon to one of three states. The synced
 * state starts a coroutine that fades the panel out after two seconds, and any later update
 * cancels that fade.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace sPEAKer.Scripts
{
    public class PlaybackSyncIndicator : MonoBehaviour
    {
        private static PlaybackSyncIndicator _instance;
        public static PlaybackSyncIndicator Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("PlaybackSyncIndicator");
                    // AddComponent runs Awake at once, which already stores the new component as
                    // the instance, so this assignment stores the same object.
                    _instance = go.AddComponent<PlaybackSyncIndicator>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private GameObject indicatorPanel;
        private Image fillImage;
        private TextMeshProUGUI iconText;
        private CanvasGroup canvasGroup;
        private Coroutine fadeOutCoroutine;
        private Sprite circleSprite;
        
        private int totalClients = 0;
        private int readyClients = 0;
        private bool isSynced = false;

        private void Awake()
        {
            // Any second copy destroys its whole GameObject, so only the first registered instance
            // survives.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void CreateUI()
        {
            // When no Canvas exists this only logs, leaving indicatorPanel null so the next
            // UpdateSyncState tries again.
            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas == null)
            {
                Plugin.Log("[PlaybackSyncIndicator] No canvas found", "warning");
                return;
            }

            indicatorPanel = new GameObject("SyncIndicatorPanel");
            indicatorPanel.transform.SetParent(canvas.transform, false);

            RectTransform panelRect = indicatorPanel.AddComponent<RectTransform>();
            // Anchored and pivoted at the bottom-right corner, then inset 20 px left and up,
            // giving a 60x60 square.
            panelRect.anchorMin = new Vector2(1, 0);
            panelRect.anchorMax = new Vector2(1, 0);
            panelRect.pivot = new Vector2(1, 0);
            panelRect.anchoredPosition = new Vector2(-20, 20);
            panelRect.sizeDelta = new Vector2(60, 60);

            // Add CanvasGroup for fade animations
            canvasGroup = indicatorPanel.AddComponent<CanvasGroup>();
            // Starts transparent; each state in UpdateSyncState sets its own alpha.
            canvasGroup.alpha = 0f;

            GameObject bgObj = new GameObject("Background");
            bgObj.transform.SetParent(indicatorPanel.transform, false);
            Image bgImage = bgObj.AddComponent<Image>();
            bgImage.sprite = GetOrCreateCircleSprite();
            bgImage.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
            RectTransform bgRect = bgObj.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // Full anchors with a zero sizeDelta make each child fill the panel exactly.
            bgRect.sizeDelta = Vector2.zero;

            GameObject fillObj = new GameObject("Fill");
            fillObj.transform.SetParent(indicatorPanel.transform, false);
            fillImage = fillObj.AddComponent<Image>();
            fillImage.sprite = GetOrCreateCircleSprite();
            fillImage.color = new Color(1f, 1f, 1f, 0.3f);
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Radial360;
            fillImage.fillOrigin = (int)Image.Origin360.Top;
            fillImage.fillAmount = 0f;
            RectTransform fillRect = fillObj.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.sizeDelta = Vector2.zero;

            GameObject textObj = new GameObject("Icon");
            textObj.transform.SetParent(indicatorPanel.transform, false);
            iconText = textObj.AddComponent<TextMeshProUGUI>();
            iconText.text = "⏱";
            iconText.fontSize = 32;
            iconText.alignment = TextAlignmentOptions.Center;
            iconText.color = Color.white;
            RectTransform textRect = textObj.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.sizeDelta = Vector2.zero;

            indicatorPanel.SetActive(false); // Hidden by default
        }

        public void UpdateSyncState(int ready, int total, bool synced)
        {
            // Unity's null test is also true for a destroyed panel, so if the canvas has gone away
            // the next call rebuilds the UI.
            if (indicatorPanel == null) CreateUI();

            totalClients = total;
            readyClients = ready;
            isSynced = synced;

            // Always hide when not in multiplayer
            if (total <= 1)
            {
                // Counts of zero or one, and negative counts too, hide the indicator without
                // looking at readiness.
                Hide();
                return;
            }

            // Without a canvas no UI was built, so there is nothing to update yet.
            if (indicatorPanel == null) return;

            // Show indicator in multiplayer
            Show();

            // Example: 1 of 4 ready gives a fill of 0.25.
            float fillAmount = total > 0 ? (float)ready / total : 0f;
            fillImage.fillAmount = fillAmount;

            // Stop any fade-out coroutine when state changes
            if (fadeOutCoroutine != null)
            {
                // Stopping here keeps a pending fade from hiding a state that was shown after it.
                StopCoroutine(fadeOutCoroutine);
                fadeOutCoroutine = null;
            }

            // The partial-progress branch shrinks and dims the icon; the others show it as built.
            iconText.fontSize = 32;
            iconText.color = Color.white;
            if (synced)
            {
                // synced is checked before the counts, so a synced report shows green even when
                // ready is below total.
                fillImage.color = new Color(0.2f, 0.8f, 0.2f, 1f);
                iconText.text = "✓";
                canvasGroup.alpha = 1f;
                
                // Start fade-out coroutine for synced state
                fadeOutCoroutine = StartCoroutine(FadeOutAfterDelay(2f));
            }
            else if (ready == total)
            {
                fillImage.color = new Color(1f, 0.8f, 0.2f, 1f);
                iconText.text = "⏳";
                canvasGroup.alpha = 1f; // Keep fully visible while waiting
            }
            else
            {
                fillImage.color = new Color(1f, 1f, 1f, 0.3f);
                // Example: 1 of 4 ready shows "1/4" at alpha 0.3 + 0.25*0.7 = 0.475.
                iconText.text = $"{ready}/{total}";
                iconText.fontSize = 20;
                iconText.color = new Color(1f, 1f, 1f, 0.7f);
                // Semi-transparent at low progress, more visible as more clients ready
                canvasGroup.alpha = 0.3f + (fillAmount * 0.7f);
            }

            Plugin.Log($"[PlaybackSyncIndicator] Updated: {ready}/{total} ready, synced={synced}", "info");
        }

        private System.Collections.IEnumerator FadeOutAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            
            // Fade out over 0.5 seconds
            float duration = 0.5f;
            float elapsed = 0f;
            // Fades from whatever alpha is current when the wait ends, reaching 0 after half a
            // second of frame time.
            float startAlpha = canvasGroup.alpha;
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsed / duration);
                yield return null;
            }
            
            // Hide deactivates only the panel and not this component, so the coroutine still
            // finishes.
            Hide();
            // Clearing the handle lets the next UpdateSyncState skip StopCoroutine.
            fadeOutCoroutine = null;
        }

        public void Show()
        {
            if (indicatorPanel != null)
            {
                indicatorPanel.SetActive(true);
            }
        }

        public void Hide()
        {
            if (indicatorPanel != null)
            {
                indicatorPanel.SetActive(false);
            }
        }

        /// <summary>
        /// The first call builds a 100x100 texture with a white disc of radius 50 on a clear
        /// background; every rebuild of the UI shares its sprite.
        /// </summary>
        private Sprite GetOrCreateCircleSprite()
        {
            if (circleSprite != null) return circleSprite;
            Texture2D texture = new Texture2D(100, 100);
            Vector2 center = new Vector2(50, 50);
            float radius = 50f;

            for (int y = 0; y < 100; y++)
            {
                for (int x = 0; x < 100; x++)
                {
                    // Integer pixel coordinates are measured against (50, 50), so a pixel exactly
                    // 50 away, such as x = 0 on row 50, stays white.
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    texture.SetPixel(x, y, distance <= radius ? Color.white : Color.clear);
                }
            }
            texture.Apply();

            // The sprite covers the whole texture with a centred pivot, and it is cached so later
            // calls return it.
            return circleSprite = Sprite.Create(texture, new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f));
        }
    }
}
