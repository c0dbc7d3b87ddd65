// Stand-in for the Unity engine's physics bodies as the speaker drives them: a Rigidbody holds its
// settings and velocities, and MovePosition/MoveRotation place its object (there is no physics
// simulation here, so nothing falls or collides). Collider stands for the engine's colliders.
namespace UnityEngine
{
    public partial class Rigidbody
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public partial class Collider : Component { }

    /// <summary>Colours along 0..1: linear between its keys.</summary>
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public Color Evaluate(float time)
        {
            var keys = colorKeys;
            if (time <= keys[0].time) return keys[0].color;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Color.Lerp(keys[i - 1].color, keys[i].color, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].color;
        }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
