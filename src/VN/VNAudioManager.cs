/*
 * Drives game audio through one persistent singleton that owns five AudioSources: two alternating
 * music sources, plus one each for SFX, voice and UI. Volumes are held as 0..1 per bus. At Awake
 * they are copied from the settings service when it exists, then pushed either to exposed mixer
 * parameters in decibels or, with no mixer, straight onto the sources. PlayMusic flips which music
 * source is current and runs a crossfade coroutine, StopMusic fades both sources out, and
 * PauseMusic and ResumeMusic freeze and continue whichever fade is stored in _musicFade. One-shot
 * methods clamp volume and pitch, and may first stop the previous sound on their source.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace VN
{
    /// <summary>
    /// Ren'Py-style audio manager:
    /// - Music: 2 sources crossfade, optional "if changed" to avoid restarts
    /// - SFX / Voice / UI: one-shots; Voice and UI with optional "interrupt previous" policy
    /// </summary>
    public sealed class VNAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before the first instance wakes and
        /// after that instance is destroyed.
        /// </summary>
        public static VNAudioManager I { get; private set; }

        [Header("Lifetime")]
        [Tooltip("Keep one instance across scene loads (recommended).")]
        public bool dontDestroyOnLoad = true;

        [Header("Mixer (optional but recommended)")]
        public AudioMixer mixer;

        [Tooltip("Exposed parameter name for Master volume (dB).")]
        public string masterParam = "MasterVol";
        [Tooltip("Exposed parameter name for Music volume (dB).")]
        public string musicParam = "MusicVol";
        [Tooltip("Exposed parameter name for SFX volume (dB).")]
        public string sfxParam = "SfxVol";
        [Tooltip("Exposed parameter name for Voice volume (dB).")]
        public string voiceParam = "VoiceVol";
        [Tooltip("Exposed parameter name for UI volume (dB).")]
        public string uiParam = "UiVol";

        [Header("Mixer groups (optional)")]
        public AudioMixerGroup musicGroup;
        public AudioMixerGroup sfxGroup;
        public AudioMixerGroup voiceGroup;
        public AudioMixerGroup uiGroup;

        [Header("Defaults (0..1)")]
        [Range(0f,1f)] public float master01 = 1f;
        [Range(0f,1f)] public float music01  = 1f;
        [Range(0f,1f)] public float sfx01    = 1f;
        [Range(0f,1f)] public float voice01  = 1f;
        [Range(0f,1f)] public float ui01     = 1f;

        [Header("Legacy per-bus PlayerPrefs (obsolete)")]
        [Tooltip("Deprecated. Keep OFF. Volumes are owned by VNSettingsService (VN_SETTINGS_JSON).\n\nEnable only to migrate old builds that used VN_VOL_* keys.")]
        public bool useLegacyPerBusPrefs = false;

        [Header("Sources (optional - auto created if missing)")]
        public AudioSource musicA;
        public AudioSource musicB;
        public AudioSource sfx;
        public AudioSource voice;
        public AudioSource ui;

        [Header("Music")]
        [Tooltip("Default fade duration for starting/stopping/crossfading music.")]
        public float musicFadeSeconds = 0.6f;
        [Tooltip("Ren'Py-like: if the same music clip is already playing, do not restart/crossfade.")]
        public bool musicIfChanged = true;

        [Header("Main Menu Music (optional)")]
        [Tooltip("If enabled, VNMainMenuController can ask this manager to autoplay menu music.")]
        public bool enableMenuMusic = true;
        [Tooltip("Resources folder for main menu music. Example: 'VN/audio/menu'")]
        public string menuMusicFolder = "VN/audio/menu";
        [Tooltip("If empty, the first AudioClip found in menuMusicFolder will be used.")]
        public string menuMusicId = "";
        [Tooltip("Fade when starting menu music.")]
        public float menuMusicFadeSeconds = 0.4f;

        [Header("One-shot policy")]
        [Tooltip("If true, UI one-shots interrupt the previous UI sound (Ren'Py-like).")]
        public bool uiInterruptPrevious = true;
        [Tooltip("If true, voice one-shots interrupt the previous voice sound (Ren'Py-like).")]
        public bool voiceInterruptPrevious = true;

        [Header("UI click helper (optional)")]
        [Tooltip("Resources id for default UI click sound. Used by PlayUIClick().")]
        public string uiClickId = "click";
        public float uiClickVolume = 1f;
        public float uiClickPitch = 1f;

        /// <summary>
        /// Floor in decibels. LinearToDb maps 0, and anything at or below 0.0001, to this value.
        /// </summary>
        const float MIN_DB = -80f;

        /// <summary>
        /// These legacy keys are read only by LoadVolumesFromPrefs and written only by
        /// SaveVolumesToPrefs.
        /// </summary>
        const string K_MASTER = "VN_VOL_MASTER";
        const string K_MUSIC  = "VN_VOL_MUSIC";
        const string K_SFX    = "VN_VOL_SFX";
        const string K_VOICE  = "VN_VOL_VOICE";
        const string K_UI     = "VN_VOL_UI";

        /// <summary>
        /// Holds the parameter names already warned about, so a missing mixer parameter logs once
        /// rather than on every ApplyVolumes.
        /// </summary>
        readonly HashSet<string> _missingMixerParams = new HashSet<string>();
        /// <summary>
        /// Keyed by Resources path. A failed load is cached as null too, so the same missing path
        /// is not searched again.
        /// </summary>
        readonly Dictionary<string, AudioClip> _clipCache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Resolved once by PlayUIClick; later changes to uiClickId have no effect while this is
        /// non-null.
        /// </summary>
        AudioClip _uiClickClip;

        /// <summary>
        /// True when musicA is the current, last faded-in source. PlayMusic flips it before each
        /// crossfade.
        /// </summary>
        bool _musicUsingA = true;
        /// <summary>
        /// Handle of the running fade, nulled when a fade ends or when PauseMusic stops it.
        /// PlayMusic and StopMusic stop the old handle first, so only one fade runs at a time.
        /// </summary>
        Coroutine _musicFadeCo;
        /// <summary>
        /// The fade that _musicFadeCo runs, kept so ResumeMusic can carry on a fade that
        /// PauseMusic stopped.
        /// </summary>
        IEnumerator _musicFade;
        /// <summary>
        /// Set by StopMusic, so the clip that is fading out doesn't count as already playing.
        /// </summary>
        bool _musicStopping = false;
        /// <summary>
        /// Makes repeated PauseMusic or ResumeMusic calls do nothing.
        /// </summary>
        bool _musicPaused = false;
        /// <summary>
        /// Records which sources PauseMusic actually paused, so ResumeMusic unpauses only those and
        /// never starts a stopped source.
        /// </summary>
        bool _pausedAWasPlaying = false;
        bool _pausedBWasPlaying = false;

        void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            // The child sources created next are part of this GameObject, so they persist with it.
            if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);

            // Sources must exist before ApplyVolumes, because the no-mixer path writes straight to
            // them.
            EnsureSources();

            // The settings service takes priority: its values are copied and the legacy prefs are
            // never read on this path.
            if (VNSettingsService.I != null)
            {
                master01 = VNSettingsService.I.current.master01;
                music01 = VNSettingsService.I.current.music01;
                sfx01 = VNSettingsService.I.current.sfx01;
                voice01 = VNSettingsService.I.current.voice01;
                ui01 = VNSettingsService.I.current.ui01;
                ClampVolumes();
                ApplyVolumes();
                return;
            }

            if (useLegacyPerBusPrefs)
                LoadVolumesFromPrefs();

            ClampVolumes();
            ApplyVolumes();
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        // -------------------------
        // Setup
        // -------------------------
        void EnsureSources()
        {
            // Each creation is guarded, so the repeated calls from the play methods only rebind
            // the mixer groups.
            if (musicA == null) musicA = CreateChildSource("Music_A", true);
            if (musicB == null) musicB = CreateChildSource("Music_B", true);
            if (sfx == null)    sfx    = CreateChildSource("SFX", false);
            if (voice == null)  voice  = CreateChildSource("Voice", false);
            if (ui == null)     ui     = CreateChildSource("UI", false);

            // Best-effort bind optional mixer groups (does not require them)
            if (musicGroup != null) { musicA.outputAudioMixerGroup = musicGroup; musicB.outputAudioMixerGroup = musicGroup; }
            // Groups are rebound on every call, so a group assigned at runtime takes effect on the
            // next play call.
            if (sfxGroup != null)   sfx.outputAudioMixerGroup   = sfxGroup;
            if (voiceGroup != null) voice.outputAudioMixerGroup = voiceGroup;
            if (uiGroup != null)    ui.outputAudioMixerGroup    = uiGroup;
        }

        AudioSource CreateChildSource(string name, bool loop)
        {
            var go = new GameObject(name);
            // Passing false keeps the child at the parent's local origin; with spatialBlend at 0,
            // its position doesn't affect the sound.
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = 0f; // 2D
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            return src;
        }

        void ClampVolumes()
        {
            master01 = Mathf.Clamp01(master01);
            music01  = Mathf.Clamp01(music01);
            sfx01    = Mathf.Clamp01(sfx01);
            voice01  = Mathf.Clamp01(voice01);
            ui01     = Mathf.Clamp01(ui01);
        }

        void LoadVolumesFromPrefs()
        {
            // A key missing from PlayerPrefs keeps the current field value. Loaded values are
            // clamped afterwards, since stored floats can lie outside 0..1.
            master01 = PlayerPrefs.HasKey(K_MASTER) ? PlayerPrefs.GetFloat(K_MASTER) : master01;
            music01  = PlayerPrefs.HasKey(K_MUSIC)  ? PlayerPrefs.GetFloat(K_MUSIC)  : music01;
            sfx01    = PlayerPrefs.HasKey(K_SFX)    ? PlayerPrefs.GetFloat(K_SFX)    : sfx01;
            voice01  = PlayerPrefs.HasKey(K_VOICE)  ? PlayerPrefs.GetFloat(K_VOICE)  : voice01;
            ui01     = PlayerPrefs.HasKey(K_UI)     ? PlayerPrefs.GetFloat(K_UI)     : ui01;
            ClampVolumes();
        }

        void SaveVolumesToPrefs()
        {
            PlayerPrefs.SetFloat(K_MASTER, master01);
            PlayerPrefs.SetFloat(K_MUSIC,  music01);
            PlayerPrefs.SetFloat(K_SFX,    sfx01);
            PlayerPrefs.SetFloat(K_VOICE,  voice01);
            PlayerPrefs.SetFloat(K_UI,     ui01);
            // Flushes to disk immediately instead of waiting for the application to quit.
            PlayerPrefs.Save();
        }

        public void SetBusVolume(VNAudioBus bus, float value01, bool save = false)
        {
            // Out-of-range input is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            value01 = Mathf.Clamp01(value01);

            // A bus value not listed here changes no field, but the volumes are still reapplied.
            switch (bus)
            {
                case VNAudioBus.Master: master01 = value01; break;
                case VNAudioBus.Music:  music01  = value01; break;
                case VNAudioBus.Sfx:    sfx01    = value01; break;
                case VNAudioBus.Voice:  voice01  = value01; break;
                case VNAudioBus.UI:     ui01     = value01; break;
            }

            ApplyVolumes();
            if (save && useLegacyPerBusPrefs)
                SaveVolumesToPrefs();
        }

        public float GetBusVolume(VNAudioBus bus)
        {
            // Bus values not listed here report 1.
            return bus switch
            {
                VNAudioBus.Master => master01,
                VNAudioBus.Music  => music01,
                VNAudioBus.Sfx    => sfx01,
                VNAudioBus.Voice  => voice01,
                VNAudioBus.UI     => ui01,
                _ => 1f
            };
        }

        // -------------------------
        // Volume application
        // -------------------------
        public void ApplyVolumes()
        {
            // Preferred: apply to mixer (single place controls everything)
            if (mixer != null)
            {
                // With a mixer, only the parameters change and the source volumes are left alone.
                // For example, music01 = 0.5 sets MusicVol to about -6.02 dB.
                ApplyMixerParam(masterParam, LinearToDb(master01));
                ApplyMixerParam(musicParam,  LinearToDb(music01));
                ApplyMixerParam(sfxParam,    LinearToDb(sfx01));
                ApplyMixerParam(voiceParam,  LinearToDb(voice01));
                ApplyMixerParam(uiParam,     LinearToDb(ui01));
                return;
            }

            // Fallback: apply to AudioSources (bus = music01 * master01, etc.)
            if (musicA != null) musicA.volume = (music01 * master01);
            if (musicB != null) musicB.volume = (music01 * master01);
            // One-shots multiply this source volume by their per-call volume: sfx01 0.5, master 1
            // and a call volume of 0.5 play at 0.25.
            if (sfx != null)    sfx.volume    = (sfx01 * master01);
            if (voice != null)  voice.volume  = (voice01 * master01);
            if (ui != null)     ui.volume     = (ui01 * master01);
        }

        void ApplyMixerParam(string param, float db)
        {
            if (string.IsNullOrEmpty(param)) return;
            if (mixer == null) return;

            // Returns false if parameter not found/exposed
            if (!mixer.SetFloat(param, db))
            {
                if (!_missingMixerParams.Contains(param))
                {
                    _missingMixerParams.Add(param);
                    Debug.LogWarning($"[VNAudio] Mixer parameter not found/exposed: '{param}'. Expose it in AudioMixer or change param names on VNAudioManager.");
                }
            }
        }

        /// <summary>
        /// Worked values: 1 gives 0 dB, 0.5 gives about -6.02 dB, 0.01 gives -40 dB, and 0.0001 or
        /// less gives the -80 dB floor.
        /// </summary>
        static float LinearToDb(float v01)
        {
            // Unity mixer default: 0 dB = full, -80 dB ~ muted
            if (v01 <= 0.0001f) return MIN_DB;
            // The clamp holds inputs above 1 at 0 dB and keeps tiny inputs at the floor.
            return Mathf.Clamp(20f * Mathf.Log10(v01), MIN_DB, 0f);
        }

        // -------------------------
        // Loading
        // -------------------------
        AudioClip LoadClipCached(string resourcesPath)
        {
            // Null or blank paths return null and are not cached.
            if (string.IsNullOrWhiteSpace(resourcesPath)) return null;
            if (_clipCache.TryGetValue(resourcesPath, out var clip)) return clip;
            clip = Resources.Load<AudioClip>(resourcesPath);
            _clipCache[resourcesPath] = clip;
            return clip;
        }

        /// <summary>
        /// Prefers the source the last PlayMusic faded in, then a source that is playing and
        /// audible, so during a crossfade the incoming clip counts as current; otherwise any
        /// assigned clip is returned. While a stop fades out, no clip is current.
        /// </summary>
        AudioClip GetCurrentMusicClip()
        {
            // The flag stays set until the next PlayMusic clears it.
            if (_musicStopping) return null;
            var current = _musicUsingA ? musicA : musicB;
            if (current != null && current.isPlaying && current.clip != null) return current.clip;
            if (musicA != null && musicA.isPlaying && musicA.clip != null && musicA.volume > 0.001f) return musicA.clip;
            if (musicB != null && musicB.isPlaying && musicB.clip != null && musicB.volume > 0.001f) return musicB.clip;
            // These last checks can return a clip left on a stopped or paused source. PlayMusic
            // also requires some source to be playing before it skips.
            if (musicA != null && musicA.clip != null) return musicA.clip;
            if (musicB != null && musicB.clip != null) return musicB.clip;
            return null;
        }

        // -------------------------
        // Music (crossfade, if changed)
        // -------------------------
        public void PlayMusic(AudioClip clip, bool loop = true, float fadeSeconds = -1f)
        {
            // A null clip means stop, using the same fade rules as StopMusic.
            if (clip == null)
            {
                StopMusic(fadeSeconds);
                return;
            }

            if (fadeSeconds < 0f) fadeSeconds = musicFadeSeconds;
            EnsureSources();

            if (musicIfChanged)
            {
                var cur = GetCurrentMusicClip();
                // Clip objects are compared by reference, so passing the same asset again matches.
                if (cur == clip)
                {
                    // Already playing this clip; ensure loop flag and bail.
                    if (musicA != null && musicA.isPlaying || musicB != null && musicB.isPlaying)
                    {
                        // Only the loop flag is updated; volume, playback position and any running
                        // fade are left as they are.
                        if (musicA != null && musicA.clip == clip) musicA.loop = loop;
                        if (musicB != null && musicB.clip == clip) musicB.loop = loop;
                        return;
                    }
                }
            }

            // Trace: with A current, from is A and to is B, and B becomes current; the next call
            // fades B out into A.
            var from = _musicUsingA ? musicA : musicB;
            var to   = _musicUsingA ? musicB : musicA;

            _musicUsingA = !_musicUsingA;
            // Clears the stop flag so GetCurrentMusicClip reports the new clip, even if a
            // StopMusic fade was underway.
            _musicStopping = false;

            to.clip = clip;
            to.loop = loop;
            // Starts silent so the crossfade ramps it up from zero.
            to.volume = 0f;
            to.Play();

            // Stopping the old fade leaves both sources at their present volumes, and the new
            // crossfade ramps from's volume down from that level.
            if (_musicFadeCo != null) StopCoroutine(_musicFadeCo);
            // The iterator is also stored in _musicFade, so ResumeMusic can restart this same
            // iterator from where a pause left it.
            _musicFadeCo = StartCoroutine(_musicFade = CrossFade(from, to, fadeSeconds));
        }

        public void PlayMenuMusic(bool forceRestart = false)
        {
            if (!enableMenuMusic) return;

            EnsureSources();

            var clip = ResolveMenuMusicClip();
            if (clip == null) return;

            // Returns before PlayMusic when the resolved clip is current and some music source is
            // playing.
            if (!forceRestart && musicIfChanged)
            {
                var cur = GetCurrentMusicClip();
                if (cur == clip)
                {
                    if ((musicA != null && musicA.isPlaying) || (musicB != null && musicB.isPlaying))
                        return;
                }
            }

            // Menu music always loops and uses the menu fade instead of musicFadeSeconds.
            PlayMusic(clip, true, menuMusicFadeSeconds);
        }

        AudioClip ResolveMenuMusicClip()
        {
            if (!string.IsNullOrWhiteSpace(menuMusicId))
            {
                string id = menuMusicId.Trim();
                string resolved = string.IsNullOrWhiteSpace(menuMusicFolder)
                    ? id
                    : menuMusicFolder.TrimEnd('/') + "/" + id;
                return LoadClipCached(resolved);
            }

            if (string.IsNullOrWhiteSpace(menuMusicFolder))
                return null;

            // This folder load bypasses _clipCache, so each call with an empty id loads the folder
            // again.
            var all = Resources.LoadAll<AudioClip>(menuMusicFolder);
            if (all == null || all.Length == 0) return null;
            return all[0];
        }

        public void StopMusic(float fadeSeconds = -1f)
        {
            if (fadeSeconds < 0f) fadeSeconds = musicFadeSeconds;
            EnsureSources();

            if (_musicFadeCo != null) StopCoroutine(_musicFadeCo);
            // Set before the fade, so a PlayMusic of the fading clip during the fade counts as a
            // change and plays it again.
            _musicStopping = true;
            // Fades from each source's current volume, so stopping mid-crossfade blends both
            // sources out together.
            _musicFadeCo = StartCoroutine(_musicFade = FadeOutBoth(fadeSeconds));
        }

        /// <summary>
        /// Stops any running fade, so volumes freeze mid-fade, and resuming carries the fade on
        /// from those levels.
        /// </summary>
        public void PauseMusic()
        {
            EnsureSources();
            if (_musicPaused) return;

            _musicPaused = true;

            if (_musicFadeCo != null)
            {
                StopCoroutine(_musicFadeCo);
                _musicFadeCo = null;
            }

            // Read after the fade stops, so a source that a finished fade already stopped is not
            // resumed.
            _pausedAWasPlaying = (musicA != null && musicA.isPlaying);
            _pausedBWasPlaying = (musicB != null && musicB.isPlaying);

            if (_pausedAWasPlaying && musicA != null) musicA.Pause();
            if (_pausedBWasPlaying && musicB != null) musicB.Pause();
        }

        public void ResumeMusic()
        {
            EnsureSources();
            if (!_musicPaused) return;

            _musicPaused = false;

            if (_pausedAWasPlaying && musicA != null) musicA.UnPause();
            if (_pausedBWasPlaying && musicB != null) musicB.UnPause();
            // Restarting the stored iterator continues from its last yield, keeping its elapsed
            // time and start volumes, so the remaining part of the fade plays out. A fade started
            // during the pause already has a handle and is not restarted.
            if (_musicFade != null && _musicFadeCo == null) _musicFadeCo = StartCoroutine(_musicFade);

            _pausedAWasPlaying = false;
            _pausedBWasPlaying = false;
        }

        /// <summary>
        /// A music source's full volume: 1 with a mixer, which applies the bus volumes itself;
        /// else the music volume times master, as ApplyVolumes sets it.
        /// </summary>
        float MusicFull => mixer != null ? 1f : music01 * master01;

        /// <summary>
        /// Uses unscaled time, so fades still advance when timeScale is 0. Trace with 0.6 s and
        /// from at 1: after 0.3 s, a = 0.5, so to is at half of MusicFull and from is at 0.5. With
        /// seconds at 0 or less, the loop is skipped and the final values apply at once.
        /// </summary>
        IEnumerator CrossFade(AudioSource from, AudioSource to, float seconds)
        {
            float t = 0f;
            float fromStart = from != null ? from.volume : 0f;

            while (t < seconds)
            {
                t += Time.unscaledDeltaTime;
                float a = seconds <= 0.0001f ? 1f : Mathf.Clamp01(t / seconds);

                // MusicFull is re-read each frame, so a volume change made mid-fade is followed;
                // from ramps from its captured start instead.
                if (to != null) to.volume = a * MusicFull;
                if (from != null) from.volume = Mathf.Lerp(fromStart, 0f, a);

                yield return null;
            }

            // Final values are forced after the loop, since the last frame may stop short of
            // exactly full and 0.
            if (to != null) to.volume = MusicFull;

            if (from != null)
            {
                from.volume = 0f;
                from.Stop();
                // Clearing the clip keeps GetCurrentMusicClip's fallbacks from reporting the
                // outgoing track.
                from.clip = null;
            }

            // Clearing both fields tells PlayMusic, StopMusic and ResumeMusic that no fade is
            // pending.
            _musicFadeCo = null;
            _musicFade = null;
        }

        IEnumerator FadeOutBoth(float seconds)
        {
            float t = 0f;
            // Start volumes are captured once, so each source falls linearly from its own level.
            float a0 = musicA != null ? musicA.volume : 0f;
            float b0 = musicB != null ? musicB.volume : 0f;

            while (t < seconds)
            {
                t += Time.unscaledDeltaTime;
                float a = seconds <= 0.0001f ? 1f : Mathf.Clamp01(t / seconds);

                if (musicA != null) musicA.volume = Mathf.Lerp(a0, 0f, a);
                if (musicB != null) musicB.volume = Mathf.Lerp(b0, 0f, a);

                yield return null;
            }

            // Both sources end stopped with no clip, so nothing counts as current music
            // afterwards.
            if (musicA != null) { musicA.volume = 0f; musicA.Stop(); musicA.clip = null; }
            if (musicB != null) { musicB.volume = 0f; musicB.Stop(); musicB.clip = null; }

            _musicFadeCo = null;
            _musicFade = null;
        }

        // -------------------------
        // SFX (with pitch, optional)
        // -------------------------
        public void PlaySfx(AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            if (clip == null) return;
            EnsureSources();

            // Pitch belongs to the shared source, so it also changes any earlier SFX one-shot
            // still playing on it. Negative values down to -3 are allowed.
            sfx.pitch = Mathf.Clamp(pitch, -3f, 3f);
            sfx.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        // -------------------------
        // Voice (with pitch, optional)
        // -------------------------
        public void PlayVoice(AudioClip clip, float volume = 1f)
            => PlayVoice(clip, volume, 1f, null);

        /// <summary>
        /// A null interrupt falls back to voiceInterruptPrevious.
        /// </summary>
        public void PlayVoice(AudioClip clip, float volume = 1f, float pitch = 1f, bool? interrupt = null)
        {
            if (clip == null) return;
            EnsureSources();

            bool doInterrupt = interrupt.HasValue ? interrupt.Value : voiceInterruptPrevious;
            // Stop halts every earlier one-shot on the voice source, not just the latest one.
            if (doInterrupt) voice.Stop();

            voice.pitch = Mathf.Clamp(pitch, -3f, 3f);
            voice.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        // -------------------------
        // UI (fixed bus, for global click/back)
        // -------------------------
        public void PlayUI(AudioClip clip, float volume = 1f)
            => PlayUI(clip, volume, 1f, null);

        public void PlayUI(AudioClip clip, float volume = 1f, float pitch = 1f, bool? interrupt = null)
        {
            if (clip == null) return;
            EnsureSources();

            bool doInterrupt = interrupt.HasValue ? interrupt.Value : uiInterruptPrevious;
            // A null interrupt uses uiInterruptPrevious; when interrupting, every earlier UI
            // one-shot is cut off.
            if (doInterrupt) ui.Stop();

            ui.pitch = Mathf.Clamp(pitch, -3f, 3f);
            ui.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        public void PlayUIClick()
        {
            if (string.IsNullOrWhiteSpace(uiClickId)) return;

            // Cache resolved clip
            if (_uiClickClip == null)
            {
                // The path returned by NovelAutoPath.ResolveUiPath is used as the Resources path.
                var resolved = NovelAutoPath.ResolveUiPath(uiClickId);
                _uiClickClip = LoadClipCached(resolved);
            }

            // If the load failed, the clip stays null and PlayUI returns silently. The next click
            // resolves again, and the cache returns the same null.
            PlayUI(_uiClickClip, uiClickVolume, uiClickPitch);
        }
    }
}
