/*
 * A serializable settings record whose defaults live in its field initializers. Default returns a
 * fresh copy of those defaults. Clamp forces loaded or edited values back into range and restores
 * blank strings to their defaults. The Range attributes only limit the Unity Inspector, so code
 * that fills fields in some other way relies on Clamp for the same bounds.
 */
using UnityEngine;

namespace VN
{
    /// <summary>
    /// Таблица настроек (DTO).
    /// Поля публичные, класс сериализуемый.
    /// </summary>
    [System.Serializable]
    public sealed class VNSettingsData
    {
        /// <summary>
        /// A new instance starts with this number in version; a deserializer that writes the field
        /// replaces it with the stored number.
        /// </summary>
        public const int CURRENT_VERSION = 2;

        [Header("Meta")]
        public int version = CURRENT_VERSION;

        [Header("Audio (0..1)")]
        [Range(0f, 1f)] public float master01 = 1f;
        [Range(0f, 1f)] public float music01  = 1f;
        [Range(0f, 1f)] public float sfx01    = 1f;
        [Range(0f, 1f)] public float voice01  = 1f;
        [Range(0f, 1f)] public float ui01     = 1f;

        [Header("Auto mode")]
        public bool auto = false;

        [Header("Dialogue")]
        public bool typewriter = true;

        [Tooltip("Typewriter speed (chars/sec)")]
        public float textCharsPerSec = 45f;

        public float autoDelay = 1.2f;
        public float autoMinChars = 20f;
        public float autoCharsPerSec = 30f;

        [Header("Graphics")]
        public bool postFx = true;

        [Header("Skip")]
        public bool holdCtrlToSkip = true;
        public bool skipTransitions = true;
        public bool skipPause = true;

        [Header("Parallax")]
        public bool parallaxEnabled = true;
        [Range(0f, 1f)] public float parallaxStrength01 = 1f;

        [Header("Voice")]
        public bool voiceAutoplay = false;

        [Header("System")]
        [Tooltip("Language code/id (e.g. en, ru). UI can map display names to codes.")]
        public string language = "en";

        [Tooltip("Input type id (e.g. auto, km, pad). Mainly for UI prompts.")]
        public string inputType = "auto";

        public bool fullScreen = true;
        public int vSyncCount = 1;

        [Tooltip("Preferred window resolution. 0 means keep current.")]
        public int screenWidth = 0;
        public int screenHeight = 0;

        public static VNSettingsData Default() => new VNSettingsData();

        public void Clamp()
        {
            master01 = Mathf.Clamp01(master01);
            music01  = Mathf.Clamp01(music01);
            sfx01    = Mathf.Clamp01(sfx01);
            voice01  = Mathf.Clamp01(voice01);
            ui01     = Mathf.Clamp01(ui01);

            // For example, a loaded speed of 0 becomes 5 and a speed of 1000 becomes 500.
            textCharsPerSec  = Mathf.Clamp(textCharsPerSec, 5f, 500f);
            // autoDelay and autoMinChars may drop to 0, but autoCharsPerSec keeps a floor of 1, so
            // that rate never reaches zero.
            autoDelay        = Mathf.Clamp(autoDelay,       0f, 10f);
            autoMinChars     = Mathf.Clamp(autoMinChars,    0f, 500f);
            autoCharsPerSec  = Mathf.Clamp(autoCharsPerSec, 1f, 500f);

            parallaxStrength01 = Mathf.Clamp01(parallaxStrength01);

            // Blank strings fall back to the same values as the field initializers, so a damaged
            // file still yields a usable language and input type.
            if (string.IsNullOrWhiteSpace(language)) language = "en";
            if (string.IsNullOrWhiteSpace(inputType)) inputType = "auto";

            // Клампы для чисел экрана лучше держать "мягкими", чтобы не сломать запуск.
            screenWidth  = Mathf.Clamp(screenWidth, 0, 16384);
            // The value 0 stays allowed because, per the tooltip, it means "keep the current
            // resolution"; negative numbers become 0.
            screenHeight = Mathf.Clamp(screenHeight, 0, 16384);
        }
    }
}
