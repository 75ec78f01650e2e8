/*
 * Makes condors punish players who linger on the caldera's volcano ground. Each frame, Tick resets
 * per-map state whenever the MapHandler instance changes. It scales condor flight and scan speeds
 * while the mod is active and restores them when it is not. It also times the local player
 * standing still and, once the limit is reached, sends a request over the network. On the master
 * client, HandleRequest sends the nearest idle condor into a dive, OnCarry records the grab, and
 * FinishCarries later releases the player and warps them to a nest or the previous campfire. The
 * master also lets condors catch hook-swinging players from farther away.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

internal static class CalderaCondors
{
    private const float GroundProbeDistance = 2.5f;
    private const float RequestCooldown = 4f;
    private const float PendingTimeout = 8f;
    private const float CampfireRefreshInterval = 5f;
    private const float NestDropHeight = 2f;
    private const float SpeedRefreshInterval = 5f;

    /// <summary>
    /// Keyed by Photon actor number, this holds the condor ordered to dive at that player and when.
    /// An entry blocks repeat requests and reserves the condor for PendingTimeout seconds, and it
    /// is removed when the carry starts.
    /// </summary>
    private static readonly Dictionary<int, (Condor Condor, float Time)> _pending = new();
    /// <summary>
    /// Holds carries that began in the caldera while the mod was active, with their start times;
    /// only FinishCarries on the master reads and prunes it.
    /// </summary>
    private static readonly Dictionary<Condor, (Character Character, float Time)> _carrying = new();
    /// <summary>
    /// Holds each condor's own loop duration, swoop time and scan distance, captured the first time
    /// ApplySpeed sees it, so scaling always starts from these values and never compounds.
    /// </summary>
    private static readonly Dictionary<Condor, (float Loop, float Swoop, float ScanDistance)> _originalSpeeds = new();
    private static MapHandler? _map;
    private static bool _loggedCondors;
    private static Vector3 _anchor;
    /// <summary>
    /// Holds the time the local player began standing within the still radius of _anchor; -1 means
    /// no timing is running.
    /// </summary>
    private static float _stillSince = -1f;
    private static float _nextRequest;
    private static float _nextCampfireRefresh;
    private static Campfire[] _campfires = Array.Empty<Campfire>();
    private static bool _speedApplied;
    private static float _nextSpeedRefresh;
    private static Condor[] _condors = Array.Empty<Condor>();
    private static float _nextCondorRefresh;
    private static SegmentGround? _ownGround;
    private static MapHandler? _ownGroundMap;

    /// <summary>
    /// These body parts are tested against a condor's carry trigger: the torso and the left-side
    /// limbs.
    /// </summary>
    private static readonly BodypartType[] GrabParts =
    {
        BodypartType.Torso, BodypartType.Arm_L, BodypartType.Hip_L,
        BodypartType.Foot_L, BodypartType.Shin_L, BodypartType.Leg_L, BodypartType.Hand_L
    };

    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        // A different MapHandler instance means a new level, so reservations, carries and recorded
        // speeds are dropped; _campfires and _condors are not cleared here and refresh on their
        // own timers instead.
        if (!ReferenceEquals(map, _map))
        {
            _map = map;
            _pending.Clear();
            _carrying.Clear();
            _loggedCondors = false;
            _stillSince = -1f;
            _originalSpeeds.Clear();
            _speedApplied = false;
            _nextSpeedRefresh = 0f;
        }
        if (_map == null) return;
        // Speeds are reapplied when the active flag flips, and every five seconds otherwise, so
        // condors that appear later also get scaled.
        if (ModState.Active != _speedApplied || Time.time >= _nextSpeedRefresh)
        {
            _speedApplied = ModState.Active;
            _nextSpeedRefresh = Time.time + SpeedRefreshInterval;
            ApplySpeed(ModState.Active);
        }
        // While inactive, only the speed restore above runs.
        if (!ModState.Active) return;
        WatchLocalPlayer();
        if (PhotonNetwork.IsMasterClient)
        {
            FinishCarries();
            GrabHookFlyers();
        }
    }

    // マスター側: フックで飛んでいるプレイヤーを、広げた掴み判定でコンドルに掴ませる。
    private static void GrabHookFlyers()
    {
        var multiplier = Plugin.CondorHookGrabMultiplier.Value;
        // With a multiplier of 1 or less the game's own trigger size already applies, so nothing
        // extra is done.
        if (multiplier <= 1f) return;
        if (Time.time >= _nextCondorRefresh)
        {
            _nextCondorRefresh = Time.time + SpeedRefreshInterval;
            _condors = UnityEngine.Object.FindObjectsByType<Condor>(FindObjectsSortMode.None);
        }
        foreach (var condor in _condors)
        {
            if (condor == null || condor.carryTrigger == null || !condor.carryTrigger.activeInHierarchy) continue;
            foreach (var collider in condor.carryTrigger.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled) continue;
                var extents = collider.bounds.extents;
                // Reach is measured outward from the trigger's surface. For example, multiplier 3
                // and a largest extent of 2 give a reach of 4 metres.
                var reach = (multiplier - 1f) * Mathf.Max(extents.x, extents.y, extents.z);
                foreach (var character in Character.AllCharacters)
                {
                    if (character == null || character.data.dead || character.isZombie || character.isBot ||
                        character.data.carrierCondor != null || !IsHookFlying(character) ||
                        !WithinReach(character, collider, reach)) continue;
                    Plugin.Log.LogInfo($"[CalderaCondors] フックで移動中の{character.characterName}を、広い掴み判定で掴みました。");
                    // The carry order goes to all clients through the condor's PhotonView, and the
                    // method returns after the first grab, so at most one grab is ordered per
                    // frame.
                    condor.GetComponent<PhotonView>().RPC("RPCA_CondorAction", RpcTarget.All,
                        character.photonView, Condor.CondorActionType.CarryChar);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// A character counts as hook flying when the held item has a RescueHook that is pulling and
    /// has no target player.
    /// </summary>
    private static bool IsHookFlying(Character character)
    {
        var item = character.data.currentItem;
        return item != null && item.TryGetComponent<RescueHook>(out var hook)
            && hook.isPulling && hook.targetPlayer == null;
    }

    private static bool WithinReach(Character character, Collider trigger, float reach)
    {
        foreach (var part in GrabParts)
        {
            var rig = character.GetBodypartRig(part);
            // Each listed body part is checked, and one part within reach is enough. ClosestPoint
            // returns the point itself when it lies inside the collider, so a part inside the
            // trigger gives distance 0.
            if (rig != null && Vector3.Distance(trigger.ClosestPoint(rig.position), rig.position) <= reach)
                return true;
        }
        return false;
    }

    private static void ApplySpeed(bool enabled)
    {
        // When disabling with nothing recorded, there is nothing to restore.
        if (!enabled && _originalSpeeds.Count == 0) return;
        // The multipliers are clamped to at least 0.1, so durations are never divided by zero or a
        // negative number. For example, multiplier 2 turns a loopDuration of 10 into 5.
        var multiplier = enabled ? Mathf.Max(0.1f, Plugin.CondorSpeedMultiplier.Value) : 1f;
        var scanMultiplier = enabled ? Mathf.Max(0.1f, Plugin.CondorScanMultiplier.Value) : 1f;
        foreach (var condor in UnityEngine.Object.FindObjectsByType<Condor>(FindObjectsSortMode.None))
        {
            if (!_originalSpeeds.TryGetValue(condor, out var original))
            {
                original = (condor.loopDuration, condor.swoopTime, condor.scanCharacterSuccessDistance);
                _originalSpeeds[condor] = original;
            }
            condor.loopDuration = original.Loop / multiplier;
            condor.swoopTime = original.Swoop / multiplier;
            condor.scanCharacterSuccessDistance = original.ScanDistance * scanMultiplier;
        }
        // Disabling writes the originals back using multiplier 1, then forgets them, so the next
        // enable captures fresh values.
        if (!enabled) _originalSpeeds.Clear();
    }

    // カルデラ (第3セグメント) にいて、そのセグメントのビオームが火山かを確認する。
    private static bool InCaldera()
    {
        int segment = (int)Segment.Caldera;
        // The bounds check keeps the index inside a shorter segment list.
        return _map != null && _map.GetCurrentSegment() == Segment.Caldera
            && segment < _map.segments.Length
            && _map.segments[segment].biome == Biome.BiomeType.Volcano;
    }

    // 前のセグメントのキャンプファイヤー。
    private static Campfire? ReturnCampfire()
    {
        int segment = 2;
        // Returns null when there is no map, the index is out of range, or the segment has no
        // campfire object; the search also covers inactive children.
        if (_map == null || segment < 0 || segment >= _map.segments.Length) return null;
        var campfire = _map.segments[segment].segmentCampfire;
        return campfire != null ? campfire.GetComponentInChildren<Campfire>(true) : null;
    }

    // 行き先はコンドルの巣 (火山ビオーム内の巣を優先) と前のキャンプファイヤーから無作為に選ぶ。
    private static bool TryPickDestination(out Vector3 destination, out string label)
    {
        var candidates = new List<(Vector3 Position, string Label)>();
        // _map must be non-null here; FinishCarries only reaches this call after Tick's null
        // check.
        var biomeRoots = new List<Transform>(HazardGround.GetBiomeRoots(_map!, Biome.BiomeType.Volcano));
        var nests = new List<GameObject>();
        var mountainNests = new List<GameObject>();
        foreach (var condor in UnityEngine.Object.FindObjectsByType<Condor>(FindObjectsSortMode.None))
        {
            // Nests are deduplicated because several condors can share one nest.
            if (condor.nest == null || nests.Contains(condor.nest)) continue;
            nests.Add(condor.nest);
            if (biomeRoots.Exists(root => root != null && condor.nest.transform.IsChildOf(root)))
                mountainNests.Add(condor.nest);
        }
        // Nests under a volcano biome root are preferred, and the others are used only when there
        // are none.
        var usable = mountainNests.Count > 0 ? mountainNests : nests;
        for (int i = 0; i < usable.Count; i++)
            candidates.Add((usable[i].transform.position + Vector3.up * NestDropHeight,
                $"コンドルの巣{i + 1}"));

        var campfire = ReturnCampfire();
        if (campfire != null)
            candidates.Add((campfire.transform.position + CharacterSpawner.RandomBaseCampOffset,
                "前のキャンプファイヤー"));

        if (candidates.Count == 0)
        {
            destination = default;
            label = string.Empty;
            return false;
        }
        // Every candidate is equally likely; Random.Range with ints excludes the upper bound. For
        // example, two volcano nests plus the campfire give three candidates at 1/3 each.
        var picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        destination = picked.Position;
        label = $"{picked.Label} ({candidates.Count}か所から)";
        return true;
    }

    // ---- 立ちっぱ監視 ----

    private static void WatchLocalPlayer()
    {
        var character = Character.localCharacter;
        if (character == null || !InCaldera() || !IsStandingStillCandidate(character))
        {
            // Any failed condition stops the timer, so the full still period has to start over.
            _stillSince = -1f;
            return;
        }
        var center = character.Center;
        // Straying farther than CondorStillDistance from the anchor restarts the timer at the new
        // position, so small shuffles within the radius still count as standing still.
        if (_stillSince < 0f || Vector3.Distance(center, _anchor) > Plugin.CondorStillDistance.Value)
        {
            _anchor = center;
            _stillSince = Time.time;
            return;
        }
        // Both the still time and the request cooldown must have passed. For example, with 10
        // still seconds and the anchor set at t=0, the request goes out at t≥10, and the next one
        // cannot come before t+4 plus another full still period.
        if (Time.time - _stillSince < Plugin.CondorStillSeconds.Value || Time.time < _nextRequest) return;
        _nextRequest = Time.time + RequestCooldown;
        _stillSince = -1f;
        Plugin.Log.LogInfo($"[CalderaCondors] {Plugin.CondorStillSeconds.Value:F0}秒以上動かずに地面に立っていたので、コンドルを呼びます。");
        DontTouchTheGround.Network.DontTouchTheGroundNetwork.RequestCondor();
    }

    private static SegmentGround OwnGround()
    {
        var map = Singleton<MapHandler>.Instance;
        // The volcano ground set is built once per map instance and cached.
        if (_ownGround == null || !ReferenceEquals(_ownGroundMap, map))
        {
            _ownGroundMap = map;
            _ownGround = SegmentGround.ForBiome(map, Biome.BiomeType.Volcano);
            if (!_ownGround.IsEmpty) Plugin.Log.LogInfo("[CalderaCondors] 発動する地面: " + _ownGround.Describe());
        }
        return _ownGround;
    }

    private static bool IsStandingStillCandidate(Character character)
    {
        if (!character.data.fullyConscious || !character.data.isGrounded || character.data.carrierCondor != null)
            return false;
        // The collider within GroundProbeDistance below the player must be ground or rock and must
        // belong to the volcano ground set.
        if (!HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out var hit)
            || !HazardGround.IsGroundOrRock(hit.collider) || !OwnGround().Contains(hit.collider.transform))
            return false;
        if (Time.time >= _nextCampfireRefresh)
        {
            _nextCampfireRefresh = Time.time + CampfireRefreshInterval;
            _campfires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
        }
        var radius = Plugin.CondorCampfireSafeRadius.Value;
        // Standing within CondorCampfireSafeRadius of any campfire, refreshed every five seconds,
        // exempts the player.
        foreach (var campfire in _campfires)
            if (campfire != null && Vector3.Distance(campfire.transform.position, character.Center) <= radius)
                return false;
        return true;
    }

    // ---- マスター側 ----

    public static void HandleRequest(Player sender)
    {
        // This runs on the master and rechecks state, since the request comes from another client.
        if (_map == null || !ModState.Active || !InCaldera()) return;
        var character = PlayerHandler.GetPlayerCharacter(sender);
        if (character == null || character.data.dead || character.data.carrierCondor != null) return;
        var actor = sender.ActorNumber;
        // An unexpired pending entry ignores repeat requests from the same player for
        // PendingTimeout seconds.
        if (_pending.TryGetValue(actor, out var entry) && Time.time - entry.Time < PendingTimeout) return;

        // 毎回検索する。
        var condors = UnityEngine.Object.FindObjectsByType<Condor>(FindObjectsSortMode.None);
        if (!_loggedCondors)
        {
            _loggedCondors = true;
            Plugin.Log.LogInfo($"[CalderaCondors] マップのコンドル: {condors.Length}羽");
        }
        Condor? best = null;
        float bestDistance = float.MaxValue;
        foreach (var condor in condors)
        {
            if (condor == null || !condor.isActiveAndEnabled) continue;
            // Only idle condors (state None) that are not reserved for another player are
            // considered, and the nearest one to the character's centre wins.
            if (condor._state != Condor.CondorState.None || IsPendingCondor(condor)) continue;
            var distance = Vector3.Distance(condor.transform.position, character.Center);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = condor;
            }
        }
        if (best == null)
        {
            Plugin.Log.LogInfo($"[CalderaCondors] 空いているコンドルがいないため、{sender.NickName}は今回は見逃されました。");
            return;
        }
        // The condor is reserved before the dive RPC, so a request handled later in the same
        // window cannot pick it.
        _pending[actor] = (best, Time.time);
        best.view.RPC("RPCA_CondorAction", RpcTarget.All, character.photonView, Condor.CondorActionType.Dive);
        Plugin.Log.LogInfo($"[CalderaCondors] {sender.NickName}を狙ってコンドルが急降下します (距離{bestDistance:F0}m)");
    }

    private static bool IsPendingCondor(Condor condor)
    {
        foreach (var entry in _pending.Values)
            if (ReferenceEquals(entry.Condor, condor) && Time.time - entry.Time < PendingTimeout) return true;
        return false;
    }

    public static void OnCarry(Condor condor, Character character)
    {
        if (!PhotonNetwork.IsMasterClient || character == null || character.photonView.Owner == null) return;
        // The reservation is cleared for every carry, but the carry is only tracked for release
        // when it happens in the caldera with the mod active.
        _pending.Remove(character.photonView.Owner.ActorNumber);
        if (ModState.Active && InCaldera()) _carrying[condor] = (character, Time.time);
    }

    private static void FinishCarries()
    {
        if (_carrying.Count == 0) return;
        // Finished condors are collected and removed after the loop, because the dictionary cannot
        // be changed while it is being enumerated.
        var finished = new List<Condor>();
        foreach (var carry in _carrying)
        {
            var condor = carry.Key;
            var character = carry.Value.Character;
            // An entry is dropped without action if the condor or character is gone, the condor
            // stopped carrying, or it switched targets.
            if (condor == null || character == null || condor._state != Condor.CondorState.FlyingCarrying
                || condor._targetChar != character)
            {
                finished.Add(condor);
                continue;
            }
            if (Time.time - carry.Value.Time < Plugin.CondorCarrySeconds.Value) continue;
            finished.Add(condor);
            // Release is sent before the warp. If no destination is found, the player simply drops
            // where the condor is.
            condor.view.RPC("RPCA_CondorAction", RpcTarget.All, character.photonView, Condor.CondorActionType.Release);
            if (TryPickDestination(out var destination, out var label))
            {
                character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, destination, true);
                Plugin.Log.LogInfo($"[CalderaCondors] {character.photonView.Owner?.NickName}を{label}へ連れて行きました。");
            }
            else
            {
                Plugin.Log.LogWarning("[CalderaCondors] 連れて行く先が見つからないため、その場で放しました。");
            }
        }
        foreach (var condor in finished) _carrying.Remove(condor);
    }
}
