/*
 * Builds a load menu of slot buttons numbered 1 to slotCount from VNSaveSlotStorage, showing each
 * filled slot's preview, label or generic text and its thumbnail, and disabling empty slots.
 * Clicking a filled slot goes through RequestLoad, which either raises onLoadConfirmed at once or
 * stores the slot in _pendingSlot and shows a confirm dialog whose Yes button raises it.
 * _pendingSlot is shared by RequestLoad, RefreshConfirmText, ConfirmYes and HideConfirm, and -1
 * means nothing is pending. Localization changes redraw whatever is open, and the back input
 * closes the dialog before the panel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VN
{
    /// <summary>
    /// Load panel:
    /// - Spawn one button per manual slot into slotsGrid
    /// - Click delegates load request to onLoadConfirmed
    /// </summary>
    public sealed class MainMenuLoadPanelController : MonoBehaviour
    {
        /// <summary>
        /// Slots are numbered from 1 to slotCount inclusive, so zero or a negative value spawns no
        /// buttons.
        /// </summary>
        [Header("Config")]
        public int slotCount = 8;
        public bool closeOnEsc = true;

        [Header("UI")]
        public GameObject panelRoot;
        public Transform slotsGrid;
        /// <summary>
        /// For each spawned copy, the first TMP_Text child gets the slot text and the first
        /// RawImage child gets the thumbnail.
        /// </summary>
        public Button slotButtonPrefab;
        public Button btnClose;

        [Header("Confirm")]
        public GameObject confirmPanel;
        public TMP_Text confirmText;
        public Button confirmYes;
        public Button confirmNo;

        [Header("Events")]
        public IntEvent onLoadConfirmed;

        [System.Serializable]
        public sealed class IntEvent : UnityEngine.Events.UnityEvent<int> { }

        /// <summary>
        /// Holds one decoded thumbnail per slot. Entries survive RefreshSlots, so each slot is
        /// decoded once per controller lifetime, and the textures are destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _thumbCache = new();
        /// <summary>
        /// Any value of 0 or less is treated as no pending slot.
        /// </summary>
        private int _pendingSlot = -1;

        private void OnEnable()
        {
            VNLocalizationService.Changed += OnLocalizationChanged;
        }

        private void OnDisable()
        {
            VNLocalizationService.Changed -= OnLocalizationChanged;
        }

        /// <summary>
        /// Only visible parts are redrawn; the argument is ignored.
        /// </summary>
        private void OnLocalizationChanged(string _)
        {
            if (IsOpen()) RefreshSlots();
            if (IsConfirmOpen()) RefreshConfirmText();
        }

        private static string L(string key, string fallback)
        {
            return VNLocalizationService.I != null
                ? VNLocalizationService.I.Get(key, fallback)
                : fallback;
        }

        /// <summary>
        /// Without a service instance the fallback is formatted directly, e.g. "Load slot {0}?"
        /// with 3 gives "Load slot 3?".
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            return VNLocalizationService.I != null
                ? VNLocalizationService.I.Format(key, fallback, args)
                : string.Format(fallback, args);
        }

        private void RefreshConfirmText()
        {
            if (confirmText == null || _pendingSlot <= 0) return;
            confirmText.text = LF("confirm.load_slot", "Load slot {0}?", _pendingSlot);
        }

        private void UiClick()
        {
            VNAudioManager.I?.PlayUIClick();
        }

        /// <summary>
        /// Each wired button plays the UI click sound before its action runs.
        /// </summary>
        private void WireClick(Button b, System.Action action)
        {
            if (b == null) return;
            b.onClick.AddListener(() =>
            {
                UiClick();
                action?.Invoke();
            });
        }

        /// <summary>
        /// The panel and the dialog both start hidden, so nothing shows until Open is called.
        /// </summary>
        private void Awake()
        {
            if (btnClose != null) WireClick(btnClose, Close);
            if (confirmNo != null) WireClick(confirmNo, HideConfirm);

            if (confirmYes != null)
                WireClick(confirmYes, ConfirmYes);

            HideConfirm();

            if (panelRoot != null) panelRoot.SetActive(false);
        }

        /// <summary>
        /// One back press hides an open dialog, and a second press closes the panel.
        /// </summary>
        private void Update()
        {
            if (!closeOnEsc) return;
            if (!IsOpen()) return;

            var r = VNInputRouter.I;
            if (r == null) return;

            if (r.BackPressedThisFrame())
            {
                if (IsConfirmOpen())
                    HideConfirm();
                else
                    Close();
            }
        }

        public bool IsOpen()
        {
            return panelRoot != null && panelRoot.activeSelf;
        }

        /// <summary>
        /// Slots are rebuilt on every open so that storage changes made while closed show up.
        /// </summary>
        public void Open()
        {
            if (panelRoot != null) panelRoot.SetActive(true);
            HideConfirm();
            RefreshSlots();
        }

        public void Close()
        {
            // HideConfirm runs first so no pending slot survives the close.
            HideConfirm();
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        private bool IsConfirmOpen()
        {
            return confirmPanel != null && confirmPanel.activeSelf;
        }

        private void HideConfirm()
        {
            _pendingSlot = -1;
            if (confirmPanel != null) confirmPanel.SetActive(false);
        }

        private void ConfirmYes()
        {
            if (_pendingSlot <= 0)
            {
                HideConfirm();
                return;
            }

            // The slot is copied first because HideConfirm resets _pendingSlot to -1.
            int slot = _pendingSlot;
            HideConfirm();
            onLoadConfirmed?.Invoke(slot);
        }

        public void RefreshSlots()
        {
            // Without a grid or a prefab the existing buttons are left untouched.
            if (slotsGrid == null || slotButtonPrefab == null)
                return;

            // Clear existing
            for (int i = slotsGrid.childCount - 1; i >= 0; i--)
                Destroy(slotsGrid.GetChild(i).gameObject);

            // Spawn
            for (int slot = 1; slot <= slotCount; slot++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared across
                // iterations; capturing slot directly would make every button use slotCount + 1.
                int s = slot;

                var btn = Instantiate(slotButtonPrefab, slotsGrid);
                btn.name = $"LoadSlot_{s}";

                // Existence is checked once here; RequestLoad checks again at click time.
                bool has = SlotExists(s);

                // Empty slot must not be clickable
                btn.interactable = has;

                // Only read meta if slot exists (perf)
                SaveSlotMeta meta = has ? TryReadMeta(s) : null;

                ApplySlotVisual(btn, s, has, meta);

                // Avoid stacking listeners if prefab instance is recycled oddly
                btn.onClick.RemoveAllListeners();
                // Empty slots get no listener, so they stay inert even if made interactable.
                if (has)
                {
                    btn.onClick.AddListener(() =>
                    {
                        UiClick();
                        RequestLoad(s);
                    });
                }
            }
        }

        private void RequestLoad(int slot)
        {
            // The slot file may have disappeared since the list was built.
            if (!SlotExists(slot)) return;

            if (confirmPanel == null || confirmYes == null || confirmNo == null)
            {
                onLoadConfirmed?.Invoke(slot);
                return;
            }

            // This is set before RefreshConfirmText because that method reads it.
            _pendingSlot = slot;
            RefreshConfirmText();
            confirmPanel.SetActive(true);
        }

        /// <summary>
        /// Text priority is preview, then label, then a generic saved line; e.g. slot 2 with
        /// preview P shows "Slot 2: P" in the fallback form.
        /// </summary>
        private void ApplySlotVisual(Button slotButton, int slot, bool has, SaveSlotMeta meta)
        {
            // --- Text ---
            var tmp = slotButton.GetComponentInChildren<TMP_Text>(includeInactive: true);
            if (tmp != null)
            {
                if (!has)
                {
                    tmp.text = LF("slot.mainmenu.empty", "Slot {0} (empty)", slot);
                }
                else
                {
                    string preview = (meta != null && !string.IsNullOrEmpty(meta.preview)) ? meta.preview : "";
                    string label = (meta != null && !string.IsNullOrEmpty(meta.label)) ? meta.label : "";

                    if (!string.IsNullOrEmpty(preview))
                        tmp.text = LF("slot.mainmenu.preview", "Slot {0}: {1}", slot, preview);
                    else if (!string.IsNullOrEmpty(label))
                        tmp.text = LF("slot.mainmenu.label", "Slot {0} [{1}]", slot, label);
                    else
                        tmp.text = LF("slot.saved", "Slot {0} — Saved", slot);
                }
            }

            // --- Thumbnail ---
            var rawImg = slotButton.GetComponentInChildren<RawImage>(includeInactive: true);
            if (rawImg != null)
            {
                if (!has)
                {
                    rawImg.texture = null;
                    rawImg.gameObject.SetActive(false);
                    return;
                }

                // A null texture means there is no thumbnail or it failed to decode, and the image
                // is then hidden.
                var tex = GetThumb(slot);
                rawImg.texture = tex;
                rawImg.gameObject.SetActive(tex != null);
            }
        }

        private bool SlotExists(int slot)
        {
            return VNSaveSlotStorage.SlotExists(slot);
        }

        private SaveSlotMeta TryReadMeta(int slot)
        {
            return VNSaveSlotStorage.TryReadMeta(slot);
        }

        private Texture2D GetThumb(int slot)
        {
            // Unity's null check also rejects textures destroyed elsewhere, so these are decoded
            // again.
            if (_thumbCache.TryGetValue(slot, out var cached) && cached != null)
                return cached;

            var png = VNSaveSlotStorage.TryReadThumbPng(slot);
            if (png == null || png.Length == 0) return null;

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, png))
            {
                // Failed decodes are not cached, so they are retried on the next refresh.
                Destroy(tex);
                return null;
            }

            _thumbCache[slot] = tex;
            return tex;
        }

        private void OnDestroy()
        {
            // Textures created at runtime must be destroyed explicitly to free their memory.
            foreach (var kv in _thumbCache)
                if (kv.Value != null) Destroy(kv.Value);
            _thumbCache.Clear();
        }
    }
}
