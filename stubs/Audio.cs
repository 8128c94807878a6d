// Stand-in for the Unity engine (there is no engine here): audio sources and mixers are silent
// devices that only keep their state, so the host can show what would be playing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        /// <summary>Stand-in only: the last clip played through PlayOneShot.</summary>
        public AudioClip lastOneShot;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = true;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => lastOneShot = clip;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        /// <summary>Stand-in only: a mixer asset with these exposed parameters, each at 0 dB.</summary>
        public AudioMixer(params string[] exposedParameters)
        {
            foreach (var p in exposedParameters) parameters[p] = 0f;
        }

        /// <summary>False for a parameter the mixer does not expose.</summary>
        public bool SetFloat(string name, float value)
        {
            if (!parameters.ContainsKey(name)) return false;
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
    }
}
