// Stand-in for the Unity engine's TextMesh Pro (there is no engine here): text components that keep
// their text and visible character count; nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : Graphic
    {
        [SerializeField] string m_text = "";
        public int maxVisibleCharacters = 99999;

        /// <summary>Brought up to date by ForceMeshUpdate, as the text mesh is.</summary>
        [NonSerialized] public TMP_TextInfo textInfo = new TMP_TextInfo();

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public void ForceMeshUpdate() => textInfo.characterCount = m_text.Length;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public int value;
    }
}
