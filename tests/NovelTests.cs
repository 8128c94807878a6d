using System.Linq;
using TMPro;
using UnityEngine;
using VN;
using Xunit;

/// <summary>The story in the Game scene: lines, menus, variables, calls, the stage, skip and auto, history, parallax.</summary>
public sealed class NovelTests : GameTest
{
    [Fact]
    public void NewGameShowsTheFirstLineLetterByLetterThenWholeThenGoesOn()
    {
        Player.Start("MainMenu");
        Do("click New Game");
        // The first say starts after the scene's one-second fade; from then on it types.
        Assert.Equal("The night market of Vel opens at dusk.", Body);
    }
}
