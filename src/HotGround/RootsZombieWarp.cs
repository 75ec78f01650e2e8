/*
 * Runs only on the master client and moves zombies it owns toward the nearest living player when
 * that player is farther than the configured near distance. Only zombies in the Idle or Detect
 * state are moved. NearestPlayer picks the target. TryFindLanding then tests points along the line
 * toward the target and keeps the first point that has ground below, free space and no survivor
 * nearby. The warp goes to every client by RPC. A per-zombie timetable limits retries and warps,
 * and entries for destroyed zombies are dropped at the end of each pass.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    // ホストで、近くに誰もいないまま止まっているゾンビを、一番近いプレイヤーの方へワープさせます。
    // ワープ先は視線上の数か所をRaycastで下へ調べ、地面の上1.2mに空きがある点を選びます。
    internal static class RootsZombieWarp
    {
        /// <summary>
        /// Seconds between scans. Tick returns early until Time.time reaches _nextCheck, so it can
        /// be called as often as the caller likes.
        /// </summary>
        private const float CheckInterval = 0.5f;
        /// <summary>
        /// Longest distance, in metres, a warp may cover along the line when the target is level
        /// with the zombie or above it.
        /// </summary>
        private const float HookRange = 30f;
        // 下りのときだけ視線を長めに取ります。
        private const float HookRangeDownward = 40f;
        /// <summary>
        /// Each ground ray starts 10 m above the probe point and reaches 25 m below it, so it
        /// covers 35 m in all.
        /// </summary>
        private const float LandingProbeUp = 10f;
        private const float LandingProbeDown = 25f;
        private const float LandingHeight = 1.2f;
        private static float _nextCheck;
        /// <summary>
        /// Fractions of the allowed step, tried farthest first. With a maxStep of 30 the probes sit
        /// 30, 24, 18 and 12 m along the line.
        /// </summary>
        private static readonly float[] StepScales = { 1f, 0.8f, 0.6f, 0.4f };
        /// <summary>
        /// For each zombie, the earliest time it may be considered again. Destroyed zombies compare
        /// equal to null in Unity and are removed at the end of Tick.
        /// </summary>
        private static readonly Dictionary<MushroomZombie, float> _nextWarp = new Dictionary<MushroomZombie, float>();

        public static void Tick()
        {
            if (!ModState.Active || !PhotonNetwork.IsMasterClient || Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckInterval;

            foreach (MushroomZombie zombie in Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None))
            {
                // Skips zombies this client does not own, dead zombies, and zombies in any state
                // other than Idle or Detect.
                if (zombie == null || !zombie.photonView.IsMine || zombie.character == null ||
                    zombie.character.data.dead ||
                    (zombie.currentState != MushroomZombie.State.Idle && zombie.currentState != MushroomZombie.State.Detect))
                {
                    continue;
                }
                if (_nextWarp.TryGetValue(zombie, out float notBefore) && Time.time < notBefore)
                {
                    continue;
                }
                Character zombieCharacter = zombie.character;
                Character target = NearestPlayer(zombieCharacter.Center, out float distance);
                // A zombie within RootsZombieNearDistance of its nearest player is not moved. It
                // is also skipped when no living player exists.
                if (target == null || distance <= Plugin.RootsZombieNearDistance.Value)
                {
                    continue;
                }
                if (!TryFindLanding(zombieCharacter.Center, target.Center, out Vector3 landing))
                {
                    // A failed search waits only one second, not the full cooldown, so the zombie
                    // is tried again soon as players move.
                    _nextWarp[zombie] = Time.time + 1f;
                    continue;
                }
                _nextWarp[zombie] = Time.time + Plugin.RootsZombieWarpCooldown.Value;
                // Sent to RpcTarget.All, so every client, this one included, applies the warp.
                zombieCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { landing, true });
                zombie.SetCurrentTarget(target, 0f);
                Plugin.Log.LogInfo($"[RootsZombieWarp] 近くに誰もいないゾンビが{target.characterName}の方へワープしました " +
                    $"({distance:F0}m → {Vector3.Distance(landing, target.Center):F0}m)");
            }

            // いなくなったゾンビの印を捨てます。
            List<MushroomZombie> gone = null;
            // Removals are collected first and done after the loop, because a Dictionary cannot
            // change while its keys are enumerated.
            foreach (MushroomZombie z in _nextWarp.Keys)
            {
                if (z == null)
                {
                    (gone ??= new List<MushroomZombie>()).Add(z);
                }
            }
            if (gone != null)
            {
                foreach (MushroomZombie z in gone)
                {
                    _nextWarp.Remove(z);
                }
            }
        }

        /// <summary>
        /// Returns null, with distance left at float.MaxValue, when no living player that is
        /// neither a zombie nor a bot exists.
        /// </summary>
        private static Character NearestPlayer(Vector3 from, out float distance)
        {
            Character closest = null;
            distance = float.MaxValue;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.isZombie || character.isBot || character.data.dead)
                {
                    continue;
                }
                float d = Vector3.Distance(from, character.Center);
                if (d < distance)
                {
                    distance = d;
                    closest = character;
                }
            }
            return closest;
        }

        private static bool NearAnyPlayer(Vector3 point, float radius)
        {
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null && !character.isZombie && !character.isBot && !character.data.dead &&
                    Vector3.Distance(point, character.Center) < radius)
                {
                    return true;
                }
            }
            return false;
        }

        // 視線上の点を遠い方から順に調べ、Raycastの下が地面で、生存者から離れていて、
        // 地形に埋まらない点を選びます。
        private static bool TryFindLanding(Vector3 from, Vector3 to, out Vector3 landing)
        {
            landing = default;
            Vector3 toTarget = to - from;
            float reach = to.y < from.y ? HookRangeDownward : HookRange;
            // The step is shortened so the zombie stays RootsZombieWarpMinDistance away from the
            // target. With the target 50 m away and a minimum of 15 m, maxStep is min(30, 35) =
            // 30. At 20 m away it is 5.
            float maxStep = Mathf.Min(reach, toTarget.magnitude - Plugin.RootsZombieWarpMinDistance.Value);
            // Also covers a target already inside the minimum distance, where maxStep is negative.
            if (maxStep <= 1f)
            {
                return false;
            }
            Vector3 direction = toTarget.normalized;
            foreach (float scale in StepScales)
            {
                Vector3 probe = from + direction * (maxStep * scale);
                // Hits only terrain and map layers, so the result is the highest ground surface in
                // the 35 m span.
                if (!Physics.Raycast(probe + Vector3.up * LandingProbeUp, Vector3.down, out RaycastHit hit, LandingProbeUp + LandingProbeDown, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Vector3 candidate = hit.point + Vector3.up * LandingHeight;
                // Rejects spots near any survivor. Also rejects spots where a 0.5 m sphere centred
                // 0.3 m above the landing point touches terrain.
                if (NearAnyPlayer(candidate, Plugin.RootsZombieWarpMinDistance.Value) ||
                    Physics.CheckSphere(candidate + Vector3.up * 0.3f, 0.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                landing = candidate;
                return true;
            }
            return false;
        }
    }
}
