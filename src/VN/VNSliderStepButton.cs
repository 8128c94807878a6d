/*
 * Turns a Button on the same object into a fixed-step control for a Slider. Each click moves the
 * slider value by step in the chosen direction, clamps it to the slider's range and can snap it to
 * the step grid. Awake attaches the click listener and OnDestroy removes it. On Awake and on every
 * enable, the slider can be made non-interactable, transition-free and unnavigable, so only these
 * buttons change it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VN
{
    [DisallowMultipleComponent]
    public sealed class VNSliderStepButton : MonoBehaviour
    {
        [Header("Refs")]
        [Tooltip("Slider whose value will be stepped when this button is pressed.")]
        public Slider target;

        [Header("Step")]
        [Tooltip("Added to the slider value per click (absolute units). For volumes 0..1 use 0.2 for 20% steps.")]
        public float step = 0.2f;

        [Tooltip("-1 for left, +1 for right.")]
        public int direction = +1;

        [Header("Behaviour")]
        [Tooltip("If enabled, the target slider becomes non-interactable (prevents drag).")]
        public bool disableTargetDrag = true;

        [Tooltip("Also set target.transition = None when disabling drag, so visuals don't dim.")]
        public bool forceNoTransitionWhenDisabled = true;

        [Tooltip("If enabled, value is snapped to exact step increments (helps avoid float drift).")]
        public bool snapToStep = true;

        private Button _btn;

        private void Awake()
        {
            // If there is no Button on this object, no listener is attached and clicks do nothing.
            _btn = GetComponent<Button>();
            if (_btn != null)
                _btn.onClick.AddListener(OnClick);

            ApplySliderDragPolicy();
        }

        private void OnEnable()
        {
            // The lock is applied again on every enable, so it holds each time the object becomes
            // active.
            ApplySliderDragPolicy();
        }

        private void ApplySliderDragPolicy()
        {
            if (!disableTargetDrag) return;
            if (target == null) return;

            // Prevent mouse dragging entirely.
            target.interactable = false;

            // Avoid fade/tint jitter.
            if (forceNoTransitionWhenDisabled)
                target.transition = Selectable.Transition.None;

            // Make sure it never steals navigation.
            target.navigation = new Navigation { mode = Navigation.Mode.None };
        }

        private void OnClick()
        {
            if (target == null) return;
            // A zero step would change nothing, and it would divide by zero when snapping.
            if (Mathf.Approximately(step, 0f)) return;

            // Any negative direction counts as -1 and zero or positive counts as +1, so the
            // magnitude is ignored.
            float dir = (direction < 0) ? -1f : 1f;

            float next = target.value + step * dir;
            next = Mathf.Clamp(next, target.minValue, target.maxValue);

            if (snapToStep)
            {
                // Snap relative to the slider's own range so it behaves nicely.
                float min = target.minValue;

                // Round to nearest multiple of step within [min..max]
                float snapped = Mathf.Round((next - min) / step) * step + min;
                // For example, with min 0, max 1 and step 0.2, a value of 0.59 stepped up gives
                // 0.79, which snaps to round(3.95) * 0.2 = 0.8. Clamping again keeps a snap past
                // max inside the range.
                next = Mathf.Clamp(snapped, target.minValue, target.maxValue);
            }

            target.value = next;
        }

        private void OnDestroy()
        {
            if (_btn != null)
                _btn.onClick.RemoveListener(OnClick);
        }
    }
}
