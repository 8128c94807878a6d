/*
 * A Unity component that lets the user step through a fixed list of options, shows the current
 * option's display text in a TextMeshPro label, and reports the index and stored value through the
 * Changed event. Step picks the neighbouring index and hands it to SetIndex. SetIndex clamps the
 * index, refreshes the label and raises Changed unless notify is false or the _suppress flag is
 * set. SetIndexQuiet sets that flag around its call. FindIndexByValue turns a saved string back
 * into an index.
 */
using System;
using TMPro;
using UnityEngine;

namespace VN
{
    /// <summary>
    /// Выбор из заранее заданного набора строк (например: язык, тип ввода).
    /// Доступен из кода: Changed(index, value).
    /// </summary>
    public sealed class VNChoiceStepper : MonoBehaviour
    {
        [Header("UI")]
        public TMP_Text valueLabel;

        [Header("Options")]
        public string[] displayOptions;  // что показываем
        public string[] valueOptions;    // что сохраняем (если null или длина не совпадает → берутся displayOptions)

        [Header("State")]
        public int index = 0;

        public bool wrap = true;

        public event Action<int, string> Changed;

        private bool _suppress;

        public int Count => displayOptions != null ? displayOptions.Length : 0;

        public string CurrentValue
        {
            get
            {
                if (Count <= 0) return string.Empty;
                // Clamping here covers an index set out of range in the Inspector; for example,
                // index 5 with 3 options reads option 2.
                int i = Mathf.Clamp(index, 0, Count - 1);
                // The stored values are used only when both arrays have the same length; with 3
                // display options and 2 values, the display text is returned instead.
                if (valueOptions != null && valueOptions.Length == Count)
                    return valueOptions[i] ?? string.Empty;
                return displayOptions[i] ?? string.Empty;
            }
        }

        private void OnEnable()
        {
            RefreshLabel();
        }
        
        public void Step(int direction, bool notify = true)
        {
            if (Count <= 0) return;

            // A direction of -5 becomes -1 and a direction of 0 becomes +1, so each step always
            // moves by exactly one item.
            int dir = Math.Sign(direction);
            if (dir == 0) dir = 1;

            int next = index + dir;

            if (wrap)
            {
                // With wrap on and Count 3, stepping back from 0 gives 2 and stepping forward from
                // 2 gives 0.
                if (next < 0) next = Count - 1;
                else if (next >= Count) next = 0;
            }
            else
            {
                // Without wrap the index stays at the end, but SetIndex still runs, so Changed
                // fires again with the same index.
                next = Mathf.Clamp(next, 0, Count - 1);
            }

            SetIndex(next, notify);
        }
        
        public void SetIndex(int i, bool notify = true)
        {
            // With an empty list the index resets to 0 and the label is cleared, and Changed is
            // not raised.
            if (Count <= 0)
            {
                index = 0;
                RefreshLabel();
                return;
            }

            index = Mathf.Clamp(i, 0, Count - 1);
            RefreshLabel();

            if (notify && !_suppress)
                Changed?.Invoke(index, CurrentValue);
        }
        
        /// <summary>
        /// Установить индекс без вызова Changed (для инициализации значения из настроек).
        /// </summary>
        public void SetIndexQuiet(int i)
        {
            // The flag is cleared right after the call, so later SetIndex calls notify again.
            _suppress = true;
            SetIndex(i, notify: false);
            _suppress = false;
        }

        /// <summary>
        /// Найти индекс по строке значения (valueOptions) или по отображаемому тексту (displayOptions).
        /// Если не найдено — 0 (первый).
        /// </summary>
        public int FindIndexByValue(string value)
        {
            if (Count <= 0) return 0;
            // A null or blank value maps to index 0, just like a miss.
            if (string.IsNullOrWhiteSpace(value)) return 0;

            string v = value.Trim();

            // A stored-value match wins over a display-text match, so a string found in both
            // arrays resolves through valueOptions first.
            if (valueOptions != null && valueOptions.Length == Count)
            {
                for (int i = 0; i < Count; i++)
                    if (string.Equals(valueOptions[i], v, StringComparison.OrdinalIgnoreCase))
                        return i;
            }

            for (int i = 0; i < Count; i++)
                if (string.Equals(displayOptions[i], v, StringComparison.OrdinalIgnoreCase))
                    return i;

            // A miss returns 0, so callers cannot tell a miss from a real match on the first
            // option.
            return 0;
        }

        public void RefreshLabel()
        {
            if (valueLabel == null) return;

            if (Count <= 0)
            {
                valueLabel.text = "";
                return;
            }

            // The label always shows the display text and never the stored value.
            int i = Mathf.Clamp(index, 0, Count - 1);
            valueLabel.text = displayOptions[i] ?? "";
        }
    }
}
