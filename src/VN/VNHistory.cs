/*
 * Keeps a bounded log of spoken lines and shows it in a panel that can be toggled on and off.
 * VNHistory appends who/text pairs and drops the oldest ones once maxEntries is exceeded.
 * VNHistoryUI reads those entries and rebuilds one text object per entry whenever the panel opens,
 * or when the language changes while the panel is visible. It also pauses the NovelVM while the
 * panel is shown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VN
{
    public sealed class VNHistory : MonoBehaviour
    {
        [System.Serializable]
        public struct Entry
        {
            public string who;
            public string text;
            public Entry(string who, string text) { this.who = who; this.text = text; }
        }

        public int maxEntries = 500;
        public readonly List<Entry> entries = new List<Entry>();

        public void Add(string who, string text)
        {
            entries.Add(new Entry(who, text));
            // Trims from the front so the newest lines survive. With maxEntries 500, the 501st Add
            // calls RemoveRange(0, 1) and drops only the oldest entry. A maxEntries of 0 empties
            // the list after every Add.
            if (entries.Count > maxEntries)
                entries.RemoveRange(0, entries.Count - maxEntries);
        }

        public void Clear()
        {
            entries.Clear();
        }
    }

    public sealed class VNHistoryUI : MonoBehaviour
    {
        public NovelVM vm;
        public VNHistory history;

        public GameObject historyPanel;
        public Transform content;
        public TMP_Text linePrefab;

        [Header("Names")]
        public bool showNarratorName = false;
        public string narratorLocalizationKey = "history.narrator";
        public string narratorFallback = "Narrator";

        void Awake()
        {
            if (historyPanel != null) historyPanel.SetActive(false);
        }

        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled or destroyed UI
        /// from receiving language-change callbacks.
        /// </summary>
        void OnEnable()  { VNLocalizationService.Changed += OnLocalizationChanged; }
        void OnDisable() { VNLocalizationService.Changed -= OnLocalizationChanged; }

        void OnLocalizationChanged(string _)
        {
            if (historyPanel != null && historyPanel.activeSelf)
                Rebuild();
        }

        void Update()
        {
            var input = VNInputRouter.I;
            if (input == null) return;

            // The same input toggles the panel: it closes when the panel is visible and opens
            // otherwise.
            if (input.HistoryPressedThisFrame())
            {
                if (historyPanel != null && historyPanel.activeSelf) Close();
                else Open();
            }
        }

        public void Open()
        {
            if (historyPanel == null || history == null) return;
            // Rebuild runs before the panel is shown, so the first visible frame already lists the
            // current entries.
            Rebuild();
            historyPanel.SetActive(true);
            vm.SetPaused(true);
        }

        public void Close()
        {
            if (historyPanel == null) return;
            historyPanel.SetActive(false);
            vm.SetPaused(false);
        }

        public void Rebuild()
        {
            // clear old children
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);

            foreach (var e in history.entries)
            {
                var line = Instantiate(linePrefab, content);

                // An empty who shows the text alone. "narrator" in any case shows a localized name
                // only when showNarratorName is set. Any other who becomes a prefix, so who
                // "Akira" with text "Hi" gives "Akira: Hi".
                bool isNarr = !string.IsNullOrWhiteSpace(e.who) &&
                              e.who.Equals("narrator", System.StringComparison.OrdinalIgnoreCase);

                string who = "";
                if (!string.IsNullOrWhiteSpace(e.who))
                {
                    if (isNarr)
                    {
                        if (showNarratorName)
                            who = L(narratorLocalizationKey, narratorFallback) + ": ";
                    }
                    else
                    {
                        who = e.who + ": ";
                    }
                }

                line.text = who + e.text;
            }
        }

        /// <summary>
        /// Returns fallback whenever no localization service instance exists.
        /// </summary>
        static string L(string key, string fallback)
        {
            return VNLocalizationService.I != null
                ? VNLocalizationService.I.Get(key, fallback)
                : fallback;
        }
    }
}
