/*
 * Drives the title screen. Every non-null button in each group is wired to a handler that plays a
 * UI click first. The main panel is hidden and its buttons disabled while the settings or load
 * overlay is open. Update polls the overlays each frame but reapplies state only when the
 * open/closed result changes. Continue is enabled only when saved slots report a number above
 * zero. Continuing, starting a new game and confirming a load all call StopMusic(0.2f), clear
 * VNBoot, set one start flag or slot on it, and then load gameSceneName.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace VN
{
    public sealed class VNMainMenuController : MonoBehaviour
    {
        [Header("Additional Buttons (desktop/mobile/duplicates)")]
        public Button[] continueButtons;
        public Button[] newGameButtons;
        public Button[] loadButtons;
        public Button[] quitButtons;
        public Button[] settingsButtons;

        [Header("Panels (optional)")]
        public GameObject mainPanelRoot;

        [Header("Scene")]
        public string gameSceneName = "Game";

        [Header("Settings (optional)")]
        public VNSettingsPanelUI settingsPanel;

        [Header("Load Panel")]
        public MainMenuLoadPanelController loadPanel;

        [Header("Config")]
        public int slotCount = 8;

        /// <summary>
        /// Last overlay state that was applied. It starts false, which is why Start forces the
        /// first refresh.
        /// </summary>
        bool _lastOverlayOpen;
        /// <summary>
        /// Guards EnsureInit, because each public handler also calls it. Without the guard, every
        /// call would add new lambdas and one click would run its action several times.
        /// </summary>
        bool _initialized;

        void Awake()
        {
            EnsureInit();
        }

        /// <summary>
        /// Forced because _lastOverlayOpen already equals the usual no-overlay result. An unforced
        /// first call would return early and leave Continue in its default interactable state.
        /// </summary>
        void Start()
        {
            RefreshMainState(true);
            VNAudioManager.I?.PlayMenuMusic(false);
        }

        void Update()
        {
            RefreshMainState();
        }

        void EnsureInit()
        {
            if (_initialized) return;
            _initialized = true;

            // The first element is passed as primary and the whole array as extras.
            // EnumerateButtons skips the repeat, so that element is wired once.
            BindAction(FirstOrNull(continueButtons), continueButtons, OnContinue);
            BindAction(FirstOrNull(newGameButtons), newGameButtons, OnNewGame);
            BindAction(FirstOrNull(loadButtons), loadButtons, OnLoad);
            BindAction(FirstOrNull(quitButtons), quitButtons, OnQuit);
            BindAction(FirstOrNull(settingsButtons), settingsButtons, OnSettings);

            if (loadPanel != null)
            {
                // Removing before adding keeps OnLoadConfirmed registered exactly once.
                loadPanel.onLoadConfirmed.RemoveListener(OnLoadConfirmed);
                loadPanel.onLoadConfirmed.AddListener(OnLoadConfirmed);
            }
        }

        static Button FirstOrNull(Button[] buttons)
        {
            if (buttons == null || buttons.Length == 0) return null;
            return buttons[0];
        }

        void UiClick()
        {
            VNAudioManager.I?.PlayUIClick();
        }

        void WireClick(Button button, System.Action action)
        {
            if (button == null) return;
            button.onClick.AddListener(() =>
            {
                UiClick();
                action?.Invoke();
            });
        }

        void BindAction(Button primary, Button[] extras, System.Action action)
        {
            foreach (var b in EnumerateButtons(primary, extras))
                WireClick(b, action);
        }

        void SetButtonsInteractable(Button primary, Button[] extras, bool value)
        {
            foreach (var b in EnumerateButtons(primary, extras))
                b.interactable = value;
        }

        System.Collections.Generic.IEnumerable<Button> EnumerateButtons(Button primary, Button[] extras)
        {
            // Skips nulls and repeats. For extras [a, null, a, b] with primary a, it yields a and
            // then b.
            var seen = new System.Collections.Generic.HashSet<Button>();
            if (primary != null && seen.Add(primary)) yield return primary;
            if (extras == null) yield break;
            for (int i = 0; i < extras.Length; i++)
            {
                var b = extras[i];
                if (b == null || !seen.Add(b)) continue;
                yield return b;
            }
        }

        bool IsOverlayOpen()
        {
            bool settingsOpen = settingsPanel != null && settingsPanel.IsOpen();
            bool loadOpen = loadPanel != null && loadPanel.IsOpen();
            return settingsOpen || loadOpen;
        }

        void RefreshMainState(bool force = false)
        {
            bool overlayOpen = IsOverlayOpen();
            // Skips work on frames where the overlay state is unchanged, so FindLatestSlot runs
            // only on a change or a forced refresh.
            if (!force && overlayOpen == _lastOverlayOpen) return;
            _lastOverlayOpen = overlayOpen;

            if (mainPanelRoot != null)
                mainPanelRoot.SetActive(!overlayOpen);

            SetMainButtonsInteractable(!overlayOpen);
        }

        void SetMainButtonsInteractable(bool value)
        {
            // Continue is disabled whenever the other buttons are, and is also disabled when no
            // saved slot is found.
            bool hasContinue = value && FindLatestSlot() > 0;

            SetButtonsInteractable(FirstOrNull(continueButtons), continueButtons, hasContinue);
            SetButtonsInteractable(FirstOrNull(newGameButtons), newGameButtons, value);
            SetButtonsInteractable(FirstOrNull(loadButtons), loadButtons, value);
            SetButtonsInteractable(FirstOrNull(quitButtons), quitButtons, value);
            SetButtonsInteractable(FirstOrNull(settingsButtons), settingsButtons, value);
        }

        // -------- Buttons --------
        public void OnContinue()
        {
            EnsureInit();
            int latest = FindLatestSlot();
            // A result of zero or below means there is no save, so the scene is not changed.
            if (latest <= 0) return;
            VNAudioManager.I?.StopMusic(0.2f);
            VNBoot.Clear();
            VNBoot.PendingLoadSlot = latest;
            SceneManager.LoadScene(gameSceneName);
        }

        public void OnNewGame()
        {
            EnsureInit();
            VNAudioManager.I?.StopMusic(0.2f);
            VNBoot.Clear();
            VNBoot.StartNewGame = true;
            SceneManager.LoadScene(gameSceneName);
        }

        public void OnLoad()
        {
            EnsureInit();
            // Closing settings first keeps at most one overlay open at a time. OnSettings does the
            // same with the load panel.
            if (settingsPanel != null && settingsPanel.IsOpen())
                settingsPanel.Close();

            if (loadPanel == null)
            {
                Debug.LogWarning("[VNMainMenu] Load requested but loadPanel is null.");
                return;
            }

            loadPanel.Open();
            // Forced so the main panel hides right away instead of waiting for Update to notice
            // the change.
            RefreshMainState(true);
        }

        public void OnSettings()
        {
            EnsureInit();
            if (settingsPanel == null)
            {
                Debug.LogWarning("[VNMainMenu] Settings requested but settingsPanel is null.");
                return;
            }

            if (loadPanel != null && loadPanel.IsOpen())
                loadPanel.Close();

            settingsPanel.closeOnEsc = true;
            settingsPanel.Open();
            RefreshMainState(true);
        }


        public void OnQuit()
        {
            // Application.Quit has no effect inside the Unity editor.
            Application.Quit();
        }

        /// <summary>
        /// Called with the slot chosen in the load panel. It performs the same handoff as
        /// OnContinue, but with that slot and without the zero check.
        /// </summary>
        void OnLoadConfirmed(int slot)
        {
            VNAudioManager.I?.StopMusic(0.2f);
            VNBoot.Clear();
            VNBoot.PendingLoadSlot = slot;
            SceneManager.LoadScene(gameSceneName);
        }

        int FindLatestSlot()
        {
            return VNSaveSlotStorage.FindLatestSlot(slotCount);
        }
    }
}
