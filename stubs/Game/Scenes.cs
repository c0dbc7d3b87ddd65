// Stand-in for the game's scenes: what each scene holds when it loads. The host installs Build
// as the engine's scene builder.
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameScenes
{
    public static void Install()
    {
        SceneManager.SceneBuilder = Build;
        SceneManager.BuildIndex["Title"] = 0;
        SceneManager.BuildIndex["Airport"] = 1;
        for (int i = 0; i < 8; i++) SceneManager.BuildIndex["Level_" + i] = 2 + i;
    }

    public static void Build(Scene scene)
    {
        if (scene.name == "Title") BuildTitle();
        BuildMore(scene);
    }

    static partial void BuildMore(Scene scene);

    private static void BuildTitle()
    {
        var menu = new GameObject("MainMenu");
        var panel = new GameObject("DevMessage");
        panel.transform.SetParent(menu.transform);
        var ui = menu.AddComponent<DevMessageUI>();
        ui.parent = panel;
        ui.texts = new TextMeshProUGUI[2];
        for (int i = 0; i < ui.texts.Length; i++)
        {
            var text = new GameObject("DevMessageText" + (i + 1));
            text.transform.SetParent(panel.transform);
            ui.texts[i] = text.AddComponent<TextMeshProUGUI>();
        }
        // The game shows its update dialog on the title screen as a clone of its modal prefab.
        var modal = new GameObject("Modal(Clone)");
        var modalText = new GameObject("Text");
        modalText.transform.SetParent(modal.transform);
        modalText.AddComponent<TextMeshProUGUI>().text = "A new update is available!";
    }
}
