using VN;
using Xunit;

/// <summary>The settings panel: volumes that outlive a restart, and the language.</summary>
public sealed class SettingsTests : GameTest
{
    [Fact]
    public void StepButtonsSetAVolumeThatOutlivesARestartAndRussianRedrawsTheOpenLoadPanel()
    {
        Player.Start("MainMenu");
        Do("click Settings", "click Music-", "click Music-");
        Assert.Equal(0.6f, VNAudioManager.I.GetBusVolume(VNAudioBus.Music), 3);

        Restart();
        Player.Start("MainMenu");
        Assert.Equal(0.6f, VNSettingsService.I.current.music01, 3);
        Assert.Equal(0.6f, VNAudioManager.I.GetBusVolume(VNAudioBus.Music), 3);
        Assert.Equal(-4.437f, MusicDb(), 2);

        Do("click Load");
        Assert.Equal("Slot 1 (empty)", Label("LoadSlot_1"));
        // The settings panel's language stepper, as its ">" button steps it.
        Find<VNSettingsPanelUI>().languageStepper.Step(+1);
        Frames(1);
        Assert.Equal("Слот 1 (пусто)", Label("LoadSlot_1"));
        Assert.Equal("ru", VNSettingsService.I.current.language);

        Do("esc", "click New Game");
        Assert.Equal("Ночной рынок Вела открывается в сумерках.", Body);
        // The story's music fades in at full source volume; the mixer still holds the setting.
        Assert.True(Music("town").isPlaying);
        Assert.Equal(-4.437f, MusicDb(), 2);
    }

    static float MusicDb()
    {
        Assert.True(VNAudioManager.I.mixer.GetFloat("MusicVol", out var db));
        return db;
    }
}
