// Stand-in for the Unity engine's UI: RectTransform layout on one screen-space overlay canvas
// (1920 x 1080, origin bottom-left, scale 1, so world corners are screen points), graphics,
// buttons, layout groups, scroll views and the event system's raycasts and pointer events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform._parent; t != null; t = t._parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts = true;
    }

    public class CanvasRenderer : Component { }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>The rectangle on the screen: the root canvas fills it, the rest follow anchors,
        /// layout groups and scroll views.</summary>
        public Rect WorldRect()
        {
            if (!(_parent is RectTransform p))
            {
                if (GetComponent<Canvas>() != null) return new Rect(0f, 0f, Screen.width, Screen.height);
                Vector2 at = (Vector2)localPosition + anchoredPosition - Vector2.Scale(sizeDelta, pivot);
                return new Rect(at.x, at.y, sizeDelta.x, sizeDelta.y);
            }
            Rect pr = p.WorldRect();
            // A layout group's place is worked out each time it is read, and the child's anchors
            // and size are left as they are, unlike Unity, where the group writes the cell into
            // the child's RectTransform during a layout rebuild.
            if (p.GetComponent<LayoutGroup>() is LayoutGroup group && group.isActiveAndEnabled && group.Place(this, pr, out Rect placed))
                return placed;
            Vector2 lo = pr.min + Vector2.Scale(anchorMin, pr.size), hi = pr.min + Vector2.Scale(anchorMax, pr.size);
            Vector2 size = hi - lo + sizeDelta;
            Vector2 pivotAt = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition;
            Vector2 min = pivotAt - Vector2.Scale(size, pivot);
            return new Rect(min.x, min.y, size.x, size.y);
        }

        public Rect rect
        {
            get
            {
                Rect w = WorldRect();
                return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height);
            }
        }

        public override Vector3 position
        {
            get { Rect w = WorldRect(); return new Vector3(w.x + pivot.x * w.width, w.y + pivot.y * w.height, 0f); }
            set { anchoredPosition += (Vector2)(value - position); }
        }

        public override Vector3 InverseTransformPoint(Vector3 point) => point - position;

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect w = WorldRect();
            corners[0] = new Vector3(w.xMin, w.yMin, 0f);
            corners[1] = new Vector3(w.xMin, w.yMax, 0f);
            corners[2] = new Vector3(w.xMax, w.yMax, 0f);
            corners[3] = new Vector3(w.xMax, w.yMin, 0f);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed here, unlike Unity, which reports the actual resolution.
        /// </summary>
        public const int width = 1920, height = 1080;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.WorldRect().Contains(screenPoint);
        /// <summary>
        /// The camera is ignored here. Unity uses it to map the point for canvases that are not
        /// screen-space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint);
        /// <summary>
        /// The point is returned unchanged whatever the camera. Unity does this only when the
        /// camera is null and otherwise projects through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }

    public class RectMask2D : Behaviour { }

    public abstract class LayoutGroup : Behaviour
    {
        /// <summary>The place this group gives the child, when it lays that child out.</summary>
        internal abstract bool Place(RectTransform child, Rect parent, out Rect placed);

        protected int LaidOutIndex(RectTransform child)
        {
            int i = 0;
            foreach (Transform t in transform._children)
            {
                if (!t.gameObject.activeSelf || (t.GetComponent<LayoutElement>() is LayoutElement e && e.ignoreLayout)) continue;
                if (t == child) return i;
                i++;
            }
            return -1;
        }
    }

    /// <summary>Cells from the top-left corner, row by row.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;

        internal override bool Place(RectTransform child, Rect parent, out Rect placed)
        {
            placed = default;
            int i = LaidOutIndex(child);
            if (i < 0) return false;
            // FixedRowCount falls through to the width-based column count here. Unity instead
            // derives the column count from the row count and the number of children. For example,
            // a 330-wide parent with 100-wide cells and spacing 10 gives (330 + 10) / 110 = 3
            // columns.
            int columns = constraint == Constraint.FixedColumnCount
                ? Math.Max(1, constraintCount)
                : Math.Max(1, (int)((parent.width + spacing.x) / (cellSize.x + spacing.x)));
            int col = i % columns, row = i / columns;
            float x = parent.xMin + col * (cellSize.x + spacing.x);
            float top = parent.yMax - row * (cellSize.y + spacing.y);
            placed = new Rect(x, top - cellSize.y, cellSize.x, cellSize.y);
            return true;
        }
    }

    /// <summary>Scrolling moves its content up and down by the wheel's delta times the sensitivity.</summary>
    public class ScrollRect : Behaviour, IScrollHandler
    {
        public RectTransform content;
        public float scrollSensitivity = 20f;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnScroll(PointerEventData data)
        {
            // The content moves with no limit here. Unity's ScrollRect applies its movement type,
            // which keeps the content within the viewport or pulls it back into it.
            if (content != null) content.anchoredPosition -= new Vector2(0f, data.scrollDelta.y * scrollSensitivity);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position;
        public InputButton button;
        public int clickCount;
        public Vector2 scrollDelta;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>
    /// Raycasts the pointer against the graphics, topmost (drawn last) first, and sends the
    /// pointer's enter/exit, click and scroll events to the first object, going up from the hit,
    /// that handles them.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        private GameObject _entered;
        private readonly GameObject[] _pressed = new GameObject[3];
        private GameObject _lastClicked;
        private float _lastClickTime = -10f;

        private void Awake() => current = this;

        public void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            results.Clear();
            var drawn = new List<Graphic>();
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.rootCanvas == c))
                Walk(canvas.transform, data.position, drawn);
            for (int i = drawn.Count - 1; i >= 0; i--) results.Add(new RaycastResult { gameObject = drawn[i].gameObject });
        }

        private static void Walk(Transform t, Vector2 point, List<Graphic> drawn)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<CanvasGroup>() is CanvasGroup g && g.isActiveAndEnabled && !g.blocksRaycasts) return;
            if (t is RectTransform rt && t.GetComponent<RectMask2D>() is RectMask2D m && m.isActiveAndEnabled && !rt.WorldRect().Contains(point)) return;
            foreach (Graphic graphic in t.gameObject.GetComponents<Graphic>())
                if (graphic.isActiveAndEnabled && graphic.raycastTarget && graphic.rectTransform.WorldRect().Contains(point)) drawn.Add(graphic);
            foreach (Transform child in t._children.ToArray()) Walk(child, point, drawn);
        }

        public static T[] Handlers<T>(GameObject from, out GameObject owner)
        {
            for (Transform t = from != null ? from.transform : null; t != null; t = t._parent)
            {
                T[] found = t.gameObject.GetComponents<T>().Where(h => h is Behaviour b ? b.isActiveAndEnabled : true).ToArray();
                if (found.Length > 0) { owner = t.gameObject; return found; }
            }
            owner = null;
            return new T[0];
        }

        private void Update()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            var hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            GameObject hit = hits.Count > 0 ? hits[0].gameObject : null;

            Handlers<IPointerEnterHandler>(hit, out GameObject enter);
            // Enter and exit go only to the nearest object that handles enter. Unity sends them to
            // every object up the hierarchy until the common ancestor of the old and new targets.
            if (enter != _entered)
            {
                if (_entered != null) foreach (var h in _entered.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
                _entered = enter;
                if (enter != null) foreach (var h in enter.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            }

            if (Input.mouseScrollDelta != Vector2.zero)
            {
                data.scrollDelta = Input.mouseScrollDelta;
                foreach (var h in Handlers<IScrollHandler>(hit, out _)) h.OnScroll(data);
            }

            for (int b = 0; b < 3; b++)
            {
                data.button = (PointerEventData.InputButton)b;
                if (Input.GetMouseButtonDown(b)) { Handlers<IPointerClickHandler>(hit, out GameObject press); _pressed[b] = press; }
                if (!Input.GetMouseButtonUp(b)) continue;
                var handlers = Handlers<IPointerClickHandler>(hit, out GameObject up);
                if (up == null || up != _pressed[b]) continue;
                // Only left-button clicks count toward a double click, and the count stops at 2.
                // Unity keeps counting clicks made within 0.3 s of each other, for every button.
                data.clickCount = b == 0 && up == _lastClicked && Time.unscaledTime - _lastClickTime <= 0.3f ? 2 : 1;
                if (b == 0) { _lastClicked = up; _lastClickTime = Time.unscaledTime; }
                foreach (var h in handlers) h.OnPointerClick(data);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum FontWeight { Regular = 400, Bold = 700 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024 }

    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>Text whose preferred width grows with its length: half the font size a character.</summary>
    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 16f;
        public FontStyles fontStyle;
        public FontWeight fontWeight = FontWeight.Regular;
        public float characterSpacing;
        public float lineSpacing;
        public HorizontalAlignmentOptions horizontalAlignment = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment = VerticalAlignmentOptions.Middle;
        public UnityEngine.Vector4 margin;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;

        /// <summary>
        /// The height is always one line, 1.2 times the font size, whatever newlines or wrapping
        /// the text has. For example, fontSize 20 with "abcd" gives (40, 24).
        /// </summary>
        public UnityEngine.Vector2 GetPreferredValues(string value) =>
            new UnityEngine.Vector2((value ?? "").Length * (fontSize * 0.5f + characterSpacing), fontSize * 1.2f);

        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
