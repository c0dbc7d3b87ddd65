// Stand-in for the Unity engine's UI base (UnityEngine.EventSystems.UIBehaviour, UnityEngine.UI
// Graphic) and TextMeshPro's text components: they hold their values, nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public partial class MaskableGraphic : Graphic { }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component { }
}
