// Stand-in for the Unity engine's UI canvas and its components (Canvas, CanvasScaler,
// GraphicRaycaster, Image, Text): they hold their settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : EventSystems.UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : EventSystems.UIBehaviour { }

    public partial class Image : MaskableGraphic { }

    public partial class Text : MaskableGraphic { }
}
