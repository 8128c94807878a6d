// Stand-in for the Unity engine (there is no engine here): the UI components, events and event
// system the game's scripts use. Nothing is drawn; Button.Click stands in for a pointer click.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => calls.Clear();

        public void Invoke()
        {
            foreach (var c in calls.ToArray()) c();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => calls.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var c in calls.ToArray()) c(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        void OnEnable()
        {
            if (current == null) current = this;
        }

        /// <summary>
        /// In this stub, disabling the current event system only clears current to null. Unity's
        /// EventSystem instead passes current to another enabled EventSystem when one remains.
        /// </summary>
        void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;

        /// <summary>Placeholder sprites have no pixel size, so the rect keeps its size.</summary>
        public void SetNativeSize() { }
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>Stand-in only: a pointer click, which reaches onClick only on an active, interactable button.</summary>
        public void Click()
        {
            if (gameObject.activeInHierarchy && enabled && interactable) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue = 0f;
        public float maxValue = 1f;
        [SerializeField] float m_Value;

        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
