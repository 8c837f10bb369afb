// Stand-in for the Unity engine: canvases and UI graphics (images, raw images, masks, outlines) that keep their data.
namespace UnityEngine
{
    /// <summary>
    /// Only WorldSpace is named here; Unity also defines ScreenSpaceOverlay, value 0 and a new
    /// canvas's default, and ScreenSpaceCamera.
    /// </summary>
    public enum RenderMode { WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal static bool NeedsRect(Type type) =>
            typeof(Graphic).IsAssignableFrom(type) || type == typeof(Canvas) || type == typeof(RectMask2D) || type == typeof(Mask);
    }

    public sealed class Image : Graphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled, which this stub lacks.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public sealed class RectMask2D : Behaviour
    {
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public sealed class Outline : Shadow
    {
    }
}

// Named in usings; no type from it is used.
namespace UnityEngine.EventSystems
{
    internal static class Namespace { }
}
