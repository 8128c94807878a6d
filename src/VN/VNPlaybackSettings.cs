/*
 * Holds the skip and auto playback flags with their timing and skip-policy settings. Each frame it
 * also turns on skip while the router reports the skip input held, then restores the previous skip
 * value when the input is released.
 */
using UnityEngine;

namespace VN
{
    public sealed class VNPlaybackSettings : MonoBehaviour
    {
        [Header("Modes")]
        public bool skip = false;
        public bool auto = false;

        /// <summary>
        /// Value of skip just before the hold began, so a skip already on before the hold stays on
        /// afterward.
        /// </summary>
        bool _prevSkip;
        /// <summary>
        /// True while a hold is in progress, so the transitions above run once per press and once
        /// per release.
        /// </summary>
        bool _holding;

        void Update()
        {
            if (!holdCtrlToSkip)
                return;

            VNInputRouter input = VNInputRouter.I;
            if (input == null) return;

            bool skipHeld = input.SkipHeld();

            if (skipHeld && !_holding)
            {
                _holding = true;
                _prevSkip = skip;
                skip = true;
            }
            else if (!skipHeld && _holding)
            {
                _holding = false;
                skip = _prevSkip;
            }
        }

        [Header("Auto timings")]
        public float autoDelay = 1.2f;
        public float autoMinChars = 20f;
        public float autoCharsPerSec = 30f;

        [Header("Skip policy")]
        public bool skipTransitions = true;
        public bool skipPause = true;
        public bool skipSounds = true;

        [Header("Hold-to-skip")]
        public bool holdCtrlToSkip = true;
    }
}
