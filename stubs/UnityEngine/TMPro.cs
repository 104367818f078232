// Stand-in for TextMesh Pro: TMP_Text and TextMeshProUGUI (text, colour, size, alignment, width by
// character count), TMP_InputField (text, caret, focus through the EventSystem) and TMP_FontAsset.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// An input field counts as focused as soon as the EventSystem selects it, without the
    /// activation step that TextMesh Pro's field goes through.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public float preferredWidth => TextMetrics.Width(text, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public int caretPosition { get; set; }
        public TMP_Text textComponent { get; set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = text;
        }
    }
}
