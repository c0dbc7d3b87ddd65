using UnityEngine;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Circles the followed player at head height; without one it hovers where it took off.
    /// </summary>
    public class OrbitingDroneBehaviour : IDroneBehaviour
    {
        private const float OrbitRadius = 2f;
        private const float OrbitSpeed = 60f; // degrees per second
        private float _angle;

        public void OnEnter(DroneBehaviour drone, bool isDriver = true)
        {
            _angle = 0f;
        }

        public void OnExit(DroneBehaviour drone)
        {
            // Without a target the drone then hovers where it is instead of flying back.
            drone.HoverPoint = drone.CurrentPosition;
        }

        public void UpdateBehaviour(DroneBehaviour drone)
        {
            if (drone.FollowTarget == null)
            {
                drone.HoverInPlace();
                return;
            }
            _angle = (_angle + OrbitSpeed * Time.deltaTime) % 360f;
            Vector3 center = drone.FollowTarget.Center + Vector3.up * DroneBehaviour.HoverHeight;
            drone.GlideTowards(center + Quaternion.Euler(0f, _angle, 0f) * Vector3.forward * OrbitRadius);
            drone.FaceTowards(drone.FollowTarget.Center);
        }

        public bool CanEnterBehaviour(DroneBehaviour drone) => true;

        public string GetBehaviourName() => "Orbiting";
    }

    /// <summary>
    /// The driving player steers: Up/Down arrows fly forward and back, Left/Right turn, Page
    /// Up/Down climb and sink. The driver's rotation is sent to the others; on their clients the
    /// drone only takes what arrives.
    /// </summary>
    public class ManualDroneBehaviour : IDroneBehaviour
    {
        private const float MoveSpeed = 5f;
        private const float TurnSpeed = 90f; // degrees per second
        private bool _isDriver;

        public void OnEnter(DroneBehaviour drone, bool isDriver = true)
        {
            _isDriver = isDriver;
        }

        public void OnExit(DroneBehaviour drone)
        {
            _isDriver = false;
            // Leaving Manual leaves the drone where it was steered.
            drone.HoverPoint = drone.CurrentPosition;
        }

        public void UpdateBehaviour(DroneBehaviour drone)
        {
            if (!_isDriver) return;

            float forward = Axis(KeyCode.UpArrow, KeyCode.DownArrow);
            float turn = Axis(KeyCode.RightArrow, KeyCode.LeftArrow);
            float climb = Axis(KeyCode.PageUp, KeyCode.PageDown);

            Quaternion rotation = drone.CurrentRotation * Quaternion.Euler(0f, turn * TurnSpeed * Time.deltaTime, 0f);
            Vector3 move = (rotation * Vector3.forward * forward + Vector3.up * climb) * (MoveSpeed * Time.deltaTime);
            drone.RotateTo(rotation);
            drone.MoveTo(drone.CurrentPosition + move);
            // Only a turn changes the rotation the others see.
            if (turn != 0f) Netcode.Instance.SendDroneRotation(rotation);
        }

        private static float Axis(KeyCode positive, KeyCode negative)
        {
            return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
        }

        public bool CanEnterBehaviour(DroneBehaviour drone) => drone.IsFloating;

        public string GetBehaviourName() => "Manual";
    }

    /// <summary>
    /// Stays where it was when the mode began (or where a recall brought it), turning to watch the followed player.
    /// </summary>
    public class HoveringDroneBehaviour : IDroneBehaviour
    {
        public void OnEnter(DroneBehaviour drone, bool isDriver = true)
        {
            drone.HoverPoint = drone.CurrentPosition;
        }

        public void OnExit(DroneBehaviour drone)
        {
            drone.HoverPoint = drone.CurrentPosition;
        }

        public void UpdateBehaviour(DroneBehaviour drone)
        {
            drone.HoverInPlace();
            if (drone.FollowTarget != null) drone.FaceTowards(drone.FollowTarget.Center);
        }

        public bool CanEnterBehaviour(DroneBehaviour drone) => drone.IsFloating;

        public string GetBehaviourName() => "Hovering";
    }
}
