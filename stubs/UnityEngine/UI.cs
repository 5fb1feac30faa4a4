// Stand-in for Unity's UI, TextMesh Pro and the game's GUI namespaces. Nothing is drawn: text
// elements hold their text, colour and fading so a test or the start can read what is shown.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        /// <summary>The alpha a CrossFadeAlpha last faded to.</summary>
        public float crossFadeAlpha = 1;
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => crossFadeAlpha = alpha;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1;
    }

    public class Text : Graphic
    {
        public string text = "";
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        private string value = "";
        public string text
        {
            get => value;
            set { this.value = value; crossFadeAlpha = 1; }
        }
        public float fontSize = 18;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace GUIFramework
{
    /// <summary>The game's text input field; the console's input line.</summary>
    public class GuiInputField : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
