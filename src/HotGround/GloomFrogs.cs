/*
 * Runs on every client to notice when the local player has stayed on non-terrain ground inside the
 * Gloom biome for a configured time, and then sends a frog request over the network. HandleRequest
 * serves such a request by finding lower terrain near the sender and spawning a frog item there as
 * a room object. It then starts a coroutine that launches the frog upward, fires a lick RPC near
 * the top of its arc, and destroys the frog later. Tick must be called regularly, and it resets
 * the per-map state whenever the MapHandler instance changes.
 */
using System.Collections;
using System.Collections.Generic;
using DontTouchTheGround.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    internal static class GloomFrogs
    {
        const string FrogItemName = "Frog";

        const float GroundProbeDistance = 2.5f;
        const float AirGrace = 1f;
        const float RequestCooldown = 6f;

        const int PopAttempts = 16;
        const float MinPopDistance = 4f;
        const float MinJumpHeight = 1f;

        const float LickLead = 0.45f;

        private static MapHandler _map;
        /// <summary>
        /// Starts with a predicate that accepts no segment; FindGloom replaces it once a map is
        /// seen.
        /// </summary>
        private static SegmentGround _gloomGround = SegmentGround.For(null, (i, seg) => false);
        /// <summary>
        /// -1 means no stay on rock is being timed; otherwise it holds the Time.time at which the
        /// stay began.
        /// </summary>
        private static float _onRockSince = -1f;
        private static float _lastRockContact = -1f;
        private static float _nextRequest;

        /// <summary>
        /// Keyed by Photon actor number, it holds the time of the last successful spawn for that
        /// player, so requests within RequestCooldown are dropped.
        /// </summary>
        private static readonly Dictionary<int, float> _lastTargeted = new Dictionary<int, float>();
        private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");

        public static void Tick()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            // The map changed, possibly to null, so clear the rock timer and the per-player
            // cooldowns and rebuild the gloom ground set for the new map.
            if (map != _map)
            {
                _map = map;
                _onRockSince = -1f;
                _lastTargeted.Clear();
                FindGloom(map);
            }

            Character me = Character.localCharacter;
            if (_map == null || !ModState.Active || _gloomGround.IsEmpty || me == null
                || !me.data.fullyConscious || me.data.isClimbingAnything || me.data.fallSeconds > 0f)
            {
                _onRockSince = -1f;
                return;
            }

            // Standing on rock starts or continues the timer. While airborne, the timer survives
            // only if a stay is in progress and rock was touched within AirGrace, so a 0.5 s hop
            // keeps it but 1.5 s in the air resets it.
            if (me.data.isGrounded)
            {
                if (!OnRock(me))
                {
                    _onRockSince = -1f;
                    return;
                }
                _lastRockContact = Time.time;
                if (_onRockSince < 0f) _onRockSince = Time.time;
            }
            else if (_onRockSince < 0f || Time.time - _lastRockContact > AirGrace)
            {
                _onRockSince = -1f;
                return;
            }

            // With GloomFrogRockSeconds at 10, a request goes out after 10 s of continuous stay,
            // only while grounded. The timer is then reset and _nextRequest blocks new requests
            // for 6 s.
            if (Time.time - _onRockSince < Plugin.GloomFrogRockSeconds.Value) return;
            if (Time.time < _nextRequest || !me.data.isGrounded) return;

            _nextRequest = Time.time + RequestCooldown;
            _onRockSince = -1f;
            DontTouchTheGroundNetwork.RequestFrog();
        }

        private static void FindGloom(MapHandler map)
        {
            _gloomGround = SegmentGround.ForBiome(map, Biome.BiomeType.Gloom);
        }

        private static bool OnRock(Character character)
        {
            // The collider must be inside gloom ground, off the Terrain layer, and not part of an
            // interactable, luggage, respawn chest, campfire or item; inactive parents are
            // searched too.
            if (!HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out RaycastHit hit))
            {
                return false;
            }
            Transform t = hit.collider.transform;
            return IsInGloom(t) && hit.collider.gameObject.layer != TerrainLayer
                && t.GetComponentInParent<IInteractible>(true) == null
                && t.GetComponentInParent<Luggage>(true) == null
                && t.GetComponentInParent<RespawnChest>(true) == null
                && t.GetComponentInParent<Campfire>(true) == null
                && t.GetComponentInParent<Item>(true) == null;
        }

        private static bool IsInGloom(Transform t) => _gloomGround.Contains(t);

        public static void HandleRequest(Player sender)
        {
            if (_map == null || !ModState.Active)
            {
                return;
            }

            Character target = PlayerHandler.GetPlayerCharacter(sender);
            if (target == null || target.data.dead || target.data.isClimbingAnything)
            {
                return;
            }

            // Per-sender cooldown of RequestCooldown seconds since the last successful frog.
            if (_lastTargeted.TryGetValue(sender.ActorNumber, out float lastTime)
                && Time.time - lastTime < RequestCooldown)
            {
                return;
            }

            if (!TryFindPopPoint(target.Center, out Vector3 point))
            {
                Plugin.Log.LogInfo($"[GloomFrogs] {sender.NickName}の近くに、カエルが出られる低い地面がありませんでした。");
                return;
            }

            GameObject frogObject;
            FrogTongue frog;
            try
            {
                // The frog faces the target horizontally. A spawn exception is logged and abandons
                // the request without starting the cooldown.
                frogObject = PhotonNetwork.InstantiateItemRoom(
                    FrogItemName,
                    point,
                    Quaternion.LookRotation(Flat(target.Center - point)),
                    true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[GloomFrogs] カエルを出せませんでした: {e.Message}");
                return;
            }
            // A spawned object without FrogTongue is destroyed over the network, so no stray
            // object stays in the room.
            if (frogObject == null || !frogObject.TryGetComponent(out frog))
            {
                Plugin.Log.LogWarning("[GloomFrogs] 出したものがカエルではありませんでした。");
                if (frogObject != null)
                {
                    PhotonNetwork.Destroy(frogObject);
                }
                return;
            }

            // The cooldown is recorded only after a successful spawn, so failed attempts can be
            // retried at once.
            _lastTargeted[sender.ActorNumber] = Time.time;
            Plugin.Log.LogInfo(
                $"[GloomFrogs] 岩の上の{sender.NickName}を狙って、{Vector3.Distance(point, target.Center):F0}m先の地面にカエルが出ました。");
            // The class is static, so the coroutine is hosted on GameUtils.instance.
            GameUtils.instance.StartCoroutine(JumpAndLick(frog, target));
        }

        /// <summary>
        /// Makes up to PopAttempts random tries at a horizontal distance between MinPopDistance and
        /// the configured radius, each casting down 200 m from 5 m above. It accepts terrain or
        /// ghost colliders lying more than MinJumpHeight below the target; for example, with
        /// around.y = 50 the hit must be below 49.
        /// </summary>
        private static bool TryFindPopPoint(Vector3 around, out Vector3 point)
        {
            float radius = Plugin.GloomFrogPopRadius.Value;
            for (int i = 0; i < PopAttempts; i++)
            {
                Vector2 direction = Random.insideUnitCircle.normalized * Random.Range(MinPopDistance, Mathf.Max(MinPopDistance, radius));
                Vector3 probe = around + new Vector3(direction.x, 5f, direction.y);
                if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 200f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    && (HazardGround.IsTerrainGround(hit.collider) || GroundlessGhost.IsGhost(hit.collider))
                    && hit.point.y < around.y - MinJumpHeight)
                {
                    // Raised 0.3 m so the frog starts above the surface.
                    point = hit.point + Vector3.up * 0.3f;
                    return true;
                }
            }
            point = default;
            return false;
        }

        private static IEnumerator JumpAndLick(FrogTongue frog, Character target)
        {
            yield return new WaitForSeconds(0.3f);
            if (frog == null || target == null)
            {
                yield break;
            }

            Rigidbody rb = frog.GetComponent<Rigidbody>();
            float gravity = Mathf.Max(0.1f, -Physics.gravity.y);
            // Sets the launch speed to v = sqrt(2gh) so the frog's arc peaks at the target's
            // centre. With g = 9.81 and h = 5, v ≈ 9.9 m/s and the top is reached after v/g ≈ 1.01
            // s. The height is at least MinJumpHeight even when the frog sits higher than the
            // target.
            float height = Mathf.Max(MinJumpHeight, target.Center.y - frog.transform.position.y);
            float velocity = Mathf.Sqrt(2f * gravity * height);
            if (rb != null)
            {
                rb.linearVelocity = Vector3.up * velocity;
            }

            float timeToTop = velocity / gravity;
            // The lick fires LickLead seconds before the apex, about 0.56 s after launch in the
            // example above.
            yield return new WaitForSeconds(Mathf.Max(0f, timeToTop - LickLead));
            // The target may have died or started climbing during the flight, so this is checked
            // again.
            if (frog != null && target != null && !target.data.dead && !target.data.isClimbingAnything)
            {
                frog.photonView.RPC(nameof(FrogTongue.RPCA_FrogAction), RpcTarget.All, target.photonView, FrogTongue.FrogActionType.Lick, Vector3.zero);
            }

            // With GloomFrogLifetime at 5 and timeToTop at 1.01 the wait is 3.69 s, giving about
            // 4.55 s in total; the wait is never under 1 s.
            yield return new WaitForSeconds(Mathf.Max(1f, Plugin.GloomFrogLifetime.Value - 0.3f - timeToTop));
            if (frog != null)
            {
                PhotonNetwork.Destroy(frog.gameObject);
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // When the target is straight above or below, the vector is near zero, so forward is
            // used to give LookRotation a valid direction.
            return v.sqrMagnitude > 0.001f ? v : Vector3.forward;
        }
    }
}
