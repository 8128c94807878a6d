using UnityEngine;
using UnityEngine.Audio;
using VN;
using Xunit;

/// <summary>Music, one-shots and bus volumes through VNAudioManager, as the story and the menus drive it.</summary>
public sealed class AudioTests : GameTest
{
    [Fact]
    public void MusicCrossfadesStopsWithAFadePausesInTheSystemMenuAndOneShotsReachTheirSources()
    {
        ToFirstMenu();
        var audio = VNAudioManager.I;
        Assert.Equal("bell", audio.sfx.lastOneShot.name);
        Assert.Equal("mira_hello", audio.voice.lastOneShot.name);
        Assert.Equal("chime", audio.ui.lastOneShot.name);
        var town = Music("town");
        Assert.True(town.isPlaying);
        Assert.Equal(1f, town.volume);

        Do("esc");
        Assert.False(town.isPlaying);
        Do("esc");
        Assert.True(town.isPlaying);

        // "music play forest fade 1.0" starts after the scene's 0.8 s dissolve.
        Input.SetKeyDown(KeyCode.Alpha2);
        Frames(79);
        var forest = Music("forest");
        Assert.True(town.isPlaying && forest.isPlaying);
        Assert.InRange(town.volume, 0.3f, 0.7f);
        Assert.InRange(forest.volume, 0.3f, 0.7f);
        Frames(40);
        Assert.False(town.isPlaying);
        Assert.Null(town.clip);
        Assert.Equal(1f, forest.volume);

        // "music stop fade 1.0", then the forest world.
        Do("next");
        Input.SetKeyDown(KeyCode.Space);
        Frames(30);
        Assert.True(forest.isPlaying);
        Assert.InRange(forest.volume, 0.3f, 0.7f);
        Frames(40);
        Assert.False(forest.isPlaying);
        Assert.Null(forest.clip);
        Assert.Equal("Forest", SceneName);

        // The same clip asked for while a stop fades out plays on.
        var clip = Resources.Load<AudioClip>("VN/audio/music/forest");
        audio.PlayMusic(clip, true, 0f);
        audio.StopMusic(1f);
        Frames(30);
        audio.PlayMusic(clip, true, 0.2f);
        Frames(90);
        var again = Music("forest");
        Assert.True(again != null && again.isPlaying);
        Assert.Equal(1f, again.volume);
    }

    [Fact]
    public void BusVolumeGoesToTheMixerInDecibelsOrToTheSourcesWithoutOne()
    {
        Player.Start("MainMenu");
        var audio = VNAudioManager.I;
        // Without the scene's mixer, the volumes go to the sources.
        audio.mixer = null;
        audio.SetBusVolume(VNAudioBus.Master, 0.5f);
        audio.SetBusVolume(VNAudioBus.Sfx, 0.5f);
        Assert.Equal(0.25f, audio.sfx.volume, 3);
        // Music fades in to the music volume times master, not to full.
        audio.SetBusVolume(VNAudioBus.Music, 0.5f);
        audio.PlayMusic(Resources.Load<AudioClip>("VN/audio/music/town"), true, 0.2f);
        Frames(30);
        Assert.Equal(0.25f, Music("town").volume, 3);

        var mixer = new AudioMixer("MasterVol", "MusicVol", "SfxVol", "VoiceVol");
        audio.mixer = mixer;
        audio.SetBusVolume(VNAudioBus.Music, 0.1f);
        audio.SetBusVolume(VNAudioBus.Voice, 0f);
        mixer.GetFloat("MasterVol", out float master);
        mixer.GetFloat("MusicVol", out float music);
        mixer.GetFloat("VoiceVol", out float voice);
        Assert.Equal(-6.02f, master, 2);
        Assert.Equal(-20f, music, 3);
        Assert.Equal(-80f, voice);
        // With a mixer the sources keep their own volumes, and a parameter it lacks (UiVol) is skipped.
        Assert.Equal(0.25f, audio.sfx.volume, 3);
    }
}
