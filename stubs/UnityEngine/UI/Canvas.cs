// Stand-in for UnityEngine's Canvas and UnityEngine.UI's CanvasScaler and GraphicRaycaster: settings only, nothing drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, no ScreenSpaceCamera or WorldSpace value exists here.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }
}
