// Stand-in for Unity's uGUI and TextMeshPro: the members the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>
        /// Reads as transparent black until set, where Unity's Graphic starts white; raycastTarget
        /// starts false here, but true in Unity.
        /// </summary>
        public virtual Color color { get; set; }
        public virtual bool raycastTarget { get; set; }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Selectable : UIBehaviour { }
    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public float fontSize { get; set; }
        public float outlineWidth { get; set; }
        public UnityEngine.Color32 outlineColor { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text { get; set; } = ""; }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Bottom = 1026 }
}
