/*
 * Each test drives the game through input commands from the shared base class, then checks the
 * save archives on disk, slot labels, confirmation prompts, the fade overlay, the dialogue body
 * and the active scene. A save slot is a zip archive holding meta.json, state.json and thumb.png,
 * and the tests read it back directly. Several tests reach their starting point by advancing the
 * story, so they depend on the script's line order.
 */
using System.IO;
using System.IO.Compression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VN;
using Xunit;

/// <summary>Saving and loading from the system menu and the main menu, and leaving a game.</summary>
public sealed class SaveTests : GameTest
{
    /// <summary>
    /// Reads one archive entry as text; if the name is missing, GetEntry returns null and the test
    /// fails with an exception.
    /// </summary>
    static string Entry(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name).Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// "menu" selects the system menu's deleteConfirmText, and any other value selects the
    /// main-menu load panel; the system menu shows its load and exit prompts in that same field.
    /// </summary>
    static string ConfirmText(string controller) => controller == "menu"
        ? Find<VNSystemMenu>().deleteConfirmText.text
        : Find<MainMenuLoadPanelController>().confirmText.text;

    [Fact]
    public void SavingSlot2WritesItsArchiveAndLoadingItShowsThatLineWithItsVariables()
    {
        NewGame();
        NextUntil("First time at the market?");
        Do("esc", "click Save", "click SaveSlot_2");
        using (var zip = ZipFile.OpenRead(SlotPath(2)))
        {
            var meta = JsonUtility.FromJson<SaveSlotMeta>(Entry(zip, "meta.json"));
            Assert.Equal("start", meta.label);
            Assert.Equal("mira", meta.who);
            Assert.Equal("First time at the market? Stay close.", meta.preview);
            Assert.True(meta.hasThumb);
            // Only checks that the key is present, not its saved value, which is checked after
            // loading instead.
            Assert.Contains("\"trust\"", Entry(zip, "state.json"));
            using var png = new MemoryStream();
            zip.GetEntry("thumb.png").Open().CopyTo(png);
            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the PNG's
            // own size, here 320 wide.
            var thumb = new Texture2D(2, 2);
            Assert.True(thumb.LoadImage(png.ToArray()));
            Assert.Equal(320, thumb.width);
        }

        // Closes the save panel and then the system menu before play continues.
        Do("esc", "esc");
        NextUntilMenu();
        // The potion shop, and Esc during its "with fade 0.5": the menu stops the fade halfway.
        Input.SetKeyDown(KeyCode.Alpha1);
        // Seventy frames lands partway through the half-second fade, which is why the alpha is
        // still above zero.
        Frames(70);
        Do("esc", "click Load", "click LoadSlot_2");
        Assert.Equal("Load slot 2?", ConfirmText("menu"));
        Assert.True(Stage.fadeOverlay.alpha > 0f);
        Do("click Yes");
        Assert.Equal("First time at the market? Stay close.", Body);
        // Loading clears the halted fade instead of leaving the overlay partly drawn.
        Assert.Equal(0f, Stage.fadeOverlay.alpha);
        // trust was 1 when saved; the shop's "set trust += 1" is gone.
        Do("next");
        Assert.Equal("Between us, trust stands at 2.", Body);
    }

    [Fact]
    public void QuickSaveAtAMenuAndQuickLoadBringTheWaitingMenuBack()
    {
        ToFirstMenu();
        // The quick save happens while the choice menu is waiting, so the later load must restore
        // the menu rather than a line.
        Do("f5");
        Do("click The potion shop");
        Assert.Equal("A bell rings as you push the shop door.", Body);
        Do("f9");
        Assert.True(Stage.choicesPanel.gameObject.activeSelf);
        Assert.Equal(new[] { "The potion shop", "The forest path" }, Choices());
    }

    [Fact]
    public void DeleteAsksFirstThenRemovesTheSlot()
    {
        NewGame();
        NextUntil("Evening!");
        // Slot 1 exists without any manual save, because reaching this line triggers the autosave.
        Assert.True(File.Exists(SlotPath(1)));
        Do("esc", "click Load", "click Delete");
        Assert.Equal("Delete slot 1?", ConfirmText("menu"));
        Assert.True(File.Exists(SlotPath(1)));
        Do("click Yes");
        Assert.False(File.Exists(SlotPath(1)));
        // The system menu labels an empty slot differently from the main menu's "Slot 2 (empty)".
        Assert.Equal("Slot 1 — Empty", Label("LoadSlot_1"));
    }

    [Fact]
    public void ContinueLoadsTheNewestSlotAndTheLoadPanelListsSlotsAndAsksBeforeLoading()
    {
        // The story autosaves slot 1, then saves slot 3 twice.
        NewGame();
        NextUntil("So, where do we start?");

        Restart();
        Player.Start("MainMenu");
        Do("click Load");
        Assert.Equal("Slot 1: The night market of Vel opens at dusk.", Label("LoadSlot_1"));
        Assert.Equal("Slot 2 (empty)", Label("LoadSlot_2"));
        Assert.Equal("Slot 3 [start]", Label("LoadSlot_3"));
        Assert.Equal(320, Named("LoadSlot_1").GetComponentInChildren<RawImage>().texture.width);
        // An empty slot has no thumbnail image at all, rather than a blank one.
        Assert.Null(Named("LoadSlot_2").GetComponentInChildren<RawImage>());

        Do("click LoadSlot_1");
        Assert.Equal("Load slot 1?", ConfirmText("load"));
        // The first Esc closes only the confirmation and the second closes the panel, so the order
        // matters.
        Do("esc");
        Assert.False(Find<MainMenuLoadPanelController>().confirmPanel.activeSelf);
        Assert.True(Find<MainMenuLoadPanelController>().IsOpen());
        Do("esc");
        Assert.False(Find<MainMenuLoadPanelController>().IsOpen());

        // Slot 3 was written after slot 1, so Continue picks it up, and its state carries trust at
        // 2.
        Do("click Continue");
        Assert.Equal("Game", SceneName);
        Assert.Equal("Between us, trust stands at 2.", Body);
    }

    [Fact]
    public void ExitToMainMenuAsksFirstThenLoadsTheMainMenu()
    {
        NewGame();
        Do("esc", "click Exit to menu");
        Assert.Equal("Exit to Main Menu?", ConfirmText("menu"));
        Do("click No");
        Assert.Equal("Game", SceneName);
        Do("click Exit to menu", "click Yes");
        Assert.Equal("MainMenu", SceneName);
    }
}
