using UnityEngine;

namespace VN
{
    /// <summary>
    /// One place that turns keys, mouse and tilt into the game's actions, so every script asks for
    /// "advance" or "back" instead of reading keys itself.
    /// </summary>
    public sealed class VNInputRouter : MonoBehaviour
    {
        public static VNInputRouter I { get; private set; }

        Vector2 _lastMouse;
        Vector2 _look;
        bool _hasMouse;

        void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        void Update()
        {
            // The look value is the mouse movement since the last frame, in pixels.
            Vector2 mouse = Input.mousePosition;
            _look = _hasMouse ? mouse - _lastMouse : Vector2.zero;
            _lastMouse = mouse;
            _hasMouse = true;
        }

        public bool AdvancePressedThisFrame()
            => Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0);

        public bool AdvanceHeld() => Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.Return);

        public bool ConfirmPressedThisFrame()
            => Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space);

        public bool UpPressedThisFrame() => Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W);

        public bool DownPressedThisFrame() => Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S);

        /// <summary>
        /// Keys 1..9 on the top row or the keypad give 0..8; no number key gives -1.
        /// </summary>
        public int NumericChoicePressedThisFrame()
        {
            for (int i = 0; i < 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                    return i;
            }
            return -1;
        }

        public bool BackPressedThisFrame() => Input.GetKeyDown(KeyCode.Escape);

        public bool QuickSavePressedThisFrame() => Input.GetKeyDown(KeyCode.F5);

        public bool QuickLoadPressedThisFrame() => Input.GetKeyDown(KeyCode.F9);

        public bool HistoryPressedThisFrame() => Input.GetKeyDown(KeyCode.H);

        public bool SkipHeld() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        public bool AnySubmitOrSkipPressedThisFrame() => AdvancePressedThisFrame() || BackPressedThisFrame();

        public Vector2 ParallaxLookValue() => _look;

        public Vector2 ParallaxTiltValue()
        {
            Vector3 a = Input.acceleration;
            return new Vector2(a.x, a.y);
        }
    }
}
