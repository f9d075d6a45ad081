/*
 * Jobs 1 to 6 and 9: the mod load, the Harmony patches as the game runs them, and the source store.
 */
using Harmony;
using Klak.Spout;
using UnityEngine;
using Xunit;

public class PatchTests : GameTest
{
    /// <summary>
    /// Finds the named child under the block's transform through FindInChilds, so the tests can
    /// reach the screen, Libretro and CameraPos objects by name.
    /// </summary>
    Transform Child(TileEntityPoweredBlock te, string name) => te.blockTransform.FindInChilds(name);
    /// <summary>
    /// The player's "Camera" child, which the view tests check for pinning and restoring.
    /// </summary>
    Transform Camera => game.Player.transform.Find("Camera");
    /// <summary>
    /// The sender name that the Spout block's SpoutReceiver currently shows, read after a Frame to
    /// see which source was picked.
    /// </summary>
    string Source => game.Spout.blockTransform.GetComponent<SpoutReceiver>().sourceName;
    GUIWindowManager Windows => game.Player.windowManager;

    [Fact]
    public void InitModLogsPatchesAndCopiesKlakSpoutOnce()
    {
        // The load log must name the patch id, and exactly six methods must end up patched.
        Assert.Contains("INF  Loading Patch: Harmony.PlayableConsoles", LoadLog);
        Assert.Equal(6, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
        var copy = Path.Combine(Root, "7DaysToDie_Data/Plugins/KlakSpout.dll");
        // The copy target is overwritten with a marker, so a second InitMod that copied
        // KlakSpout.dll again would replace the text "kept".
        File.WriteAllText(copy, "kept");
        new HarmonyLib.Harmony("Harmony.PlayableConsoles").UnpatchAll("Harmony.PlayableConsoles"); // so loading again patches once
        new PlayableConsoles().InitMod(Mod.loaded[0]);
        Assert.Equal("kept", File.ReadAllText(copy));
    }

    [Fact]
    public void TickAimsReceiverAtScreenAndLibretroFollowsPower()
    {
        // The Libretro block is unpowered before the first frame, so that frame must switch its
        // Libretro child off while the Spout block's Libretro child stays on.
        game.Libretro.IsPowered = false;
        Frame();
        var receiver = game.Spout.blockTransform.GetComponent<SpoutReceiver>();
        Assert.Equal("_MainTex", receiver.targetMaterialProperty);
        // The receiver draws into the _MainTex of the EmulatorScreen_Spout renderer, and the plain
        // EmulatorScreen is switched off.
        Assert.Same(Child(game.Spout, "EmulatorScreen_Spout").GetComponent<Renderer>(), receiver.targetRenderer);
        Assert.Equal("SenderA", receiver.sourceName);
        Assert.False(On(Child(game.Spout, "EmulatorScreen")));
        Assert.True(On(Child(game.Spout, "Libretro")));
        Assert.False(On(Child(game.Libretro, "Libretro")));
        // Only the Spout block gets a SpoutReceiver.
        Assert.Null(game.Libretro.blockTransform.GetComponent<SpoutReceiver>());
    }

    [Fact]
    public void SavedSourceIsShownOnlyWhileItsSenderIsLive()
    {
        // Saves SenderB under the Spout block's position key; test 78 shows the stored line as
        // "{0, 60, 3}:SenderB" style.
        UnitySpoutReceiver.WriteSource("0, 60, 3", "SenderB");
        Frame();
        Assert.Equal("SenderB", Source);
        // Once SenderB is no longer live, the next frame falls back to SenderA.
        SpoutManager.senders.Remove("SenderB");
        Frame();
        Assert.Equal("SenderA", Source);
    }

    [Fact]
    public void IndexPastTheLiveSourcesRestartsAtZero()
    {
        Frame();
        var index = game.Spout.blockTransform.GetComponent<UnitySpoutReceiver>();
        // Index 2 points past the live senders, so the next frame resets it to 0, which selects
        // SenderA.
        index.index = 2;
        Frame();
        Assert.Equal(0, index.index);
        Assert.Equal("SenderA", Source);
    }

    [Fact]
    public void FlashlightOnSpoutBlockCyclesWrapsAndSavesSource()
    {
        Frame();
        game.Aim(game.Spout);
        // ToggleFlashlight over the Spout block steps from SenderA to SenderB at once.
        Press(game.Player.playerInput.ToggleFlashlight);
        Assert.Equal("SenderB", Source);
        // The permanent-actions binding steps again and wraps past the last sender back to
        // SenderA.
        Press(game.Player.playerInput.PermanentActions.ToggleFlashlight);
        Frame();
        Assert.Equal("SenderA", Source);
        SpoutManager.senders.Clear();
        // Even with no live senders, a press saves the shown source, leaving a single line keyed
        // by the block position in braces.
        Press(game.Player.playerInput.ToggleFlashlight);
        Assert.Equal(new[] { "{0, 60, 3}:SenderA" }, File.ReadAllLines(UnitySpoutReceiver.ConfigFile));
    }

    [Fact]
    public void BackspaceFlipsCameraLock()
    {
        // Each Backspace frame flips lockCamera, starting from false.
        Input.keysDown.Add(KeyCode.Backspace);
        Frame();
        Assert.True(PlayableConsoles.lockCamera);
        Input.keysDown.Add(KeyCode.Backspace);
        Frame();
        Assert.False(PlayableConsoles.lockCamera);
    }

    [Fact]
    public void ReloadOpensControlsBlockerOnlyOverSpoutBlock()
    {
        // Reload over the Libretro block opens nothing; only over the Spout block does it open
        // ControlsBlocker.
        game.Aim(game.Libretro);
        Press(game.Player.playerInput.Reload);
        Assert.False(Windows.IsWindowOpen("ControlsBlocker"));
        game.Aim(game.Spout);
        Press(game.Player.playerInput.Reload);
        Assert.True(Windows.IsWindowOpen("ControlsBlocker"));
    }

    [Fact]
    public void LockedFirstPersonViewPinsCameraAndClosingRestoresIt()
    {
        var icons = game.Player.PlayerUI.xui.OnScreenIconsWindow.ViewComponent.UiTransform;
        var prompt = game.Player.PlayerUI.xui.FindWindowGroupByName(XUiC_InteractionPrompt.ID).children[0].ViewComponent.UiTransform;
        // Locked camera, first-person view and an open ControlsBlocker together make a frame move
        // the camera to CameraPos and hide the first-person root, on-screen icons and interaction
        // prompt.
        PlayableConsoles.lockCamera = true;
        game.Aim(game.Libretro);
        Windows.Open("ControlsBlocker", true);
        Frame();
        Assert.Equal(Child(game.Libretro, "CameraPos").position, Camera.position);
        Assert.False(On(Camera.Find("UFPSRoot")) || On(icons) || On(prompt));
        // After closing, the next frame shows all three again.
        Windows.Close("ControlsBlocker");
        Frame();
        Assert.True(On(Camera.Find("UFPSRoot")) && On(icons) && On(prompt));
    }

    [Fact]
    public void ThirdPersonViewIsNotPinned()
    {
        PlayableConsoles.lockCamera = true;
        // In third person the icons still hide, but the camera stays at the origin and the
        // first-person root stays on.
        game.Player.bFirstPersonView = false;
        game.Aim(game.Spout);
        Windows.Open("ControlsBlocker", true);
        Frame();
        Assert.False(On(game.Player.PlayerUI.xui.OnScreenIconsWindow.ViewComponent.UiTransform));
        Assert.Equal(default, Camera.position);
        Assert.True(On(Camera.Find("UFPSRoot")));
    }

    [Fact]
    public void OnlyMenuAndInventoryOpenWhileControlsBlockerIsOpen()
    {
        // Map opens before the blocker and stays; while the blocker is open, Crafting is refused
        // but Menu and Inventory open. Order() sorts names, so opening order does not matter.
        XUiC_WindowSelector.OpenSelectorAndWindow(game.Player, "Map");
        Windows.Open("ControlsBlocker", true);
        XUiC_WindowSelector.OpenSelectorAndWindow(game.Player, "Crafting");
        XUiC_WindowSelector.OpenSelectorAndWindow(game.Player, "Menu");
        XUiC_WindowSelector.OpenSelectorAndWindow(game.Player, "Inventory");
        Assert.Equal(new[] { "ControlsBlocker", "Inventory", "Map", "Menu" }, Windows.open.Order());
    }

    [Fact]
    public void ControlsBlockerHidesCursorUnlessRemapperCanvasAndCloseDestroysIt()
    {
        Windows.Open("ControlsBlocker", true);
        Frame();
        Assert.True(game.Player.PlayerUI.CursorController.hidden);
        // A RemapperCanvas under the player is removed when the blocker closes, and the cursor is
        // shown again.
        new GameObject("RemapperCanvas").transform.parent = game.Player.transform;
        Windows.Close("ControlsBlocker");
        Assert.False(game.Player.PlayerUI.CursorController.hidden);
        Assert.Null(game.Player.transform.Find("RemapperCanvas"));
        // With a RemapperCanvas present, an open blocker leaves the cursor visible.
        new GameObject("RemapperCanvas").transform.parent = game.Player.transform;
        Windows.Open("ControlsBlocker", true);
        Frame();
        Assert.False(game.Player.PlayerUI.CursorController.hidden);
    }

    [Fact]
    public void SourceStoreKeepsOneLineAWholeKey()
    {
        // Keys match whole: "1, 60, 3" neither matches the "2, 60, 3" line whose value looks like
        // its key nor the "-1, 60, 3" line, so the lookup returns the string "null".
        UnitySpoutReceiver.WriteSource("2, 60, 3", "{1, 60, 3}");
        UnitySpoutReceiver.WriteSource("-1, 60, 3", "SenderA");
        Assert.Equal("null", UnitySpoutReceiver.GetSource("1, 60, 3"));
        // Writing an existing key replaces its line, so the file holds three lines, not four.
        UnitySpoutReceiver.WriteSource("1, 60, 3", "SenderB");
        UnitySpoutReceiver.WriteSource("1, 60, 3", "SenderC");
        Assert.Equal("SenderA", UnitySpoutReceiver.GetSource("-1, 60, 3"));
        Assert.Equal("SenderC", UnitySpoutReceiver.GetSource("1, 60, 3"));
        Assert.Equal(3, File.ReadAllLines(UnitySpoutReceiver.ConfigFile).Length);
    }
}
