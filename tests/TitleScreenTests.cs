/*
 * Drives the game through a test host that starts it with one named plugin, runs console-style
 * commands such as scene, wait and quit, and then inspects the live scene and the captured log.
 * The custom message test starts twice over one game directory, so the config written by the first
 * start can be edited before the second start reads it. The title screen tests check that the
 * modal is removed once only and that hiding it produces a warning after ten tries.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class TitleScreenTests
{
    [Fact]
    public void CustomMessage_ShowsAConfiguredMessage_AndReadsTheEditedConfigAtTheNextStart()
    {
        var host = TestHost.Start(null, "002_CustomMessage");
        host.Run("scene Title", "wait 1");
        var ui = Object.FindObjectOfType<DevMessageUI>();
        Assert.True(ui.parent.activeSelf);
        string[] defaults = { "Example Message 1", "Example Message 2", "You lost the game" };
        // Each shown text only has to be one of the defaults, so order and repeats are not
        // checked.
        Assert.All(ui.texts, t => Assert.Contains(t.text, defaults));
        // Quitting ends the first start before its config file is rewritten.
        host.Execute("quit");

        string cfg = Path.Combine(host.GameDir, "BepInEx", "config", "DraveZa.CustomMessage.cfg");
        Assert.Contains("## A list of messages", File.ReadAllText(cfg));
        // Only the Messages line changes; its comma-separated value should yield the two messages
        // expected after the restart.
        File.WriteAllLines(cfg, File.ReadAllLines(cfg).Select(l => l.StartsWith("Messages =") ? "Messages = Hello climbers,Mind the gap" : l));

        // Reusing the same game directory makes this start read the edited file.
        TestHost.Start(host.GameDir, "002_CustomMessage").Run("scene Title", "wait 1");
        ui = Object.FindObjectOfType<DevMessageUI>();
        Assert.All(ui.texts, t => Assert.Contains(t.text, new[] { "Hello climbers", "Mind the gap" }));
    }

    [Fact]
    public void NoUpdateTitle_DestroysTheModalOnASingleTitleLoadOnly()
    {
        var host = TestHost.Start(null, "005_NoUpdateTitle");
        host.Run("scene Title", "wait 1");
        Assert.Null(GameObject.Find("Modal(Clone)"));
        Assert.True(host.Logged("Found 'Modal(Clone)' on attempt 1"));

        // A second, additive title load must leave the modal in place, because removal happens on
        // a single title load only.
        host.Run("scene Title additive", "wait 1");
        Assert.NotNull(GameObject.Find("Modal(Clone)"));

        // The log is cleared so the check below sees only lines from the Airport load.
        host.Log.Clear();
        host.Run("scene Airport", "wait 1");
        Assert.False(host.Logged("Starting coroutine"));
    }

    [Fact]
    public void NoUpdateTitle_WarnsAfterTenTriesWhenTheModalIsHidden()
    {
        // The static flag is reset because an earlier test in the same process may have set it,
        // and this start must begin as if the modal was never removed.
        NoUpdateTitle.NoUpdateScreenPlugin.MyPluginInfo.ScreenDestroyed = false;
        var host = TestHost.Start(null, "005_NoUpdateTitle");
        host.Execute("scene Title");
        // An inactive object is not returned by GameObject.Find, so every attempt fails.
        GameObject.Find("Modal(Clone)").SetActive(false);
        host.Execute("wait 0.4");
        Assert.False(host.Logged("Failed to find"));
        host.Execute("wait 0.2");
        // The warning must be absent at 0.4 s and present by 0.6 s, which bounds when the tenth
        // attempt fails.
        Assert.True(host.Logged("Failed to find and destroy 'Modal(Clone)' after 10 attempts"));
    }
}
