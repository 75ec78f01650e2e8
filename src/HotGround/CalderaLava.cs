/*
 * Raises the caldera lava in proportion to the combined time all players spent on volcano ground.
 * Each client accumulates its own pending seconds and reports them once per second. The master
 * adds these reports into the total, turns the total into a capped target offset and broadcasts
 * both. Every client then moves its lava toward that target by lifting holder objects that were
 * inserted above the animated lava, which leaves the lava's own animation running.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

internal static class CalderaLava
{
    private const float ReportInterval = 1f;
    private const float BroadcastInterval = 0.5f;
    private const float PeriodicBroadcastInterval = 5f;
    private const float SmoothSpeed = 2f;
    private const float GroundProbeDistance = 2.5f;
    // 発動する地面を離れてからも数え続ける猶予 (秒)
    private const float AirGrace = 1f;

    private static readonly List<Transform> _holders = new();
    private static MapHandler? _map;
    private static bool _holdersCreated;
    /// <summary>
    /// This is the authoritative sum on the master; on other clients it mirrors the last broadcast.
    /// </summary>
    private static float _totalGroundSeconds;
    /// <summary>
    /// Holds unreported local seconds; the value goes negative when climbing or airborne time is
    /// subtracted.
    /// </summary>
    private static float _pendingLocalSeconds;
    private static float _targetOffset;
    private static float _currentOffset;
    /// <summary>
    /// Starts at -1 so the first broadcast always counts as a change.
    /// </summary>
    private static float _lastBroadcastTotal = -1f;
    private static float _lastLoggedOffset;
    private static float _nextReport;
    private static float _nextBroadcast;
    private static float _nextPeriodicBroadcast;
    private static SegmentGround? _ownGround;
    private static MapHandler? _ownGroundMap;
    private static bool _lastContactOwn;

    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        if (!ReferenceEquals(map, _map)) { _map = map; ResetState(); }
        if (_map == null) return;

        if (!ModState.Active)
        {
            // The target becomes 0, so Apply lowers any raised lava smoothly; the holders
            // themselves stay in place.
            _pendingLocalSeconds = 0f;
            _targetOffset = 0f;
            Apply();
            return;
        }

        MeasureLocalGroundTime();
        ReportLocalGroundTime();
        BroadcastIfMaster();
        Apply();
    }

    // ---- ネットワークから呼ばれる口 ----

    public static void AddGroundTimeAsMaster(float seconds)
    {
        // Negative reports can lower the total but never below zero. For example, a total of 3
        // with a report of -5 becomes 0.
        _totalGroundSeconds = Mathf.Max(0f, _totalGroundSeconds + seconds);
    }

    public static void ReceiveFromMaster(float totalGroundSeconds, float offset)
    {
        // Clients overwrite their values outright with the master's.
        _totalGroundSeconds = totalGroundSeconds;
        _targetOffset = offset;
    }

    // ---- 内部 ----

    private static void ResetState()
    {
        // Only the list of holders is forgotten, so a new map gets its own holders.
        _holders.Clear();
        _holdersCreated = false;
        _totalGroundSeconds = 0f;
        _pendingLocalSeconds = 0f;
        _targetOffset = 0f;
        _currentOffset = 0f;
        _lastBroadcastTotal = -1f;
        _lastLoggedOffset = 0f;
    }

    private static float _lastGroundContact = -1f;

    private static void MeasureLocalGroundTime()
    {
        var character = Character.localCharacter;
        // Outside the volcano biome, or when not fully conscious, pending time is left unchanged.
        if (character == null || !character.data.fullyConscious || _map!.GetCurrentBiome() != Biome.BiomeType.Volcano)
            return;
        // 登攀していない接地中は、足元の地面を調べて数える。
        if (character.data.isGrounded && !character.data.isClimbingAnything)
        {
            if (HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out var hit)
                && HazardGround.IsGroundOrRock(hit.collider))
            {
                // Contact with any ground or rock is recorded, but only volcano ground adds time;
                // if the probe finds nothing, this frame changes nothing.
                _lastGroundContact = Time.time;
                _lastContactOwn = OwnGround().Contains(hit.collider.transform);
                // 発動する地面だけを数える。
                if (_lastContactOwn) _pendingLocalSeconds += Time.deltaTime;
            }
            return;
        }
        // Once the last contact was ground outside the volcano set, time in the air is neither
        // added nor subtracted.
        if (!character.data.isClimbingAnything && _lastGroundContact >= 0f && !_lastContactOwn) return;
        // 発動する地面を離れた直後 (AirGrace以内) は数え続け、登攀中やそれ以外では減らす。
        if (!character.data.isClimbingAnything && _lastGroundContact >= 0f && Time.time - _lastGroundContact <= AirGrace)
        { _pendingLocalSeconds += Time.deltaTime; return; }
        // Climbing always subtracts time, and so does being airborne before any ground contact.
        // For example, leaving volcano ground at t=10 still adds time until t=11 and subtracts
        // after that.
        _pendingLocalSeconds -= Time.deltaTime;
    }

    private static SegmentGround OwnGround()
    {
        var map = Singleton<MapHandler>.Instance;
        if (_ownGround == null || !ReferenceEquals(_ownGroundMap, map))
        {
            _ownGroundMap = map;
            _ownGround = SegmentGround.ForBiome(map, Biome.BiomeType.Volcano);
            if (!_ownGround.IsEmpty) Plugin.Log.LogInfo("[CalderaLava] 発動する地面: " + _ownGround.Describe());
        }
        return _ownGround;
    }

    private static void ReportLocalGroundTime()
    {
        if (Time.time < _nextReport) return;
        _nextReport = Time.time + ReportInterval;
        // Reports go out at most once per second and are skipped when exactly zero; the master
        // adds its own time directly instead of sending it.
        if (_pendingLocalSeconds == 0f) return;
        if (PhotonNetwork.IsMasterClient) AddGroundTimeAsMaster(_pendingLocalSeconds);
        else Network.DontTouchTheGroundNetwork.SendCalderaGroundTime(_pendingLocalSeconds);
        _pendingLocalSeconds = 0f;
    }

    private static void BroadcastIfMaster()
    {
        if (!PhotonNetwork.IsMasterClient || Time.time < _nextBroadcast) return;
        _nextBroadcast = Time.time + BroadcastInterval;
        // For example, 120 total seconds at a rise of 0.05 per second gives 6 metres, unless
        // CalderaLavaMaxRise is lower.
        _targetOffset = Mathf.Min(_totalGroundSeconds * Plugin.CalderaLavaRisePerGroundSecond.Value, Plugin.CalderaLavaMaxRise.Value);
        // 合計が変わった時に送り、変わらなくても一定間隔で送る。
        var changed = !Mathf.Approximately(_totalGroundSeconds, _lastBroadcastTotal);
        if (changed || Time.time >= _nextPeriodicBroadcast)
        {
            _nextPeriodicBroadcast = Time.time + PeriodicBroadcastInterval; // 変わらない時の心拍
            _lastBroadcastTotal = _totalGroundSeconds;
            Network.DontTouchTheGroundNetwork.BroadcastCalderaLava(_totalGroundSeconds, _targetOffset);
        }
    }

    private static void Apply()
    {
        EnsureHolders();
        // The offset moves at most 2 metres per second, so going from 0 to 6 takes 3 seconds.
        _currentOffset = Mathf.MoveTowards(_currentOffset, _targetOffset, SmoothSpeed * Time.deltaTime);
        foreach (var holder in _holders)
        {
            if (holder != null) holder.localPosition = new(0f, _currentOffset, 0f);
        }
        // The log is written each time the offset has moved 1 metre from the last logged value.
        if (Mathf.Abs(_currentOffset - _lastLoggedOffset) >= 1f)
        {
            _lastLoggedOffset = _currentOffset;
            Plugin.Log.LogInfo($"[CalderaLava] マグマの上昇量: {_currentOffset:F1}m (全員の接地時間の合計 {_totalGroundSeconds:F0}秒)");
        }
    }

    private static void EnsureHolders()
    {
        // Holders are built in a single pass per map, and only once the target is non-zero, so the
        // lava hierarchy stays untouched until the first rise.
        if (_holdersCreated || _map == null || Mathf.Approximately(_targetOffset, 0f)) return;
        _holdersCreated = true;
        // 同一のマグマへ二重に掛けない。
        var taken = new HashSet<Lava>();
        foreach (var segment in _map.segments)
        {
            if (segment.biome != Biome.BiomeType.Volcano || segment.segmentParent == null) continue;
            var biome = segment.segmentParent.GetComponentInParent<Biome>(true);
            // The biome root, when found, widens the search beyond the segment parent.
            var root = biome != null ? biome.transform : segment.segmentParent.transform;
            foreach (var lava in root.GetComponentsInChildren<Lava>(true))
            {
                // Kiln lava and lava without an Animator are skipped.
                if (lava.isKiln || !lava.TryGetComponent<Animator>(out _)) continue;
                if (!taken.Add(lava)) continue;
                var lavaTransform = lava.transform;
                var holder = new GameObject("DontTouchTheGround_LavaOffset");
                // 元の親の下にholderを挟み、マグマをその子にする。
                holder.transform.SetParent(lavaTransform.parent, false);
                // With an identity local transform under the old parent, the holder sits exactly
                // where that parent is.
                holder.transform.localPosition = Vector3.zero;
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                // Reparenting keeps the lava's world position, so it does not jump at offset 0.
                lavaTransform.SetParent(holder.transform, true);
                _holders.Add(holder.transform);
                Plugin.Log.LogInfo("[CalderaLava] マグマを持ち上げ対象にしました: " + HazardGround.GetPath(lavaTransform));
            }
        }
        if (_holders.Count == 0) Plugin.Log.LogWarning("[CalderaLava] カルデラの上下するマグマが見つかりませんでした。");
    }
}
