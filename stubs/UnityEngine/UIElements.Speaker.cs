// Stand-in for the Unity engine's UnityEngine.UIElements namespace: the speaker's network code
// imports it (and uses none of it); VisualElement, its base element, stands for it.
namespace UnityEngine.UIElements
{
    public partial class VisualElement { }
}
