/*
 * Moves UI layers to create a parallax effect from look and tilt input, read each frame from the
 * shared input router. Look and tilt add to one shared virtual offset in normalized space. The
 * offset drifts back to center when both inputs are idle, and is clamped and dead-zoned before
 * being scaled to pixels. Each layer then eases toward its Awake-captured base position plus that
 * pixel offset times its own factor. Awake must run before layers move, because the base positions
 * come from where the layers sit at that point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VN
{
    public sealed class ParallaxController : MonoBehaviour
    {
        [System.Serializable]
        public sealed class ParallaxLayer
        {
            public RectTransform rect;
            /// <summary>
            /// Filled in Awake from the layer's starting anchored position; every frame's target
            /// position is measured from this point.
            /// </summary>
            [HideInInspector] public Vector2 basePos;
            public string name = "bg";
            /// <summary>
            /// Share of the pixel offset this layer moves by: 0.2 moves it one fifth of
            /// amplitudePixels at full deflection, and 0 pins it in place.
            /// </summary>
            public float factor = 0.2f; // per layer
        }

        /// <summary>
        /// Offsets closer to zero than this on an axis are output as zero, though the stored offset
        /// keeps its value.
        /// </summary>
        public float deadZone = 0.04f;
        /// <summary>
        /// Largest absolute value each axis of the virtual offset may reach.
        /// </summary>
        public float clamp01 = 0.90f;
        public float amplitudePixels = 60f;
        public float smooth = 14f;

        [Header("Input")]
        [Tooltip("Mouse delta sensitivity in normalized parallax space.")]
        public float mouseDeltaSensitivity = 0.0035f;
        [Tooltip("Gamepad right stick speed in normalized parallax space.")]
        public float stickSpeed = 1.4f;
        [Tooltip("Phone gyro tilt speed in normalized parallax space.")]
        public float tiltSpeed = 0.65f;
        [Tooltip("How fast parallax returns to center when input stops.")]
        public float recenterSpeed = 1.5f;
        public bool invertY = false;
        public List<ParallaxLayer> layers = new List<ParallaxLayer>();

        /// <summary>
        /// Accumulated normalized offset in the range -clamp01..clamp01 on each axis; it persists
        /// across frames so input builds up instead of snapping.
        /// </summary>
        private Vector2 _virtualOffset;

        /// <summary>
        /// Layers added after this point keep basePos at zero, so they would slide toward the
        /// anchor origin.
        /// </summary>
        void Awake()
        {
            foreach (var l in layers)
            {
                if (l != null && l.rect != null)
                    l.basePos = l.rect.anchoredPosition;
            }
        }

        /// <summary>
        /// Matches names case-insensitively and changes only the first matching layer; an unknown
        /// name changes nothing.
        /// </summary>
        public void SetFactor(string layerName, float factor)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                if (!string.Equals(layers[i].name, layerName, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                layers[i].factor = factor;
                return;
            }
        }

        void Update()
        {
            VNInputRouter input = VNInputRouter.I;
            if (input == null)
                return;

            Vector2 look = input.ParallaxLookValue();
            Vector2 tilt = input.ParallaxTiltValue();

            // Look values up to length 1.05 count as a stick rate and are scaled by frame time.
            // Larger values count as a per-frame mouse delta. For example, a stick at (0.5,0) adds
            // 0.7 per second, while a mouse delta of (200,0) adds 0.7 at once.
            if (look.sqrMagnitude <= 1.05f * 1.05f)
                _virtualOffset += look * stickSpeed * Time.unscaledDeltaTime;
            else
                _virtualOffset += look * mouseDeltaSensitivity;

            if (tilt.sqrMagnitude > 0.000001f)
                _virtualOffset += tilt * tiltSpeed * Time.unscaledDeltaTime;

            // Recentering runs only when both inputs are effectively idle, so it never fights
            // active input.
            if (look.sqrMagnitude < 0.0001f && tilt.sqrMagnitude < 0.0001f)
            {
                // Frame-rate independent exponential decay: with recenterSpeed 1.5, about 22% of
                // the offset remains after one second. Unscaled time keeps it running while
                // timeScale is 0.
                float recenter = 1f - Mathf.Exp(-recenterSpeed * Time.unscaledDeltaTime);
                _virtualOffset = Vector2.Lerp(_virtualOffset, Vector2.zero, recenter);
            }

            _virtualOffset.x = Mathf.Clamp(_virtualOffset.x, -clamp01, clamp01);
            _virtualOffset.y = Mathf.Clamp(_virtualOffset.y, -clamp01, clamp01);

            float nx = Mathf.Abs(_virtualOffset.x) < deadZone ? 0f : _virtualOffset.x;
            float ny = Mathf.Abs(_virtualOffset.y) < deadZone ? 0f : _virtualOffset.y;
            if (invertY)
                ny = -ny;

            // At the 0.9 clamp and 60 pixels, the target is 54 pixels, so a layer with factor 0.2
            // moves 10.8 pixels from its base.
            Vector2 target = new Vector2(nx, ny) * amplitudePixels;

            // Fraction of the remaining distance each layer covers this frame, independent of
            // frame rate; higher smooth values follow the target more tightly.
            float t = 1f - Mathf.Exp(-smooth * Time.unscaledDeltaTime);

            foreach (var l in layers)
            {
                if (l == null || l.rect == null)
                    continue;

                Vector2 desired = l.basePos + target * l.factor;
                l.rect.anchoredPosition = Vector2.Lerp(l.rect.anchoredPosition, desired, t);
            }
        }
    }
}
