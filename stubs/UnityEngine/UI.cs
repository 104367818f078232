// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): graphics
// with colour and raycast flag, Image, Text (width measured by character count), Outline, Button
// with its click event, CanvasScaler, EventTrigger, and an EventSystem that finds the topmost
// clickable graphic under a screen point and clicks the Button it belongs to.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's EventSystem has no RaycastTop or Click; pointer clicks there pass through an input
    /// module and raycasters, and this stub replaces them with direct calls.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour, INeedsRect { }

    public class EventTrigger : MonoBehaviour
    {
        public List<object> triggers = new List<object>();
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;

        // The graphic a click at this point lands on: canvases by sorting order, later siblings on top.
        public static UI.Graphic RaycastTop(Vector2 point)
        {
            var canvases = new List<Canvas>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                Canvas c = go.GetComponent<Canvas>();
                if (c != null && go.activeInHierarchy && go.transform.parent == null) canvases.Add(c);
            }
            canvases.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            UI.Graphic top = null;
            foreach (Canvas c in canvases)
                foreach (UI.Graphic g in c.GetComponentsInChildren<UI.Graphic>(false))
                    if (g.raycastTarget && g.enabled && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null))
                        top = g;
            return top;
        }

        public static bool Click(Vector2 point)
        {
            UI.Graphic g = RaycastTop(point);
            if (g == null) return false;
            UI.Selectable s = g.GetComponentInParent<UI.Selectable>();
            // Unlike Unity, a clicked Button is not selected here, while a Button that is not
            // interactable is selected on the next line; Unity selects an interactable Selectable
            // on press and ignores one that is not.
            if (s is UI.Button b && b.interactable) { b.onClick.Invoke(); return true; }
            if (s != null && current != null) current.SetSelectedGameObject(s.gameObject);
            return s != null;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        // No glyph metrics here: half the font size per character of the longest line.
        public float preferredWidth => TextMetrics.Width(text, fontSize);
    }

    public static class TextMetrics
    {
        public static float Width(string text, float size)
        {
            int longest = 0;
            foreach (string line in (text ?? "").Split('\n')) longest = Math.Max(longest, line.Length);
            return longest * size * 0.5f;
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CloneFor(GameObject owner)
        {
            var b = (Button)base.CloneFor(owner);
            // Clones share one click event here, so listeners added at runtime carry over and fire
            // for every copy; Unity's Instantiate keeps only persistent listeners and gives each
            // copy its own event.
            b.onClick = onClick;
            return b;
        }
    }

    // Stacks the active children from the top in sibling order, centred, spacing apart.
    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }

        internal Vector3 Place(RectTransform child, Rect parentRect)
        {
            float y = parentRect.yMax;
            foreach (Transform t in transform.children)
            {
                if (!(t is RectTransform r) || !t.gameObject.activeSelf) continue;
                if (r == child) return new Vector3(parentRect.center.x + (r.pivot.x - 0.5f) * r.sizeDelta.x, y - r.sizeDelta.y * (1f - r.pivot.y), 0f);
                y -= r.sizeDelta.y + spacing;
            }
            return Vector3.zero;
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
