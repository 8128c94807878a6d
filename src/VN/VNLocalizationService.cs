using System;
using System.Collections.Generic;
using UnityEngine;

namespace VN
{
    /// <summary>
    /// UI strings per language, read from Resources/VN/Localization/&lt;code&gt; as "key = value"
    /// lines. A key the table lacks, or a language with no table, gives the caller's fallback.
    /// </summary>
    public sealed class VNLocalizationService : MonoBehaviour
    {
        public static VNLocalizationService I { get; private set; }

        /// <summary>
        /// Raised with the new language code, so open panels can redraw their texts.
        /// </summary>
        public static event Action<string> Changed;

        readonly Dictionary<string, string> _table = new Dictionary<string, string>(StringComparer.Ordinal);
        string _language;

        void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            DontDestroyOnLoad(gameObject);

            SetLanguage(VNSettingsService.I != null ? VNSettingsService.I.current.language : "en");
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        /// <summary>
        /// "ru-RU", " RU " and "ru_ru" all give "ru"; a blank code gives "en".
        /// </summary>
        public static string NormalizeLanguageCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "en";
            string c = code.Trim().ToLowerInvariant();
            int cut = c.IndexOfAny(new[] { '-', '_' });
            if (cut > 0) c = c.Substring(0, cut);
            return c;
        }

        public void SetLanguage(string code)
        {
            code = NormalizeLanguageCode(code);
            if (code == _language) return;

            _language = code;
            LoadTable(code);
            Changed?.Invoke(code);
        }

        void LoadTable(string code)
        {
            _table.Clear();
            var ta = Resources.Load<TextAsset>("VN/Localization/" + code);
            if (ta == null) return;

            foreach (var rawLine in ta.text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                int eq = line.IndexOf('=');
                if (eq <= 0) continue;

                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                _table[key] = value;
            }
        }

        public string Get(string key, string fallback)
        {
            return key != null && _table.TryGetValue(key, out var value) ? value : fallback;
        }

        public string Format(string key, string fallback, params object[] args)
        {
            return string.Format(Get(key, fallback), args);
        }
    }
}
