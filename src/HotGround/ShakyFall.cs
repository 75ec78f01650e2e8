/*
 * Handles a rock that moves through rest, shaking, falling under physics, and finally frozen as
 * kinematic. A local player's touch only broadcasts Index. StartShake begins the shake, or drops
 * the rock at once when TriggerOnTouch is off. Update runs the shake and calls Fall after
 * FallTime. FixedUpdate watches the falling body until it is still or time runs out, then freezes
 * it and reports through AlpineShaky.OnRested. RestAt forces a final pose, and LateUpdate blends
 * to it. Init must run first, because Fall and Freeze use the Rigidbody it fetches.
 */
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    // 揺れて落ちる岩です。触られたらRPCで広め、数秒揺れてから落下し、
    // 止まったら固定します。RestAtで受け取った位置へなめらかに戻します。
    internal class ShakyFall : MonoBehaviour
    {
        /// <summary>
        /// Each noise sample lies in -0.5..0.5 and is scaled by twice this value, so each axis
        /// moves up to ±0.08 m.
        /// </summary>
        private const float ShakeAmplitude = 0.08f;
        private const float ShakeSpeed = 15f;
        /// <summary>
        /// Seconds of shaking before the rock drops.
        /// </summary>
        private const float FallTime = 5f;
        private const float ClearCheckInterval = 0.1f;
        /// <summary>
        /// After this many seconds of falling the rock is frozen even if it is still moving.
        /// </summary>
        private const float StopAfterSeconds = 20f;
        /// <summary>
        /// Identifies this rock in the network message sent on touch.
        /// </summary>
        public int Index;
        /// <summary>
        /// When false, a touch does nothing, and StartShake drops the rock at once without shaking.
        /// </summary>
        public bool TriggerOnTouch;

        /// <summary>
        /// Transform offset during the shake. _meshHome is its resting local position.
        /// </summary>
        private Transform _mesh;
        private Vector3 _meshHome;
        /// <summary>
        /// Velocity change applied once when the fall starts. Zero means no push.
        /// </summary>
        private Vector3 _pushOut;
        private Collider _collider;
        private Rigidbody _rig;
        private bool _shaking;
        private bool _falling;
        // 落ち始めは地形と重なっていることがあるため、抜けるまで地形との衝突を外します。
        private bool _passingThrough;
        private bool _done;
        private float _fallStart;
        private float _nextClearCheck;
        private float _shakeStart;
        /// <summary>
        /// MarkStoodOn pushes this only 0.2 s ahead, so calls must keep coming to keep the jitter
        /// going.
        /// </summary>
        private float _stoodOnUntil;
        /// <summary>
        /// The rock settles once linear and angular speed both stay under 0.1 for 0.75 s in a row.
        /// This only counts after 1.5 s of falling and once terrain collision is back on.
        /// </summary>
        private const float SettleSpeed = 0.1f;
        private const float SettleSeconds = 0.75f;
        private const float MinFallSeconds = 1.5f;
        private const float RestBlendSeconds = 1f;
        private float _stillFor;
        private Vector3? _restPosition;
        private Quaternion _restRotation;
        private Vector3 _blendFromPosition;
        private Quaternion _blendFromRotation;
        /// <summary>
        /// A value of 1 means no blend is running.
        /// </summary>
        private float _blend = 1f;

        public bool Started => _shaking || _falling || _done;
        public bool Rested => _done;
        public bool IsShakingOnly => _shaking && !_falling && !_done;

        // 止まった位置を受け取ります。まだ動いていなければその場へ置き、動いていればなめらかに戻します。
        public void RestAt(Vector3 position, Quaternion rotation)
        {
            // Read before the state changes, because Fall and Freeze below make Started true.
            bool notStarted = !Started;
            _shaking = false;
            if (_mesh != null)
            {
                _mesh.localPosition = _meshHome;
            }
            // Fall switches the collider and body to falling settings before Freeze makes the body
            // kinematic. With TriggerOnTouch off, Fall also calls AlpineShaky.OnRockFalls.
            if (!_falling && !_done)
            {
                Fall();
            }
            Freeze();
            _restPosition = position;
            _restRotation = rotation;
            // A rock that never moved is placed directly. A moving rock blends from its current
            // pose.
            if (notStarted)
            {
                transform.SetPositionAndRotation(position, rotation);
                _blend = 1f;
                return;
            }
            _blendFromPosition = transform.position;
            _blendFromRotation = transform.rotation;
            _blend = 0f;
        }

        private void Freeze()
        {
            _done = true;
            _passingThrough = false;
            _rig.excludeLayers = 0;
            _rig.isKinematic = true;
        }

        private void LateUpdate()
        {
            if (!_restPosition.HasValue || _blend >= 1f)
            {
                return;
            }
            // _blend rises from 0 to 1 over one second, and SmoothStep eases both ends. After 0.5
            // s, t is 0.5.
            _blend = Mathf.Min(1f, _blend + Time.deltaTime / RestBlendSeconds);
            float t = Mathf.SmoothStep(0f, 1f, _blend);
            transform.SetPositionAndRotation(
                Vector3.Lerp(_blendFromPosition, _restPosition.Value, t),
                Quaternion.Slerp(_blendFromRotation, _restRotation, t));
        }

        public void Init(Transform mesh, Vector3 pushOut)
        {
            _mesh = mesh;
            _meshHome = mesh.localPosition;
            _pushOut = pushOut;
            _collider = GetComponent<Collider>();
            _rig = GetComponent<Rigidbody>();
        }

        private void OnCollisionEnter(Collision other)
        {
            // Only the local character's touch is sent, so each client reports only its own
            // player.
            if (!TriggerOnTouch || Started)
            {
                return;
            }
            Character character = other.gameObject.GetComponentInParent<Character>();
            if (character != null && character.IsLocal)
            {
                DontTouchTheGroundNetwork.BroadcastShakyRock(Index);
            }
        }

        public void StartShake()
        {
            if (Started)
            {
                return;
            }
            if (!TriggerOnTouch)
            {
                if (_mesh != null)
                {
                    _mesh.localPosition = _meshHome;
                }
                Fall();
                return;
            }
            _shaking = true;
            _shakeStart = Time.time;
        }

        public void MarkStoodOn()
        {
            _stoodOnUntil = Time.time + 0.2f;
        }

        private void Update()
        {
            if (_mesh == null || _falling || _done)
            {
                return;
            }
            // When the rock is neither shaking nor stood on, the mesh returns home. It is written
            // only if it actually moved.
            if (!_shaking && Time.time >= _stoodOnUntil)
            {
                if (_mesh.localPosition != _meshHome)
                {
                    _mesh.localPosition = _meshHome;
                }
                return;
            }
            // Noise sampled along time gives smooth jitter, and the three sampling paths keep the
            // axes from moving together.
            float t = Time.time * ShakeSpeed;
            _mesh.localPosition = _meshHome + new Vector3(
                Mathf.PerlinNoise(t, 0f) - 0.5f,
                Mathf.PerlinNoise(0f, t) - 0.5f,
                Mathf.PerlinNoise(t, t) - 0.5f) * (ShakeAmplitude * 2f);
            if (_shaking && Time.time - _shakeStart >= FallTime)
            {
                _mesh.localPosition = _meshHome;
                _shaking = false;
                Fall();
            }
        }

        private void Fall()
        {
            if (!TriggerOnTouch)
            {
                AlpineShaky.OnRockFalls(this);
            }
            _falling = true;
            _fallStart = Time.time;
            // Unity does not simulate a non-convex MeshCollider on a non-kinematic Rigidbody, so
            // the collider becomes convex before physics takes over.
            if (_collider is MeshCollider meshCollider)
            {
                meshCollider.convex = true;
            }
            _passingThrough = true;
            // Collisions with the Terrain, Map and Default layers are ignored until OverlapsWorld
            // reports the collider clear.
            _rig.excludeLayers = LayerMask.GetMask("Terrain", "Map", "Default");
            _rig.isKinematic = false;
            _rig.useGravity = true;
            if (_pushOut != Vector3.zero)
            {
                _rig.AddForce(_pushOut, ForceMode.VelocityChange);
            }
        }

        private void FixedUpdate()
        {
            if (!_falling || _done)
            {
                return;
            }
            // Overlap is tested every 0.1 s rather than on every physics step.
            if (_passingThrough && Time.time >= _nextClearCheck)
            {
                _nextClearCheck = Time.time + ClearCheckInterval;
                if (!OverlapsWorld())
                {
                    _passingThrough = false;
                    _rig.excludeLayers = 0;
                }
            }
            if (!_passingThrough && Time.time - _fallStart > MinFallSeconds &&
                _rig.linearVelocity.magnitude < SettleSpeed &&
                _rig.angularVelocity.magnitude < SettleSpeed)
            {
                _stillFor += Time.fixedDeltaTime;
            }
            else
            {
                _stillFor = 0f;
            }
            // Freeze sets _done, so the early return above makes this run only once.
            if (_stillFor >= SettleSeconds || Time.time - _fallStart > StopAfterSeconds)
            {
                Freeze();
                AlpineShaky.OnRested(this);
            }
        }

        private bool OverlapsWorld()
        {
            // The box is 90% of the collider's world bounds, world-aligned as they are, so a rock
            // that only touches the ground at its surface counts as clear. The rock's own collider
            // and its children are ignored.
            Bounds bounds = _collider.bounds;
            foreach (Collider hit in Physics.OverlapBox(bounds.center, bounds.extents * 0.9f,
                Quaternion.identity, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                if (hit != _collider && !hit.transform.IsChildOf(transform))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
