/*
 * Runs the in-game system menu. Opening it pauses the novel view model, and optionally the music,
 * and shows a home view from which the player can switch to save or load grids, open settings, or
 * ask to exit to the main menu. Slot buttons are built once in Awake into two grids, then
 * refreshed from the view model's slot existence, metadata and PNG thumbnails, which are decoded
 * and cached per slot. Delete, load and exit share one confirm panel, and _confirmKind with the
 * pending slot fields records what Yes will do. Update handles back, quick-save and quick-load
 * input, with back unwinding settings, then confirm, then save/load view, then the menu.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VN
{
    public sealed class VNSystemMenu : MonoBehaviour
    {
        [Header("Refs")]
        public NovelVM vm;

        public GameObject systemMenuPanel;
        public GameObject homePanel;

        /// <summary>
        /// Invoked only after the player confirms exit, after the music stop is requested and
        /// before the menu closes.
        /// </summary>
        public UnityEvent onExitMainMenu;

        [Header("Top Buttons")]
        public Button btnContinue;
        public Button btnSave;
        public Button btnLoad;
        public Button btnClose;
        public Button btnExitMainMenu;

        [Header("Settings (optional)")]
        public Button btnSettings;
        public VNSettingsPanelUI settingsPanel;

        [Header("Panels")]
        public GameObject savesPanel;
        public GameObject loadsPanel;

        [Header("Music policy (optional)")]
        [Tooltip("If true, music is paused while the System Menu is open.")]
        public bool pauseMusicWhileMenuOpen = true;
        [Tooltip("Fade seconds when exiting to Main Menu (stops current music).")]
        public float exitMainMenuMusicFade = 0.25f;

        [Header("Delete Confirm (optional)")]
        public GameObject deleteConfirmPanel;
        public TMP_Text deleteConfirmText;
        public Button deleteYes;
        public Button deleteNo;

        [Header("Slots")]
        public Transform savesGrid;
        public Transform loadsGrid;

        public Button slotButtonPrefab;
        /// <summary>
        /// Slots are numbered 1..slotCount. In each grid, child index i is treated as slot i+1, so
        /// the grids should hold only the buttons BuildSlots creates, in order.
        /// </summary>
        public int slotCount = 12;
        /// <summary>
        /// Decoded thumbnails keyed by slot number. The menu creates these textures and destroys
        /// them in ClearThumbCache.
        /// </summary>
        readonly Dictionary<int, Texture2D> _thumbCache = new();

        void UiClick() => VNAudioManager.I?.PlayUIClick();

        /// <summary>
        /// Skips a null button; otherwise adds a listener that plays the UI click before running
        /// the action.
        /// </summary>
        void WireClick(Button b, System.Action action)
        {
            if (b == null) return;
            b.onClick.AddListener(() =>
            {
                UiClick();
                action?.Invoke();
            });
        }

        bool IsSettingsOpen()
            => settingsPanel != null && settingsPanel.IsOpen();

        void OpenSettings()
        {
            // A missing settings panel only logs a warning, so the menu stays on its current view.
            if (settingsPanel == null)
            {
                Debug.LogWarning("[VNSystemMenu] Settings requested but settingsPanel is null.");
                return;
            }

            // Prevent global ESC router from closing both Settings and SystemMenu in one press.
            _settingsPrevCloseOnEsc = settingsPanel.closeOnEsc;
            settingsPanel.closeOnEsc = false;

            // Hide Save/Load UI so the Settings panel is clearly visible on top.
            if (homePanel != null) homePanel.SetActive(false);
            if (savesPanel != null) savesPanel.SetActive(false);
            if (loadsPanel != null) loadsPanel.SetActive(false);
            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);

            // Any pending delete, load or exit confirmation is dropped rather than left waiting
            // behind the settings panel.
            _confirmKind = ConfirmKind.None;
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;

            settingsPanel.Open();
        }

        /// <summary>
        /// Restores the closeOnEsc value saved in OpenSettings. goHome true returns to the home
        /// view, which is what the back key uses.
        /// </summary>
        void CloseSettings(bool goHome)
        {
            if (settingsPanel == null) return;

            settingsPanel.Close();
            settingsPanel.closeOnEsc = _settingsPrevCloseOnEsc;

            if (goHome)
                ShowHome();
        }

        void OnEnable()
        {
            VNLocalizationService.Changed += OnLocalizationChanged;
        }

        void OnDisable()
        {
            VNLocalizationService.Changed -= OnLocalizationChanged;
        }

        /// <summary>
        /// The language argument is ignored; every change triggers a refresh.
        /// </summary>
        void OnLocalizationChanged(string _)
        {
            RefreshVisibleTexts();
        }

        void RefreshVisibleTexts()
        {
            // A hidden menu is skipped, because the Show methods and Open call RefreshSlots
            // anyway.
            if (systemMenuPanel == null || !systemMenuPanel.activeSelf)
                return;

            if (deleteConfirmPanel != null && deleteConfirmPanel.activeSelf)
                RefreshConfirmText();

            RefreshSlots();
        }

        /// <summary>
        /// Uses the pending slot fields, so it must run after they are set. ConfirmKind.None leaves
        /// the text untouched.
        /// </summary>
        void RefreshConfirmText()
        {
            if (deleteConfirmText == null)
                return;

            switch (_confirmKind)
            {
                case ConfirmKind.Delete:
                    deleteConfirmText.text = LF("confirm.delete_slot", "Delete slot {0}?", _pendingDeleteSlot);
                    break;
                case ConfirmKind.Load:
                    deleteConfirmText.text = LF("confirm.load_slot", "Load slot {0}?", _pendingLoadSlot);
                    break;
                case ConfirmKind.ExitMainMenu:
                    deleteConfirmText.text = L("confirm.exit_to_main_menu", "Exit to Main Menu?");
                    break;
            }
        }

        /// <summary>
        /// Returns the fallback text when no localization service exists.
        /// </summary>
        static string L(string key, string fallback)
            => VNLocalizationService.I != null ? VNLocalizationService.I.Get(key, fallback) : fallback;

        /// <summary>
        /// Without a service, the fallback is formatted directly: "Delete slot {0}?" with 3 gives
        /// "Delete slot 3?".
        /// </summary>
        static string LF(string key, string fallback, params object[] args)
            => VNLocalizationService.I != null ? VNLocalizationService.I.Format(key, fallback, args) : string.Format(fallback, args);

        /// <summary>
        /// homePanel is optional, but savesPanel and loadsPanel must be assigned here and in
        /// ShowSave and ShowLoad. Settings are closed first so the home view is not covered.
        /// </summary>
        void ShowHome()
        {
            if (IsSettingsOpen())
                CloseSettings(goHome: false);

            if (homePanel != null) homePanel.SetActive(true);

            savesPanel.SetActive(false);
            loadsPanel.SetActive(false);
            RefreshSlots();
        }

        void ShowSave()
        {
            if (IsSettingsOpen())
                CloseSettings(goHome: false);

            if (homePanel != null) homePanel.SetActive(false);

            savesPanel.SetActive(true);
            loadsPanel.SetActive(false);
            RefreshSlots();
        }

        void ShowLoad()
        {
            if (IsSettingsOpen())
                CloseSettings(goHome: false);

            if (homePanel != null) homePanel.SetActive(false);

            savesPanel.SetActive(false);
            loadsPanel.SetActive(true);
            RefreshSlots();
        }

        /// <summary>
        /// Close runs last so the menu starts hidden and the view model unpaused. This means vm and
        /// systemMenuPanel must be assigned before Awake.
        /// </summary>
        void Awake()
        {
            WireClick(btnContinue, OnContinue);
            WireClick(btnSave, ShowSave);
            WireClick(btnLoad, ShowLoad);
            WireClick(btnClose, Close);

            if (btnSettings != null)
                WireClick(btnSettings, OpenSettings);

            if (btnExitMainMenu != null)
                WireClick(btnExitMainMenu, OnExitMainMenu);

            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
            if (deleteYes != null) WireClick(deleteYes, ConfirmDeleteYes);
            if (deleteNo != null) WireClick(deleteNo, ConfirmDeleteNo);

            BuildSlots();
            Close();
        }

        /// <summary>
        /// Each handled input returns at once, so at most one action runs per frame, and back wins
        /// over quick-save and quick-load.
        /// </summary>
        void Update()
        {
            if (systemMenuPanel == null)
            {
                Debug.LogError("SystemMenuPanel ref is null");
                return;
            }

            VNInputRouter input = VNInputRouter.I;
            if (input == null) return;

            if (input.BackPressedThisFrame())
            {
                if (systemMenuPanel.activeSelf)
                {
                    if (IsSettingsOpen())
                    {
                        CloseSettings(goHome: true);
                        return;
                    }

                    // If confirm dialog is open, ESC should just close the dialog
                    if (deleteConfirmPanel != null && deleteConfirmPanel.activeSelf)
                    {
                        ConfirmDeleteNo();
                        return;
                    }

                    // Back from Save/Load view returns to Home
                    bool inSaveOrLoad =
                        (savesPanel != null && savesPanel.activeSelf) ||
                        (loadsPanel != null && loadsPanel.activeSelf);

                    // Outside save and load, back from the home view closes the whole menu.
                    if (inSaveOrLoad)
                        ShowHome();
                    else
                        Close();
                }
                else
                {
                    Open();
                }
                return;
            }

            // Quick-save always uses slot 1, whether or not the menu is open, and refreshes the
            // grids after the coroutine's delay.
            if (input.QuickSavePressedThisFrame())
            {
                if (vm != null)
                {
                    vm.SaveToSlot(1);
                    StartCoroutine(RefreshAfterSave());
                }
                return;
            }

            // Quick-load always uses slot 1, and the following Close unpauses the view model and
            // may resume music.
            if (input.QuickLoadPressedThisFrame())
            {
                if (vm != null)
                {
                    vm.LoadFromSlot(1);
                    Close();
                }
                return;
            }
        }

        /// <summary>
        /// Resets any settings or confirm state left from before, then shows home, which refreshes
        /// the slots. vm must be non-null when this runs.
        /// </summary>
        public void Open()
        {
            systemMenuPanel.SetActive(true);

            // Never leave Settings stuck open behind the menu
            if (settingsPanel != null && settingsPanel.IsOpen())
            {
                settingsPanel.Close();
                // Restores the value saved by OpenSettings. The field starts as true in case
                // settings were opened elsewhere.
                settingsPanel.closeOnEsc = _settingsPrevCloseOnEsc;
            }

            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
            _confirmKind = ConfirmKind.None;
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;
            ShowHome();

            vm.SetPaused(true);

            if (pauseMusicWhileMenuOpen)
                VNAudioManager.I?.PauseMusic();
        }

        /// <summary>
        /// Mirrors Open: hides every sub-panel, clears pending confirmations, and unpauses the view
        /// model. When pauseMusicWhileMenuOpen is set it calls ResumeMusic, including on the Close
        /// in Awake.
        /// </summary>
        public void Close()
        {
            systemMenuPanel.SetActive(false);

            // Also hide settings if it was open
            if (IsSettingsOpen())
                CloseSettings(goHome: false);

            if (homePanel != null) homePanel.SetActive(false);
            if (savesPanel != null) savesPanel.SetActive(false);
            if (loadsPanel != null) loadsPanel.SetActive(false);
            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
            _confirmKind = ConfirmKind.None;
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;

            vm.SetPaused(false);

            if (pauseMusicWhileMenuOpen)
                VNAudioManager.I?.ResumeMusic();
        }

        void OnContinue() => Close();

        /// <summary>
        /// Unlike delete and load, exit has no direct path: without the confirm panel and both
        /// buttons it only logs a warning.
        /// </summary>
        void OnExitMainMenu()
        {
            if (deleteConfirmPanel == null || deleteYes == null || deleteNo == null)
            {
                Debug.LogWarning("[VNSystemMenu] ExitMainMenu requested but confirm UI is not wired.");
                return;
            }

            _confirmKind = ConfirmKind.ExitMainMenu;
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;

            if (deleteConfirmText != null)
                deleteConfirmText.text = L("confirm.exit_to_main_menu", "Exit to Main Menu?");

            deleteConfirmPanel.SetActive(true);
        }

        void ShowMode(bool saveMode)
        {
            if (saveMode) ShowSave();
            else ShowLoad();
        }

        /// <summary>
        /// Each slot gets one save button and one load button from the same prefab. The copy into
        /// slot gives each listener its own number instead of the shared loop variable. Save clicks
        /// write immediately, with no confirmation.
        /// </summary>
        void BuildSlots()
        {
            ClearChildren(savesGrid);
            ClearChildren(loadsGrid);

            for (int i = 1; i <= slotCount; i++)
            {
                int slot = i;

                var sBtn = Instantiate(slotButtonPrefab, savesGrid);
                sBtn.onClick.AddListener(() =>
                {
                    UiClick();
                    vm.SaveToSlot(slot);
                    StartCoroutine(RefreshAfterSave());
                });
                sBtn.name = $"SaveSlot_{slot}";

                // Auto-wire delete if the prefab has a delete button child
                WireDeleteButton(sBtn, slot);

                var lBtn = Instantiate(slotButtonPrefab, loadsGrid);
                lBtn.onClick.AddListener(() =>
                {
                    UiClick();
                    RequestLoad(slot);
                });
                lBtn.name = $"LoadSlot_{slot}";

                WireDeleteButton(lBtn, slot);
            }
        }

        void RefreshSlots()
        {
            RefreshGrid(savesGrid);
            RefreshGrid(loadsGrid);
        }

        /// <summary>
        /// For each child, existence, metadata and thumbnail for slot i+1 set the label, image,
        /// interactivity and delete-control visibility. Each child must carry a Button component.
        /// </summary>
        void RefreshGrid(Transform grid)
        {
            for (int i = 0; i < grid.childCount; i++)
            {
                int slot = i + 1;
                var b = grid.GetChild(i).GetComponent<Button>();
                var txt = b.GetComponentInChildren<TMP_Text>();

                bool has = (vm != null) && vm.SlotExists(slot);

                // ---- text ----
                if (!has)
                {
                    if (txt != null)
                        txt.text = LF("slot.empty", "Slot {0} — Empty", slot);
                }
                else
                {
                    SaveSlotMeta meta = vm.TryReadMeta(slot);
                    if (meta != null)
                    {
                        // An ISO timestamp is cut to its first 16 characters with T replaced by a
                        // space, leaving the date, hours and minutes. Shorter strings are shown
                        // unchanged.
                        string date = meta.savedAtIso;
                        if (!string.IsNullOrEmpty(date) && date.Length >= 16)
                            date = date.Substring(0, 16).Replace('T', ' ');

                        string label = string.IsNullOrEmpty(meta.label) ? "" : $"[{meta.label}] ";
                        string who = string.IsNullOrEmpty(meta.who) ? "" : $"{meta.who}: ";
                        string prev = meta.preview ?? "";

                        if (txt != null)
                            txt.text = $"{slot}. {date} {label}{who}{prev}".Trim();
                    }
                    else
                    {
                        // fallback if meta is missing/corrupt
                        if (txt != null)
                            txt.text = LF("slot.saved", "Slot {0} — Saved", slot);
                    }
                }

                // ---- thumbnail ----
                var rawImg = b.GetComponentInChildren<RawImage>(true);
                if (rawImg != null)
                {
                    if (!has)
                    {
                        rawImg.texture = null;
                        rawImg.enabled = false;
                    }
                    else
                    {
                        rawImg.enabled = true;
                        rawImg.texture = GetThumbTexture(slot);

                        if (rawImg.texture == null)
                            rawImg.enabled = false;
                    }
                }

                // Only LoadsGrid is clickable to load
                if (grid == loadsGrid)
                    b.interactable = has;

                // Show/hide delete button if present
                SetDeleteButtonState(b, has);
            }
        }

        // Handles prefabs that contain a nested delete button GameObject
        void SetDeleteButtonState(Button rootButton, bool hasSave)
        {
            if (rootButton == null) return;

            // Common: delete button is a child Button
            var buttons = rootButton.GetComponentsInChildren<Button>(true);
            bool foundDelete = false;

            foreach (var b in buttons)
            {
                if (b == null) continue;
                if (b == rootButton) continue;

                var n = (b.gameObject.name ?? "").ToLowerInvariant();
                if (n.Contains("delete") || n.Contains("del") || n == "x" || n.Contains("btn_delete"))
                {
                    foundDelete = true;
                    b.interactable = hasSave;
                    b.gameObject.SetActive(hasSave);
                }
            }

            // If prefab doesn't use a child Button, maybe it's an Image/Transform child named "Delete"
            if (!foundDelete)
            {
                var all = rootButton.GetComponentsInChildren<Transform>(true);
                foreach (var t in all)
                {
                    if (t == null) continue;
                    if (t == rootButton.transform) continue;

                    var n = (t.gameObject.name ?? "").ToLowerInvariant();
                    if (n.Contains("delete") || n.Contains("del") || n == "x" || n.Contains("btn_delete"))
                    {
                        t.gameObject.SetActive(hasSave);
                    }
                }
            }
        }

        /// <summary>
        /// Waits one frame and then for end of frame before refreshing. The cache is keyed only by
        /// slot, so without clearing it a re-saved slot would keep its old thumbnail.
        /// </summary>
        IEnumerator RefreshAfterSave()
        {
            // Let the game resume, and give UI a moment to stabilize
            yield return null;
            yield return new WaitForEndOfFrame();

            // IMPORTANT: drop cache so the new screenshot can be recreated
            ClearThumbCache();

            RefreshSlots();
        }

        /// <summary>
        /// Returns the cached texture when it is still alive; otherwise it decodes the PNG the view
        /// model returns for the slot. An empty read or a failed decode returns null and caches
        /// nothing, so it is retried on the next refresh.
        /// </summary>
        Texture2D GetThumbTexture(int slot)
        {
            if (_thumbCache.TryGetValue(slot, out var cached) && cached != null)
                return cached;

            if (vm == null) return null;

            byte[] png = vm.TryReadThumbPng(slot);
            if (png == null || png.Length == 0) return null;

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(png))
            {
                Destroy(tex);
                return null;
            }

            _thumbCache[slot] = tex;
            return tex;
        }

        /// <summary>
        /// Destroys every cached texture, not just one slot's. Callers follow with RefreshSlots so
        /// the RawImages get fresh textures.
        /// </summary>
        void ClearThumbCache()
        {
            foreach (var kv in _thumbCache)
            {
                if (kv.Value != null)
                    Destroy(kv.Value);
            }
            _thumbCache.Clear();
        }

        /// <summary>
        /// Wires only the first child Button whose name matches the same pattern as
        /// SetDeleteButtonState. RemoveAllListeners drops any listeners set on it in the prefab.
        /// </summary>
        void WireDeleteButton(Button slotButton, int slot)
        {
            if (slotButton == null) return;

            var buttons = slotButton.GetComponentsInChildren<Button>(true);
            foreach (var b in buttons)
            {
                if (b == slotButton) continue;

                var n = (b.name ?? "").ToLowerInvariant();
                if (n.Contains("delete") || n.Contains("del") || n == "x" || n.Contains("btn_delete"))
                {
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(() =>
                    {
                        UiClick();
                        RequestDelete(slot);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Empty slots are ignored. Without the confirm panel and both buttons, the slot is deleted
        /// at once and the grids are rebuilt from a cleared cache.
        /// </summary>
        void RequestDelete(int slot)
        {
            if (vm == null) return;

            // If nothing exists, don't even ask
            if (!vm.SlotExists(slot)) return;

            // If confirm UI isn't wired, just delete
            if (deleteConfirmPanel == null || deleteYes == null || deleteNo == null)
            {
                vm.DeleteSlot(slot);
                ClearThumbCache();
                RefreshSlots();
                return;
            }

            // Clearing the load slot and setting Delete makes ConfirmDeleteYes take only the
            // delete branch.
            _pendingDeleteSlot = slot;
            _pendingLoadSlot = -1;
            _confirmKind = ConfirmKind.Delete;

            if (deleteConfirmText != null)
                deleteConfirmText.text = LF("confirm.delete_slot", "Delete slot {0}?", slot);

            deleteConfirmPanel.SetActive(true);
        }

        /// <summary>
        /// Same flow as RequestDelete, but it loads and closes the menu, which unpauses play.
        /// </summary>
        void RequestLoad(int slot)
        {
            if (vm == null) return;

            // If nothing exists, don't ask
            if (!vm.SlotExists(slot)) return;

            // If confirm UI isn't wired, just load
            if (deleteConfirmPanel == null || deleteYes == null || deleteNo == null)
            {
                vm.LoadFromSlot(slot);
                Close();
                return;
            }

            _pendingLoadSlot = slot;
            _pendingDeleteSlot = -1;
            _confirmKind = ConfirmKind.Load;

            if (deleteConfirmText != null)
                deleteConfirmText.text = LF("confirm.load_slot", "Load slot {0}?", slot);

            deleteConfirmPanel.SetActive(true);
        }

        /// <summary>
        /// Acts on _confirmKind. Pending slots below 1 do nothing, and None falls through to the
        /// reset. Without a view model it behaves like No.
        /// </summary>
        void ConfirmDeleteYes()
        {
            if (vm == null)
            {
                ConfirmDeleteNo();
                return;
            }

            if (_confirmKind == ConfirmKind.Delete)
            {
                if (_pendingDeleteSlot >= 1)
                {
                    vm.DeleteSlot(_pendingDeleteSlot);
                    ClearThumbCache();
                    RefreshSlots();
                }
            }
            else if (_confirmKind == ConfirmKind.Load)
            {
                if (_pendingLoadSlot >= 1)
                {
                    vm.LoadFromSlot(_pendingLoadSlot);
                    Close();
                }
            }
            else if (_confirmKind == ConfirmKind.ExitMainMenu)
            {
                // The music stop, with its fade, is requested before the event fires and before
                // Close.
                VNAudioManager.I?.StopMusic(exitMainMenuMusicFade);
                onExitMainMenu?.Invoke();
                Close();
            }

            // For Load and ExitMainMenu, Close has already done this reset and hidden the panel;
            // it is repeated here for the Delete and None cases.
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;
            _confirmKind = ConfirmKind.None;

            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
        }

        /// <summary>
        /// Shared by the No button, the back key while the dialog is open, and Yes when no view
        /// model is assigned.
        /// </summary>
        void ConfirmDeleteNo()
        {
            _pendingDeleteSlot = -1;
            _pendingLoadSlot = -1;
            _confirmKind = ConfirmKind.None;

            if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
        }

        /// <summary>
        /// Records which action the shared confirm panel performs when Yes is pressed.
        /// </summary>
        private enum ConfirmKind
        {
            None,
            Delete,
            Load,
            ExitMainMenu
        }

        /// <summary>
        /// Iterates from the end so removing children does not shift the children still to visit.
        /// Destroy completes at the end of the frame, so childCount still includes them until then.
        /// </summary>
        static void ClearChildren(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
                Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>
        /// -1 in the pending fields means no slot is pending; valid slots start at 1.
        /// </summary>
        private ConfirmKind _confirmKind;
        private int _pendingDeleteSlot = -1;
        private int _pendingLoadSlot = -1;
        private bool _settingsPrevCloseOnEsc = true;
    }
}
