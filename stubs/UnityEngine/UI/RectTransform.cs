// Stand-in for UnityEngine's UI layout data: RectTransform (a Transform with anchors, pivot, position and size kept as
// numbers; nothing is laid out), RectOffset and TextAnchor.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The corners relative to their anchors; setting one corner keeps the other where it is.
        public Vector2 offsetMin
        {
            get { return new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y); }
            set { Span(value, offsetMax); }
        }
        public Vector2 offsetMax
        {
            get { return new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y)); }
            set { Span(offsetMin, value); }
        }

        void Span(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }
}
