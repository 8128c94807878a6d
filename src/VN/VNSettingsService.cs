using UnityEngine;

namespace VN
{
    /// <summary>
    /// Owns the player's settings: loaded once from PlayerPrefs, clamped, and written back on Save.
    /// It has to wake before VNAudioManager, which reads the volumes in its Awake.
    /// </summary>
    public sealed class VNSettingsService : MonoBehaviour
    {
        public static VNSettingsService I { get; private set; }

        const string PrefsKey = "VN_SETTINGS_JSON";

        public VNSettingsData current;

        void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            DontDestroyOnLoad(gameObject);

            Load();
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        void Load()
        {
            current = null;
            if (PlayerPrefs.HasKey(PrefsKey))
            {
                try
                {
                    current = JsonUtility.FromJson<VNSettingsData>(PlayerPrefs.GetString(PrefsKey));
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[VNSettings] Stored settings are unreadable, defaults are used: {ex.Message}");
                }
            }

            // Missing or unreadable settings start from the defaults.
            if (current == null) current = VNSettingsData.Default();
            current.Clamp();
        }

        public void Save()
        {
            current.Clamp();
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(current));
            PlayerPrefs.Save();
        }
    }
}
