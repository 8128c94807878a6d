/*
 * Plays the game scene by scene, stepping frames and feeding scripted inputs. It checks what the
 * story shows: body text, menu choices, stage images and layers, the history panel and the fade
 * overlay. Each test opens a scene or a new game through helpers inherited from GameTest, then
 * advances with Do commands and frame steps. It compares Body or component fields with lines of
 * the shipped story. Restart followed by a new game plays a second night. Values kept across runs,
 * the lines already seen and a save in slot 3 carry over into it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VN;
using Xunit;

/// <summary>The story in the Game scene: lines, menus, variables, calls, the stage, history, skip, auto and parallax.</summary>
public sealed class NovelTests : GameTest
{
    [Fact]
    public void NewGameTypesTheFirstLineAnAdvanceShowsItWholeAndTheNextGoesOn()
    {
        Player.Start("MainMenu");
        Named("NewGame").GetComponent<Button>().Click();
        // After 70 frames the first line must be only partly typed, with at least one character
        // shown and at least one still hidden, so the check catches the typing mid-line.
        Frames(70);
        var body = Stage.bodyText;
        Assert.Equal("The night market of Vel opens at dusk.", body.text);
        int shown = body.maxVisibleCharacters;
        Assert.InRange(shown, 1, body.text.Length - 1);
        // Ten more frames must reveal more characters, so the typing still advances on its own.
        Frames(10);
        Assert.True(body.maxVisibleCharacters > shown);

        // An advance press while the line is typing finishes it at once, shown by
        // maxVisibleCharacters jumping to int.MaxValue, instead of moving on.
        Input.SetKeyDown(KeyCode.Space);
        Frames(1);
        Assert.Equal(int.MaxValue, body.maxVisibleCharacters);
        // Thirty frames later the body still holds the first line, so the single Space press only
        // completed the typing; the next advance brings the second line.
        Frames(30);
        Assert.Equal("The night market of Vel opens at dusk.", Body);
        Do("next");
        Assert.Equal("Evening! I'm Mira. This is night 1 of the market.", Body);
    }

    [Fact]
    public void AMenuHidesTheOptionWhoseConditionIsFalseAndADigitAClickAndConfirmEachPickOne()
    {
        // On the first night only two options appear, so an option whose condition is false is
        // left out, not shown disabled; the digit 2 picks the second shown option.
        ToFirstMenu();
        Assert.Equal("Where to first?", Stage.menuCaptionText.text);
        Assert.Equal(new[] { "The potion shop", "The forest path" }, Choices());
        Do("2");
        Assert.Equal("Few walk this path at night. The door to the old grove is just ahead.", Body);

        // A second night shows the letter option, whose target is in chapter2.
        Restart();
        // On the second night the third option appears, so conditions are checked again each time
        // the menu shows.
        ToFirstMenu();
        Assert.Equal(3, Choices().Length);
        Do("click The potion shop");
        Assert.Equal("A bell rings as you push the shop door.", Body);

        Restart();
        ToFirstMenu();
        // Two downs from the first option reach the third, the letter option, and enter confirms
        // it, landing on chapter2's text.
        Do("down", "down", "enter");
        Assert.Equal("You follow the letter's map past the grove, to a road you have never seen.", Body);
    }

    [Fact]
    public void SetIfElifElseAndInterpolationGiveTheLinesAndAPersistentValueOutlivesANewGame()
    {
        NewGame();
        NextUntil("Evening!");
        // The night number is interpolated into the line, and the first-time line comes from the
        // branch for a first visit.
        Assert.Equal("Evening! I'm Mira. This is night 1 of the market.", Body);
        Do("next");
        Assert.Equal("First time at the market? Stay close.", Body);
        Do("next");
        Assert.Equal("Between us, trust stands at 2.", Body);

        Restart();
        NewGame();
        NextUntil("Evening!");
        // The number rises from 1 to 2 across Restart and a new game, so that value lives outside
        // the story state a new game resets.
        Assert.Equal("Evening! I'm Mira. This is night 2 of the market.", Body);
        Do("next");
        // On the second night the same condition takes the other branch and gives the returning
        // line.
        Assert.Equal("Back again? The stalls remember you.", Body);
    }

    [Fact]
    public void ALoadedSaveDoesNotApplyItsSetLinesTwice()
    {
        // The story saves slot 3 after "set trust += 1", then loads it once.
        NewGame();
        NextUntil("The lanterns flicker");
        // The lanterns line follows the first trust line; this advance runs the story's load,
        // which returns to the trust line still reading 2, not 3.
        Do("next");
        Assert.Equal("Between us, trust stands at 2.", Body);
        // The second pass through the trust line continues to the question instead of loading
        // again.
        Do("next");
        Assert.Equal("So, where do we start?", Body);
    }

    [Fact]
    public void CallReturnsFromChapter2AndEndStopsTheStory()
    {
        ToFirstMenu();
        // The forest path leads into chapter2, where the grove door is touched, the letter lines
        // follow and a menu offers Go home.
        Do("2");
        NextUntilScene("Forest");
        Do("touch GroveDoor");
        NextUntil("Wait, there is a letter tucked under the lantern.");
        NextUntil("A letter from the grove keeper, addressed to Mira!");
        NextUntilMenu();
        Do("click Go home");
        // Go home comes back from chapter2 to the ending line in the main story.
        Assert.Equal("Mira of Vel walks home as the market closes.", Body);
        // A save of the ending loads there, after the menus that jump to it.
        Do("f5", "f9");
        Assert.Equal("Mira of Vel walks home as the market closes.", Body);
        // Two advances after the ending leave it in place, so end stops the story rather than
        // running on.
        Do("next", "next");
        Assert.Equal("Mira of Vel walks home as the market closes.", Body);
    }

    [Fact]
    public void SceneShowMoveAndHidePlaceTheImagesAndWithRunsTheFade()
    {
        NewGame();
        NextUntil("Evening!");
        var bg = Stage.layerBG.GetComponentInChildren<Image>();
        // By the second line the background layer shows the street sprite, and Mira is enabled
        // with her smile sprite at x = -500, fully opaque.
        Assert.Equal("street", bg.sprite.name);
        var mira = Actor("mira");
        Assert.True(mira.enabled);
        Assert.Equal("smile", mira.sprite.name);
        Assert.Equal(-500f, mira.rectTransform.anchoredPosition.x);
        Assert.Equal(1f, mira.color.a);

        NextUntilMenu();
        // Clicking the choice's button directly and stepping single frames lets the loop below
        // record Mira's x and the overlay alpha on every frame.
        Stage.choicesPanel.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == "The potion shop").Click();
        var xs = new List<float>();
        float fade = 0f;
        for (int i = 0; i < 120; i++)
        {
            Frames(1);
            xs.Add(mira.rectTransform.anchoredPosition.x);
            // Keeping the maximum catches the fade's peak, which the last frame no longer shows.
            fade = Mathf.Max(fade, Stage.fadeOverlay.alpha);
        }
        // "move mira to offright time 0.6 ease in": slow at first, ends at the offright anchor.
        Assert.InRange(xs[18], -500f, 350f);
        Assert.Equal(1200f, xs[^1]);
        // Once moved off screen, the image ends disabled; the overlay must have passed 0.9 and be
        // back at 0 by the time the shop line shows.
        Assert.False(mira.enabled);
        Assert.True(fade > 0.9f);
        Assert.Equal(0f, Stage.fadeOverlay.alpha);
        Assert.Equal("A bell rings as you push the shop door.", Body);

        // A sprite that doesn't load leaves the image off through a fade-in.
        Stage.StartCoroutine(Stage.Show("mira", "nosuch", "char", AnchorPos.Named("left"), TransitionType.Dissolve, 0.4f));
        Frames(2);
        Assert.False(mira.enabled);
    }

    [Fact]
    public void ALayerOverlayLoadsItsSpriteFromThatLayersFolder()
    {
        ToFirstMenu();
        Do("2");
        // Taking the forest path brings a fog overlay on the mid layer, loaded from that layer's
        // folder and enabled.
        var fog = Stage.layerMID.GetComponentInChildren<Image>();
        Assert.NotNull(fog.sprite);
        Assert.Equal("fog", fog.sprite.name);
        Assert.True(fog.enabled);
        var tomas = Actor("tomas").rectTransform.anchoredPosition;
        // Tomas's position is compared to three decimal places, so small float error in the
        // placement still passes.
        Assert.Equal(300f, tomas.x, 3);
        Assert.Equal(30f, tomas.y, 3);
    }

    [Fact]
    public void HistoryListsTheLinesSoFarAndPausesTheStory()
    {
        NewGame();
        NextUntil("First time at the market?");
        // h opens the history after the third line: narration is listed bare, spoken lines carry
        // the speaker id and a colon.
        Do("h");
        var ui = Find<VNHistoryUI>();
        Assert.True(ui.historyPanel.activeSelf);
        Assert.Equal(new[]
        {
            "The night market of Vel opens at dusk.",
            "mira: Evening! I'm Mira. This is night 1 of the market.",
            "mira: First time at the market? Stay close.",
        }, ui.content.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray());
        // While the panel is open an advance changes nothing; after h closes it, the next advance
        // goes through.
        Do("next");
        Assert.Equal("First time at the market? Stay close.", Body);
        Do("h");
        Assert.False(ui.historyPanel.activeSelf);
        Do("next");
        Assert.Equal("Between us, trust stands at 2.", Body);
    }

    [Fact]
    public void HoldingCtrlSkipsSeenLinesToTheFirstUnseenOneAndAutoAdvances()
    {
        // The first run reads up to the question, so those lines count as seen on the run after
        // Restart.
        NewGame();
        NextUntil("So, where do we start?");

        // Ctrl held on a seen line that is already waiting, with no advance press.
        Restart();
        NewGame();
        Assert.Equal("The night market of Vel opens at dusk.", Body);
        // IsPrinting being false confirms the line has finished typing before Ctrl goes down.
        Assert.False(Stage.IsPrinting);
        Do("hold ctrl");
        // Skip stops on the returning line, which only the second night shows, and switches itself
        // off there even though Ctrl is still held.
        Assert.Equal("Back again? The stalls remember you.", Body);
        Assert.False(Stage.playback.skip);

        // Auto turned on while the line waits.
        Do("release ctrl", "auto", "wait 1");
        // With auto on, wait 1 is enough to pass the returning line; wait 4 more reaches the
        // lanterns line.
        Assert.Equal("Between us, trust stands at 2.", Body);
        Do("wait 4");
        Assert.Equal("The lanterns flicker, and the moment plays itself again.", Body);

        // With a save of the player's in slot 3, Ctrl carries the story's "save 3" and "load 3"
        // through one frame; the load reads the save just made.
        Do("auto");
        // Auto goes off again before the menu; the player then takes the forest path, opens the
        // menu with esc and saves into slot 3.
        NextUntilMenu();
        Do("click The forest path", "esc", "click Save", "click SaveSlot_3", "esc", "esc");
        Restart();
        NewGame();
        Do("hold ctrl", "release ctrl", "hold ctrl");
        // Landing on the question line, not past the forest choice, shows the player's save in
        // slot 3 was replaced by the story's before the load read it.
        Assert.Equal("So, where do we start?", Body);
    }

    [Fact]
    public void AMouseMoveShiftsTheLayersByTheirFactorsAndTheyDriftBack()
    {
        NewGame();
        // The mouse moves to x = 400 and stays there; 15 frames later the background layer has
        // shifted more than 5 units.
        Input.mousePosition = new Vector3(400f, 0f);
        Frames(15);
        float bg = Stage.layerBG.anchoredPosition.x;
        float mid = Stage.layerMID.anchoredPosition.x;
        // "layer bg parallax 0.3" against the scene's 0.5 for mid.
        Assert.True(bg > 5f);
        // Each layer's shift scales with its factor, so mid over bg is 0.5 / 0.3, about 1.67,
        // checked to two decimals.
        Assert.Equal(0.5f / 0.3f, mid / bg, 2);
        Do("wait 4");
        // After wait 4 the background is back within half a unit of 0, though the mouse has not
        // moved.
        Assert.InRange(Stage.layerBG.anchoredPosition.x, -0.5f, 0.5f);
    }
}
