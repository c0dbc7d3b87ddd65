// Stand-in for the Unity engine's Rigidbody: a physics body (no physics simulation here).
namespace UnityEngine
{
    public partial class Rigidbody : Component { }
}
