// Stand-in for the game's GUI in the Airport and level scenes, as the speaker part meets it: the
// GUIManager with its pause menu (closed at first), whose AudioLevels has four volume rows
// (AudioLevelSlider: name, percent, slider, bar, icon, crown and a KickButton each).
using Peak.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class GameScenes
{
    static partial void BuildSpeaker(Scene scene)
    {
        if (scene.name != "Airport" && !scene.name.StartsWith("Level_")) return;
        var gui = new GameObject("GUIManager");
        gui.AddComponent<Canvas>();
        var pauseMenu = new GameObject("PauseMenu");
        pauseMenu.transform.SetParent(gui.transform, false);
        pauseMenu.SetActive(false);
        gui.AddComponent<GUIManager>().pauseMenu = pauseMenu;

        var levelsObject = new GameObject("AudioLevels");
        levelsObject.transform.SetParent(pauseMenu.transform, false);
        var levels = levelsObject.AddComponent<AudioLevels>();
        for (int i = 0; i < 4; i++)
        {
            var rowObject = new GameObject("AudioLevelSlider" + i);
            rowObject.transform.SetParent(levelsObject.transform, false);
            rowObject.SetActive(false);
            var row = rowObject.AddComponent<AudioLevelSlider>();
            row.playerName = Child<TextMeshProUGUI>(rowObject, "Name");
            row.percent = Child<TextMeshProUGUI>(rowObject, "Percent");
            row.slider = Child<Slider>(rowObject, "Slider");
            row.bar = Child<Image>(rowObject, "Bar");
            row.icon = Child<Image>(rowObject, "Icon");
            row.crown = Child<Image>(rowObject, "Crown").gameObject;
            row.crown.SetActive(false);
            Child<KickButton>(rowObject, "KickButton").slider = row;
            for (int s = 0; s < row.audioSprites.Length; s++)
                row.audioSprites[s] = Sprite.Create(new Texture2D(8, 8) { name = "audio" + s }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            row.mutedAudioSprite = Sprite.Create(new Texture2D(8, 8) { name = "muted" }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            levels.sliders.Add(row);
        }
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }
}
