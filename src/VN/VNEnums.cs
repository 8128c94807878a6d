/*
 * Declares enums for audio buses, transition kinds, easing curves and platform profiles.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace VN
{
    public enum VNAudioBus { Master, Music, Sfx, Voice, UI }
    public enum TransitionType { None, Fade, Dissolve }
    public enum EaseType { Linear, In, Out, InOut }
    public enum VNPlatformProfile { Auto, Desktop, Mobile, TV }
}
