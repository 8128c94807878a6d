/*
 * Checks the scenes around play, which are the intro, the credits and a dropdown sample, by
 * starting each scene directly and watching the scene name or UI values over time.
 */
using TMPro;
using UnityEngine.UI;
using Xunit;

/// <summary>The intro, the credits and the dropdown sample.</summary>
public sealed class StartTests : GameTest
{
    [Fact]
    public void TheIntroLoadsTheMainMenuWhenTheVideoEndsOrOnASkipKey()
    {
        Player.Start("Intro");
        Assert.Equal("Intro", SceneName);
        // Waiting lets the intro video end by itself, and the second run skips it with a key
        // instead.
        Do("wait 2.5");
        Assert.Equal("MainMenu", SceneName);

        Restart();
        Player.Start("Intro");
        Do("next");
        Assert.Equal("MainMenu", SceneName);
    }

    [Fact]
    public void TheCreditsFadeOutToTheMainMenuOnSkipAndAtTheEndOfTheRoll()
    {
        Player.Start("Credits");
        var fade = Named("Fade").GetComponent<Image>();
        Assert.Equal(0f, fade.color.a);
        Named("Skip").GetComponent<Button>().Click();
        // After twenty frames the fade is partway done and the scene has not changed yet, and
        // thirty more frames finish it.
        Frames(20);
        Assert.InRange(fade.color.a, 0.1f, 0.9f);
        Assert.Equal("Credits", SceneName);
        Frames(30);
        Assert.Equal("MainMenu", SceneName);

        Restart();
        Player.Start("Credits");
        // Nine seconds is still inside the roll, and two more seconds end it.
        Do("wait 9");
        Assert.Equal("Credits", SceneName);
        Do("wait 2");
        Assert.Equal("MainMenu", SceneName);
    }

    [Fact]
    public void TheDropdownSampleAsksForASelectionUntilThePlaceholderOneHasAValue()
    {
        Player.Start("DropdownSample");
        var text = Named("Result").GetComponent<TMP_Text>();
        Do("click Submit");
        Assert.Equal("Error: Please make a selection", text.text);
        // The result text pairs the two selected indices, with the first dropdown's value shown
        // first.
        Do("pick Dropdown 1", "pick DropdownWithPlaceholder 0", "click Submit");
        Assert.Equal("Selected values:\n1 - 0", text.text);
    }
}
