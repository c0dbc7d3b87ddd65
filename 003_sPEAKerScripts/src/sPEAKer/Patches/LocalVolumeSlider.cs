/*
 * A Harmony postfix runs after AudioLevels.UpdateSliders and takes the first inactive slider row
 * as a volume control for the speaker. That row gets no player, a hidden kick button and a custom
 * crown. The volume is stored under a fixed key in AudioLevels. On first use it is seeded from
 * AudioMaster's local multiplier, or from 0.5 if AudioMaster has no instance. Slider changes write
 * the value back to both stores. Static fields keep the row and the crown sprite across refreshes,
 * so the sprite is built only once.
 */
using HarmonyLib;
using sPEAKer.Scripts;
using Peak.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace sPEAKer.Patches;

[HarmonyPatch(typeof(AudioLevels), "UpdateSliders")]
public static class LocalVolumeSlider
{
    private static AudioLevelSlider? speakerSlider;
    private static KickButton? speakerKickButton;
    private static Sprite? customCrownSprite;

    private const string SPEAKER_ID = "sPEAKer Volume";

    public static void Postfix(AudioLevels __instance)
    {
        AudioLevelSlider? available = null;
        foreach (var slider in __instance.sliders)
        {
            // An inactive row counts as spare; if every row is active, nothing changes on this
            // refresh.
            if (!slider.gameObject.activeInHierarchy)
            {
                available = slider;
                break;
            }
        }

        if (available != null)
        {
            speakerSlider = available;
            speakerSlider.player = null;
            speakerSlider.gameObject.SetActive(true);

            speakerSlider.playerName.text = "sPEAKer";

            speakerKickButton = speakerSlider.GetComponentInChildren<KickButton>();
            if (speakerKickButton != null)
            {
                speakerKickButton.enabled = false;
                speakerKickButton.gameObject.SetActive(false);
            }

            SetupCustomCrown();

            if (!AudioLevels.PlayerAudioLevels.ContainsKey(SPEAKER_ID))
            {
                float defaultVolume = AudioMaster.Instance != null ? AudioMaster.LocalVolumeMultiplier : 0.5f;
                AudioLevels.SetPlayerLevel(SPEAKER_ID, defaultVolume);
            }

            float volume = AudioLevels.GetPlayerLevel(SPEAKER_ID);
            speakerSlider.slider.SetValueWithoutNotify(volume);
            speakerSlider.bar.color = speakerSlider.barGradient.Evaluate(volume);
            // The percent shown is the volume times 200, rounded, so 0.5 shows 100% and 1.0 shows
            // 200%.
            speakerSlider.percent.text = Mathf.RoundToInt(volume * 200f).ToString() + "%";

            // The row is set up again on each refresh, so clearing first leaves exactly one
            // handler on it.
            speakerSlider.slider.onValueChanged.RemoveAllListeners();
            speakerSlider.slider.onValueChanged.AddListener(OnSpeakerVolumeChanged);
        }
    }

    private static void SetupCustomCrown()
    {
        if (speakerSlider.crown != null)
        {
            speakerSlider.crown.SetActive(true);

            // The crown is loaded and made once; later refreshes reuse its sprite.
            Texture2D crownTexture = customCrownSprite != null ? customCrownSprite.texture : Plugin.Bundle.LoadAsset<Texture2D>("secondCrown");

            if (crownTexture == null)
            {
                Plugin.Log("[LocalVolumeSlider] Failed to load secondCrown texture from bundle", "error");
            }
            else
            {
                // The sprite is made from the 128x128 region at the texture origin, at 12.5 pixels
                // per unit.
                if (customCrownSprite == null) customCrownSprite = Sprite.Create(crownTexture,
                    new Rect(0, 0, 128, 128),
                    new Vector2(64, 64),
                    12.5f);

                if (speakerSlider?.crown == null) return;

                var crownImage = speakerSlider.crown.GetComponent<Image>();
                if (crownImage != null)
                {
                    crownImage.sprite = customCrownSprite;
                }

                Plugin.Log("[LocalVolumeSlider] Custom crown sprite applied", "info");
            }
        }
    }

    private static void OnSpeakerVolumeChanged(float newValue)
    {
        AudioLevels.SetPlayerLevel(SPEAKER_ID, newValue);

        if (speakerSlider != null)
        {
            // Zero shows the muted icon; otherwise floor(v*2.99) picks the icon, so 0.3 gives 0,
            // 0.5 gives 1 and 1.0 gives 2.
            speakerSlider.icon.sprite = newValue == 0f ?
                speakerSlider.mutedAudioSprite :
                speakerSlider.audioSprites[Mathf.FloorToInt(newValue * 2.99f)];
            speakerSlider.bar.color = speakerSlider.barGradient.Evaluate(newValue);
            speakerSlider.percent.text = Mathf.RoundToInt(newValue * 200f).ToString() + "%";
        }

        // The same value seeds the stored level whenever the speaker key is missing.
        AudioMaster.SetLocalVolumeMultiplier(newValue);

        // Clears UI selection so the slider does not stay focused after each change.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
    }
}
