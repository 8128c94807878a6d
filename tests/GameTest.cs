using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VN;
using Xunit;

// The engine's state is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the program afresh with a data folder of its own, and plays the scenes of the
/// start the way a player would: through example's commands, key presses and frames.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly Player Player = new Player();
    protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "vn-tests", Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        Restart();
        Application.persistentDataPath = DataDir;
        Scenes.Register();
    }

    public void Dispose()
    {
        Restart();
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
    }

    /// <summary>Ends the program: objects, engine state and static boot flags are gone, the data folder stays.</summary>
    protected static void Restart()
    {
        EngineHost.Reset();
        VNBoot.Clear();
    }

    protected void Do(params string[] commands)
    {
        foreach (var c in commands) Player.Do(c);
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.Step(Player.FrameTime);
    }

    protected static string SceneName => SceneManager.GetActiveScene().name;
    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    protected static NovelStage Stage => Find<NovelStage>();
    protected static string Body => Stage.bodyText.text;

    protected static GameObject Named(string name) => EngineHost.Objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    protected static string Label(string buttonName) => Named(buttonName).GetComponentInChildren<TMP_Text>(true).text;
    protected static Image Actor(string name) => Named("Actor_" + name).GetComponent<Image>();

    protected static string[] Choices() =>
        Stage.choicesPanel.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMP_Text>().text).ToArray();

    protected static string SlotPath(int slot) => VNSavePaths.GetSlotArchivePath(slot);

    /// <summary>The music source holding the clip, or null.</summary>
    protected static AudioSource Music(string clip) =>
        new[] { VNAudioManager.I.musicA, VNAudioManager.I.musicB }.FirstOrDefault(s => s.clip != null && s.clip.name == clip);

    /// <summary>Main menu, New Game, and the first line shown.</summary>
    protected void NewGame()
    {
        Player.Start("MainMenu");
        Do("click New Game");
    }

    /// <summary>Advances one line at a time until the body text holds the given text.</summary>
    protected void NextUntil(string text, int max = 12)
    {
        for (int i = 0; i < max && !Body.Contains(text); i++) Do("next");
        Assert.Contains(text, Body);
    }

    /// <summary>Advances one line at a time until a menu is shown.</summary>
    protected void NextUntilMenu()
    {
        for (int i = 0; i < 12 && !Stage.choicesPanel.gameObject.activeSelf; i++) Do("next");
        Assert.True(Stage.choicesPanel.gameObject.activeSelf, "a menu is shown");
    }

    /// <summary>Advances one line at a time until the story has entered the given scene.</summary>
    protected void NextUntilScene(string scene)
    {
        for (int i = 0; i < 6 && SceneName != scene; i++) Do("next");
        Assert.Equal(scene, SceneName);
    }

    /// <summary>A new game, played up to its first menu.</summary>
    protected void ToFirstMenu()
    {
        NewGame();
        NextUntilMenu();
    }
}
