/*
 * Awake wires the close button, the five volume sliders and the language stepper, then hides the
 * panel. Open shows it and copies the stored settings into the controls without firing their
 * events. Each later slider move sets that bus's volume on VNAudioManager, writes the matching
 * field of the settings and saves. A language step saves the code, then switches
 * VNLocalizationService. While the panel is open and closeOnEsc is on, a back press from
 * VNInputRouter closes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VN
{
    /// <summary>
    /// Settings panel: shows VNSettingsService.I.current on open, and each change is applied and
    /// saved at once. The other VNSettingsData fields have no control here.
    /// </summary>
    public sealed class VNSettingsPanelUI : MonoBehaviour
    {
        [Header("UI")]
        public GameObject panelRoot;
        /// <summary>
        /// This is read every frame, so turning it off at run time stops back presses from closing
        /// the panel.
        /// </summary>
        public bool closeOnEsc = true;
        public Button btnClose;

        [Header("Volumes (optional, 0..1)")]
        public Slider masterSlider;
        public Slider musicSlider;
        public Slider sfxSlider;
        public Slider voiceSlider;
        public Slider uiSlider;

        [Header("Language (optional)")]
        [Tooltip("valueOptions are language codes (e.g. en, ru).")]
        public VNChoiceStepper languageStepper;

        private void UiClick()
        {
            VNAudioManager.I?.PlayUIClick();
        }

        private void Awake()
        {
            if (btnClose != null)
            {
                btnClose.onClick.AddListener(() =>
                {
                    UiClick();
                    Close();
                });
            }

            // Any slider left null is skipped by WireSlider, so each volume control can be omitted
            // on its own.
            WireSlider(masterSlider, VNAudioBus.Master);
            WireSlider(musicSlider, VNAudioBus.Music);
            WireSlider(sfxSlider, VNAudioBus.Sfx);
            WireSlider(voiceSlider, VNAudioBus.Voice);
            WireSlider(uiSlider, VNAudioBus.UI);

            if (languageStepper != null)
                languageStepper.Changed += OnLanguageChanged;

            // The panel starts hidden until Open is called.
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        private void OnDestroy()
        {
            // Unsubscribing here means the stepper's Changed event keeps no handler on a destroyed
            // panel.
            if (languageStepper != null)
                languageStepper.Changed -= OnLanguageChanged;
        }

        private void Update()
        {
            if (!closeOnEsc) return;
            if (!IsOpen()) return;

            var r = VNInputRouter.I;
            if (r == null) return;

            if (r.BackPressedThisFrame())
                Close();
        }

        public bool IsOpen()
        {
            // activeSelf reads only the panel's own flag, so the panel counts as open even when a
            // parent is inactive.
            return panelRoot != null && panelRoot.activeSelf;
        }

        public void Open()
        {
            if (panelRoot != null) panelRoot.SetActive(true);
            // Refresh runs after the panel is activated, so the controls show the stored values
            // each time it opens.
            Refresh();
        }

        public void Close()
        {
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        /// <summary>
        /// Shows the stored values without raising the change handlers, so opening saves nothing.
        /// </summary>
        private void Refresh()
        {
            var s = VNSettingsService.I;
            if (s == null) return;

            var d = s.current;
            if (masterSlider != null) masterSlider.SetValueWithoutNotify(d.master01);
            if (musicSlider != null) musicSlider.SetValueWithoutNotify(d.music01);
            if (sfxSlider != null) sfxSlider.SetValueWithoutNotify(d.sfx01);
            if (voiceSlider != null) voiceSlider.SetValueWithoutNotify(d.voice01);
            if (uiSlider != null) uiSlider.SetValueWithoutNotify(d.ui01);

            if (languageStepper != null)
                languageStepper.SetIndexQuiet(languageStepper.FindIndexByValue(d.language));
        }

        private void WireSlider(Slider slider, VNAudioBus bus)
        {
            if (slider == null) return;
            // The lambda captures the bus, giving each slider its own handler that reports which
            // bus it drives.
            slider.onValueChanged.AddListener(v => OnVolumeChanged(bus, v));
        }

        private void OnVolumeChanged(VNAudioBus bus, float value)
        {
            // The volume is applied even when no settings service exists, but it is then not
            // stored.
            VNAudioManager.I?.SetBusVolume(bus, value);

            var s = VNSettingsService.I;
            if (s == null) return;

            switch (bus)
            {
                case VNAudioBus.Master: s.current.master01 = value; break;
                case VNAudioBus.Music:  s.current.music01  = value; break;
                case VNAudioBus.Sfx:    s.current.sfx01    = value; break;
                case VNAudioBus.Voice:  s.current.voice01  = value; break;
                case VNAudioBus.UI:     s.current.ui01     = value; break;
            }
            // Saving happens on every value change, so dragging a slider saves once per step of
            // the drag.
            s.Save();
        }

        /// <summary>
        /// The new language is saved first, so the load panel, system menu and history redraw
        /// from the saved setting when Changed reaches them.
        /// </summary>
        private void OnLanguageChanged(int index, string code)
        {
            var s = VNSettingsService.I;
            if (s != null)
            {
                s.current.language = code;
                s.Save();
            }

            // Localization switches even when there is no settings service, but the code is then
            // not stored.
            VNLocalizationService.I?.SetLanguage(code);
        }
    }
}
