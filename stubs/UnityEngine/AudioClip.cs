// Stand-in for the Unity engine's AudioClip: a sound asset (no sound device here).
namespace UnityEngine
{
    public partial class AudioClip : Object { }
}
