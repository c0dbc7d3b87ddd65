using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// The speaker's drone mode. Float state, follow target and recall are set by
    /// Controller.HandleNetworkFloatModeToggle on every client; this component flies the speaker
    /// accordingly. While floating without a target the host searches for players within
    /// SearchRadius and pairs the nearest one for everyone, except in Manual, where a player steers
    /// it; with a target the current behaviour mode (Orbiting, Manual, Hovering) moves it. Dance
    /// moves and lasers run on every client from the network; only the host picks a move, fires and
    /// judges laser hits.
    /// </summary>
    public class DroneBehaviour : MonoBehaviour
    {
        public const float HoverHeight = 1.5f;
        public const float SearchRadius = 10f;
        private const float SearchInterval = 1f;
        private const float FollowSharpness = 4f;
        private const float RecallSpeed = 12f;
        private const float RecallArriveDistance = 3f;
        private const float LaserRange = 25f;
        private const float LaserHitRadius = 0.75f;
        private const float LaserLifetime = 0.4f;
        private const float LaserKnockback = 15f;

        public bool IsFloating { get; set; }
        public Character FollowTarget { get; set; }
        public bool IsBeingRecalled { get; set; }
        /// <summary>
        /// Set on landing so the next search logs once that it started.
        /// </summary>
        public bool shouldLogNextSearch = true;

        public DroneBehaviourMode CurrentBehaviourMode { get; private set; } = DroneBehaviourMode.Orbiting;
        public Rigidbody DroneRigidbody { get; private set; }
        /// <summary>
        /// The point the drone hovers at when it has nowhere to go: above where it took off, or
        /// where Hovering mode was entered or a recall ended.
        /// </summary>
        public Vector3 HoverPoint { get; set; }

        private readonly Dictionary<DroneBehaviourMode, IDroneBehaviour> _behaviours = new Dictionary<DroneBehaviourMode, IDroneBehaviour>
        {
            { DroneBehaviourMode.Orbiting, new OrbitingDroneBehaviour() },
            { DroneBehaviourMode.Manual, new ManualDroneBehaviour() },
            { DroneBehaviourMode.Hovering, new HoveringDroneBehaviour() },
        };
        private IDroneBehaviour _behaviour;
        private Item _item;
        private GameObject _searchIndicator;
        private bool _wasFloating;
        private float _nextSearchTime;
        private Coroutine _danceRoutine;

        private void Awake()
        {
            DroneRigidbody = GetComponent<Rigidbody>();
            _item = GetComponent<Item>();
            _behaviour = _behaviours[CurrentBehaviourMode];
            _behaviour.OnEnter(this, true);
        }

        public bool IsFollowingTarget()
        {
            return IsFloating && FollowTarget != null;
        }

        /// <summary>
        /// Floating makes the body kinematic and weightless so the drone code alone moves it;
        /// landing gives it back to gravity, which brings it down to the ground.
        /// </summary>
        public void SetRigidbodyState(bool floating)
        {
            if (DroneRigidbody == null) return;
            DroneRigidbody.useGravity = !floating;
            DroneRigidbody.isKinematic = floating;
            DroneRigidbody.velocity = Vector3.zero;
            DroneRigidbody.angularVelocity = Vector3.zero;
        }

        private void Update()
        {
            if (!IsFloating)
            {
                if (_wasFloating) OnLanded();
                return;
            }
            if (!_wasFloating) OnTakeOff();

            // A speaker in someone's hands is not flown.
            if (_item != null && _item.itemState != ItemState.Ground) return;

            UpdateSearchIndicator();
            if (IsBeingRecalled)
            {
                UpdateRecall();
                return;
            }
            if (IsSearching) SearchForPlayers();
            if (_danceRoutine == null) _behaviour.UpdateBehaviour(this);
        }

        private void OnTakeOff()
        {
            _wasFloating = true;
            HoverPoint = transform.position + Vector3.up * HoverHeight;
            // It rises first; the first search comes one interval later.
            _nextSearchTime = Time.time + SearchInterval;
            Plugin.Log("[DroneBehaviour] Drone took off.", "info");
        }

        private void OnLanded()
        {
            _wasFloating = false;
            StopDance();
            UpdateSearchIndicator();
            // Every client lands the same way, so the mode goes back to the default without a message.
            if (CurrentBehaviourMode != DroneBehaviourMode.Orbiting) ApplyBehaviour(DroneBehaviourMode.Orbiting, true);
            Plugin.Log("[DroneBehaviour] Drone landed.", "info");
        }

        private void OnDisable()
        {
            StopDance();
        }

        #region Search and recall

        public void CreateSearchRadiusIndicator()
        {
            if (_searchIndicator != null) return;
            _searchIndicator = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _searchIndicator.name = "SearchRadiusIndicator";
            Destroy(_searchIndicator.GetComponent<Collider>());
            _searchIndicator.transform.SetParent(transform, false);
            // A flat disc as wide as the search.
            _searchIndicator.transform.localScale = new Vector3(SearchRadius * 2f, 0.01f, SearchRadius * 2f);
            _searchIndicator.GetComponent<Renderer>().material.color = new Color(0.2f, 0.6f, 1f, 0.15f);
            _searchIndicator.SetActive(false);
            Plugin.Log($"[DroneBehaviour] Search radius indicator created ({SearchRadius}m).", "info");
        }

        private void UpdateSearchIndicator()
        {
            if (_searchIndicator == null) return;
            if (_searchIndicator.activeSelf != IsSearching) _searchIndicator.SetActive(IsSearching);
        }

        /// <summary>
        /// A drone steered by hand looks for nobody to follow.
        /// </summary>
        private bool IsSearching => IsFloating && FollowTarget == null && !IsBeingRecalled && CurrentBehaviourMode != DroneBehaviourMode.Manual;

        /// <summary>
        /// Only the host searches, so one pairing goes out for everyone. The nearest player within
        /// the radius is paired.
        /// </summary>
        private void SearchForPlayers()
        {
            if (!PhotonNetwork.IsMasterClient || Time.time < _nextSearchTime) return;
            _nextSearchTime = Time.time + SearchInterval;

            if (shouldLogNextSearch)
            {
                Plugin.Log($"[DroneBehaviour] Searching for players within {SearchRadius}m.", "info");
                shouldLogNextSearch = false;
            }

            Character nearest = null;
            float nearestDistance = SearchRadius;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null) continue;
                float distance = Vector3.Distance(transform.position, character.Center);
                if (distance <= nearestDistance)
                {
                    nearest = character;
                    nearestDistance = distance;
                }
            }

            if (nearest != null)
            {
                Plugin.Log($"[DroneBehaviour] Pairing with {nearest.characterName} at {nearestDistance:F1}m.", "info");
                Netcode.Instance.SendFloatModeToggle(true, nearest.photonView.ViewID, false);
            }
        }

        /// <summary>
        /// Flies straight to the recalling player; once close it follows them as usual, and hovers
        /// there in Hovering.
        /// </summary>
        private void UpdateRecall()
        {
            if (FollowTarget == null)
            {
                IsBeingRecalled = false;
                return;
            }
            Vector3 target = FollowTarget.Center + Vector3.up * HoverHeight;
            MoveTo(Vector3.MoveTowards(CurrentPosition, target, RecallSpeed * Time.deltaTime));
            FaceTowards(FollowTarget.Center);
            if (Vector3.Distance(CurrentPosition, target) <= RecallArriveDistance)
            {
                IsBeingRecalled = false;
                HoverPoint = target;
                Plugin.Log($"[DroneBehaviour] Recall complete, following {FollowTarget.characterName}.", "info");
            }
        }

        #endregion

        #region Behaviour modes

        public void CycleBehaviour()
        {
            var next = (DroneBehaviourMode)(((int)CurrentBehaviourMode + 1) % _behaviours.Count);
            SwitchBehaviour(next, true);
        }

        /// <summary>
        /// Returns false when the drone is already in that mode or the mode refuses to start. With
        /// broadcast the switch is sent to everyone (this client included) with the local player as
        /// driver; without it, it applies here only.
        /// </summary>
        public bool SwitchBehaviour(DroneBehaviourMode mode, bool broadcast)
        {
            if (mode == CurrentBehaviourMode) return false;
            if (!_behaviours[mode].CanEnterBehaviour(this))
            {
                Plugin.Log($"[DroneBehaviour] Cannot enter {mode} now.", "warning");
                return false;
            }

            if (broadcast)
            {
                int driverViewID = Character.localCharacter != null ? Character.localCharacter.photonView.ViewID : -1;
                Netcode.Instance.SendDroneMode((int)mode, driverViewID);
            }
            else
            {
                ApplyBehaviour(mode, true);
            }
            return true;
        }

        public void NetworkSwitchBehaviour(int modeInt, bool isDriver)
        {
            ApplyBehaviour((DroneBehaviourMode)modeInt, isDriver);
            sPEAKerUI.Instance.ShowToast("Drone Mode: " + _behaviour.GetBehaviourName());
        }

        private void ApplyBehaviour(DroneBehaviourMode mode, bool isDriver)
        {
            _behaviour.OnExit(this);
            CurrentBehaviourMode = mode;
            _behaviour = _behaviours[mode];
            _behaviour.OnEnter(this, isDriver);
            Plugin.Log($"[DroneBehaviour] Behaviour switched to {_behaviour.GetBehaviourName()} (driver: {isDriver}).", "info");
        }

        #endregion

        #region Movement helpers for the modes

        public Vector3 CurrentPosition => DroneRigidbody != null ? DroneRigidbody.position : transform.position;
        public Quaternion CurrentRotation => DroneRigidbody != null ? DroneRigidbody.rotation : transform.rotation;

        public void MoveTo(Vector3 position)
        {
            if (DroneRigidbody != null) DroneRigidbody.MovePosition(position);
            else transform.position = position;
        }

        public void RotateTo(Quaternion rotation)
        {
            if (DroneRigidbody != null) DroneRigidbody.MoveRotation(rotation);
            else transform.rotation = rotation;
        }

        /// <summary>
        /// Eases towards the point: the same share of the remaining distance each second, whatever
        /// the frame rate.
        /// </summary>
        public void GlideTowards(Vector3 point)
        {
            MoveTo(Vector3.Lerp(CurrentPosition, point, 1f - Mathf.Exp(-FollowSharpness * Time.deltaTime)));
        }

        /// <summary>
        /// Hovers at the hover point with a slight bob.
        /// </summary>
        public void HoverInPlace()
        {
            GlideTowards(HoverPoint + Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.1f));
        }

        public void FaceTowards(Vector3 point)
        {
            Vector3 direction = point - CurrentPosition;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) return;
            RotateTo(Quaternion.Slerp(CurrentRotation, Quaternion.LookRotation(direction), 1f - Mathf.Exp(-5f * Time.deltaTime)));
        }

        #endregion

        #region Dance

        /// <summary>
        /// The moves and their weights: a move is picked with probability weight / total.
        /// </summary>
        private (Func<IEnumerator> move, int weight)[] DanceMoves => new (Func<IEnumerator>, int)[]
        {
            (Spin, 4),
            (Bounce, 3),
            (Wobble, 2),
            (LaserShow, 1),
        };

        public Func<IEnumerator> SelectWeightedRandomMoveForNetwork()
        {
            var moves = DanceMoves;
            int roll = UnityEngine.Random.Range(0, moves.Sum(m => m.weight));
            foreach (var (move, weight) in moves)
            {
                if (roll < weight) return move;
                roll -= weight;
            }
            return moves[0].move;
        }

        public void StartNetworkDance(string moveName)
        {
            Func<IEnumerator> move = DanceMoves.FirstOrDefault(m => m.move.Method.Name == moveName).move;
            if (move == null)
            {
                Plugin.Log($"[DroneBehaviour] Unknown dance move: {moveName}", "warning");
                return;
            }
            StopDance();
            Plugin.Log($"[DroneBehaviour] Dancing: {moveName}", "info");
            _danceRoutine = StartCoroutine(RunDance(move()));
        }

        private IEnumerator RunDance(IEnumerator move)
        {
            yield return move;
            _danceRoutine = null;
        }

        private void StopDance()
        {
            if (_danceRoutine == null) return;
            StopCoroutine(_danceRoutine);
            _danceRoutine = null;
        }

        private IEnumerator Spin()
        {
            Vector3 start = CurrentRotation.eulerAngles;
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                RotateTo(Quaternion.Euler(start.x, start.y + 720f * (t / 1.5f), start.z));
                yield return null;
            }
            RotateTo(Quaternion.Euler(start));
        }

        private IEnumerator Bounce()
        {
            Vector3 start = CurrentPosition;
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                // Three hops of half a metre.
                MoveTo(start + Vector3.up * (Mathf.Abs(Mathf.Sin(t / 1.5f * Mathf.PI * 3f)) * 0.5f));
                yield return null;
            }
            MoveTo(start);
        }

        private IEnumerator Wobble()
        {
            Quaternion start = CurrentRotation;
            for (float t = 0f; t < 1.6f; t += Time.deltaTime)
            {
                RotateTo(start * Quaternion.Euler(0f, 0f, Mathf.Sin(t / 1.6f * Mathf.PI * 4f) * 25f));
                yield return null;
            }
            RotateTo(start);
        }

        /// <summary>
        /// Turns a full circle, firing three volleys on the way; the host fires them for everyone,
        /// alternating the zombify (0) and restore (1) beams.
        /// </summary>
        private IEnumerator LaserShow()
        {
            Vector3 start = CurrentRotation.eulerAngles;
            int volley = 0;
            for (float t = 0f; t < 2f; t += Time.deltaTime)
            {
                RotateTo(Quaternion.Euler(start.x, start.y + 360f * (t / 2f), start.z));
                if (t >= volley * 0.6f && volley < 3)
                {
                    if (PhotonNetwork.IsMasterClient) FireLasers(volley % 2);
                    volley++;
                }
                yield return null;
            }
        }

        #endregion

        #region Lasers

        /// <summary>
        /// Both beams leave either side of the drone, aimed at the nearest player in range, or
        /// straight ahead when there is none.
        /// </summary>
        private void FireLasers(int effectType)
        {
            Vector3 position = CurrentPosition;
            Character target = Character.AllCharacters
                .Where(c => c != null && Vector3.Distance(position, c.Center) <= LaserRange)
                .OrderBy(c => Vector3.Distance(position, c.Center))
                .FirstOrDefault();
            Vector3 aim = target != null ? target.Center : position + CurrentRotation * Vector3.forward * LaserRange;
            Vector3 side = CurrentRotation * Vector3.right * 0.3f;
            Vector3 leftPos = position - side;
            Vector3 rightPos = position + side;
            Netcode.Instance.SendLaserFire(leftPos, Quaternion.LookRotation(aim - leftPos), rightPos, Quaternion.LookRotation(aim - rightPos), effectType);
        }

        public void NetworkSpawnLasers(Vector3 leftPos, Quaternion leftRot, Vector3 rightPos, Quaternion rightRot, int effectType)
        {
            AudioMaster.PlayLaserFX();
            SpawnBeam(leftPos, leftRot, effectType);
            SpawnBeam(rightPos, rightRot, effectType);

            // The host judges the hits, so each hit is sent once; a player hit by both beams is hit once.
            if (!PhotonNetwork.IsMasterClient) return;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null) continue;
                bool hitLeft = BeamHits(leftPos, leftRot, character.Center);
                if (!hitLeft && !BeamHits(rightPos, rightRot, character.Center)) continue;
                Vector3 push = (hitLeft ? leftRot : rightRot) * Vector3.forward * LaserKnockback;
                Plugin.Log($"[DroneBehaviour] Laser hit {character.characterName} (effect {effectType}).", "info");
                Netcode.Instance.SendLaserHit(character.photonView.ViewID, effectType, push);
            }
        }

        private static bool BeamHits(Vector3 origin, Quaternion rotation, Vector3 point)
        {
            Vector3 direction = rotation * Vector3.forward;
            float along = Mathf.Clamp(Vector3.Dot(point - origin, direction), 0f, LaserRange);
            return Vector3.Distance(origin + direction * along, point) <= LaserHitRadius;
        }

        private void SpawnBeam(Vector3 origin, Quaternion rotation, int effectType)
        {
            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            beam.name = "sPEAKerLaser";
            Destroy(beam.GetComponent<Collider>());
            // A cylinder stands along its y axis and is two units tall at scale 1.
            beam.transform.position = origin + rotation * Vector3.forward * (LaserRange / 2f);
            beam.transform.rotation = rotation * Quaternion.Euler(90f, 0f, 0f);
            beam.transform.localScale = new Vector3(0.05f, LaserRange / 2f, 0.05f);
            beam.GetComponent<Renderer>().material.color = effectType == 0 ? Color.red : Color.green;
            Destroy(beam, LaserLifetime);
        }

        #endregion
    }
}
